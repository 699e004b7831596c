/*
 * Has a single member, Indicator, which is 0 and also the default value.
 */
namespace GalvaRia.Model.Indicator;

public enum IndicatorCatalogKind
{
    Indicator = 0
}

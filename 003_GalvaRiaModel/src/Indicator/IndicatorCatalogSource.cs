/*
 * Catalog origins with explicit numbers 0 to 7, so an unset value reads as System.
 */
namespace GalvaRia.Model.Indicator;

public enum IndicatorCatalogSource
{
    System = 0,
    Custom = 1,
    Square = 2,
    CloudDraft = 3,
    Python = 4,
    Secret = 5,
    External = 6,
    Server = 7,
}

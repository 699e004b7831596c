/*
 * Catalog load states with explicit numbers, so an unset value reads as Unknown.
 */
namespace GalvaRia.Model.Indicator;

public enum IndicatorCatalogModelState
{
    Unknown = 0,
    Loading = 1,
    Ready = 2,
    Failed = 3,
    Unsupported = 4
}

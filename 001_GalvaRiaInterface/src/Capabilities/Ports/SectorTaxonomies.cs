/*
 * camelCase taxonomy codes: three for stocks and one for futures.
 */
namespace GalvaRia.Interface.Capabilities.Ports;

public static class SectorTaxonomies
{
    public const string StockIndustry = "stockIndustry";
    public const string StockConcept = "stockConcept";
    public const string StockRegion = "stockRegion";
    public const string FuturesIndustry = "futuresIndustry";
}

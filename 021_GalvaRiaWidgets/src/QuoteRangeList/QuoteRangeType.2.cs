/*
 * Quote range groupings; MainContract is the default.
 */
namespace GalvaRia.Widgets.QuoteRangeList;

public enum QuoteRangeType
{
    MainContract,
    ExchangeBlock,
    ExchangeMarket,
    Industry,
    Variety
}

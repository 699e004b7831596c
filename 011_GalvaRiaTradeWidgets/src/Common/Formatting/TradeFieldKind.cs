/*
 * Categories of trade values, from price and volume to ratios and greeks.
 */
namespace GalvaRia.Trade.Widgets.Common.Formatting
{
    public enum TradeFieldKind
    {
        Price,
        PriceDiff,
        Volume,
        Money,
        PnL,
        Ratio,
        Percent,
        Greek
    }
}

/*
 * Holds global over-price options plus a per-variety list, each entry naming an exchange and
 * variety with its own buy and sell tick counts.
 */
using GalvaRia.Model;

namespace GalvaRia.Business.TradeSettings;

/// <summary>
/// 超价策略的全局与分品种参数。
/// </summary>
public sealed class TradeOverPriceSettings
{
    public OrderType BasePriceType { get; set; } = OrderType.Limit;

    public int DefaultBuyTicks { get; set; } = 1;

    public int DefaultSellTicks { get; set; } = 1;

    /// <summary>
    /// Starts empty; the normalizer replaces a null list loaded from file with an empty one.
    /// </summary>
    public List<TradeVarietyOverPriceSettings> VarietySettings { get; set; } = [];

    public static TradeOverPriceSettings CreateDefault() => new();
}

public sealed class TradeVarietyOverPriceSettings
{
    public string Exchange { get; set; } = string.Empty;

    public string Variety { get; set; } = string.Empty;

    public int BuyTicks { get; set; } = 1;

    public int SellTicks { get; set; } = 1;
}

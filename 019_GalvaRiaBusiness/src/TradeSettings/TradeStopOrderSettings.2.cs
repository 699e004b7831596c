/*
 * Holds stop-loss and take-profit page options: default strategy, order price types for each side,
 * tick distances that both default to 10, and whether orders are created on open; BasePrice starts
 * at its enum's zero value.
 */
using GalvaRia.Model;
using GalvaRia.Model.Models;

namespace GalvaRia.Business.TradeSettings;

/// <summary>
/// 止损止盈页参数。
/// </summary>
public sealed class TradeStopOrderSettings
{
    public string Validity { get; set; } = "永久有效";

    public OrderType LossOrderPriceType { get; set; } = OrderType.Limit;

    public OrderType ProfitOrderPriceType { get; set; } = OrderType.Limit;

    public TradeStopStrategy DefaultStrategy { get; set; } = TradeStopStrategy.LimitStopOrder;

    public int DefaultLossTicks { get; set; } = 10;

    public int DefaultProfitTicks { get; set; } = 10;

    public LimitStopBasePrice BasePrice { get; set; }

    public bool AutoCreateOnOpen { get; set; }

    public static TradeStopOrderSettings CreateDefault() => new();
}

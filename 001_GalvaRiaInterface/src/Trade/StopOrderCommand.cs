/*
 * Parameters for one stop-loss or take-profit order. AttachedStopBuilder fills them by mode.
 * UseSpecificPrice orders use BasePrice plus a signed PriceDifference. DynamicTrackPrice orders
 * set PriceDifference and DynamicTrackUnit to the same distance. Market stops set only
 * TriggerPrice.
 */
using GalvaRia.Model;
using GalvaRia.Model.Models;

namespace GalvaRia.Interface.Trade;

/// <summary>止损止盈单命令。</summary>
public sealed class StopOrderCommand
{
    /// <summary>
    /// Starts as null behind the null-forgiving operator until it is assigned.
    /// </summary>
    public BrokerAccount Account { get; set; } = null!;

    public string Symbol { get; set; } = string.Empty;

    public string ExchangeId { get; set; } = string.Empty;

    /// <summary>止损止盈类型。</summary>
    public StopType StopType { get; set; }

    /// <summary>止损止盈触发价格。</summary>
    public double TriggerPrice { get; set; }

    /// <summary>动态止损的跟踪距离。</summary>
    public double DynamicTrackUnit { get; set; }

    /// <summary>止损止盈触发类型。</summary>
    public TriggerPriceType TriggerPriceType { get; set; }

    /// <summary>限价止损止盈的基准价类型。</summary>
    public LimitStopBasePrice BasePrice { get; set; }

    /// <summary>限价止损止盈相对基准价的偏移价差。</summary>
    public double PriceDifference { get; set; }

    public OrderSide Side { get; set; }

    public Offset Offset { get; set; }

    /// <summary>
    /// Defaults to Limit, but CreateBase in AttachedStopBuilder sets it on every command it builds.
    /// </summary>
    public OrderType OrderType { get; set; } = OrderType.Limit;

    public double OrderPrice { get; set; }

    public int Volume { get; set; }

    public int ValidDays { get; set; }

    /// <summary>是否期权合约，缺省 false。</summary>
    public bool IsOption { get; set; }

    /// <summary>滑价类型，缺省 INVALID 表示不启用。</summary>
    public SlidePriceType SlidePriceType { get; set; } = SlidePriceType.INVALID;

    public double SlideValue { get; set; }
}

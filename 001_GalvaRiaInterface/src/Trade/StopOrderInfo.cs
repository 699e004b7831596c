/*
 * One queried stop-loss or take-profit row: its trigger settings, status and times, plus the order
 * parameters it will send. AttachedStopBuilder.ToDraft reads StopType, TriggerPriceType,
 * PriceDifference, DynamicTrackUnit and TriggerPrice to rebuild an editable draft.
 */
using GalvaRia.Model;
using GalvaRia.Model.Models;

namespace GalvaRia.Interface.Trade;

/// <summary>
/// 止损止盈单查询项。
/// </summary>
public sealed class StopOrderInfo
{
    public BrokerAccount Account { get; set; } = null!;

    public string StopId { get; set; } = string.Empty;

    public StopType StopType { get; set; }

    public int ValidDays { get; set; }

    public string Symbol { get; set; } = string.Empty;

    public string ExchangeId { get; set; } = string.Empty;

    public double TriggerPrice { get; set; }

    /// <summary>
    /// When this is 0, ToDraft falls back to PriceDifference for a tracking stop.
    /// </summary>
    public double DynamicTrackUnit { get; set; }

    public TriggerPriceType TriggerPriceType { get; set; }

    public LimitStopBasePrice BasePrice { get; set; }

    /// <summary>
    /// ToDraft takes the absolute value, so only the size of the gap survives editing; direction
    /// comes back from the open side.
    /// </summary>
    public double PriceDifference { get; set; }

    public ConditionStatus Status { get; set; }

    public ConditionListCategory Category { get; set; }

    public bool OrderFailed { get; set; }

    public string Message { get; set; } = string.Empty;

    public string RawCondition { get; set; } = string.Empty;

    public string CreateTime { get; set; } = string.Empty;

    public string ModifyTime { get; set; } = string.Empty;

    public string TriggerTime { get; set; } = string.Empty;

    public string ExpireDate { get; set; } = string.Empty;

    #region 报单参数

    public OrderSide Side { get; set; }

    public Offset Offset { get; set; }

    public double OrderPrice { get; set; }

    public int Volume { get; set; }

    public double SlideValue { get; set; }

    public SlidePriceType SlidePriceType { get; set; } = SlidePriceType.INVALID;

    public OrderType OrderType { get; set; }

    #endregion

    /// <summary>
    /// A shallow copy: the clone shares the same Account object.
    /// </summary>
    public StopOrderInfo Clone() => (StopOrderInfo)MemberwiseClone();
}

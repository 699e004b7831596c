/*
 * Describes one condition order as the gateway reports it. It holds the placed fields plus status,
 * message, timestamps and trigger results. Nested orders sit under NestConditions as snapshots of
 * the same type, so a whole tree can be held; that list starts empty.
 */
namespace GalvaRia.Model;

/// <summary>
/// A condition order as the condition-order gateway reports it.
/// </summary>
public class ConditionOrderSnapshot
{
    public string OrderNo { get; set; }
    public string PreOrderNo { get; set; }
    public string RelationNo { get; set; }
    public string InvestorId { get; set; }
    public string InstrumentId { get; set; }
    public string ExchangeId { get; set; }
    public ConditionInstrumentType InstrumentType { get; set; }
    public ConditionActionType Direction { get; set; }
    public string CombOffsetFlag { get; set; }
    public ConditionOrderPriceType OrderPriceType { get; set; }
    public double LimitPrice { get; set; }
    /// <summary>
    /// Volume is an int here, though the insert and modify arguments use uint. The same holds for
    /// ValidPeriodCount.
    /// </summary>
    public int Volume { get; set; }
    public string ConditionExpression { get; set; }
    public int ConditionType { get; set; }
    public int BusinessType { get; set; }
    public ConditionOrderStatus Status { get; set; }
    public string Message { get; set; }
    public string Source { get; set; }
    /// <summary>
    /// Insert, modify, trigger and end times are strings, while ExpireDate is an int.
    /// </summary>
    public string InsertTime { get; set; }
    public string ModifyTime { get; set; }
    public string TriggerTime { get; set; }
    public string TriggerTips { get; set; }
    public string EndTime { get; set; }
    public double TriggerPrice { get; set; }
    public int ExpireDate { get; set; }
    public int ValidPeriodCount { get; set; }
    public int StopLossType { get; set; }
    public int BasePriceType { get; set; }
    public double PriceDifference { get; set; }
    public ConditionSlidePriceType SlidePriceType { get; set; }
    public double SlideValue { get; set; }
    public List<ConditionOrderSnapshot> NestConditions { get; set; } = new();
}

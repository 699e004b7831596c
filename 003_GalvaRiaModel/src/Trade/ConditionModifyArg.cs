/*
 * Changes an existing condition order, identified by investor and OrderNo, with new price, volume,
 * trigger, validity and slide values.
 */
namespace GalvaRia.Model;

/// <summary>
/// A change of a condition order.
/// </summary>
public class ConditionModifyArg
{
    public string InvestorId { get; set; }
    public string OrderNo { get; set; }
    public int InitFlag { get; set; }
    public ConditionOrderPriceType OrderPriceType { get; set; }
    public uint Volume { get; set; }
    public string ConditionExpression { get; set; }
    public double LimitPrice { get; set; }
    public uint ValidPeriodCount { get; set; }
    public ConditionActionType Direction { get; set; }
    public string CombOffsetFlag { get; set; }
    /// <summary>
    /// ConditionType is an int here but a uint in ConditionInsertArg.
    /// </summary>
    public int ConditionType { get; set; }
    public ConditionSlidePriceType SlidePriceType { get; set; }
    public double SlideValue { get; set; }
}

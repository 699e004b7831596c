/*
 * Describes one condition order to place on the condition-order gateway. It holds the instrument,
 * side, price type and volume, the trigger expression and validity, and the slide and stop-loss
 * settings. It is also the item type of ConditionNestInsertArg.
 */
namespace GalvaRia.Model;

/// <summary>
/// A new condition order.
/// </summary>
public class ConditionInsertArg
{
    public string InvestorId { get; set; }
    public string BrokerId { get; set; }
    public string InstrumentId { get; set; }
    public ConditionInstrumentType InstrumentType { get; set; }
    public string ExchangeId { get; set; }
    public ConditionActionType Direction { get; set; }
    public string CombOffsetFlag { get; set; }
    public ConditionOrderPriceType OrderPriceType { get; set; }
    public double LimitPrice { get; set; }
    public uint Volume { get; set; }
    public uint ValidPeriodCount { get; set; }
    public string ConditionExpression { get; set; }
    public int InitFlag { get; set; }
    public uint ConditionType { get; set; }
    public string ConditionInfo { get; set; }
    /// <summary>
    /// A SlidePriceType of None (-1) means no slide is set.
    /// </summary>
    public ConditionSlidePriceType SlidePriceType { get; set; }
    public double SlideValue { get; set; }
    public int StopLossType { get; set; }
    public int BasePriceType { get; set; }
    public double PriceDifference { get; set; }
}

namespace GalvaRia.Model;

/// <summary>
/// An order (entrust) of a trade account.
/// </summary>
public class OrderInfo
{
    /// <summary>
    /// No initializer: BrokerAccount is null until it is set.
    /// </summary>
    public BrokerAccount BrokerAccount { get; set; }
    public string OrderID { get; set; }
    public string ParentOrderID { get; set; }
    public string Symbol { get; set; }
    public Exchange_F Exchange { get; set; }
    public ProductClass ProductClass { get; set; }
    public OrderSide OrderSide { get; set; }
    public Offset Offset { get; set; }
    /// <summary>
    /// Stays None when the order has no second leg.
    /// </summary>
    public Offset LegSecondOffset { get; set; }
    public HedgeFlag HedgeFlag { get; set; }
    public HedgeFlag LegSecondHedgeFlag { get; set; }
    public OrderType OrderType { get; set; }
    public OrderCommand Command { get; set; }
    public double Price { get; set; }
    public int Quantity { get; set; }
    public int Filled { get; set; }
    /// <summary>
    /// Only Submitting, Submitted and PartialFilled make IsOpen true.
    /// </summary>
    public OrderStatus Status { get; set; }
    public DateTime OrderTime { get; set; }
    public DateTime TradingDay { get; set; }
    public string ConfirmID { get; set; }
    public int FrontID { get; set; }
    public string SessionID { get; set; }
    public string OrderRef { get; set; }
    public string ReportID { get; set; }
    public string Note { get; set; }
    public OrderSource OrderSource { get; set; }

    /// <summary>
    /// True while the order still works in the market and can be cancelled.
    /// </summary>
    public bool IsOpen() => Status is OrderStatus.Submitting or OrderStatus.Submitted or OrderStatus.PartialFilled;

    /// <summary>
    /// Shallow clone: the copy shares BrokerAccount with the original, so a change to that account
    /// shows in both.
    /// </summary>
    public OrderInfo DeepCopy() => (OrderInfo)MemberwiseClone();
}

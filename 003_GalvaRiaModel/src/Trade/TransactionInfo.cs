namespace GalvaRia.Model;

/// <summary>
/// A trade (fill) of a trade account.
/// </summary>
public class TransactionInfo
{
    public BrokerAccount BrokerAccount { get; set; }
    public string ExecutionID { get; set; }
    public string OrderID { get; set; }
    public string ConfirmID { get; set; }
    public string Symbol { get; set; }
    public Exchange_F Exchange { get; set; }
    public ProductClass ProductClass { get; set; }
    public OrderSide OrderSide { get; set; }
    public Offset Offset { get; set; }
    public HedgeFlag HedgeFlag { get; set; }
    public double Price { get; set; }
    public int Volume { get; set; }
    public DateTime ExecutionTime { get; set; }
    public double Fee { get; set; }
    public double CloseProfit { get; set; }

    /// <summary>
    /// Shallow clone: BrokerAccount is shared with the original, while the other members are values
    /// or immutable strings.
    /// </summary>
    public TransactionInfo DeepCopy() => (TransactionInfo)MemberwiseClone();
}

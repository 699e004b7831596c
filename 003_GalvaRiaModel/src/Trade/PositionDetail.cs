namespace GalvaRia.Model;

/// <summary>
/// One open trade (detail) of a position.
/// </summary>
public class PositionDetail
{
    public BrokerAccount BrokerAccount { get; set; }
    public string Symbol { get; set; }
    public Exchange_F Exchange { get; set; }
    public ProductClass ProductClass { get; set; }
    public string ExecutionID { get; set; }
    public string OrderID { get; set; }
    public OrderSide OrderSide { get; set; }
    public PosSide PosSide { get; set; }
    public HedgeFlag HedgeFlag { get; set; }
    public int Volume { get; set; }
    public int CloseVolume { get; set; }
    public double OpenPrice { get; set; }
    public double PriceDiff { get; set; }
    public DateTime OpenDate { get; set; }
    public double Margin { get; set; }
    public double MarketValue { get; set; }
    public double DropIncome { get; set; }
    public double DropIncomeFloat { get; set; }
    public PositionInfoEx PositionInfoEx { get; set; } = new();

    public PositionDetail DeepCopy()
    {
        // MemberwiseClone shares BrokerAccount with the original; only PositionInfoEx gets its own
        // copy.
        var copy = (PositionDetail)MemberwiseClone();
        // The ?. operator keeps a null PositionInfoEx null in the copy.
        copy.PositionInfoEx = PositionInfoEx?.DeepCopy();
        return copy;
    }
}

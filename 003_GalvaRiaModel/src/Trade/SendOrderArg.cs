namespace GalvaRia.Model;

/// <summary>
/// Arguments of a new order. The LegSecond values are for the second leg of a combination contract.
/// </summary>
public class SendOrderArg
{
    public string Symbol { get; set; }
    public Exchange_F Exchange { get; set; }
    public OrderSide OrderSide { get; set; }
    public Offset Offset { get; set; }
    public Offset LegSecondOffset { get; set; }
    public HedgeFlag HedgeFlag { get; set; }
    public HedgeFlag LegSecondHedgeFlag { get; set; }
    public OrderType OrderType { get; set; }
    public OrderCommand OrderCommand { get; set; }
    public double Price { get; set; }
    public int Quantity { get; set; }
    public string ParentOrderID { get; set; }
}

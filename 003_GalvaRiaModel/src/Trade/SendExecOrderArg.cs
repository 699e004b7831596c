namespace GalvaRia.Model;

/// <summary>
/// Arguments of an option exercise or abandon order.
/// </summary>
public class SendExecOrderArg
{
    public string Symbol { get; set; }
    public Exchange_F Exchange { get; set; }
    public ActionType ActionType { get; set; }
    public Offset Offset { get; set; }
    public PosSide PosSide { get; set; }
    public HedgeFlag HedgeFlag { get; set; }
    public int Quantity { get; set; }
    public bool AutoClose { get; set; }
}

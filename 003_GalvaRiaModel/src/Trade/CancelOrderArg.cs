namespace GalvaRia.Model;

/// <summary>
/// Arguments of an order cancel.
/// </summary>
public class CancelOrderArg
{
    public string OrderID { get; set; }
    public string Symbol { get; set; }
    public Exchange_F Exchange { get; set; }
}

namespace GalvaRia.Model;

/// <summary>
/// Arguments of an exercise order cancel.
/// </summary>
public class CancelExecOrderArg
{
    public string OrderID { get; set; }
    public string Symbol { get; set; }
    public Exchange_F Exchange { get; set; }
}

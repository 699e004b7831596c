namespace GalvaRia.Model;

/// <summary>
/// An option exercise or abandon order.
/// </summary>
public class ExecOrderInfo
{
    public string OrderID { get; set; }
    public string Symbol { get; set; }
    public Exchange_F Exchange { get; set; }
    public ActionType ActionType { get; set; }
    public PosSide PosSide { get; set; }
    public HedgeFlag HedgeFlag { get; set; }
    public int Quantity { get; set; }
    /// <summary>
    /// Defaults to Unknown, the 0 member of ExecOrderStatus.
    /// </summary>
    public ExecOrderStatus Status { get; set; }
    /// <summary>
    /// Stays DateTime.MinValue until it is set.
    /// </summary>
    public DateTime OrderTime { get; set; }
    public string ConfirmID { get; set; }
    public int FrontID { get; set; }
    public string SessionID { get; set; }
    public string OrderRef { get; set; }
    public string Note { get; set; }
}

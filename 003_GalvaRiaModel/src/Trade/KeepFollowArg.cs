namespace GalvaRia.Model;

/// <summary>
/// State of a follow (chase price) order: the order that was cancelled last and the result.
/// </summary>
public class KeepFollowArg
{
    public string CancelOrderID { get; set; }
    public ResultInfo Result { get; set; }
}

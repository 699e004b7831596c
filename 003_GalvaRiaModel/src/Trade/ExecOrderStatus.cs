namespace GalvaRia.Model;

/// <summary>
/// Status of an option exercise or abandon order.
/// </summary>
public enum ExecOrderStatus
{
    Unknown,
    New,
    Submitted,
    Accepted,
    Filled,
    Canceled,
    Rejected,
    PartTradedNotQueuing,
}

namespace GalvaRia.Model;

/// <summary>
/// Status of an order.
/// </summary>
public enum OrderStatus
{
    Unknown,
    Submitting,
    Submitted,
    PartialFilled,
    Filled,
    PartCanceled,
    Canceling,
    Canceled,
    Rejected,
}

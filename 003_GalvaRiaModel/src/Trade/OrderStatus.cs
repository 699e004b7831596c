namespace GalvaRia.Model;

/// <summary>
/// Status of an order; OrderCancelFailed marks a cancel request the counter refused.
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
    OrderCancelFailed,
}

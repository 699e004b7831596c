namespace GalvaRia.Model;

/// <summary>
/// Status of a condition order on the condition-order gateway. All is the query filter for every status.
/// </summary>
public enum ConditionOrderStatus
{
    Init,
    Paused,
    Triggered,
    Canceled,
    Expired,
    Error,
    TradeError,
    Ing,
    End,
    TriggerAndEntrustFail,
    ExpiredAndCancelAndWrong,
    Delete,
    All,
}

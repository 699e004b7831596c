namespace GalvaRia.Interface.WatchList;

/// <summary>
/// Success is first, so default(WatchListMutationStatus) reads as Success.
/// </summary>
public enum WatchListMutationStatus
{
    Success,
    NoChange,
    InvalidRequest,
    MissingCredential,
    QueryFailed,
    UploadFailed,
    CapacityExceeded,
    /// <summary>
    /// Refused by the caller before the service was asked (stale session, no service, read-only list).
    /// </summary>
    Rejected,
    /// <summary>
    /// The platform offers no such mutation.
    /// </summary>
    PlatformFailed,
    /// <summary>
    /// The anchor of a Before/After move is not in the list.
    /// </summary>
    InvalidAnchor,
}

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
}

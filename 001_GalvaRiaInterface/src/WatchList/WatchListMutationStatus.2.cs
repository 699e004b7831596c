namespace GalvaRia.Interface.WatchList;

/// <summary>
/// Outcome class for <see cref="WatchListMutationResult"/>.
/// </summary>
public enum WatchListMutationStatus
{
    Success,
    NoChange,
    /// <summary>
    /// Every status after NoChange makes IsSuccess false.
    /// </summary>
    InvalidSymbol,
    CapExceeded,
    DuplicateIgnored,
    Failure
}

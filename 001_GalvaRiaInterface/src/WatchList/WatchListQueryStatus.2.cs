namespace GalvaRia.Interface.WatchList;

/// <summary>
/// Outcome class for <see cref="WatchListQueryResult"/>.
/// </summary>
public enum WatchListQueryStatus
{
    Success,

    /// <summary>
    /// Stale results carry an empty securities list.
    /// </summary>
    Stale,

    Failure
}

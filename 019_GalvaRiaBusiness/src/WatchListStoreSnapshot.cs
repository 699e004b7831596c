using GalvaRia.Interface.WatchList;
using GalvaRia.Model;

namespace GalvaRia.Business;

/// <summary>
/// Self-stock store result model.
/// </summary>
/// <param name="Status">The result status.</param>
/// <param name="Securities">The watch-list securities.</param>
/// <param name="Version">The optional remote version.</param>
/// <param name="ErrorMessage">The optional error message.</param>
internal sealed record WatchListStoreSnapshot(
    WatchListQueryStatus Status,
    IReadOnlyList<Security> Securities,
    long Version = 0,
    string? ErrorMessage = null)
{
    /// <summary>
    /// Gets a value indicating whether the snapshot succeeded.
    /// </summary>
    public bool IsSuccess => Status == WatchListQueryStatus.Success;

    /// <summary>
    /// Converts the snapshot to a query result.
    /// </summary>
    /// <returns>The equivalent query result.</returns>
    public WatchListQueryResult ToQueryResult()
    {
        if (!IsSuccess)
        {
            return WatchListQueryResult.Failure(Status, ErrorMessage);
        }

        return WatchListQueryResult.Success(Securities);
    }

    /// <summary>
    /// Creates a successful snapshot.
    /// </summary>
    /// <param name="securities">The watch-list securities.</param>
    /// <param name="version">The optional remote version.</param>
    /// <returns>The successful snapshot.</returns>
    public static WatchListStoreSnapshot Success(IReadOnlyList<Security> securities, long version = 0)
    {
        return new WatchListStoreSnapshot(WatchListQueryStatus.Success, securities, version);
    }

    /// <summary>
    /// Creates a failed snapshot.
    /// </summary>
    /// <param name="status">The failure status.</param>
    /// <param name="errorMessage">The optional error message.</param>
    /// <returns>The failed snapshot.</returns>
    public static WatchListStoreSnapshot Failure(WatchListQueryStatus status, string? errorMessage)
    {
        // Failed snapshots always carry an empty list and version 0, so callers never read stale
        // securities from a failure.
        return new WatchListStoreSnapshot(status, Array.Empty<Security>(), 0, errorMessage);
    }
}

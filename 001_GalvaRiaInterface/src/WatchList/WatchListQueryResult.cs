/*
 * Wraps a watch-list read outcome with its securities and optional error, and its factories build
 * success, stale and failure results.
 */
using System.Collections.Generic;
using GalvaRia.Model;

namespace GalvaRia.Interface.WatchList;

public sealed record WatchListQueryResult(
    WatchListQueryStatus Status,
    IReadOnlyList<Security> Securities,
    string? ErrorMessage = null)
{
    public bool IsSuccess => Status == WatchListQueryStatus.Success;

    public bool IsStale => Status == WatchListQueryStatus.Stale;

    public static WatchListQueryResult Success(IReadOnlyList<Security> securities)
        => new(WatchListQueryStatus.Success, securities);

    public static WatchListQueryResult Failure(WatchListQueryStatus status, string? errorMessage = null)
        => new(status, System.Array.Empty<Security>(), errorMessage);

    /// <summary>
    /// A stale result carries an empty list and no message, and IsSuccess is false for it, so
    /// callers must check IsStale separately.
    /// </summary>
    public static WatchListQueryResult Stale() => new(WatchListQueryStatus.Stale, System.Array.Empty<Security>());
}

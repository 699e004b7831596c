/*
 * Wraps the outcome of a watch-list change with the resulting securities, an optional error
 * message and the securities added and removed; static factories build success, no-change and
 * failure cases, and derived flags classify them.
 */
using System.Collections.Generic;
using GalvaRia.Model;

namespace GalvaRia.Interface.WatchList;

public sealed record WatchListMutationResult
{
    public WatchListMutationResult(WatchListMutationStatus Status, IReadOnlyList<Security> Securities, string? ErrorMessage = null)
    {
        this.Status = Status;
        this.Securities = Securities;
        this.ErrorMessage = ErrorMessage;
        // Added and Removed start empty, so only the three-argument Success overload, which sets
        // them through its initializer, reports real additions or removals.
        Added = System.Array.Empty<Security>();
        Removed = System.Array.Empty<Security>();
    }

    public WatchListMutationStatus Status { get; init; }

    public IReadOnlyList<Security> Securities { get; init; }

    public string? ErrorMessage { get; init; }

    public IReadOnlyList<Security> Added { get; init; }

    public IReadOnlyList<Security> Removed { get; init; }

    /// <summary>
    /// NoChange counts as success but not as a change, so HasChanges is true only for Success.
    /// </summary>
    public bool IsSuccess => Status is WatchListMutationStatus.Success or WatchListMutationStatus.NoChange;

    public bool HasChanges => Status == WatchListMutationStatus.Success;

    /// <summary>
    /// True whenever both lists are empty, which includes NoChange, every failure and the
    /// one-argument Success.
    /// </summary>
    public bool IsReorderOnly => Added.Count == 0 && Removed.Count == 0;

    public static WatchListMutationResult Success(IReadOnlyList<Security> securities)
        => new(WatchListMutationStatus.Success, securities);

    public static WatchListMutationResult Success(IReadOnlyList<Security> securities, IReadOnlyList<Security> added, IReadOnlyList<Security> removed)
        => new(WatchListMutationStatus.Success, securities)
        {
            Added = added,
            Removed = removed
        };

    public static WatchListMutationResult NoChange(IReadOnlyList<Security> securities)
        => new(WatchListMutationStatus.NoChange, securities);

    public static WatchListMutationResult Failure(WatchListMutationStatus status, string? errorMessage = null)
        => new(status, System.Array.Empty<Security>(), errorMessage);

    /// <summary>
    /// Yields only status, securities and error message; Added and Removed are not returned by
    /// deconstruction.
    /// </summary>
    public void Deconstruct(out WatchListMutationStatus Status, out IReadOnlyList<Security> Securities, out string? ErrorMessage)
    {
        Status = this.Status;
        Securities = this.Securities;
        ErrorMessage = this.ErrorMessage;
    }
}

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// Live source for the visible watchlist. FenvoTix owns lifetime, filtering and ordering; the
/// Terminal.Jalsavan adapter supplies a small logged-in watchlist snapshot and availability events
/// without leaking its ViewModels into the desktop capability boundary.
/// </summary>
internal interface IDshWatchlistReadSource
{
    bool IsAvailable { get; }
    /// <summary>
    /// Dispose the returned handle to stop receiving availability callbacks.
    /// </summary>
    IDisposable ObserveAvailability(Action changed);

    /// <summary>
    /// Emits once for a concrete visible watchlist event. Callers still validate identity
    /// and current webview generation before spending cloud tokens on a reread.
    /// </summary>
    IDisposable ObserveChanges(Action changed) => new EmptyWatchlistSubscription();

    /// <summary>
    /// Read failures come back through Status so they are not mistaken for an empty watchlist.
    /// </summary>
    Task<DshWatchlistReadResult> ReadAsync(CancellationToken token);
}

/// <summary>
/// No-op handle returned by the default ObserveChanges, so sources without change events need not
/// implement it.
/// </summary>
internal sealed class EmptyWatchlistSubscription : IDisposable
{
    public void Dispose() { }
}

/// <summary>
/// Host candidate supplied by FenvoTix. It crosses the Terminal adapter boundary as structs;
/// it is not a WatchlistItemSnapshot/Row and not a live quote subscription.
/// </summary>
internal sealed record DshWatchlistCandidate(string Market, string Code, string Name, string AssetType);

/// <summary>Top-level watchlist membership only; it never adds quote subscriptions.</summary>
internal interface IDshWatchlistWriteSource
{
    bool IsAvailable { get; }
    IDisposable ObserveAvailability(Action changed);

    Task<DshWatchlistAddOutcome> AddAsync(
        DshWatchlistCandidate candidate,
        bool confirmed,
        CancellationToken token);

    /// <summary>
    /// Defaults to false to match the default ReorderAsync, which always reports PlatformFailed.
    /// </summary>
    bool CanReorder => false;

    /// <summary>Optional write port only. Signed reorder requests require a real receipt.</summary>
    Task<DshWatchlistRemoveOutcome> RemoveAsync(
        DshWatchlistCandidate candidate,
        bool confirmed,
        CancellationToken token)
        => Task.FromResult(DshWatchlistRemoveOutcome.Failed);

    /// <summary>
    /// Implementations that support reordering override both this and CanReorder; the default
    /// performs no change.
    /// </summary>
    Task<GalvaRia.Interface.WatchList.WatchListMutationResult> ReorderAsync(
        IReadOnlyList<DshWatchlistCandidate> items,
        GalvaRia.Interface.WatchList.WatchListPlacement placement,
        DshWatchlistCandidate anchor,
        Func<bool> isCurrent,
        CancellationToken token)
        => Task.FromResult(GalvaRia.Interface.WatchList.WatchListMutationResult.Failure(
            GalvaRia.Interface.WatchList.WatchListMutationStatus.PlatformFailed));
}

/// <summary>Host-owned parameterized confirmation port; never accepts a URL or script.</summary>
internal interface IDshWatchlistConfirmation
{
    bool IsAvailable { get; }
    IDisposable ObserveAvailability(Action changed);

    Task<DshWatchlistConfirmResult> ConfirmAsync(
        IReadOnlyList<DshWatchlistCandidate> items,
        Func<bool> isSessionCurrent,
        CancellationToken token,
        bool removing = false);

    /// <summary>
    /// Defaults to false to match the default ConfirmReorderAsync, which always answers
    /// Unavailable.
    /// </summary>
    bool CanConfirmReorder => false;

    /// <summary>Optional reorder-specific confirmation; it is not automatically read-only.</summary>
    Task<DshWatchlistConfirmResult> ConfirmReorderAsync(
        IReadOnlyList<DshWatchlistCandidate> items,
        GalvaRia.Interface.WatchList.WatchListPlacement placement,
        DshWatchlistCandidate anchor,
        Func<bool> isSessionCurrent,
        CancellationToken token)
        => Task.FromResult(DshWatchlistConfirmResult.Unavailable);
}

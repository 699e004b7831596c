namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>DSH program request/response messages.</summary>
internal sealed record DshUiActionResult(string Error, string? Name = null);

/// <summary>
/// Structured result of an automatic initial snapshot read. Keeping the state explicit
/// prevents a live quote-tree read failure from looking like a valid, empty watchlist.
/// </summary>
internal sealed record DshWatchlistReadResult(
    DshWatchlistReadStatus Status,
    IReadOnlyList<DshRealtimeSecurity> Securities)
{
    /// <summary>
    /// An empty list here means the watchlist really is empty, because failures use the other
    /// factories.
    /// </summary>
    public static DshWatchlistReadResult Ok(IReadOnlyList<DshRealtimeSecurity> securities)
        => new(DshWatchlistReadStatus.Succeeded, securities);

    /// <summary>
    /// Unavailable and Failed also carry an empty list, so callers must branch on Status, not on
    /// Securities.Count.
    /// </summary>
    public static DshWatchlistReadResult Unavailable()
        => new(DshWatchlistReadStatus.Unavailable, Array.Empty<DshRealtimeSecurity>());

    public static DshWatchlistReadResult Failed()
        => new(DshWatchlistReadStatus.Failed, Array.Empty<DshRealtimeSecurity>());
}

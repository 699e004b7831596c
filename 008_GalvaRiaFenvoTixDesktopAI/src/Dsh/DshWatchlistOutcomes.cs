namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>Only Confirmed lets a write go ahead.</summary>
internal enum DshWatchlistConfirmResult
{
    Confirmed,
    /// <summary>
    /// Cancelled and Unavailable both stop the write and differ only in the reason they report.
    /// </summary>
    Cancelled,
    Unavailable
}

internal enum DshWatchlistAddOutcome
{
    Added,
    AlreadyExists,
    CapacityExceeded,
    Failed
}

internal enum DshWatchlistRemoveOutcome
{
    Removed,
    NotInWatchlist,
    Failed
}

internal enum DshWatchlistReadStatus
{
    Succeeded,
    Unavailable,
    Failed
}

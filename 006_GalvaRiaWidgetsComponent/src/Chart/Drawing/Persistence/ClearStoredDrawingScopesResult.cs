namespace GalvaRia.Widgets.Component.Chart.Drawing.Persistence;

/// <summary>
/// Outcome of clearing the stored drawing files of one security and period: unlocked lines
/// removed, locked lines kept, and files that could not be cleared. default means nothing was done.
/// </summary>
internal readonly record struct ClearStoredDrawingScopesResult(
    int RemovedCount,
    int LockedCount,
    int FailedFileCount);

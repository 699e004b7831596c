namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// A security's colour and number marks and its sticky notes. A null mark index clears the mark.
/// </summary>
internal interface IDshMarkNoteSource
{
    bool IsAvailable { get; }
    DshStockMarks GetMarks(DshWatchlistCandidate security);
    Task SetColorMarkAsync(DshWatchlistCandidate security, int? index, CancellationToken token);
    Task SetNumberMarkAsync(DshWatchlistCandidate security, int? index, CancellationToken token);
    Task<IReadOnlyList<DshStickyNote>> GetNotesAsync(DshWatchlistCandidate security, CancellationToken token);
    string GetNoteTitle(DshWatchlistCandidate security);
    Task<DshStickyNote> AddNoteAsync(DshWatchlistCandidate security, string content, CancellationToken token);
    /// <summary>False when the security has no note with that id.</summary>
    Task<bool> UpdateNoteAsync(DshWatchlistCandidate security, string noteId, string content, CancellationToken token);
    Task DeleteNotesAsync(IReadOnlyList<string> noteIds, CancellationToken token);
    Task SetNoteTitleAsync(DshWatchlistCandidate security, string title, CancellationToken token);
}

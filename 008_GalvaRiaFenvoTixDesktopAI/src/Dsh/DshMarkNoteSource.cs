/*
 * Adapts the quote-mark and note services to DSH's mark/note port. Each member converts the
 * DshWatchlistCandidate to a Security built from market and code, then delegates. Services are
 * resolved again on every access, and Marks/Notes throw InvalidOperationException when one is
 * null, so callers should check IsAvailable first. Cancellation tokens are accepted but not passed
 * on to the services.
 */
using GalvaRia.Interface.Notes;
using GalvaRia.Interface.QuoteMark;
using GalvaRia.Model;
using GalvaRia.Model.Note;
using GalvaRia.Model.QuoteMark;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// DSH 标签文本域端口的生产实现：标记域由 <see cref="IQuoteMarkService"/> 直接访问，
/// 备注域经 <see cref="INoteService"/> 访问。将个股标识转译为 <see cref="Security"/>，
/// 并把 <see cref="QuoteMarkModel"/> 中小于 0 的标记索引转译为空值。
/// </summary>
internal sealed class DshMarkNoteSource(
    Func<IQuoteMarkService?> resolveMarks,
    Func<INoteService?> resolveNotes) : IDshMarkNoteSource
{
    /// <summary>
    /// Both services must resolve for the port to be usable.
    /// </summary>
    public bool IsAvailable => resolveMarks() is not null && resolveNotes() is not null;

    private static Security ToSecurity(DshWatchlistCandidate security) =>
        new(security.Market, security.Code);

    private IQuoteMarkService Marks =>
        resolveMarks() ?? throw new InvalidOperationException("quote mark service unavailable");

    private INoteService Notes =>
        resolveNotes() ?? throw new InvalidOperationException("note service unavailable");

    public DshStockMarks GetMarks(DshWatchlistCandidate security)
    {
        // A negative index means no mark and becomes null: ColorMarkIndex -1 gives null, while 3
        // stays 3.
        var mark = Marks.GetMark(ToSecurity(security));
        return new DshStockMarks(
            mark.ColorMarkIndex < 0 ? null : mark.ColorMarkIndex,
            mark.NumberMarkIndex < 0 ? null : mark.NumberMarkIndex);
    }

    /// <summary>
    /// The security is wrapped in a one-element list; a null index is passed through unchanged.
    /// </summary>
    public Task SetColorMarkAsync(DshWatchlistCandidate security, int? index, CancellationToken token) =>
        Marks.SetColorMarkAsync([ToSecurity(security)], index);

    public Task SetNumberMarkAsync(DshWatchlistCandidate security, int? index, CancellationToken token) =>
        Marks.SetNumberMarkAsync([ToSecurity(security)], index);

    public async Task<IReadOnlyList<DshStickyNote>> GetNotesAsync(DshWatchlistCandidate security, CancellationToken token) =>
        [.. (await Notes.GetNotesAsync(ToSecurity(security)).ConfigureAwait(false)).Select(ToNote)];

    public string GetNoteTitle(DshWatchlistCandidate security) =>
        Notes.GetNoteTitle(ToSecurity(security));

    /// <summary>
    /// Id and timestamps of the returned note come from the service's saved model, not from the
    /// input.
    /// </summary>
    public async Task<DshStickyNote> AddNoteAsync(DshWatchlistCandidate security, string content, CancellationToken token) =>
        ToNote(await Notes.AddNoteAsync(new NoteDataModel
        {
            Security = ToSecurity(security),
            SecurityName = security.Name,
            Content = content,
        }).ConfigureAwait(false));

    /// <summary>
    /// Returns false without calling update when noteId is not among this security's notes;
    /// otherwise it edits the service's model and saves it.
    /// </summary>
    public async Task<bool> UpdateNoteAsync(DshWatchlistCandidate security, string noteId, string content, CancellationToken token)
    {
        // 经个股读取备忘录，按 note-id 找到目标模型。
        var model = (await Notes.GetNotesAsync(ToSecurity(security)).ConfigureAwait(false))
            .FirstOrDefault(note => note.NoteId == noteId);
        if (model is null)
        {
            return false;
        }
        model.Content = content;
        await Notes.UpdateNoteAsync(model).ConfigureAwait(false);
        return true;
    }

    public async Task DeleteNotesAsync(IReadOnlyList<string> noteIds, CancellationToken token)
    {
        // Deletes one id at a time in order; an exception stops the remaining ids, and an empty
        // list makes no calls.
        foreach (var noteId in noteIds)
        {
            await Notes.DeleteNoteAsync(noteId).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The title is stored through the service's spare-title setter.
    /// </summary>
    public Task SetNoteTitleAsync(DshWatchlistCandidate security, string title, CancellationToken token) =>
        Notes.SetSpareTitleAsync(ToSecurity(security), title);

    private static DshStickyNote ToNote(NoteDataModel note) =>
        new(note.NoteId, note.Content, note.CreatedTime, note.UpdatedTime);
}

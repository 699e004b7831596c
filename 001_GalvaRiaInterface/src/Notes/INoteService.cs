/*
 * Per-security note access. It offers async load, add, update and delete of notes, and synchronous
 * checks for the latest note, note presence and title. It also handles spare titles and raises
 * events for list changes and per-security changes.
 */
using GalvaRia.Model;
using GalvaRia.Model.Note;

namespace GalvaRia.Interface.Notes;

public interface INoteService
{
    Task<List<NoteDataModel>> GetNotesAsync(Security security);

    NoteDataModel? GetLatestNote(Security security);

    bool HasNote(Security security);

    string GetNoteTitle(Security security);

    Task ClearSpareTitleAsync(IEnumerable<Security> securities);

    Task SetSpareTitleAsync(Security security, string title);

    /// <summary>
    /// The returned note is nullable, so callers must handle a null result.
    /// </summary>
    Task<NoteDataModel?> AddNoteAsync(NoteDataModel note);

    Task UpdateNoteAsync(NoteDataModel note);

    /// <summary>
    /// Deletion is by note id, not by security.
    /// </summary>
    Task DeleteNoteAsync(string noteId);

    event Action? NoteListChanged;

    event Action<Security>? NoteChanged;
}

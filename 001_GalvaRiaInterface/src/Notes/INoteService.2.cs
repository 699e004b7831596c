/*
 * Keeps notes per security. Listing, adding, updating and deleting are asynchronous, while the
 * latest note, presence and title checks are synchronous. Spare titles can be set and cleared,
 * NoteListChanged reports list changes, and NoteChanged names the affected security.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalvaRia.Model;
using GalvaRia.Model.Note;

namespace GalvaRia.Interface.Notes;

public interface INoteService
{
    Task<List<NoteDataModel>> GetNotesAsync(Security security);
    NoteDataModel? GetLatestNote(Security security);
    bool HasNote(Security security);
    string? GetNoteTitle(Security security);
    Task ClearSpareTitleAsync(IEnumerable<Security> securities);
    Task SetSpareTitleAsync(Security security, string title);
    Task<NoteDataModel?> AddNoteAsync(NoteDataModel note);
    Task UpdateNoteAsync(NoteDataModel note);
    Task DeleteNoteAsync(string noteId);

    event Action? NoteListChanged;
    event Action<Security>? NoteChanged;
}

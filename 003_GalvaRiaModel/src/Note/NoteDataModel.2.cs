/*
 * Holds one note tied to a security; a new instance gets a fresh GUID id, BadSecurity, empty
 * strings, a spare-title flag set and the current local time for both timestamps.
 */
using System;

namespace GalvaRia.Model.Note;

public class NoteDataModel
{
    public string NoteId { get; set; } = Guid.NewGuid().ToString("D");

    public Security Security { get; set; } = GalvaRia.Model.Security.BadSecurity;

    public string SecurityName { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public bool IsSpareTitle { get; set; } = true;

    public string Content { get; set; } = string.Empty;

    public DateTime CreatedTime { get; set; } = DateTime.Now;

    public DateTime UpdatedTime { get; set; } = DateTime.Now;

    /// <summary>
    /// Keeps NoteId, so the copy stands for the same note; the Security reference is shared rather
    /// than cloned.
    /// </summary>
    public NoteDataModel Copy() => new NoteDataModel
    {
        NoteId = NoteId,
        Security = Security,
        SecurityName = SecurityName,
        Title = Title,
        IsSpareTitle = IsSpareTitle,
        Content = Content,
        CreatedTime = CreatedTime,
        UpdatedTime = UpdatedTime,
    };
}

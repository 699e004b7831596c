/*
 * Stores one note tied to a security, with its title, body, and creation and update times; Copy
 * builds a new instance holding the same field values.
 */
namespace GalvaRia.Model.Note;

public class NoteDataModel
{
    /// <summary>
    /// Each new note gets a fresh hyphenated GUID string, which Copy then overwrites with the
    /// source note's id.
    /// </summary>
    public string NoteId { get; set; } = Guid.NewGuid().ToString("D");
    public Security Security { get; set; } = GalvaRia.Model.Security.BadSecurity;
    public string SecurityName { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public bool IsSpareTitle { get; set; } = true;
    public string Content { get; set; } = string.Empty;
    public DateTime CreatedTime { get; set; } = DateTime.Now;
    public DateTime UpdatedTime { get; set; } = DateTime.Now;

    public NoteDataModel Copy()
    {
        return new NoteDataModel
        {
            NoteId = NoteId,
            Security = this.Security,
            SecurityName = SecurityName,
            Title = Title,
            IsSpareTitle = IsSpareTitle,
            Content = Content,
            CreatedTime = CreatedTime,
            UpdatedTime = UpdatedTime
        };
    }
}

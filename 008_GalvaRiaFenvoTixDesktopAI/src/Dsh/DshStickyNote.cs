/*
 * Immutable note with its id, text content, and creation and update times.
 */
namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;
internal sealed record DshStickyNote(string NoteId, string Content, DateTime Created, DateTime Updated);

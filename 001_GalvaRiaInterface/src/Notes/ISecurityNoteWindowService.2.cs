/*
 * Shows the note window for a security, with an optional owner window.
 */
using Avalonia.Controls;
using GalvaRia.Model;

namespace GalvaRia.Interface.Notes;

public interface ISecurityNoteWindowService
{
    void Show(Window? owner, Security security);
}

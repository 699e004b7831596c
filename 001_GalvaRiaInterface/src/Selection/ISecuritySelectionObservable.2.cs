/*
 * Exposes the current selection, which may be null, and an event raised when it changes.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Selection;

/// <summary>
/// 品种选中事件通知。
/// </summary>
public interface ISecuritySelectionObservable
{
    Security? SelectedSecurity { get; }

    event EventHandler<SecuritySelectionChangedEventArgs> SecuritySelectionChanged;
}

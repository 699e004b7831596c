/*
 * Exposes the selected security and raises an event when the selection changes.
 */
using System;
using GalvaRia.Model;

namespace GalvaRia.Interface.Selection;

public interface ISecuritySelectionObservable
{
    Security SelectedSecurity { get; }

    event EventHandler<SecuritySelectionChangedEventArgs> SecuritySelectionChanged;
}

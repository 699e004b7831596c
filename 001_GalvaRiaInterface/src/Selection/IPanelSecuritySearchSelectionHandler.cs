/*
 * Receives a security picked in a panel's search: it checks whether the panel and active widget
 * accept a selection, then Apply reports success.
 */
using System;
using Avalonia.Controls;
using GalvaRia.Model;

namespace GalvaRia.Interface.Selection;

public interface IPanelSecuritySearchSelectionHandler
{
    bool CanHandleSelection(Guid panelId, Control? activeWidget);

    bool Apply(Guid panelId, Control? activeWidget, Security security);
}

/*
 * Runs a security search popup for each panel, keyed by panel id. Callers can check whether the
 * popup is open or allowed to open or apply. They open or toggle it at a placement control,
 * forward focus, text and key input from an outside text box, and finally close the popup or
 * release the panel's entry.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using GalvaRia.Model;

namespace GalvaRia.Interface.Selection;

public interface IPanelSecuritySearchController
{
    bool IsOpen(Guid panelId);

    bool CanOpen(Guid panelId, Control? activeWidget);

    bool CanApply(Guid panelId, Control? activeWidget);

    string GetOpenHint(Guid panelId, Control? activeWidget);

    void BindActiveWidget(Guid panelId, Control? activeWidget);

    bool Toggle(Guid panelId, Control placementTarget, Control? activeWidget);

    bool Open(Guid panelId, Control placementTarget, Control? activeWidget);

    void HandleExternalFocused(Guid panelId, Control placementTarget, Control? activeWidget, string? searchText);

    void HandleExternalLostFocus(Guid panelId);

    void HandleExternalTextChanged(Guid panelId, Control placementTarget, Control? activeWidget, string? searchText);

    /// <summary>
    /// Returns whether the controller handled the key.
    /// </summary>
    bool HandleExternalKeyDown(Guid panelId, Control placementTarget, Control? activeWidget, string? searchText, KeyEventArgs e);

    void Close(Guid panelId);

    /// <summary>
    /// Separate from Close, which only takes the panel id as well.
    /// </summary>
    void Release(Guid panelId);
}

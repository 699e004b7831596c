/*
 * Disposable search popup driven by an outside text box. Callers first set the favorite context,
 * the selection handler and the action handlers, then forward focus, text and key events, and Hide
 * closes the popup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using GalvaRia.Model;
using System.Collections.Generic;
using System;

namespace GalvaRia.Interface.Selection;

public interface ISecuritySearchController : IDisposable
{
    bool IsPopupInteractionActive { get; }

    void SetFavoriteContext(Control? favoriteContext);

    /// <summary>
    /// The handler returns a bool for each selection; the parameter is nullable.
    /// </summary>
    void SetSelectionHandler(System.Func<SecuritySearchSelection, bool>? selectionHandler);

    void SetActions(IReadOnlyList<SecuritySearchAction>? actions, System.Func<string, bool>? actionHandler);

    void HandleFocused(Control placementTarget, string? searchText);

    void HandleLostFocus();

    void HandleTextChanged(Control placementTarget, string? searchText);

    bool HandleKeyDown(Control placementTarget, string? searchText, KeyEventArgs e);

    void Hide();
}

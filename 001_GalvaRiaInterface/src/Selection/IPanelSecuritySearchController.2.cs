/*
 * Search popup control for panels: every member takes a panel Guid, so one controller can serve
 * several panels. CanOpen, CanApply and GetOpenHint judge the panel together with its active
 * widget, which may be null. The HandleExternal methods forward an outside search box's focus,
 * lost focus, text and keys, with the search text passed along where it matters.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace GalvaRia.Interface.Selection;

/// <summary>
/// 面板级搜索控制器。
/// </summary>
public interface IPanelSecuritySearchController
{
    bool IsOpen(Guid panelId);

    bool CanOpen(Guid panelId, Control? activeWidget);

    bool CanApply(Guid panelId, Control? activeWidget);

    string GetOpenHint(Guid panelId, Control? activeWidget);

    void BindActiveWidget(Guid panelId, Control? activeWidget);

    bool Toggle(Guid panelId, Control placementTarget, Control? activeWidget);

    bool Open(Guid panelId, Control placementTarget, Control? activeWidget);

    void HandleExternalFocused(Guid panelId, Control placementTarget, Control? activeWidget, string searchText);

    void HandleExternalLostFocus(Guid panelId);

    void HandleExternalTextChanged(Guid panelId, Control placementTarget, Control? activeWidget, string searchText);

    bool HandleExternalKeyDown(Guid panelId, Control placementTarget, Control? activeWidget, string searchText, KeyEventArgs e);

    void Close(Guid panelId);

    void Release(Guid panelId);
}

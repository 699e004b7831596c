/*
 * Serves panel search results: CanHandleSelection checks the panel and active widget, and Apply
 * takes the picked Security.
 */
using Avalonia.Controls;
using GalvaRia.Model;

namespace GalvaRia.Interface.Selection;

/// <summary>
/// 面板搜索结果处理能力。
/// </summary>
public interface IPanelSecuritySearchSelectionHandler
{
    bool CanHandleSelection(Guid panelId, Control? activeWidget);

    bool Apply(Guid panelId, Control? activeWidget, Security security);
}

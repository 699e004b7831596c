/*
 * Deep-copies a layout tree. A split node with both children is rebuilt recursively with the same
 * direction and ratio, and any other node becomes a fresh container holding copies of its tab
 * entries. The two public entry points differ only in whether each tab's widget config JSON is
 * passed through WidgetPreferenceScopeLayoutForker.ForkScope or reused as is.
 */
using System;
using GalvaRia.Business.Persistence;

namespace GalvaRia.Product.DiyPage;

internal static class DiyLayoutCloneHelper
{
    public static DiyLayoutNode CloneNode(DiyLayoutNode node)
    {
        return CloneNodeCore(node, forkWidgetPreferenceScopes: false);
    }

    public static DiyLayoutNode CloneNodeForNewWidgetInstances(DiyLayoutNode node)
    {
        return CloneNodeCore(node, forkWidgetPreferenceScopes: true);
    }

    private static DiyLayoutNode CloneNodeCore(DiyLayoutNode node, bool forkWidgetPreferenceScopes)
    {
        // A split node missing either child falls through and is cloned as a container of its own
        // tabs.
        if (node.Type == DiyLayoutNode.NodeType.Split && node.FirstChild is not null && node.SecondChild is not null)
        {
            return DiyLayoutNode.CreateSplitFromChildren(
                node.Direction,
                CloneNodeCore(node.FirstChild, forkWidgetPreferenceScopes),
                CloneNodeCore(node.SecondChild, forkWidgetPreferenceScopes),
                node.SplitRatio);
        }

        var container = DiyLayoutNode.CreateContainer(null, "面板");
        container.MinPanelContentWidth = node.MinPanelContentWidth;
        foreach (var tab in node.Tabs)
        {
            container.Tabs.Add(new DiyPanelTabEntry
            {
                WidgetKey = tab.WidgetKey,
                Title = tab.Title,
                GroupName = tab.GroupName,
                GroupType = tab.GroupType,
                IsLinkSecurity = tab.IsLinkSecurity,
                IsLinkTime = tab.IsLinkTime,
                CanClose = tab.CanClose,
                CanMove = tab.CanMove,
                HeaderPresentation = tab.HeaderPresentation,
                WidgetConfigJson = forkWidgetPreferenceScopes
                    ? WidgetPreferenceScopeLayoutForker.ForkScope(tab.WidgetConfigJson)
                    : tab.WidgetConfigJson,
            });
        }

        // Keeps the copied index within the new tab list: index 5 with 3 tabs becomes 2, and with
        // zero tabs Math.Max(0, -1) gives 0 even though no tab exists.
        container.ActiveTabIndex = Math.Clamp(node.ActiveTabIndex, 0, Math.Max(0, container.Tabs.Count - 1));
        return container;
    }
}

/*
 * Recursively copies a DiyLayoutNode tree. A split with both children present is rebuilt with the
 * same direction and ratio from cloned children. Every other node becomes a new container holding
 * copies of its tab entries. The two public entry points differ only in whether each tab's
 * WidgetConfigJson is passed through WidgetPreferenceScopeLayoutForker.ForkScope or copied
 * unchanged.
 */
using System;
using GalvaRia.Business.Persistence;

namespace GalvaRia.Workspace.DiyPage;

/// <summary>
/// 布局拓扑克隆工具，只处理 DiyLayoutNode 结构，不依赖窗口实例或设置路径。
/// </summary>
internal static class DiyLayoutCloneHelper
{
    public static DiyLayoutNode CloneNode(DiyLayoutNode node)
        => CloneNodeCore(node, forkWidgetPreferenceScopes: false);

    /// <summary>
    /// Same recursion as CloneNode, except that every tab's WidgetConfigJson goes through
    /// WidgetPreferenceScopeLayoutForker.ForkScope instead of being reused as the same string.
    /// </summary>
    public static DiyLayoutNode CloneNodeForNewWidgetInstances(DiyLayoutNode node)
        => CloneNodeCore(node, forkWidgetPreferenceScopes: true);

    private static DiyLayoutNode CloneNodeCore(DiyLayoutNode node, bool forkWidgetPreferenceScopes)
    {
        // A split that is missing either child fails this test and falls through to the container
        // branch, so it is copied as a container with its tabs rather than as a split.
        if (node.Type == DiyLayoutNode.NodeType.Split && node.FirstChild is not null && node.SecondChild is not null)
        {
            return DiyLayoutNode.CreateSplitFromChildren(
                node.Direction,
                CloneNodeCore(node.FirstChild, forkWidgetPreferenceScopes),
                CloneNodeCore(node.SecondChild, forkWidgetPreferenceScopes),
                node.SplitRatio);
        }

        var clone = DiyLayoutNode.CreateContainer();
        clone.MinPanelContentWidth = node.MinPanelContentWidth;

        foreach (var tab in node.Tabs)
        {
            // Each copy is a new DiyPanelTabEntry, so it gets its own runtime Id. JsonIgnore
            // members such as RuntimeTitle, DisplayRuntimeTitle and the badge fields are not
            // copied and start at their defaults.
            clone.Tabs.Add(new DiyPanelTabEntry
            {
                ContentKind = tab.ContentKind,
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
                HtmlContentHash = tab.HtmlContentHash,
                ContentRevision = tab.ContentRevision,
                ContentUpdatedAt = tab.ContentUpdatedAt,
                WebComponentKey = tab.WebComponentKey,
                WebComponentPropsJson = tab.WebComponentPropsJson,
                AutomationBindingId = tab.AutomationBindingId,
                AutomationBindingToken = tab.AutomationBindingToken,
                CanRegenerate = tab.CanRegenerate
            });
        }

        // Keeps the copied index inside the clone's tab range: with 3 tabs, 5 becomes 2 and -1
        // becomes 0. With no tabs, Math.Max keeps the upper bound at 0 instead of -1, so
        // Math.Clamp gets a valid range and returns 0.
        clone.ActiveTabIndex = Math.Clamp(node.ActiveTabIndex, 0, Math.Max(0, clone.Tabs.Count - 1));
        return clone;
    }
}

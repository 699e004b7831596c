/*
 * Builds the action controls in a panel header and tracks clicks on the panel menu. The ellipsis
 * button keeps one context menu and rebuilds its items on every click. The items come in this
 * order: overflow header actions, the default panel actions, then the widget's own items. After
 * the rebuild, each menu item with a header gets a click hook that reports its header path through
 * Cbas.ReportAction. The search button registers an overflow action that reads the button's live
 * tooltip and enabled state, so the overflow entry matches the visible button.
 */
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Collections;
using GalvaRia.Business;
using GalvaRia.Interface.Selection;
using GalvaRia.UI;

namespace GalvaRia.Product.DiyPage;

internal static class DiyPanelActionBuilder {
    private const string PanelMenuCbasPageName = "自定页";
    private const string PanelMenuCbasActionRoot = "面板菜单";
    private const string PanelMenuCbasHookedClass = "panel-menu-cbas-hooked";

    // 构建菜单按钮（凸出很多但只显示 ... 的菜单收进右键菜单）
    public static FxButton CreatePanelMenuButton(
        DiyLayoutNode node,
        PanelHeaderState panelHeaderState,
        PanelHeaderOverflowActionStore overflowActionStore,
        Func<List<object>> buildWidgetMenuItems,
        Action onRefresh,
        Action onMaximize,
        Action onTearOff,
        Action onRemove) {
        // The menu instance is created once per button and reused; only its items are replaced
        // when it opens.
        var contextMenu = CreatePanelContextMenu();

        return PanelHeaderActionButtonFactory.CreateIconButton(
            FigmaIconKeys.CommonEllipsis24,
            16,
            panelHeaderState.ShowMenuButton,
            true,
            1d,
            PanelMenuCbasActionRoot,
            onClick: btn => {
                // 动态重建菜单项，确保最新数据正确显示
                RebuildPanelMenuItems(contextMenu, node, overflowActionStore, buildWidgetMenuItems, onRefresh, onMaximize, onTearOff, onRemove, menuPlacementTarget: btn);
                // PlacementTarget is set before Open so the BottomEdgeAlignedLeft placement is
                // measured against this button.
                contextMenu.PlacementTarget = btn;
                contextMenu.Open(btn);
            });
    }

    // 构建搜索按钮（含点击回调 + 溢出菜单绑定）
    public static FxButton CreateSearchButton(
        DiyLayoutNode node,
        PanelHeaderState panelHeaderState,
        PanelHeaderController panelHeaderController,
        IPanelSecuritySearchController securitySearchController) {
        var (searchButtonContent, searchEnabled, searchTooltip) = panelHeaderController.GetSearchState(node, panelHeaderState);

        FxButton? searchButton = null;
        searchButton = PanelHeaderActionButtonFactory.CreateIconButton(
            FigmaIconKeys.CommonSearch24,
            14,
            panelHeaderState.ShowSearchButton,
            searchEnabled,
            searchEnabled ? 1d : 0.45d,
            searchTooltip,
            onClick: btn => HandleSearchClick(btn, btn));

        // The header falls back to "合约搜索" when the button has no tooltip; the enabled check reads
        // the button each time the overflow menu is rebuilt.
        PanelHeaderOverflowActionHost.SetAction(searchButton, new PanelHeaderOverflowAction(
            () => ToolTip.GetTip(searchButton!)?.ToString() ?? "合约搜索",
            placementTarget => HandleSearchClick(searchButton!, placementTarget),
            () => searchButton!.IsEnabled));

        // When the search button is hidden, any search open for this panel is closed and its
        // active widget is unbound, so nothing stays attached to a button that cannot be seen.
        if (!panelHeaderState.ShowSearchButton) {
            securitySearchController.Close(node.PanelId);
            securitySearchController.BindActiveWidget(node.PanelId, null);
        }

        return searchButton;

        // 更新搜索按钮状态并绑定 active widget
        void HandleSearchClick(FxButton btn, Control placementTarget) {
            // The state is recomputed from the node at click time instead of reusing the captured
            // panelHeaderState, so enablement and tooltip follow the panel's current widget.
            var state = panelHeaderController.CreateState(node);
            var (searchButtonContent, searchEnabled, searchTooltip) = panelHeaderController.GetSearchState(node, state);

            btn.IsEnabled = searchEnabled;
            btn.Opacity = searchEnabled ? 1d : 0.45d;
            ToolTip.SetTip(btn, searchTooltip);

            // The active widget is rebound even when search is disabled; the popup is only toggled
            // when search is enabled.
            securitySearchController.BindActiveWidget(node.PanelId, searchButtonContent);
            if (searchEnabled) {
                securitySearchController.Toggle(node.PanelId, placementTarget, searchButtonContent);
            }
        }
    }

    // 创建面板右键菜单（底边左对齐弹出 + 风格变体）
    internal static FxContextMenu CreatePanelContextMenu() => new() {
        Placement = PlacementMode.BottomEdgeAlignedLeft,
        Variant = FxContextMenuVariant.Panel,
    };

    // 创建菜单项（统一样式 + 点击事件）
    internal static MenuItem CreateMenuItem(string header, Action onClick, bool isEnabled = true) {
        var item = new FxMenuItem { Header = header, IsEnabled = isEnabled };
        item.Click += (_, _) => onClick.Invoke();
        return item;
    }

    // ---- 菜单构建细节 ----

    private static void RebuildPanelMenuItems(
        FxContextMenu contextMenu,
        DiyLayoutNode node,
        PanelHeaderOverflowActionStore overflowActionStore,
        Func<List<object>> buildWidgetMenuItems,
        Action onRefresh,
        Action onMaximize,
        Action onTearOff,
        Action onRemove,
        Control menuPlacementTarget) {
        // Items are cleared before anything is added, so repeated opens never duplicate entries.
        contextMenu.Items.Clear();
        var hasOverflowActions = AddOverflowMenuItems(contextMenu.Items, overflowActionStore.Entries, menuPlacementTarget) > 0;

        // widget 自定义菜单项
        var widgetItems = buildWidgetMenuItems();

        // A separator follows the overflow actions only if further items come after them.
        if (hasOverflowActions) {
            if (HasDefaultPanelMenuItems() || widgetItems.Count > 0) {
                contextMenu.Items.Add(CreateMenuSeparator());
            }
        }

        // 拆出/移除/刷新是默认菜单项
        contextMenu.Items.Add(CreateMenuItem($"刷新 {node.Title}", onRefresh));
        contextMenu.Items.Add(CreateMenuItem($"最大化 {node.Title}", onMaximize));
        // Pinned panels keep tear-off and remove visible but disabled.
        contextMenu.Items.Add(CreateMenuItem($"拆出 {node.Title}", onTearOff, !node.IsPinned));
        contextMenu.Items.Add(CreateMenuItem($"移除 {node.Title}", onRemove, !node.IsPinned));

        // widget 自定义项
        if (widgetItems.Count > 0) {
            contextMenu.Items.Add(CreateMenuSeparator());
            foreach (var item in widgetItems) {
                contextMenu.Items.Add(item);
            }
        }

        // Tracking is attached last so it covers overflow, default and widget items alike.
        AttachPanelMenuCbas(contextMenu.Items, node);
    }

    /// <summary>
    /// Returns how many actions were added; separators and null actions are not counted. A
    /// separator is emitted only just before the next real action, so leading and trailing
    /// separators are dropped and runs of them collapse. Trace for [sep, A, sep, sep, B, sep]: the
    /// first sep finds count 0 and leaves pending false; A is added (count 1); both middle seps set
    /// pending; B emits one separator and is added. The last sep never emits, giving A, separator,
    /// B and a return of 2.
    /// </summary>
    internal static int AddOverflowMenuItems(ItemCollection menuItems, IReadOnlyList<PanelHeaderOverflowMenuEntry> overflowEntries, Control menuPlacementTarget) {
        var addedActionCount = 0;
        var pendingSeparator = false;
        foreach (var entry in overflowEntries) {
            if (entry.IsSeparator) {
                pendingSeparator = addedActionCount > 0;
                continue;
            }

            var action = entry.Action;
            if (action == null) {
                continue;
            }

            if (pendingSeparator) {
                menuItems.Add(CreateMenuSeparator());
                pendingSeparator = false;
            }

            // CanInvoke is evaluated once, at build time, so the enabled state reflects the moment
            // the menu opens.
            menuItems.Add(CreateMenuItem(action.Header, () => action.Invoke(menuPlacementTarget), action.CanInvoke()));
            addedActionCount++;
        }

        return addedActionCount;
    }

    // 分割线（Divider08）
    internal static Separator CreateMenuSeparator() {
        var separator = new Separator();
        SeparatorExtension.SetBackgroundKey(separator, "Brush.Divider08");
        return separator;
    }

    private static bool HasDefaultPanelMenuItems() {
        return true;
    }

    private static void AttachPanelMenuCbas(ItemCollection menuItems, DiyLayoutNode node) {
        foreach (var item in menuItems) {
            // Each top-level item starts with an empty path; separators and other non-MenuItem
            // entries are skipped inside.
            AttachPanelMenuItemCbas(item, node, []);
        }
    }

    private static void AttachPanelMenuItemCbas(object? item, DiyLayoutNode node, IReadOnlyList<string> parentPath) {
        if (item is not MenuItem menuItem) {
            return;
        }

        var header = NormalizeMenuHeader(menuItem.Header);
        var actionPath = new List<string>(parentPath);
        // A blank header adds no segment, but its children still inherit the parent path. An item
        // whose path ends up empty gets no hook of its own.
        if (!string.IsNullOrWhiteSpace(header)) {
            actionPath.Add(header);
        }

        if (actionPath.Count > 0) {
            EnsurePanelMenuClickTracked(menuItem, node, actionPath);
        }

        var childItems = menuItem.Items;
        // Submenus are walked recursively. For example, a widget item "导出" with child "CSV" tracks
        // the child as [导出, CSV].
        if (childItems is { Count: > 0 }) {
            foreach (var childItem in childItems) {
                AttachPanelMenuItemCbas(childItem, node, actionPath);
            }
        }
    }

    private static void EnsurePanelMenuClickTracked(MenuItem menuItem, DiyLayoutNode node, IReadOnlyList<string> actionPath) {
        // The class marker stops an item instance that is already hooked, such as a reused widget
        // item, from getting a second reporting handler on a later rebuild.
        if (menuItem.Classes.Contains(PanelMenuCbasHookedClass)) {
            return;
        }

        menuItem.Classes.Add(PanelMenuCbasHookedClass);
        // The path is copied into an array so the handler keeps its own fixed path.
        var pathSnapshot = actionPath.ToArray();
        menuItem.Click += (_, _) => ReportPanelMenuClick(node, pathSnapshot);
    }

    private static void ReportPanelMenuClick(DiyLayoutNode node, IReadOnlyList<string> menuPath) {
        // The reported path is root, owner, then menu headers, e.g. [面板菜单, owner, 导出, CSV] under
        // the page name 自定页.
        List<string> actionPath = [PanelMenuCbasActionRoot, ResolvePanelMenuOwner(node)];
        actionPath.AddRange(menuPath);
        Cbas.ReportAction(PanelMenuCbasPageName, actionPath.ToArray());
    }

    private static string ResolvePanelMenuOwner(DiyLayoutNode node) {
        // The owner is the trimmed title if there is one, otherwise the widget key (not trimmed),
        // otherwise the literal 面板.
        if (!string.IsNullOrWhiteSpace(node.Title)) {
            return node.Title.Trim();
        }

        if (!string.IsNullOrWhiteSpace(node.WidgetKey)) {
            return node.WidgetKey;
        }

        return "面板";
    }

    /// <summary>
    /// Headers are matched as string, as TextBlock text, or through ToString, and are always
    /// trimmed. A null header becomes empty, so it adds no path segment.
    /// </summary>
    private static string NormalizeMenuHeader(object? header) {
        return header switch {
            string text => text.Trim(),
            TextBlock textBlock => textBlock.Text?.Trim() ?? string.Empty,
            _ => header?.ToString()?.Trim() ?? string.Empty,
        };
    }
}

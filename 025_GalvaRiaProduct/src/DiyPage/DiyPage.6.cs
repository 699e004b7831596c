/*
 * Builds and wires the header and runtime parts of each DIY panel: title and quote overlays, the
 * top-right overlay, group-linkage and security-search controls, and the panel context menu. It
 * also swaps or activates a panel's tabs and widgets, and handles height requests coming from the
 * active widget. Most tab and widget changes follow the same order: reset transient state, dispose
 * the cached widget, then RefreshPanel. If RefreshPanel returns false, the whole page topology is
 * rebuilt through DiyTabTopologyCoordinator instead. Per-panel bindings are stored in dictionaries
 * keyed by PanelId. Each Bind method first calls its Unbind counterpart, so a panel never holds
 * two subscriptions of the same kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Business;
using GalvaRia.Model;
using GalvaRia.ServiceBase;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Interface.Pages;
using DataGridSortDirection = Avalonia.Controls.DataGridSortDirection;
using SelectionChangedEventArgs = Avalonia.Controls.SelectionChangedEventArgs;

namespace GalvaRia.Product.DiyPage;

public partial class DiyPage : UserControl, IDiyPage, IPanelGroupSecuritySelectionHost
{
    /// <summary>
    /// Picks the header title content for a panel. If the page shows quotes in the header, the
    /// widget's own overlay is used when it offers one; otherwise a PanelSecurityQuoteOverlay is
    /// built around the widget. On any other page it falls back to the fixed-page overlay, which
    /// may return null.
    /// </summary>
    private Control CreatePanelTitleOverlay(DiyLayoutNode node, Control activeWidget)
    {
        // The cast to ISecuritySettable on the last line is only reached when
        // ShouldDisplayRuntimeQuoteInHeader has already confirmed the widget implements it.
        if (!ShouldDisplayRuntimeQuoteInHeader(node, activeWidget))
        {
            return CreateFixedPagePanelTitleOverlay(node, activeWidget);
        }

        if (activeWidget is IDiyPanelTitleProvider headerTitleProvider)
        {
            // The host takes over showing the title, so the widget is told not to render it as
            // well.
            headerTitleProvider.IsRuntimeTitleDisplayedByHost = true;
        }

        if (activeWidget is IDiyPanelTitleOverlayProvider overlayProvider)
        {
            var providedOverlay = overlayProvider.GetPanelTitleOverlay();
            if (providedOverlay != null)
            {
                // The overlay may still be attached to the widget's own panel. It is detached
                // first, because an Avalonia control can have only one parent and must be removed
                // before the header hosts it.
                if (providedOverlay.Parent is Panel overlayOwner)
                {
                    overlayOwner.Children.Remove(providedOverlay);
                }

                return providedOverlay;
            }
        }

        return new GalvaRia.CompositeControl.PanelSecurityQuoteOverlay(
            (ISecuritySettable)activeWidget);
    }

    /// <summary>
    /// Returns null unless the page is not a custom page, the runtime title belongs in the header,
    /// and the widget can supply an overlay. Null means the header shows no title overlay for this
    /// panel.
    /// </summary>
    private Control? CreateFixedPagePanelTitleOverlay(DiyLayoutNode node, Control activeWidget)
    {
        // 只有服务端固定页的运行时标题才显示在面板头部左侧。
        // DIY 页和创新板等自定义页面必须保留 Widget 自己的标题内容。
        if (_options.IsCustomPage ||
            !ShouldDisplayRuntimeTitleInHeader(node) ||
            activeWidget is not IDiyPanelTitleOverlayProvider overlayProvider)
        {
            return null;
        }

        if (activeWidget is IDiyPanelTitleProvider headerTitleProvider)
        {
            headerTitleProvider.IsRuntimeTitleDisplayedByHost = true;
        }

        var providedOverlay = overlayProvider.GetPanelTitleOverlay();
        if (providedOverlay == null)
        {
            return null;
        }

        // Same detach-before-reuse step as the quote path, so the overlay can be re-parented into
        // the header.
        if (providedOverlay.Parent is Panel overlayOwner)
        {
            overlayOwner.Children.Remove(providedOverlay);
        }

        return providedOverlay;
    }

    /// <summary>
    /// A widget qualifies only when it can take a security and its type is outside the
    /// "GalvaRia.Trade.Widgets" namespace. A type with no namespace is compared as an empty string,
    /// which never matches that prefix. Finally, the active widget key must not be in
    /// QuoteTitleBlockedWidgetKeys.
    /// </summary>
    private bool ShouldDisplayRuntimeQuoteInHeader(DiyLayoutNode node, Control activeWidget)
    {
        // 仅自定义页显示标题行情，固定页保留各 Widget 自己的标题管理。
        if (!_options.IsCustomPage ||
            activeWidget is not ISecuritySettable ||
            (activeWidget.GetType().Namespace ?? string.Empty)
                .StartsWith("GalvaRia.Trade.Widgets", StringComparison.Ordinal))
        {
            return false;
        }

        var widgetKey = ResolveActiveWidgetKey(node);
        return !QuoteTitleBlockedWidgetKeys.Contains(widgetKey);
    }

    /// <summary>
    /// With no tabs, the node's own WidgetKey is used. Otherwise the active index is clamped into
    /// range: ActiveTabIndex 5 with 3 tabs reads tab 2, and -1 reads tab 0. A null key becomes an
    /// empty string.
    /// </summary>
    private static string ResolveActiveWidgetKey(DiyLayoutNode node)
    {
        if (node.Tabs.Count == 0)
        {
            return node.WidgetKey ?? string.Empty;
        }

        var activeIndex = Math.Clamp(node.ActiveTabIndex, 0, node.Tabs.Count - 1);
        return node.Tabs[activeIndex].WidgetKey ?? string.Empty;
    }

    /// <summary>
    /// Only widgets that contribute to the panel menu can add a top-right overlay. The overlay is
    /// detached from any previous parent before the header takes it.
    /// </summary>
    private Control? CreatePanelTopRightOverlay(
        DiyPageTabData tabData,
        DiyLayoutNode node,
        Control activeWidget)
    {
        if (activeWidget is not IDiyPanelMenuContributor contributor)
        {
            return null;
        }

        var context = CreatePanelMenuContext(tabData, node);
        var overlay = contributor.GetPanelTopRightOverlay(context);
        if (overlay?.Parent is Panel overlayOwner)
        {
            overlayOwner.Children.Remove(overlay);
        }

        return overlay;
    }

    /// <summary>
    /// The linkage callback syncs the group node against its cached widget, creating the widget on
    /// demand when none is cached. This means a group change can instantiate a widget that has not
    /// been shown yet.
    /// </summary>
    private Border CreateGroupLinkageButton(
        int layoutScopeHashCode,
        DiyLayoutNode node,
        Control tabsPanel,
        Action refreshTabHeaders,
        PanelHeaderState panelHeaderState)
    {
        return DiyPanelHeaderBuilder.CreateGroupLinkageBadge(
            node,
            tabsPanel,
            refreshTabHeaders,
            panelHeaderState,
            groupNode => _panelLinkageController.Sync(
                layoutScopeHashCode,
                groupNode,
                groupNode.CachedWidget ?? ResolveOrCreateWidget(groupNode)),
            GetThemeBrush,
            GetGroupBrush);
    }

    private FxButton CreateSecuritySearchButton(DiyLayoutNode node, PanelHeaderState panelHeaderState)
    {
        return DiyPanelActionBuilder.CreateSearchButton(
            node,
            panelHeaderState,
            _panelHeaderController,
            _panelSecuritySearchController);
    }

    private Control? CreateHeaderSecuritySearchBox(
        DiyLayoutNode node,
        PanelHeaderState panelHeaderState,
        Control? titleOverlayContent)
    {
        if (!panelHeaderState.ShowSearchButton)
        {
            return null;
        }

        return new PanelHeaderSecuritySearchBox(
            node,
            panelHeaderState,
            _panelHeaderController,
            _panelSecuritySearchController,
            ResolveRuntimePanelTitle(node),
            titleOverlayContent);
    }

    /// <summary>
    /// Floating panels get a fresh header state on every call, so each floating helper below works
    /// from its own state object.
    /// </summary>
    internal PanelHeaderState CreateFloatingHeaderState(DiyLayoutNode node)
        => _panelHeaderController.CreateState(node);

    /// <summary>
    /// Passes an empty refresh action, so changing the group from a floating header does not
    /// rebuild any tab headers.
    /// </summary>
    internal Border CreateFloatingGroupButton(DiyLayoutNode node, Control tabsPanel)
        => CreateGroupLinkageButton(
            GetLayoutScopeHashCode(node),
            node,
            tabsPanel,
            () => { },
            CreateFloatingHeaderState(node));

    internal FxButton CreateFloatingSearchButton(DiyLayoutNode node)
        => CreateSecuritySearchButton(node, CreateFloatingHeaderState(node));

    /// <summary>
    /// Mirrors CreateHeaderSecuritySearchBox, but builds the title overlay from the freshly created
    /// state's active widget instead of taking it as an argument.
    /// </summary>
    internal Control? CreateFloatingHeaderSearchBox(DiyLayoutNode node)
    {
        var state = CreateFloatingHeaderState(node);
        if (!state.ShowSearchButton)
        {
            return null;
        }

        var titleOverlay = CreatePanelTitleOverlay(node, state.ActiveWidget);
        return new PanelHeaderSecuritySearchBox(
            node,
            state,
            _panelHeaderController,
            _panelSecuritySearchController,
            ResolveRuntimePanelTitle(node),
            titleOverlay);
    }

    /// <summary>
    /// A null widget only clears transient state. Otherwise the widget is cached on the node and
    /// receives the same linkage, registration and provider bindings that docked panels get in
    /// CreateWidgetContentArea.
    /// </summary>
    internal void SyncFloatingPanelRuntime(DiyLayoutNode node, Control? widget)
    {
        if (widget == null)
        {
            ResetPanelTransientState(node);
            return;
        }

        node.CachedWidget = widget;
        _panelLinkageController.Sync(GetLayoutScopeHashCode(node), node, widget);
        RegisterPanelActiveWidget(node.PanelId, widget);
        BindPanelTitleProvider(node, widget);
        BindPanelHeightRequestProvider(node, widget);
        BindPanelHeightAdjustmentProvider(node, widget);
        _panelSecuritySearchController.BindActiveWidget(node.PanelId, widget);
    }

    /// <summary>
    /// With tabs, the active index is clamped the same way as in ResolveActiveWidgetKey. With no
    /// tabs, the node title is returned unchanged.
    /// </summary>
    internal string ResolveRuntimePanelTitle(DiyLayoutNode node)
    {
        if (node.Tabs.Count == 0)
        {
            return node.Title;
        }

        var activeIndex = Math.Clamp(node.ActiveTabIndex, 0, node.Tabs.Count - 1);
        return ResolveRuntimeTabTitle(node, activeIndex);
    }

    internal string ResolveRuntimeTabTitle(DiyLayoutNode node, int index)
    {
        // An out-of-range index, or a node with no tabs, falls back to the node title instead of
        // throwing.
        if (node.Tabs.Count == 0 || index < 0 || index >= node.Tabs.Count)
        {
            return node.Title;
        }

        var tab = node.Tabs[index];
        if (!ShouldDisplayRuntimeTitleInHeader(node))
        {
            // 自定义页的标题由 Widget 自己渲染；这里不能再用默认名称覆盖 Widget 初始化的标题，
            // 也不能误用上一次页面留下的行情标题。
            return DiyWidgetCatalog.ResolveDisplayTitle(tab.Title, tab.WidgetKey);
        }

        // A runtime title that is blank or whitespace is treated as absent, and the catalog
        // display title is used in its place.
        return string.IsNullOrWhiteSpace(tab.RuntimeTitle)
            ? DiyWidgetCatalog.ResolveDisplayTitle(tab.Title, tab.WidgetKey)
            : tab.RuntimeTitle;
    }

    internal void ResetFloatingPanelRuntime(DiyLayoutNode node)
        => ResetPanelTransientState(node);

    private List<object> CreatePanelContextMenuItems(
        DiyPageTabData tabData,
        DiyLayoutNode node,
        Control? activeWidget)
    {
        // The menu builder receives a context whose callbacks capture this tab and node, so menu
        // actions act on the panel the menu was opened from.
        var context = CreatePanelMenuContext(tabData, node);
        return _panelMenuBuilder.Build(activeWidget, context);
    }

    private DiyPanelMenuContext CreatePanelMenuContext(DiyPageTabData tabData, DiyLayoutNode node)
    {
        return new DiyPanelMenuContext
        {
            PanelId = node.PanelId,
            PanelTitle = node.Title,
            WidgetKey = node.WidgetKey ?? string.Empty,
            GroupName = node.GroupName,
            StorageKey = _storageKey,
            IsCustomPage = _options.IsCustomPage,
            PanelTabCount = node.Tabs.Count,
            RequestRefresh = () =>
            {
                // Tries a local panel refresh first. When that returns false, the whole tab's
                // topology is rebuilt.
                if (!RefreshPanel(node, refreshHeader: true))
                {
                    DiyTabTopologyCoordinator.Refresh(tabData, ApplyPagePolicy);
                }
            },
            ReplaceCurrentWidget = (widgetKey, title) =>
                ReplaceCurrentPanelWidget(tabData, node, widgetKey, title)
        };
    }

    /// <summary>
    /// Swaps the widget in the active tab of a panel for another widget key and title. It is a
    /// no-op when the panel is no longer live, has no tabs, or the key is blank. It is also a no-op
    /// when both the key (case-insensitive) and the trimmed title (exact) already match.
    /// </summary>
    private void ReplaceCurrentPanelWidget(
        DiyPageTabData tabData,
        DiyLayoutNode node,
        string widgetKey,
        string title)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // Calls from other threads are re-posted to the UI thread and re-run there, so every
            // check below happens on the UI thread.
            Dispatcher.UIThread.Post(
                () => ReplaceCurrentPanelWidget(tabData, node, widgetKey, title));
            return;
        }

        if (!IsPanelRuntimeAlive(tabData, node) || node.Tabs.Count == 0 || string.IsNullOrWhiteSpace(widgetKey))
        {
            return;
        }

        var tabIndex = Math.Clamp(node.ActiveTabIndex, 0, node.Tabs.Count - 1);
        var current = node.Tabs[tabIndex];
        // A blank title is replaced by the catalog display name for the new key, so a tab never
        // ends up with an empty title.
        var normalizedTitle = string.IsNullOrWhiteSpace(title)
            ? DiyWidgetCatalog.GetDisplayName(widgetKey)
            : title.Trim();
        if (string.Equals(current.WidgetKey, widgetKey, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(current.Title, normalizedTitle, StringComparison.Ordinal))
        {
            return;
        }

        // Captures the config while the node still holds the outgoing widget, so any config worth
        // keeping is stored before the key changes.
        CaptureWidgetConfig(node);
        var preserveWidgetConfig =
            ShouldPreserveWidgetConfigOnReplacement(current.WidgetKey, widgetKey);
        current.WidgetKey = widgetKey;
        current.Title = normalizedTitle;
        if (!preserveWidgetConfig)
        {
            current.WidgetConfigJson = null;
        }

        // The old runtime title belonged to the old widget. Clearing it makes
        // ResolveRuntimeTabTitle fall back to the catalog title until the new widget reports its
        // own.
        current.RuntimeTitle = string.Empty;
        // Transient state is reset before the widget is disposed, and both happen before
        // RefreshPanel, so the refresh has to create the new widget.
        ResetPanelTransientState(node);
        DisposeCachedWidget(node);

        if (!RefreshPanel(node, refreshHeader: true))
        {
            DiyTabTopologyCoordinator.Refresh(tabData, ApplyPagePolicy);
        }

        // Saving comes last, so the stored layout holds the new key, the new title and the kept or
        // cleared config.
        SaveLayout();
    }

    /// <summary>
    /// Config survives only between the two option profit chart keys. Buy to sell keeps
    /// WidgetConfigJson; buy to any other widget clears it.
    /// </summary>
    private static bool ShouldPreserveWidgetConfigOnReplacement(
        string currentWidgetKey,
        string targetWidgetKey)
        => IsOptionProfitChartWidget(currentWidgetKey) &&
           IsOptionProfitChartWidget(targetWidgetKey);

    private static bool IsOptionProfitChartWidget(string widgetKey)
        => string.Equals(widgetKey, WidgetKeys.OptionBuyProfitChart, StringComparison.OrdinalIgnoreCase) ||
           string.Equals(widgetKey, WidgetKeys.OptionSellProfitChart, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 用新的标签列表整体替换当前页固定面板的所有标签，并保留面板的布局身份。
    /// </summary>
    internal bool ReplacePinnedPanelTabs(IReadOnlyList<DiyPanelTabEntry> newTabs)
    {
        // Off the UI thread the work is queued and false is returned right away. That false means
        // the call was posted, not that it failed.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => ReplacePinnedPanelTabs(newTabs));
            return false;
        }

        if (newTabs == null || newTabs.Count == 0)
        {
            return false;
        }

        var tabData = GetSelectedTabData();
        // Only the first pinned container in enumeration order is targeted.
        var pinnedNode = tabData?.Root.EnumerateContainers()
            .FirstOrDefault(node => node.IsPinned);
        if (tabData == null || pinnedNode == null)
        {
            return false;
        }

        ResetPanelTransientState(pinnedNode);
        DisposeCachedWidget(pinnedNode);
        // The old widget is disposed before the tab list is replaced. Activation then restarts at
        // the first new tab.
        pinnedNode.Tabs.Clear();
        pinnedNode.Tabs.AddRange(newTabs);
        pinnedNode.ActiveTabIndex = 0;

        if (!RefreshPanel(pinnedNode, refreshHeader: true))
        {
            DiyTabTopologyCoordinator.Refresh(tabData, ApplyPagePolicy);
        }

        SaveLayout();
        return true;
    }

    /// <summary>
    /// Searches every container in enumeration order, and the first tab whose key matches
    /// (case-insensitive) wins. If that tab is already active, true is returned without rebuilding
    /// the panel.
    /// </summary>
    internal bool TryActivateCurrentPanelTabByWidgetKey(
        string widgetKey,
        bool restoreSecurityAfterTabChanged = true)
    {
        if (string.IsNullOrWhiteSpace(widgetKey))
        {
            return false;
        }

        var tabData = GetSelectedTabData();
        if (tabData == null)
        {
            return false;
        }

        foreach (var node in tabData.Root.EnumerateContainers())
        {
            var tabIndex = node.Tabs.FindIndex(tab =>
                string.Equals(tab.WidgetKey, widgetKey, StringComparison.OrdinalIgnoreCase));
            if (tabIndex >= 0)
            {
                if (node.ActiveTabIndex == tabIndex)
                {
                    return true;
                }

                ActivatePanelTab(tabData, node, tabIndex, restoreSecurityAfterTabChanged);
                return true;
            }
        }

        return false;
    }

    internal bool TryActivatePinnedPanelTabByTitle(
        string title,
        bool restoreSecurityAfterTabChanged = true)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return false;
        }

        var tabData = GetSelectedTabData();
        var pinnedNode = tabData?.Root.EnumerateContainers()
            .FirstOrDefault(node => node.IsPinned);
        if (tabData == null || pinnedNode == null)
        {
            return false;
        }

        // Titles are matched exactly with ordinal comparison, so case or whitespace differences
        // make no match.
        var tabIndex = pinnedNode.Tabs.FindIndex(tab =>
            string.Equals(tab.Title, title, StringComparison.Ordinal));
        if (tabIndex < 0)
        {
            return false;
        }

        if (pinnedNode.ActiveTabIndex != tabIndex)
        {
            ActivatePanelTab(tabData, pinnedNode, tabIndex, restoreSecurityAfterTabChanged);
        }

        return true;
    }

    /// <summary>
    /// 设置当前页固定面板的当前标的。
    /// </summary>
    internal bool TryApplyPinnedPanelSecuritySelection(Security security)
    {
        if (Security.IsNullOrBad(security))
        {
            return false;
        }

        var tabData = GetSelectedTabData();
        var pinnedNode = tabData?.Root.EnumerateContainers()
            .FirstOrDefault(node => node.IsPinned);
        if (pinnedNode == null)
        {
            return false;
        }

        if ((pinnedNode.CachedWidget ?? ResolveOrCreateWidget(pinnedNode)) is not ISecuritySettable widget)
        {
            return false;
        }

        widget.security = security;
        return true;
    }

    /// <summary>
    /// Finds the first panel whose active tab has the given widget key and whose widget exposes a
    /// one-argument OnPeriodChanged method. It calls that method through reflection with an
    /// argument whose Period property is set to the trimmed period key. Panels that fail any step
    /// are skipped, and the loop moves on to the next one.
    /// </summary>
    internal bool TryApplyCurrentPanelTabPeriodByWidgetKey(string widgetKey, string periodKey)
    {
        if (string.IsNullOrWhiteSpace(widgetKey) ||
            string.IsNullOrWhiteSpace(periodKey))
        {
            return false;
        }

        var tabData = GetSelectedTabData();
        if (tabData == null)
        {
            return false;
        }

        foreach (var node in tabData.Root.EnumerateContainers())
        {
            if (node.Tabs.Count == 0)
            {
                continue;
            }

            var activeIndex = Math.Clamp(node.ActiveTabIndex, 0, node.Tabs.Count - 1);
            var activeTab = node.Tabs[activeIndex];
            if (!string.Equals(activeTab.WidgetKey, widgetKey, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!LinkageControlResolver.TryResolveMethod(
                    node.CachedWidget ?? ResolveOrCreateWidget(node),
                    "OnPeriodChanged",
                    parameterCount: 1,
                    out var control,
                    out var method) ||
                control is null ||
                method is null)
            {
                continue;
            }

            var parameterInfos = method.GetParameters();
            if (parameterInfos.Length != 1)
            {
                continue;
            }

            var parameterType = parameterInfos[0].ParameterType;
            // The argument is built through its parameterless constructor. If creation yields
            // null, this panel is skipped.
            var parameterValue = Activator.CreateInstance(parameterType);
            if (parameterValue == null)
            {
                continue;
            }

            // The property must exist and be writable; a getter-only Period skips the panel.
            var periodProperty = parameterType.GetProperty("Period");
            if (periodProperty is not { CanWrite: true })
            {
                continue;
            }

            periodProperty.SetValue(
                parameterValue,
                periodKey.Trim(),
                null);
            method.Invoke(
                control,
                new[] { parameterValue });
            // Stops after the first successful invoke, so at most one panel receives the period
            // change.
            return true;
        }

        return false;
    }

    private void ActivatePanelTab(
        DiyPageTabData tabData,
        DiyLayoutNode node,
        int idx,
        bool restoreSecurityAfterTabChanged = true)
    {
        // The previous key and full-page status are read before the command runs, so they describe
        // the tab being left.
        var previousWidgetKey = node.WidgetKey ?? string.Empty;
        var previousFullPageCandidate = _options.ShouldPresentPanelAsFullPage?.Invoke(node) ?? false;
        if (!_layoutCommands.Apply(new SetActivePanelTabCommand(node, idx)).Succeeded)
        {
            return;
        }

        // Same teardown order as a widget replacement, so the refresh creates the widget for the
        // newly active tab.
        ResetPanelTransientState(node);
        DisposeCachedWidget(node);
        var refreshed = RefreshPanel(node, refreshHeader: true);
        if (!refreshed)
        {
            DiyTabTopologyCoordinator.Refresh(tabData, ApplyPagePolicy);
        }
        if (restoreSecurityAfterTabChanged)
        {
            // The flag tells the restore step whether the local refresh worked or the topology
            // fallback ran.
            RestoreSecurityAfterPanelTabChanged(node, previousWidgetKey, refreshed);
        }

        // The layout surface re-renders only when the full-page decision actually flips between
        // the old and the new tab.
        var currentFullPageCandidate = _options.ShouldPresentPanelAsFullPage?.Invoke(node) ?? false;
        if (previousFullPageCandidate != currentFullPageCandidate)
        {
            tabData.LayoutSurface.RefreshPresentation();
        }
    }

    private void RestoreSecurityAfterPanelTabChanged(
        DiyLayoutNode node,
        string previousWidgetKey,
        bool panelRefreshed)
    {
        // Applies only on the fixed page whose storage key is "futures_contract". Everywhere else
        // nothing is restored.
        if (!ShouldRestoreSecurityAfterLeavingOptionTab())
        {
            return;
        }

        var nextWidgetKey = node.WidgetKey ?? string.Empty;
        if (panelRefreshed)
        {
            _panelLinkageController.RestoreSecurityAfterLeavingOptionTab(
                node,
                previousWidgetKey,
                nextWidgetKey);
            return;
        }

        // 兜底刷新路径已经重建当前面板。若要恢复证券，只能回放一次，
        // 避免新旧 Widget 同时收到同一次标签离开事件。
        Dispatcher.UIThread.Post(
            () =>
            {
                // The deferred restore is dropped if the panel has since left _panelControls or
                // its widget key has changed, so it never reaches a different widget.
                if (!_panelControls.ContainsKey(node) ||
                    !string.Equals(node.WidgetKey, nextWidgetKey, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                _panelLinkageController.RestoreSecurityAfterLeavingOptionTab(
                    node,
                    previousWidgetKey,
                    nextWidgetKey);
            },
            DispatcherPriority.Loaded);
    }

    private bool ShouldRestoreSecurityAfterLeavingOptionTab()
        => !_options.IsCustomPage &&
           string.Equals(_options.StorageKey, "futures_contract", StringComparison.Ordinal);

    /// <summary>
    /// A panel is live only if its tab is still open and its registered state still points to that
    /// same tab instance, not merely to an equal one.
    /// </summary>
    private bool IsPanelRuntimeAlive(DiyPageTabData tabData, DiyLayoutNode node)
        => _tabs.Contains(tabData) &&
           _panelControls.TryGetValue(node, out var state) &&
           ReferenceEquals(state.Tab, tabData);

    private void ClosePanelTab(DiyPageTabData tabData, DiyLayoutNode node, int idx)
    {
        // Cleanup and refresh run only when the close command succeeds. A rejected close leaves
        // the panel untouched.
        if (_layoutCommands.Apply(new ClosePanelTabCommand(node, idx)).Succeeded)
        {
            ResetPanelTransientState(node);
            DisposeCachedWidget(node);
            if (!RefreshPanel(node, refreshHeader: true))
            {
                DiyTabTopologyCoordinator.Refresh(tabData, ApplyPagePolicy);
            }
        }
    }

    /// <summary>
    /// The container resolves the widget lazily, syncs group linkage, then binds the registration
    /// and providers. The last callback resets transient state.
    /// </summary>
    private Control CreateWidgetContentArea(
        DiyPageTabData tabData,
        DiyLayoutNode node)
    {
        return DiyPanelContentBuilder.CreateWidgetContainer(
            node,
            () => ResolveOrCreateWidget(node),
            widget => _panelLinkageController.Sync(tabData.LayoutScopeHashCode, node, widget),
            widget =>
            {
                RegisterPanelActiveWidget(node.PanelId, widget);
                BindPanelTitleProvider(node, widget);
                BindPanelHeightRequestProvider(node, widget);
                BindPanelHeightAdjustmentProvider(node, widget);
                _panelSecuritySearchController.BindActiveWidget(node.PanelId, widget);
            },
            () => ResetPanelTransientState(node));
    }

    private void RegisterPanelActiveWidget(Guid panelId, Control activeWidget)
    {
        // 登记 active control 到面板 ID 的映射，运行时即可跟随 DIY Tab 切换。
        _activeWidgetPanelMap.Add(activeWidget, panelId);
    }

    private void BindPanelTitleProvider(DiyLayoutNode node, Control activeWidget)
    {
        // Any earlier binding for this panel is removed first, so re-binding after a tab switch
        // does not leave a second handler subscribed.
        UnbindPanelTitleProvider(node.PanelId);
        if (activeWidget is not IDiyPanelTitleProvider provider)
        {
            // Widgets without a title provider clear the runtime title, so a title left by the
            // previous widget is not shown.
            ApplyPanelRuntimeTitle(node, string.Empty);
            return;
        }

        // 自定义页的标题由 Widget 自己渲染。为避免标题头重复显示同一个标题，
        // 绑定时按页面类型决定是否由宿主展示标题。
        provider.IsRuntimeTitleDisplayedByHost = ShouldDisplayRuntimeTitleInHeader(node);

        // The handler is kept in a local variable and stored, so exactly this delegate can be
        // unsubscribed later.
        Action<string> handler = title => ApplyPanelRuntimeTitle(node, title);
        _panelTitleProviders[node.PanelId] = (provider, handler);
        provider.TitleChanged += handler;
        // Applies the current title straight away instead of waiting for the first TitleChanged
        // event.
        ApplyPanelRuntimeTitle(node, provider.CurrentTitle);
    }

    private void UnbindPanelTitleProvider(Guid panelId)
    {
        if (!_panelTitleProviders.Remove(
                panelId,
                out (IDiyPanelTitleProvider Provider, Action<string> Handler) binding))
        {
            return;
        }

        // 面板复用或销毁时恢复宿主标题展示，避免关闭自定义页后仍影响其他 Widget。
        binding.Provider.IsRuntimeTitleDisplayedByHost = true;
        binding.Provider.TitleChanged -= binding.Handler;
    }

    private void BindPanelHeightRequestProvider(DiyLayoutNode node, Control activeWidget)
    {
        // Replacing a binding also drops the old expansion snapshot through the unbind step.
        UnbindPanelHeightRequestProvider(node.PanelId);
        if (activeWidget is not IDiyPanelHeightRequestProvider provider)
        {
            return;
        }

        EventHandler<DiyPanelHeightRequestEventArgs> expandHandler = (_, args) =>
            HandlePanelHeightExpandRequest(node, activeWidget, provider, args);
        EventHandler restoreHandler = (_, _) =>
            HandlePanelHeightRestoreRequest(node, provider);
        _panelHeightRequestBindings[node.PanelId] = new PanelHeightRequestBinding(
            provider,
            expandHandler,
            restoreHandler);
        provider.ExpandHeightRequested += expandHandler;
        provider.RestoreHeightRequested += restoreHandler;
    }

    private void UnbindPanelHeightRequestProvider(Guid panelId)
    {
        if (!_panelHeightRequestBindings.Remove(panelId, out var binding))
        {
            return;
        }

        // The snapshot is discarded, and the provider is told NotHandled, so a widget that is
        // unbound does not wait for a result.
        _panelHeightExpansionSnapshots.Remove(panelId);
        binding.Provider.ExpandHeightRequested -= binding.ExpandHandler;
        binding.Provider.RestoreHeightRequested -= binding.RestoreHandler;
        binding.Provider.ApplyHeightRequestResult(
            DiyPanelHeightRequestResult.NotHandled);
    }

    private void BindPanelHeightAdjustmentProvider(DiyLayoutNode node, Control activeWidget)
    {
        UnbindPanelHeightAdjustmentProvider(node.PanelId);
        if (activeWidget is not IDiyPanelHeightAdjustmentProvider provider)
        {
            return;
        }

        EventHandler<DiyPanelHeightAdjustmentEventArgs> adjustHandler = (_, args) =>
            HandlePanelHeightAdjustmentRequest(node, provider, args);
        _panelHeightAdjustmentBindings[node.PanelId] = new PanelHeightAdjustmentBinding(
            provider,
            adjustHandler);
        provider.HeightAdjustmentRequested += adjustHandler;
    }

    private void UnbindPanelHeightAdjustmentProvider(Guid panelId)
    {
        if (!_panelHeightAdjustmentBindings.Remove(
                panelId,
                out var binding))
        {
            return;
        }

        binding.Provider.HeightAdjustmentRequested -= binding.AdjustHandler;
        binding.Provider.ApplyHeightAdjustmentResult(
            DiyPanelHeightAdjustmentResult.NotHandled);
    }

    /// <summary>
    /// Grows the pane by the gap between the desired content height and the widget's current
    /// height. For example, desired 420 and bounds 300 request an increase of 120. A gap of 0.5 or
    /// less, such as 300.3 against 300, reports Applied without touching the layout.
    /// </summary>
    private void HandlePanelHeightExpandRequest(
        DiyLayoutNode node,
        Control activeWidget,
        IDiyPanelHeightRequestProvider provider,
        DiyPanelHeightRequestEventArgs args)
    {
        if (!_panelControls.TryGetValue(node, out var state))
        {
            // A panel not in _panelControls has no layout surface to adjust, so the request is
            // declined.
            provider.ApplyHeightRequestResult(DiyPanelHeightRequestResult.NotHandled);
            return;
        }

        const double headerHeight = 0;
        var currentTotalHeight = Math.Max(headerHeight, activeWidget.Bounds.Height);
        var requestedHeightIncrease = Math.Max(0, args.DesiredContentHeight - currentTotalHeight);
        if (requestedHeightIncrease <= 0.5)
        {
            provider.ApplyHeightRequestResult(DiyPanelHeightRequestResult.Applied);
            return;
        }

        var result = state.Tab.LayoutSurface.TryAdjustPaneHeight(
            node,
            requestedHeightIncrease,
            out var snapshot);
        // A snapshot is stored whenever the surface returns one, even when the result is
        // Constrained, so a later restore can roll back a partial change.
        if (snapshot != null)
        {
            // 记录调整前的高度快照，收到恢复请求时再按相同尺寸恢复。
            _panelHeightExpansionSnapshots[node.PanelId] = snapshot;
        }

        // Any result other than Applied or Constrained is reported to the widget as Constrained.
        provider.ApplyHeightRequestResult(result switch
        {
            DiyLayoutSurface.HeightAdjustmentResult.Applied =>
                DiyPanelHeightRequestResult.Applied,
            DiyLayoutSurface.HeightAdjustmentResult.Constrained =>
                DiyPanelHeightRequestResult.Constrained,
            _ => DiyPanelHeightRequestResult.Constrained
        });
    }

    /// <summary>
    /// Ratios are restored only when a snapshot exists, and the snapshot is removed as it is used,
    /// so a second restore does nothing. The provider always receives NotHandled afterwards.
    /// </summary>
    private void HandlePanelHeightRestoreRequest(
        DiyLayoutNode node,
        IDiyPanelHeightRequestProvider provider)
    {
        if (_panelControls.TryGetValue(node, out var state) &&
            _panelHeightExpansionSnapshots.Remove(node.PanelId, out var snapshot))
        {
            state.Tab.LayoutSurface.RestoreRatios(snapshot);
        }

        provider.ApplyHeightRequestResult(DiyPanelHeightRequestResult.NotHandled);
    }

    /// <summary>
    /// Sets an absolute panel height, measured against the panel Border rather than the widget.
    /// Desired 250 against a current 250.4 differs by 0.4, so it reports Applied with no change.
    /// Unknown results from the surface map to NotHandled here, not to Constrained.
    /// </summary>
    private void HandlePanelHeightAdjustmentRequest(
        DiyLayoutNode node,
        IDiyPanelHeightAdjustmentProvider provider,
        DiyPanelHeightAdjustmentEventArgs args)
    {
        if (!_panelControls.TryGetValue(node, out var state))
        {
            provider.ApplyHeightAdjustmentResult(
                DiyPanelHeightAdjustmentResult.NotHandled);
            return;
        }

        const double headerHeight = 0;
        var currentPanelHeight = Math.Max(headerHeight, state.Border.Bounds.Height);
        if (Math.Abs(args.DesiredPanelHeight - currentPanelHeight) <= 0.5)
        {
            provider.ApplyHeightAdjustmentResult(DiyPanelHeightAdjustmentResult.Applied);
            return;
        }

        var result = state.Tab.LayoutSurface.TrySetPaneHeight(
            node,
            args.DesiredPanelHeight);
        provider.ApplyHeightAdjustmentResult(result switch
        {
            DiyLayoutSurface.HeightAdjustmentResult.Applied =>
                DiyPanelHeightAdjustmentResult.Applied,
            DiyLayoutSurface.HeightAdjustmentResult.Constrained =>
                DiyPanelHeightAdjustmentResult.Constrained,
            _ => DiyPanelHeightAdjustmentResult.NotHandled
        });
    }

    /// <summary>
    /// Widgets that state a minimum content height get that height, with negatives clamped to 0,
    /// plus AddTabOverlayHeight. Any other widget uses AddTabOverlayWidth.
    /// </summary>
    private double ResolveMinPaneSize(
        DiyLayoutNode node)
    {
        if (node.CachedWidget is IDiyPanelMinimumSizeProvider provider)
        {
            return AddTabOverlayHeight + Math.Max(0, provider.MinPanelContentHeight);
        }

        return AddTabOverlayWidth;
    }
}

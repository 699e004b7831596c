/*
 * Builds and manages the per-panel parts of a DiyPage: the automation status bar under a tab, the
 * header linkage and security-search controls (docked and floating), the context menu items, and
 * the operations that switch, replace or close a layout panel's tabs. Operations that change tabs
 * follow a shared order: apply the layout change, reset the panel's transient state, dispose its
 * cached widget, then try RefreshPanel for that panel alone, falling back to a whole-page
 * DiyTabTopologyCoordinator refresh when that returns false. Changes meant to persist end with
 * SaveLayout. When a widget becomes active, it is registered and its optional title,
 * height-request and height-adjustment provider interfaces are bound. Each bind first removes any
 * earlier binding under the same panel id, so a panel has at most one handler set attached per
 * provider kind.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Input;
using System.Collections.Generic;
using Avalonia.Markup.Xaml.MarkupExtensions;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Model;
using GalvaRia.Util;
using GalvaRia.Business;
using GalvaRia.UI;

namespace GalvaRia.Workspace.DiyPage;

public partial class DiyPage : UserControl, IDiyPage, IPanelGroupSecuritySelectionHost, IDisposable
{
    /// <summary>
    /// Builds a 22-unit-high bar with the automation state text on the left and an "updated"
    /// timestamp on the right. The bar starts visible only when the tab's ContentUpdatedAt parses.
    /// When the tab has an automation binding id, the bar is also polled for a running automation
    /// phase.
    /// </summary>
    private Control CreateCompositionStatusBar(DiyPanelTabEntry tab)
    {
        var stateText = new FxTextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        TextBlockExtension.SetFontSizeKey(stateText, FontKeys.Smallest);
        TextBlockExtension.SetForegroundKey(stateText, "Brush.TextSecondary");
        var updatedText = new FxTextBlock { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        TextBlockExtension.SetFontSizeKey(updatedText, FontKeys.Smallest);
        TextBlockExtension.SetForegroundKey(updatedText, "Brush.TextTertiary");
        var bindingId = tab.AutomationBindingId;
        // If ContentUpdatedAt does not parse as a DateTimeOffset, the timestamp text stays empty
        // and the bar starts hidden. A parsed value is shown in local time as month-day
        // hour:minute.
        var hasUpdatedAt = DateTimeOffset.TryParse(tab.ContentUpdatedAt, out var updatedAt);
        if (hasUpdatedAt) updatedText.Text = $"更新 {updatedAt.ToLocalTime():MM-dd HH:mm}";
        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(stateText, 0);
        content.Children.Add(stateText);
        Grid.SetColumn(updatedText, 1);
        content.Children.Add(updatedText);
        var bar = new FxBorder { IsVisible = hasUpdatedAt, Child = content };
        bar.Height = 22;
        ThemeMetricExtension.SetPaddingMetrics(bar, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingNone);
        bar.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Brush.SurfaceSecondary"));
        bar.Bind(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Brush.Divider08"));
        bar.BindThemeTokens(UpdateStatusBarMetrics, ComponentMetricKeys.BorderXs);
        // Without a binding id there is nothing to poll, so the bar is static and its visibility
        // depends only on hasUpdatedAt.
        if (string.IsNullOrWhiteSpace(bindingId)) return bar;
        // Remembers the last phase drawn so text and colours are rewritten only when the phase
        // changes. Null means no running state is currently shown.
        DiyPanelAutomationBindingPhase? boundPhase = null;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        timer.Tick += (_, _) => UpdateCompositionStatus();
        // The timer runs only while the bar is in the visual tree. Attaching also updates at once,
        // so a reattached bar does not show a stale phase for up to 500 ms.
        bar.AttachedToVisualTree += (_, _) => { timer.Start(); UpdateCompositionStatus(); };
        bar.DetachedFromVisualTree += (_, _) => timer.Stop();
        // This first call lets a bar created while automation is already running show its state
        // before it is attached.
        UpdateCompositionStatus();
        return bar;

        // Rerun by BindThemeTokens when theme tokens change. It draws only a top divider whose
        // thickness is the BorderXs metric.
        void UpdateStatusBarMetrics()
        {
            bar.BorderThickness = new Avalonia.Thickness(0, ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.BorderXs), 0, 0);
        }

        void UpdateCompositionStatus()
        {
            // With no running state, visibility falls back to whether a timestamp exists. This
            // happens once per transition, because boundPhase is cleared here and later calls skip
            // the block.
            if (!DiyPanelAutomation.TryGetRunningState(bindingId, out var state))
            {
                if (boundPhase != null)
                {
                    boundPhase = null;
                    bar.IsVisible = hasUpdatedAt;
                }
                return;
            }

            // A running state always shows the bar, even for a tab with no parseable timestamp.
            bar.IsVisible = true;
            if (boundPhase == state.Phase) return;

            boundPhase = state.Phase;
            // The theme is resolved only on a phase change. The status text falls back to empty
            // when the phase has no public copy, and the bar background is set directly from the
            // resolved theme.
            var theme = DiyPanelAutomationPresentationTheme.Resolve();
            stateText.Text = DiyPanelAutomationDisplay.GetPublicStatusCopy(state.Phase) ?? "";
            FxControlExtension.SetTone(stateText, theme.Tone);
            bar.Background = theme.BackgroundBrush;
        }
    }

    /// <summary>
    /// Delegates badge construction to DiyPanelHeaderBuilder. The callback it supplies re-syncs
    /// panel linkage for a group node within the given layout scope.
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
            groupNode =>
            {
                // A group node that has no cached widget yet gets one from ResolveOrCreateWidget,
                // so the sync always has a widget to work on.
                _panelLinkageController.Sync(layoutScopeHashCode, groupNode, groupNode.CachedWidget ?? ResolveOrCreateWidget(groupNode));
            },
            GetThemeBrush,
            GetGroupBrush);
    }

    private FxButton CreateSecuritySearchButton(DiyLayoutNode node, PanelHeaderState panelHeaderState)
    {
        return DiyPanelActionBuilder.CreateSearchButton(node, panelHeaderState, _panelHeaderController, _panelSecuritySearchController);
    }

    /// <summary>
    /// Returns null when the header state hides the search button, so callers can leave the box
    /// out.
    /// </summary>
    private Control? CreateHeaderSecuritySearchBox(DiyLayoutNode node, PanelHeaderState panelHeaderState, Control? titleOverlayContent)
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
    /// Each floating helper below asks the header controller for a new state per call. The floating
    /// group button and the floating search button therefore do not share one state object.
    /// </summary>
    internal PanelHeaderState CreateFloatingHeaderState(DiyLayoutNode node)
    {
        return _panelHeaderController.CreateState(node);
    }

    internal Border CreateFloatingGroupButton(DiyLayoutNode node, Control tabsPanel)
    {
        // The no-op refresh callback means the badge triggers no tab header rebuild for floating
        // panels.
        return CreateGroupLinkageButton(GetLayoutScopeHashCode(node), node, tabsPanel, static () => { }, CreateFloatingHeaderState(node));
    }

    internal FxButton CreateFloatingSearchButton(DiyLayoutNode node)
    {
        return CreateSecuritySearchButton(node, CreateFloatingHeaderState(node));
    }

    internal Control? CreateFloatingHeaderSearchBox(DiyLayoutNode node)
    {
        // One header state serves both the visibility check and the title overlay built from that
        // state's active widget.
        var state = CreateFloatingHeaderState(node);
        if (!state.ShowSearchButton)
        {
            return null;
        }

        var overlay = CreatePanelTitleOverlay(node, state.ActiveWidget);
        return new PanelHeaderSecuritySearchBox(
            node,
            state,
            _panelHeaderController,
            _panelSecuritySearchController,
            ResolveRuntimePanelTitle(node),
            overlay);
    }

    /// <summary>
    /// Sets up the same runtime bindings that CreateWidgetContentArea applies on activation, plus
    /// caching and linkage sync. A null widget only resets the panel's transient state.
    /// </summary>
    internal void SyncFloatingPanelRuntime(DiyLayoutNode node, Control? widget)
    {
        if (widget == null)
        {
            ResetPanelTransientState(node);
            return;
        }

        // The widget is cached on the node first, so later liveness checks that compare
        // node.CachedWidget, such as the menu context below, see this widget.
        node.CachedWidget = widget;
        _panelLinkageController.Sync(GetLayoutScopeHashCode(node), node, widget);
        RegisterPanelActiveWidget(node.PanelId, widget);
        BindPanelTitleProvider(node, widget);
        BindPanelHeightRequestProvider(node, widget);
        BindPanelHeightAdjustmentProvider(node, widget);
        _panelSecuritySearchController.BindActiveWidget(node.PanelId, widget);
    }

    internal string ResolveRuntimePanelTitle(DiyLayoutNode node)
    {
        if (node.Tabs.Count == 0)
        {
            return node.Title;
        }

        // Clamps a stale index into range; for example, ActiveTabIndex 5 with 3 tabs resolves tab
        // 2.
        var index = Math.Clamp(node.ActiveTabIndex, 0, node.Tabs.Count - 1);
        return ResolveRuntimeTabTitle(node, index);
    }

    internal string ResolveRuntimeTabTitle(DiyLayoutNode node, int index)
    {
        if (node.Tabs.Count == 0 || index < 0 || index >= node.Tabs.Count)
        {
            return node.Title;
        }

        var tab = node.Tabs[index];
        // With several tabs, the runtime title is used only for the active tab and only when
        // UseRuntimeTitleForTab returns true. For example, with 3 tabs and active index 1, asking
        // for index 0 gives the catalog display title. A single-tab panel skips this check and
        // uses its runtime title whenever that title is not blank.
        if (node.Tabs.Count > 1 && (index != node.ActiveTabIndex || _options.UseRuntimeTitleForTab?.Invoke(tab) != true))
        {
            return DiyWidgetCatalog.ResolveDisplayTitle(tab.Title, tab.WidgetKey);
        }
        return string.IsNullOrWhiteSpace(tab.RuntimeTitle)
            ? DiyWidgetCatalog.ResolveDisplayTitle(tab.Title, tab.WidgetKey)
            : tab.RuntimeTitle;
    }

    internal void ResetFloatingPanelRuntime(DiyLayoutNode node)
    {
        ResetPanelTransientState(node);
    }

    /// <summary>
    /// Returns no items when the panel has no cached widget or no menu builder is configured. The
    /// liveness delegate rechecks disposal, the caller's isAlive and that the same widget is still
    /// cached, so items can detect a widget that has since been replaced.
    /// </summary>
    internal IEnumerable<object> CreateFloatingPanelMenuItems(DiyLayoutNode node, Func<bool> isAlive, Func<bool> isVisible)
    {
        if (node.CachedWidget is not { } widget || _configuration.BuildPanelMenuItems == null)
        {
            return [];
        }

        return _configuration.BuildPanelMenuItems(new WorkspacePanelContext(
            node.PanelId.ToString(),
            ResolveRuntimePanelTitle(node),
            widget,
            () => !_disposed && isAlive() && node.CachedWidget == widget,
            () => isVisible() && widget.IsEffectivelyVisible));
    }

    /// <summary>
    /// Core menu items are built first, and workspace extension items are appended after them only
    /// when there is an active widget and a builder.
    /// </summary>
    private List<object> CreatePanelContextMenuItems(DiyPageTabData tabData, DiyLayoutNode node, Control? activeWidget)
    {
        var context = CreatePanelMenuContext(tabData, node);
        var coreItems = _panelMenuBuilder.Build(activeWidget, context);
        if (activeWidget != null && _configuration.BuildPanelMenuItems != null)
        {
            // This context uses node.Title rather than the runtime title. It counts as alive while
            // the page is not disposed, the tab is still in _tabs and the widget is still cached.
            // It counts as visible only while its tab is selected and the widget is effectively
            // visible and attached to a top level.
            var workspaceContext = new WorkspacePanelContext(
                node.PanelId.ToString(),
                node.Title,
                activeWidget,
                () => !_disposed && _tabs.Contains(tabData) && node.CachedWidget == activeWidget,
                () => ReferenceEquals(GetSelectedTabData(), tabData)
                      && activeWidget.IsEffectivelyVisible
                      && TopLevel.GetTopLevel(activeWidget) != null);
            var extensionItems = _configuration.BuildPanelMenuItems(workspaceContext);
            coreItems.AddRange(extensionItems);
        }

        return coreItems;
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
                // Tries a targeted panel rebuild first and refreshes the whole tab topology only
                // when that fails.
                if (!RefreshPanel(node, rebuildHeader: true, rebuildContent: true))
                {
                    DiyTabTopologyCoordinator.Refresh(tabData, ApplyPagePolicy);
                }
            },
            ReplaceCurrentWidget = (widgetKey, title) => ReplaceCurrentPanelWidget(tabData, node, widgetKey, title)
        };
    }

    private void ReplaceCurrentPanelWidget(DiyPageTabData tabData, DiyLayoutNode node, string widgetKey, string title)
    {
        // Calls from other threads repost the whole method onto the UI thread, and the checks
        // below then run there.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => ReplaceCurrentPanelWidget(tabData, node, widgetKey, title));
            return;
        }

        // Ignores panels whose runtime is gone, panels with no tabs and blank widget keys.
        if (!IsPanelRuntimeAlive(tabData, node) || node.Tabs.Count == 0 || string.IsNullOrWhiteSpace(widgetKey))
        {
            return;
        }

        var index = Math.Clamp(node.ActiveTabIndex, 0, node.Tabs.Count - 1);
        var previousTab = node.Tabs[index];
        // A blank title becomes the catalog display name of the new widget key; otherwise the
        // title is trimmed.
        var normalizedTitle = string.IsNullOrWhiteSpace(title) ? DiyWidgetCatalog.GetDisplayName(widgetKey) : title.Trim();
        // This is a no-op when the widget key matches ignoring case and the title matches exactly.
        // Nothing is reset or saved in that case.
        if (string.Equals(previousTab.WidgetKey, widgetKey, StringComparison.OrdinalIgnoreCase)
            && string.Equals(previousTab.Title, normalizedTitle, StringComparison.Ordinal))
        {
            return;
        }

        // Runs before the tab's key changes and before DisposeCachedWidget, while the outgoing
        // widget is still cached on the node.
        CaptureWidgetConfig(node);
        var preserveWidgetConfig = ShouldPreserveWidgetConfigOnReplacement(previousTab.WidgetKey, widgetKey);
        previousTab.WidgetKey = widgetKey;
        previousTab.Title = normalizedTitle;
        // Config survives only when both the old and new keys are option profit chart widgets. For
        // example, buy chart to sell chart keeps it, while buy chart to any other widget clears it
        // to null.
        if (!preserveWidgetConfig)
        {
            previousTab.WidgetConfigJson = null;
        }
        // Clearing the runtime title makes the header fall back to the new tab title until the new
        // widget reports its own.
        previousTab.RuntimeTitle = string.Empty;

        // Reset and dispose come before the refresh, so RefreshPanel builds a fresh widget for the
        // new key.
        ResetPanelTransientState(node);
        DisposeCachedWidget(node);
        if (!RefreshPanel(node, rebuildHeader: true, rebuildContent: true))
        {
            DiyTabTopologyCoordinator.Refresh(tabData, ApplyPagePolicy);
        }

        SaveLayout();
    }

    private static bool ShouldPreserveWidgetConfigOnReplacement(string? currentWidgetKey, string targetWidgetKey)
    {
        return IsOptionProfitChartWidget(currentWidgetKey) && IsOptionProfitChartWidget(targetWidgetKey);
    }

    private static bool IsOptionProfitChartWidget(string? widgetKey)
    {
        return string.Equals(widgetKey, WidgetKeys.OptionBuyProfitChart, StringComparison.OrdinalIgnoreCase)
               || string.Equals(widgetKey, WidgetKeys.OptionSellProfitChart, StringComparison.OrdinalIgnoreCase);
    }

    public bool ReplacePinnedPanelTabs(IReadOnlyList<DiyPanelTabEntry> newTabs)
    {
        // Off the UI thread the replacement is queued but false is returned at once, so in that
        // case the return value does not reflect the outcome.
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
        // Only the first pinned container found in the selected tab is affected.
        var pinnedPanel = tabData?.Root.EnumerateContainers().FirstOrDefault(node => node.IsPinned);
        if (tabData == null || pinnedPanel == null)
        {
            return false;
        }

        // Group security is optionally cleared before the old widget is reset and disposed.
        if (_options.ShouldClearSecurityOnPanelTabChange?.Invoke(pinnedPanel) == true)
        {
            _panelLinkageController.ClearGroupSecurity(pinnedPanel.PanelId);
        }

        ResetPanelTransientState(pinnedPanel);
        DisposeCachedWidget(pinnedPanel);

        // The entries of newTabs themselves are placed in the panel, and the first one becomes
        // active.
        pinnedPanel.Tabs.Clear();
        pinnedPanel.Tabs.AddRange(newTabs);
        pinnedPanel.ActiveTabIndex = 0;

        if (!RefreshPanel(pinnedPanel, rebuildHeader: true, rebuildContent: true))
        {
            DiyTabTopologyCoordinator.Refresh(tabData, ApplyPagePolicy);
        }

        SaveLayout();
        return true;
    }

    /// <summary>
    /// The first container in enumeration order that has a tab with this widget key (ignoring case)
    /// wins. It returns true without any refresh when that tab is already active.
    /// </summary>
    public bool TryActivateCurrentPanelTabByWidgetKey(string widgetKey, bool restoreSecurityAfterTabChanged = true)
    {
        if (string.IsNullOrWhiteSpace(widgetKey))
            return false;

        var tabData = GetSelectedTabData();
        if (tabData == null)
            return false;

        foreach (var node in tabData.Root.EnumerateContainers())
        {
            var index = node.Tabs.FindIndex(tab => string.Equals(tab.WidgetKey, widgetKey, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                continue;

            if (node.ActiveTabIndex == index)
                return true;

            ActivatePanelTab(tabData, node, index, restoreSecurityAfterTabChanged);
            return true;
        }

        return false;
    }

    public bool TryActivatePinnedPanelTabByTitle(string title, bool restoreSecurityAfterTabChanged = true)
    {
        if (string.IsNullOrWhiteSpace(title))
            return false;

        var tabData = GetSelectedTabData();
        var pinnedNode = tabData?.Root.EnumerateContainers().FirstOrDefault(node => node.IsPinned);
        if (tabData == null || pinnedNode == null)
            return false;

        // Titles match exactly and case-sensitively, unlike the case-insensitive widget key match
        // above.
        var index = pinnedNode.Tabs.FindIndex(tab => string.Equals(tab.Title, title, StringComparison.Ordinal));
        if (index < 0)
            return false;

        if (pinnedNode.ActiveTabIndex != index)
        {
            ActivatePanelTab(tabData, pinnedNode, index, restoreSecurityAfterTabChanged);
        }

        return true;
    }

    /// <summary>
    /// Returns false for a null or bad security, when there is no pinned panel, or when its widget
    /// is not ISecuritySettable. The widget is created if it is not cached yet.
    /// </summary>
    public bool TryApplyPinnedPanelSecuritySelection(Security? security)
    {
        if (Security.IsNullOrBad(security))
            return false;

        var tabData = GetSelectedTabData();
        var pinnedNode = tabData?.Root.EnumerateContainers().FirstOrDefault(node => node.IsPinned);
        if (pinnedNode == null)
            return false;

        var widget = pinnedNode.CachedWidget ?? ResolveOrCreateWidget(pinnedNode);
        if (widget is not ISecuritySettable securitySettable)
            return false;

        securitySettable.security = security;
        return true;
    }

    /// <summary>
    /// Only each container's active tab, with its index clamped, is compared to widgetKey. A
    /// container that fails any reflection step is skipped and the search continues, and the first
    /// successful call returns true.
    /// </summary>
    public bool TryApplyCurrentPanelTabPeriodByWidgetKey(string widgetKey, string periodKey)
    {
        if (string.IsNullOrWhiteSpace(widgetKey) || string.IsNullOrWhiteSpace(periodKey))
            return false;

        var tabData = GetSelectedTabData();
        if (tabData == null)
            return false;

        foreach (var node in tabData.Root.EnumerateContainers())
        {
            if (node.Tabs.Count == 0)
                continue;

            var activeIndex = Math.Clamp(node.ActiveTabIndex, 0, node.Tabs.Count - 1);
            var activeTab = node.Tabs[activeIndex];
            if (!string.Equals(activeTab.WidgetKey, widgetKey, StringComparison.OrdinalIgnoreCase))
                continue;

            var widget = node.CachedWidget ?? ResolveOrCreateWidget(node);
            // The widget is expected to expose a one-parameter OnPeriodChanged method, found
            // through LinkageControlResolver, possibly on an owner other than the widget itself.
            if (!LinkageControlResolver.TryResolveMethod(widget, "OnPeriodChanged", parameterCount: 1, out var handlerOwner, out var handlerMethod) ||
                handlerOwner == null ||
                handlerMethod == null)
            {
                continue;
            }

            var parameters = handlerMethod.GetParameters();
            if (parameters.Length != 1)
            {
                continue;
            }

            var payloadType = parameters[0].ParameterType;
            // The payload type must be constructible without arguments; its writable Period
            // property then receives the trimmed period key.
            var payload = Activator.CreateInstance(payloadType);
            if (payload == null)
            {
                continue;
            }

            var periodProperty = payloadType.GetProperty("Period");
            if (periodProperty == null || !periodProperty.CanWrite)
            {
                continue;
            }

            periodProperty.SetValue(payload, periodKey.Trim());
            handlerMethod.Invoke(handlerOwner, [payload]);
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
        // The widget key and full-page presentation are captured before the command runs, because
        // both can change once the active tab changes.
        var previousWidgetKey = node.WidgetKey ?? string.Empty;
        var wasPinned = _options.ShouldPresentPanelAsFullPage?.Invoke(node) == true;
        if (_layoutCommands.Apply(new SetActivePanelTabCommand(node, idx)).Succeeded)
        {
            if (_options.ShouldClearSecurityOnPanelTabChange?.Invoke(node) == true)
            {
                _panelLinkageController.ClearGroupSecurity(node.PanelId);
            }

            // The widget is kept only when the presentation mode and widget key are unchanged, a
            // cached widget and a selected tab exist, and TryUpdatePanelTabContent accepts the new
            // tab. For example, switching between two tabs that share a widget key updates the
            // widget in place and rebuilds only the header.
            var preserveWidget =
                wasPinned == (_options.ShouldPresentPanelAsFullPage?.Invoke(node) == true) &&
                previousWidgetKey == node.WidgetKey &&
                node.CachedWidget is { } cachedWidget &&
                node.Tabs.ElementAtOrDefault(node.ActiveTabIndex) is { } selectedTab &&
                _options.TryUpdatePanelTabContent?.Invoke(cachedWidget, selectedTab) == true;

            if (!preserveWidget)
            {
                ResetPanelTransientState(node);
                DisposeCachedWidget(node);
            }

            // Content is rebuilt only when the widget was not preserved.
            var panelRefreshed = RefreshPanel(node, rebuildHeader: true, rebuildContent: !preserveWidget);
            if (!panelRefreshed)
            {
                DiyTabTopologyCoordinator.Refresh(tabData, ApplyPagePolicy);
            }

            if (restoreSecurityAfterTabChanged)
            {
                RestoreSecurityAfterPanelTabChanged(node, previousWidgetKey, panelRefreshed);
            }

            var isPinned = _options.ShouldPresentPanelAsFullPage?.Invoke(node) == true;
            // A switch into or out of full-page presentation also needs the layout surface to
            // redraw.
            if (wasPinned != isPinned)
            {
                tabData.LayoutSurface.RefreshPresentation();
            }
        }
    }

    /// <summary>
    /// Does nothing unless the option is on. After an in-place panel refresh, the restore runs at
    /// once. After a topology refresh, it is deferred to Loaded priority and dropped if the panel
    /// no longer has controls or its widget key has changed meanwhile.
    /// </summary>
    private void RestoreSecurityAfterPanelTabChanged(DiyLayoutNode node, string previousWidgetKey, bool panelRefreshed)
    {
        if (!ShouldRestoreSecurityAfterLeavingOptionTab())
        {
            return;
        }

        var nextWidgetKey = node.WidgetKey ?? string.Empty;
        if (panelRefreshed)
        {
            _panelLinkageController.RestoreSecurityAfterLeavingOptionTab(node, previousWidgetKey, nextWidgetKey);
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            if (!_panelControls.ContainsKey(node) ||
                !string.Equals(node.WidgetKey, nextWidgetKey, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _panelLinkageController.RestoreSecurityAfterLeavingOptionTab(node, previousWidgetKey, nextWidgetKey);
        }, DispatcherPriority.Loaded);
    }

    private bool ShouldRestoreSecurityAfterLeavingOptionTab()
    {
        return _options.RestoreSecurityAfterLeavingOptionTab;
    }

    /// <summary>
    /// A panel is live only while its tab is still open and its control state belongs to that same
    /// tab data.
    /// </summary>
    private bool IsPanelRuntimeAlive(DiyPageTabData tabData, DiyLayoutNode node)
    {
        return _tabs.Contains(tabData) &&
               _panelControls.TryGetValue(node, out var state) &&
               ReferenceEquals(state.Tab, tabData);
    }

    /// <summary>
    /// Uses the same order as activation, except that content is always rebuilt because the closed
    /// tab's widget is disposed.
    /// </summary>
    private void ClosePanelTab(DiyPageTabData tabData, DiyLayoutNode node, int idx)
    {
        if (_layoutCommands.Apply(new ClosePanelTabCommand(node, idx)).Succeeded)
        {
            ResetPanelTransientState(node);
            DisposeCachedWidget(node);
            if (!RefreshPanel(node, rebuildHeader: true, rebuildContent: true))
            {
                DiyTabTopologyCoordinator.Refresh(tabData, ApplyPagePolicy);
            }
        }
    }

    private Control CreateWidgetContentArea(DiyPageTabData tabData, DiyLayoutNode node)
    {
        // The container receives a widget factory, a linkage sync callback, an activation callback
        // that registers the widget and binds its providers, and a reset callback.
        var content = DiyPanelContentBuilder.CreateWidgetContainer(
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
        // Empty-page content is installed only for a blank workspace layout, and only when the
        // options supply content for it.
        if (content is WidgetContainer container && IsBlankWorkspaceLayout(tabData.Root))
        {
            var options = _options.CreateEmptyPageContent?.Invoke(tabData.Root);
            if (options is not null)
            {
                container.SetEmptyContent(options);
            }
        }

        return content;
    }

    private void RegisterPanelActiveWidget(Guid panelId, Control activeWidget)
    {
        // Records which panel id the active widget belongs to.
        _activeWidgetPanelMap.Add(activeWidget, panelId);
    }

    private void BindPanelTitleProvider(DiyLayoutNode node, Control activeWidget)
    {
        // Any earlier provider for this panel is unbound first. A widget that is not a title
        // provider clears the panel's runtime title.
        UnbindPanelTitleProvider(node.PanelId);
        if (activeWidget is not IDiyPanelTitleProvider provider)
        {
            ApplyPanelRuntimeTitle(node, string.Empty);
            return;
        }

        // Tells the provider whether the host header displays its runtime title. The handler is
        // stored with the provider so that unbinding can detach exactly this delegate, and the
        // current title is applied at once.
        provider.IsRuntimeTitleDisplayedByHost = ShouldDisplayRuntimeTitleInHeader(node);
        Action<string> handler = title => ApplyPanelRuntimeTitle(node, title);
        _panelTitleProviders[node.PanelId] = (provider, handler);
        provider.TitleChanged += handler;
        ApplyPanelRuntimeTitle(node, provider.CurrentTitle);
    }

    private void UnbindPanelTitleProvider(Guid panelId)
    {
        if (!_panelTitleProviders.Remove(panelId, out var binding))
        {
            return;
        }

        // An unbound provider is set back to IsRuntimeTitleDisplayedByHost = true and stops
        // notifying this page.
        binding.Provider.IsRuntimeTitleDisplayedByHost = true;
        binding.Provider.TitleChanged -= binding.Handler;
    }

    private void BindPanelHeightRequestProvider(DiyLayoutNode node, Control activeWidget)
    {
        // Replaces any earlier binding for the panel.
        UnbindPanelHeightRequestProvider(node.PanelId);
        if (activeWidget is not IDiyPanelHeightRequestProvider provider)
        {
            return;
        }

        EventHandler<DiyPanelHeightRequestEventArgs> expandHandler = (_, args) =>
            HandlePanelHeightExpandRequest(node, activeWidget, provider, args);
        EventHandler restoreHandler = (_, _) => HandlePanelHeightRestoreRequest(node, provider);
        // Both handlers are stored in one binding record keyed by panel id, so unbinding can
        // detach these exact delegates.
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

        // Unbinding drops any stored height expansion snapshot for the panel and answers the
        // provider with Unsupported.
        _panelHeightExpansionSnapshots.Remove(panelId);
        binding.Provider.ExpandHeightRequested -= binding.ExpandHandler;
        binding.Provider.RestoreHeightRequested -= binding.RestoreHandler;
        binding.Provider.ApplyHeightRequestResult(DiyPanelHeightRequestResult.Unsupported);
    }

    private void BindPanelHeightAdjustmentProvider(DiyLayoutNode node, Control activeWidget)
    {
        // Like the height-request binding, this drops any earlier binding first and stores the
        // single handler for a later unsubscribe.
        UnbindPanelHeightAdjustmentProvider(node.PanelId);
        if (activeWidget is not IDiyPanelHeightAdjustmentProvider provider)
        {
            return;
        }

        EventHandler<DiyPanelHeightAdjustmentEventArgs> handler = (_, args) =>
            HandlePanelHeightAdjustmentRequest(node, provider, args);
        _panelHeightAdjustmentBindings[node.PanelId] = new PanelHeightAdjustmentBinding(provider, handler);
        provider.HeightAdjustmentRequested += handler;
    }

    private void UnbindPanelHeightAdjustmentProvider(Guid panelId)
    {
        if (!_panelHeightAdjustmentBindings.Remove(panelId, out var binding))
        {
            return;
        }

        binding.Provider.HeightAdjustmentRequested -= binding.AdjustHandler;
        // The provider is answered with Unsupported when it is unbound.
        binding.Provider.ApplyHeightAdjustmentResult(DiyPanelHeightAdjustmentResult.Unsupported);
    }
}

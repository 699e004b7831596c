/*
 * Handles panel height requests, runtime header titles, layout save and load, template rename and
 * delete follow-ups, and routing of security selections for a DIY page. Height requests are passed
 * to the tab's layout surface. An expansion stores a ratio snapshot under the panel id so that a
 * later restore request can undo it. Saving keeps only Workspace tabs, captures each container's
 * widget config, and hands the tabs and the active index to `_layoutPersistence`. Loading reverses
 * this: it filters and validates the stored tabs, clears the runtime, rebuilds the tabs and
 * restores the selection. Security selections go either through `_panelLinkageController`
 * broadcasts or straight to receiver widgets, and external security lists are then synced.
 */
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Reactive;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Business;
using GalvaRia.Business.TradeLink;
using GalvaRia.CompositeControl;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.UI;
using GalvaRia.Util;
using DiyLayoutPersistenceState = GalvaRia.Workspace.DiyPage.DiyLayoutPersistenceService.PersistenceState;
using DiyLayoutPersistenceTab = GalvaRia.Workspace.DiyPage.DiyLayoutPersistenceService.PersistenceTab;

namespace GalvaRia.Workspace.DiyPage;

public partial class DiyPage : UserControl, IDiyPage, IPanelGroupSecuritySelectionHost, IDisposable
{
    /// <summary>
    /// Answers a request to grow a panel so its content fits. It measures the extra height the
    /// active widget needs and asks the tab's layout surface to add that much to the pane.
    /// </summary>
    private void HandlePanelHeightExpandRequest(
        DiyLayoutNode node,
        Control activeWidget,
        IDiyPanelHeightRequestProvider provider,
        DiyPanelHeightRequestEventArgs args)
    {
        if (!_panelControls.TryGetValue(node, out var runtimeState))
        {
            provider.ApplyHeightRequestResult(DiyPanelHeightRequestResult.Unsupported);
            return;
        }

        var activeWidgetHeight = Math.Max(0, activeWidget.Bounds.Height);
        // Worked example: a widget 200 high that wants 260 needs 60 more, and that 60 is passed to
        // `TryAdjustPaneHeight`. A desired height below the current one clamps to 0.
        var requiredExtraHeight = Math.Max(0, args.DesiredContentHeight - activeWidgetHeight);
        // Half a pixel or less of shortfall is treated as already fitting, so rounding noise never
        // changes the layout.
        if (requiredExtraHeight <= 0.5)
        {
            provider.ApplyHeightRequestResult(DiyPanelHeightRequestResult.Expanded);
            return;
        }

        var result = runtimeState.Tab.LayoutSurface.TryAdjustPaneHeight(
            node,
            requiredExtraHeight,
            out var snapshot);
        if (snapshot != null)
        {
            // A later expansion of the same panel overwrites the stored snapshot, so a restore
            // returns to the ratios captured by the most recent expansion.
            _panelHeightExpansionSnapshots[node.PanelId] = snapshot;
        }

        // Any result other than Applied is reported as Constrained here, while the adjustment path
        // below maps it to Unsupported.
        provider.ApplyHeightRequestResult(result switch
        {
            DiyLayoutSurface.HeightAdjustmentResult.Applied => DiyPanelHeightRequestResult.Expanded,
            DiyLayoutSurface.HeightAdjustmentResult.Constrained => DiyPanelHeightRequestResult.Constrained,
            _ => DiyPanelHeightRequestResult.Constrained
        });
    }

    private void HandlePanelHeightRestoreRequest(DiyLayoutNode node, IDiyPanelHeightRequestProvider provider)
    {
        // Remove applies a snapshot at most once. The provider is told Unsupported whether or not
        // ratios were restored.
        if (_panelControls.TryGetValue(node, out var runtimeState) &&
            _panelHeightExpansionSnapshots.Remove(node.PanelId, out var snapshot))
        {
            // Puts back the pane ratios that `HandlePanelHeightExpandRequest` captured before it
            // grew this panel.
            runtimeState.Tab.LayoutSurface.RestoreRatios(snapshot);
        }

        provider.ApplyHeightRequestResult(DiyPanelHeightRequestResult.Unsupported);
    }

    /// <summary>
    /// Sets the whole panel to an absolute height, unlike the expand path, which adds extra height
    /// based on the widget's content.
    /// </summary>
    private void HandlePanelHeightAdjustmentRequest(
        DiyLayoutNode node,
        IDiyPanelHeightAdjustmentProvider provider,
        DiyPanelHeightAdjustmentEventArgs args)
    {
        if (!_panelControls.TryGetValue(node, out var runtimeState))
        {
            provider.ApplyHeightAdjustmentResult(DiyPanelHeightAdjustmentResult.Unsupported);
            return;
        }

        // Measures the panel's border rather than the active widget, because `DesiredPanelHeight`
        // refers to the whole panel.
        var currentPanelHeight = Math.Max(0, runtimeState.Border.Bounds.Height);
        // Example: with a border 300 high, a request for 300.4 is reported as Applied without
        // touching the layout surface.
        if (Math.Abs(args.DesiredPanelHeight - currentPanelHeight) <= 0.5)
        {
            provider.ApplyHeightAdjustmentResult(DiyPanelHeightAdjustmentResult.Applied);
            return;
        }

        var result = runtimeState.Tab.LayoutSurface.TrySetPaneHeight(node, args.DesiredPanelHeight);

        provider.ApplyHeightAdjustmentResult(result switch
        {
            DiyLayoutSurface.HeightAdjustmentResult.Applied => DiyPanelHeightAdjustmentResult.Applied,
            DiyLayoutSurface.HeightAdjustmentResult.Constrained => DiyPanelHeightAdjustmentResult.Constrained,
            _ => DiyPanelHeightAdjustmentResult.Unsupported
        });
    }

    /// <summary>
    /// Minimum pane height. It is the add-tab overlay height plus the widget's declared content
    /// minimum (negative values count as 0). It falls back to `AddTabOverlayWidth` when the cached
    /// widget declares no minimum.
    /// </summary>
    private double ResolveMinPaneSize(DiyLayoutNode node)
    {
        var tabButtonMinSize = AddTabOverlayHeight;
        return node.CachedWidget is IDiyPanelMinimumSizeProvider provider
            ? tabButtonMinSize + Math.Max(0, provider.MinPanelContentHeight)
            : AddTabOverlayWidth;
    }

    private static double ResolveMinPaneWidth(DiyLayoutNode node)
    {
        // A positive width configured on the node always wins over the widget-key defaults below.
        var configuredMinWidth = Math.Max(0, node.MinPanelContentWidth);
        if (configuredMinWidth > 0)
        {
            return configuredMinWidth;
        }

        // The two future widget keys get a fixed minimum of 152, compared without regard to case.
        // Every other widget gets 0.
        return string.Equals(node.WidgetKey, WidgetKeys.FutureQuotationPageLeftItem, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(node.WidgetKey, WidgetKeys.FutureSecurityList, StringComparison.OrdinalIgnoreCase)
            ? 152
            : 0;
    }

    /// <summary>
    /// Shows a widget-supplied title on the active tab of a panel header. It may be called from any
    /// thread.
    /// </summary>
    private void ApplyPanelRuntimeTitle(DiyLayoutNode node, string? title)
    {
        if (node.Tabs.Count == 0 ||
            !ShouldDisplayRuntimeTitleInHeader(node))
        {
            return;
        }

        // Off the UI thread, the whole call is posted again, so the checks above run a second time
        // on the UI thread.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => ApplyPanelRuntimeTitle(node, title));
            return;
        }

        // The active index is clamped, so an out-of-range value picks the first or last tab
        // instead of throwing. The Count check above keeps the range non-empty.
        var activeIndex = Math.Clamp(node.ActiveTabIndex, 0, node.Tabs.Count - 1);
        var activeTab = node.Tabs[activeIndex];
        // A null title becomes empty, and surrounding whitespace is trimmed before comparing, so a
        // repeat of the same title causes no refresh.
        var normalizedTitle = title?.Trim() ?? string.Empty;
        if (activeTab.RuntimeTitle == normalizedTitle)
        {
            return;
        }

        activeTab.RuntimeTitle = normalizedTitle;
        // Only the header is rebuilt; the widget content is left in place.
        RefreshPanel(node, rebuildHeader: true, rebuildContent: false);
    }

    /// <summary>
    /// A panel with one tab (or none) always shows the runtime title. With several tabs it is shown
    /// only if the active index is valid and `UseRuntimeTitleForTab` returns true for that tab. A
    /// null callback counts as false.
    /// </summary>
    private bool ShouldDisplayRuntimeTitleInHeader(DiyLayoutNode node)
    {
        return node.Tabs.Count > 1
            ? node.ActiveTabIndex >= 0 &&
              node.ActiveTabIndex < node.Tabs.Count &&
              (_options.UseRuntimeTitleForTab?.Invoke(node.Tabs[node.ActiveTabIndex]) == true)
            : true;
    }

    /// <summary>
    /// `_activeWidgetPanelMap` maps controls to panel ids in both directions; this removes the
    /// entry by its panel id.
    /// </summary>
    private void UnregisterPanelActiveWidget(Guid panelId)
    {
        _activeWidgetPanelMap.RemoveByReverse(panelId);
    }

    /// <summary>
    /// Finds which panel a control belongs to by walking up the visual tree from the control
    /// itself. The first registered active widget that it meets decides the answer.
    /// </summary>
    private bool TryGetSourcePanelId(Control sourceControl, out Guid panelId)
    {
        for (Visual? visual = sourceControl; visual != null; visual = visual.GetVisualParent())
        {
            if (visual is Control control &&
                _activeWidgetPanelMap.TryGetByForward(control, out panelId))
            {
                return true;
            }
        }

        // On failure `panelId` is `Guid.Empty`, so callers must check the return value rather than
        // the id.
        panelId = Guid.Empty;
        return false;
    }

    /// <summary>
    /// Returns false when the node has no runtime controls. The header and content builders are
    /// passed as lambdas so that `DiyPanelRuntimeRefresher` only builds the parts the flags ask
    /// for.
    /// </summary>
    private bool RefreshPanel(DiyLayoutNode node, bool rebuildHeader = true, bool rebuildContent = true)
    {
        if (!_panelControls.TryGetValue(node, out var runtimeState))
        {
            return false;
        }

        DiyPanelRuntimeRefresher.Refresh(
            runtimeState,
            node,
            () => AssemblePanelHeader(runtimeState.Tab, node, runtimeState.Border),
            () => CreateWidgetContentArea(runtimeState.Tab, node),
            rebuildHeader,
            rebuildContent);
        return true;
    }

    /// <summary>
    /// 保存布局
    /// </summary>
    public void SaveLayout()
    {
        // The save is skipped while composition saves are deferred, but the component-count check
        // below still runs.
        if (!_disposed && !_deferCompositionLayoutSave)
        {
            TrySaveLayout(out _);
        }

        // Raises the reset-capability event only when the component count differs from the last
        // notified value, so repeated saves with no count change stay silent.
        if (!_disposed && _lastNotifiedComponentCount != CurrentComponentCount)
        {
            _lastNotifiedComponentCount = CurrentComponentCount;
            RaiseResetCapabilityChanged();
        }
    }

    private bool TrySaveLayout()
    {
        return TrySaveLayout(out _);
    }

    /// <summary>
    /// Persists only Workspace tabs. It returns false with a user-facing `failure` message when
    /// validation rejects the current tabs, or otherwise the persistence service's own result.
    /// </summary>
    private bool TrySaveLayout(out string failure)
    {
        if (!AreCurrentTabsAcceptedForPersistence())
        {
            LogHelper.Quote.LogInfo("[DiyPage] Skip saving rejected layout, storageKey=" + _storageKey + ".");
            failure = "当前布局不允许持久化。";
            return false;
        }

        List<DiyPageTabData> persistedTabs = _tabs
            .Where(tab => tab.Kind == DiyPageTabKind.Workspace)
            .ToList();
        foreach (DiyPageTabData tab in persistedTabs)
        {
            // Pulls the live widget settings into every container node first, so the serialized
            // tabs hold current widget config.
            foreach (var node in tab.Root.EnumerateContainers())
            {
                CaptureWidgetConfig(node);
            }
        }

        return _layoutPersistence.TrySave(
            persistedTabs.ConvertAll(tab => CreatePersistenceTab(tab, null)),
            GetPersistedActiveTabIndex(persistedTabs),
            out failure);
    }

    /// <summary>
    /// Gives the selected tab's position within the filtered list. Example: with tabs [Workspace A,
    /// non-Workspace B, Workspace C] and C selected, the persisted list is [A, C], so 1 is
    /// returned. If nothing is selected, the list is empty, or the selected tab was filtered out, 0
    /// is returned.
    /// </summary>
    private int GetPersistedActiveTabIndex(IReadOnlyList<DiyPageTabData> persistedTabs)
    {
        if (persistedTabs.Count == 0)
        {
            return 0;
        }

        var activeTab = GetSelectedTabData();
        if (activeTab == null)
        {
            return 0;
        }

        // Matching is by reference, so only the exact tab object that is selected counts.
        for (var index = 0; index < persistedTabs.Count; index++)
        {
            if (ReferenceEquals(persistedTabs[index], activeTab))
            {
                return index;
            }
        }

        return 0;
    }
    /// <summary>
    /// With no validator every layout is accepted. Otherwise there must be at least one tab, and
    /// every runtime tab, non-Workspace ones included, must pass.
    /// </summary>
    private bool AreCurrentTabsAcceptedForPersistence()
    {
        if (_options.ValidateLoadedLayout == null)
        {
            return true;
        }

        return _tabs.Count > 0 && _tabs.All(tab => _options.ValidateLoadedLayout(tab.Root));
    }

    /// <summary>
    /// Rebuilds the page from stored layout. It returns false, leaving the current tabs untouched,
    /// when nothing usable is stored or validation rejects it.
    /// </summary>
    private bool LoadLayout()
    {
        DiyLayoutPersistenceState persistedState = _layoutPersistence.Load();
        IReadOnlyList<DiyLayoutPersistenceTab> persistedTabs = persistedState.Tabs;
        var persistedActiveIndex = persistedState.ActiveTabIndex;
        if (_isDiyPage)
        {
            persistedTabs = persistedTabs
                .Where(tab => tab.Kind == DiyPageTabKind.Workspace)
                .ToArray();
            // Example: a stored index of 4 with 2 Workspace tabs left clamps to 1. An empty list
            // clamps to 0 and then exits below.
            persistedActiveIndex = Math.Clamp(persistedActiveIndex, 0, Math.Max(0, persistedTabs.Count - 1));
        }

        if (persistedTabs.Count == 0)
        {
            LogHelper.Quote.LogInfo($"[DiyPage] LoadLayout found no persisted tabs, storageKey={_storageKey}.");
            return false;
        }

        // Validation runs before `PrepareLoadedLayout` and before the runtime is cleared, so a
        // rejected layout is never partly applied.
        if (!IsPersistedLayoutAccepted(persistedTabs))
        {
            LogHelper.Quote.LogInfo($"[DiyPage] Persisted layout rejected, storageKey={_storageKey}; fallback to default layout.");
            return false;
        }

        foreach (var persistedTab in persistedTabs)
        {
            _options.PrepareLoadedLayout?.Invoke(persistedTab.Root);
        }
        LogHelper.Quote.LogInfo($"[DiyPage] LoadLayout start, storageKey={_storageKey}, activeTabIndex={persistedActiveIndex}, tabs={string.Join(",", persistedTabs.Select(tab => tab.Name))}.");

        // Collects every non-null automation binding id found in any panel tab of the stored
        // layout, compared by ordinal.
        _knownCompositionBindings = persistedTabs
            .SelectMany(page => page.Root.EnumerateContainers())
            .SelectMany(node => node.Tabs)
            .Select(tab => tab.AutomationBindingId)
            .OfType<string>()
            .ToHashSet(StringComparer.Ordinal);

        ClearTabsAndRuntime();

        // A non-DIY page shows a single view: only the first stored tab is loaded, named "Layout1"
        // when it has no name, and its render area is placed in the single-view slot if one
        // exists.
        if (!_isDiyPage)
        {
            _tabCount = 1;
            var persistedTab = persistedTabs[0];
            ApplyPagePolicy(persistedTab.Root);
            Grid renderArea = new FxGrid();
            var tabData = CreateTabData(
                string.IsNullOrWhiteSpace(persistedTab.Name) ? "Layout1" : persistedTab.Name,
                persistedTab.Root,
                DiyPageTabKind.Workspace,
                renderArea,
                persistedTab.WorkspacePageId);
            ApplyPersistedTemplateBinding(tabData, persistedTab);
            _tabs.Add(tabData);
            if (_singleViewSlot != null)
            {
                _singleViewSlot.Child = tabData.RenderArea;
            }

            RefreshTabTopology(tabData);
            return true;
        }

        // `_tabCount` restarts at 0 and counts every stored tab, named or not. An unnamed second
        // tab therefore becomes "Tab2".
        _tabCount = 0;
        // The active page id is read before the tabs are rebuilt, because it is matched against
        // the new runtime tabs later.
        Guid? persistedActivePageId = persistedActiveIndex >= 0 && persistedActiveIndex < persistedTabs.Count
            ? persistedTabs[persistedActiveIndex].WorkspacePageId
            : null;

        foreach (var persistedTab in persistedTabs)
        {
            _tabCount++;
            var tabData = CreateTabData(
                string.IsNullOrWhiteSpace(persistedTab.Name) ? $"Tab{_tabCount}" : persistedTab.Name,
                persistedTab.Root,
                persistedTab.Kind,
                workspacePageId: persistedTab.WorkspacePageId);
            tabData.FixedTabKey = persistedTab.FixedTabKey;
            tabData.WorkbenchInitializationConsumed = persistedTab.WorkbenchInitializationConsumed;
            ApplyPersistedTemplateBinding(tabData, persistedTab);
            _tabs.Add(tabData);
            // The page policy is applied to the tab's root only after the tab has been added to
            // `_tabs`.
            ApplyPagePolicy(tabData.Root);

            var tabItem = CreatePageTabItem(
                tabData,
                tabData.Name,
                placementTarget => OpenPageTabMenu(tabData, placementTarget));
            InsertTabItem(tabItem);
            if (tabData.IsTemplateSelector)
            {
                EnsureTemplateSelectorContent(tabData);
            }
        }

        // Fixed tabs are added only after all stored tabs are in place, so they can add to the
        // stored set.
        if (HasWorkbenchPolicy)
        {
            EnsureFixedTabs();
        }

        if (_tabs.Count > 0)
        {
            // The tab with the stored page id is preferred. The stored index is the fallback,
            // since `_tabs` may differ from the stored list once fixed tabs are added.
            var selectedIndex = ResolveRestoredTabIndex(persistedActivePageId, persistedActiveIndex);
            _tabControl.SelectedIndex = selectedIndex;
            LogHelper.Quote.LogInfo($"[DiyPage] LoadLayout applied, storageKey={_storageKey}, selectedIndex={selectedIndex}, runtimeTabs={string.Join(",", _tabs.Select(tab => tab.Name))}.");
            var selectedTab = _tabs[selectedIndex];
            // Only the selected tab's topology is built here, and only if it has not been
            // initialized yet.
            if (!selectedTab.IsTopologyInitialized)
            {
                RefreshTabTopology(selectedTab);
            }
        }

        return true;
    }

    /// <summary>
    /// A non-empty page id that matches a tab wins. Otherwise the index is clamped, for example 3
    /// with two tabs gives 1. `_tabs` must not be empty, or `Math.Clamp` throws because its maximum
    /// would be -1.
    /// </summary>
    private int ResolveRestoredTabIndex(Guid? persistedActivePageId, int persistedActiveTabIndex)
    {
        if (persistedActivePageId is { } pageId && pageId != Guid.Empty)
        {
            var pageIndex = _tabs.FindIndex(tab => tab.WorkspacePageId == pageId);
            if (pageIndex >= 0)
            {
                return pageIndex;
            }
        }

        return Math.Clamp(persistedActiveTabIndex, 0, _tabs.Count - 1);
    }

    private bool IsPersistedLayoutAccepted(IReadOnlyList<DiyLayoutPersistenceTab> persistedTabs)
    {
        if (_options.ValidateLoadedLayout == null)
        {
            return true;
        }

        // A DIY page needs every stored tab to pass. A single-view page checks only the first tab,
        // which is the only one it loads.
        return _isDiyPage
            ? persistedTabs.All(tab => _options.ValidateLoadedLayout(tab.Root))
            : persistedTabs.Count > 0 && _options.ValidateLoadedLayout(persistedTabs[0].Root);
    }

    /// <summary>
    /// Rebinds tabs that use the renamed user template; names are compared without regard to case.
    /// The layout is saved only if at least one tab changed.
    /// </summary>
    private void HandleUserTemplateRenamed(string originalName, string templateName)
    {
        var changed = false;
        foreach (DiyPageTabData tab in _tabs)
        {
            if (tab.BoundTemplateSource == DiyPageTemplateSource.User &&
                string.Equals(tab.BoundTemplateName, originalName, StringComparison.OrdinalIgnoreCase))
            {
                ApplyTemplateBinding(tab, templateName, DiyPageTemplateSource.User);
                changed = true;
            }
        }

        if (changed)
        {
            SaveLayout();
        }
    }

    private void HandleUserTemplateDeleted(string templateName)
    {
        var changed = false;
        foreach (DiyPageTabData tab in _tabs)
        {
            if (tab.BoundTemplateSource == DiyPageTemplateSource.User &&
                string.Equals(tab.BoundTemplateName, templateName, StringComparison.OrdinalIgnoreCase))
            {
                // Clearing both the name and the source unbinds the tab from the deleted template.
                ApplyTemplateBinding(tab, null, null);
                changed = true;
            }
        }

        if (changed)
        {
            SaveLayout();
        }
    }

    /// <summary>
    /// 按照标题激活面板
    /// </summary>
    public bool TryActivateCurrentPanelTabByTitle(string title, bool restoreSecurityAfterTabChanged = true)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return false;
        }

        DiyPageTabData? activeTab = GetSelectedTabData();
        if (activeTab == null)
        {
            return false;
        }

        // Containers are searched in enumeration order, and titles must match exactly, case
        // included. The first matching panel tab wins.
        foreach (DiyLayoutNode node in activeTab.Root.EnumerateContainers())
        {
            var index = node.Tabs.FindIndex(tab => string.Equals(tab.Title, title, StringComparison.Ordinal));
            if (index >= 0)
            {
                // If the tab is already active, nothing is called, but true is still returned
                // because the title was found.
                if (node.ActiveTabIndex != index)
                {
                    ActivatePanelTab(activeTab, node, index, restoreSecurityAfterTabChanged);
                }

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 取得当前标签标题
    /// </summary>
    public string? GetCurrentPanelTabTitleByWidgetKey(string widgetKey)
    {
        if (string.IsNullOrWhiteSpace(widgetKey))
        {
            return null;
        }

        DiyPageTabData? activeTab = GetSelectedTabData();
        if (activeTab == null)
        {
            return null;
        }

        // Looks only at each container's active tab (with a clamped index), matching the widget
        // key without regard to case. Returns the first matching title, or null.
        foreach (DiyLayoutNode node in activeTab.Root.EnumerateContainers())
        {
            if (node.Tabs.Count == 0)
            {
                continue;
            }

            DiyPanelTabEntry activeTabEntry = node.Tabs[Math.Clamp(node.ActiveTabIndex, 0, node.Tabs.Count - 1)];
            if (string.Equals(activeTabEntry.WidgetKey, widgetKey, StringComparison.OrdinalIgnoreCase))
            {
                return activeTabEntry.Title;
            }
        }

        return null;
    }

    private void OnPanelLinkageSecuritySelectionChanged(Security security)
    {
        // Exceptions from subscribers are logged and swallowed, so a failing handler does not stop
        // the selection flow that raised the event.
        try
        {
            SecuritySelectionChanged?.Invoke(security);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[DiyPage] Security selection subscriber failed: security={security}, error={ex}");
        }
    }

    /// <inheritdoc />
    public bool TryGetCurrentSecurity(out Security security)
    {
        return _panelLinkageController.TryGetCurrentSecurity(out security);
    }

    /// <inheritdoc />
    public int GetLayoutScopeHashCode()
    {
        // Falls back to a deterministic int derived from the page identity when no tab is
        // selected.
        return GetSelectedTabData()?.LayoutScopeHashCode ??
               LinkageIdentityHelper.ToDeterministicInt(_pageIdentity);
    }

    /// <summary>
    /// Picks the security that a linked group should start with. `security` stays
    /// `Security.BadSecurity` whenever false is returned.
    /// </summary>
    internal bool TryGetCurrentGroupInitialSecurity(Guid panelId, string groupId, out Security security)
    {
        security = Security.BadSecurity;
        if (!TryGetCurrentDefaultSeedGroup(panelId, groupId, out var currentTab, out var nodes))
        {
            return false;
        }

        // The first linked node in the group whose widget resolves to an initial-security source
        // decides the answer; later nodes are never tried.
        foreach (var node in nodes)
        {
            if (!node.IsLinkSecurity ||
                !string.Equals(GetDefaultSeedGroupId(currentTab, node), groupId, StringComparison.Ordinal))
            {
                continue;
            }

            // The widget is created if it has not been created yet, so asking for a seed can build
            // a widget.
            var widget = node.CachedWidget ?? ResolveOrCreateWidget(node);
            if (LinkageControlResolver.TryResolve<IInitialSecuritySource>(widget, out var source) &&
                source != null)
            {
                // A good current selection on that widget is preferred. Its first available
                // security is used only when there is none.
                if (LinkageControlResolver.TryResolve<ICurrentSecuritySelectionSource>(widget, out var currentSource) &&
                    currentSource != null &&
                    currentSource.TryGetCurrentSecurity(out var currentSecurity) &&
                    Security.IsGood(currentSecurity))
                {
                    security = currentSecurity;
                    return true;
                }

                if (source.TryGetFirstAvailableSecurity(out var initialSecurity) &&
                    Security.IsGood(initialSecurity))
                {
                    security = initialSecurity;
                    return true;
                }

                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Always false after disposal, even if the group would otherwise qualify.
    /// </summary>
    internal bool IsCurrentDefaultSeedContext(Guid panelId, string groupId)
    {
        return !_disposed && TryGetCurrentDefaultSeedGroup(panelId, groupId, out _, out _);
    }

    /// <summary>
    /// Both out values are set before any check, so callers get them even on failure. `nodes` is
    /// empty when no tab is selected.
    /// </summary>
    private bool TryGetCurrentDefaultSeedGroup(
        Guid panelId,
        string groupId,
        out DiyPageTabData? currentTab,
        out DiyLayoutNode[] nodes)
    {
        currentTab = GetSelectedTabData();
        nodes = currentTab?.Root.EnumerateContainers().ToArray() ?? [];
        if (!this.IsAttachedToVisualTree() || currentTab == null)
        {
            return false;
        }

        // The source panel must exist in the selected tab, be security-linked, and belong to
        // `groupId`.
        var sourceNode = nodes.FirstOrDefault(node => node.PanelId == panelId);
        if (sourceNode == null ||
            !sourceNode.IsLinkSecurity ||
            !string.Equals(GetDefaultSeedGroupId(currentTab, sourceNode), groupId, StringComparison.Ordinal))
        {
            return false;
        }

        // Out parameters cannot be used inside a lambda, so `currentTab` is copied into a local
        // for the predicate below.
        var activeTab = currentTab;
        // If any linked node of the group is an option target trend chart, the whole group is
        // excluded from default seeding.
        return !nodes.Any(node =>
            node.IsLinkSecurity &&
            string.Equals(GetDefaultSeedGroupId(activeTab, node), groupId, StringComparison.Ordinal) &&
            string.Equals(node.WidgetKey, WidgetKeys.OptionTargetTrendChart, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The id is built from the tab's scope hash and the node's group name, with a null name
    /// counted as empty.
    /// </summary>
    private static string GetDefaultSeedGroupId(DiyPageTabData tab, DiyLayoutNode node)
    {
        return new DiyGroupLinkageParam
        {
            LayoutScopeHashCode = tab.LayoutScopeHashCode,
            DiyGroupName = node.GroupName ?? string.Empty
        }.DiyGroupId;
    }

    private void HandleDefaultSeedTabSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Pending seeds are cancelled on every selection change, even one that is suppressed, so a
        // seed meant for the previous tab does not run.
        _panelLinkageController.CancelPendingDefaultSecuritySeeds();
        if (_suppressTabSelectionChanged)
        {
            return;
        }

        // Seeding is posted at Background priority, so it runs after higher-priority dispatcher
        // work queued by the tab switch.
        Dispatcher.UIThread.Post(
            EnsureDefaultSecuritySeedsForCurrentTab,
            DispatcherPriority.Background);
    }

    private void EnsureDefaultSecuritySeedsForCurrentTab()
    {
        if (!this.IsAttachedToVisualTree())
        {
            return;
        }

        foreach (DiyLayoutNode node in GetSelectedTabContainers())
        {
            // Only linked nodes with a group name and an already created widget are seeded; this
            // path never creates widgets.
            if (!node.IsLinkSecurity ||
                string.IsNullOrWhiteSpace(node.GroupName) ||
                node.CachedWidget == null)
            {
                continue;
            }

            _panelLinkageController.EnsureDefaultSecuritySeed(node.PanelId);
        }
    }

    /// <summary>
    /// Routes a selection made inside a panel to that panel's linked group. Returns true when the
    /// selection was handled.
    /// </summary>
    public bool TryApplyCurrentPanelGroupSecuritySelection(SecuritySelectionRequest request)
    {
        var sourceControl = request?.SourceControl;
        var security = request?.Security ?? Security.BadSecurity;
        // Only DIY pages or pages with a fixed-group policy route selections, and only for a
        // non-null source and a usable security.
        if ((!_isDiyPage && !_options.HasFixedGroupPolicy) || sourceControl is null || Security.IsNullOrBad(security))
        {
            LogSelectionDebug(
                $"Skip panel-group selection, source={sourceControl?.GetType().Name ?? "<null>"}, security={DescribeSecurity(security)}, isDiyPage={_isDiyPage}, hasFixedGroupPolicy={_options.HasFixedGroupPolicy}");
            return false;
        }

        if (!TryGetSourcePanelId(sourceControl, out var panelId))
        {
            LogSelectionDebug(
                "Source panel not found, source=" + sourceControl.GetType().Name +
                ", security=" + DescribeSecurity(security));
            return false;
        }

        // `ShouldBroadcastSecurity` decides whether this panel's selection is published to its
        // group.
        if (!_panelLinkageController.ShouldBroadcastSecurity(panelId))
        {
            LogSelectionDebug($"Panel group declined selection, panelId={panelId}, security={DescribeSecurity(security)}");
            return false;
        }

        // The options hook can take over the selection entirely; if it returns true, nothing is
        // published here.
        if (_options.TryHandleSecuritySelection?.Invoke(request!) == true)
        {
            return true;
        }

        // `request` cannot be null here, because a null request leaves `sourceControl` null and
        // exits at the first check.
        _panelLinkageController.PublishSecurity(panelId, security, request!.SelectionSource);
        LogSelectionDebug($"Panel group handled selection, panelId={panelId}, security={DescribeSecurity(security)}");
        return true;
    }

    /// <summary>
    /// 向当前页远程设置标的。普通主图只能表现当前标的，不创建联动标签。
    /// </summary>
    public bool ApplySecuritySelection(Security security)
    {
        return ApplySecuritySelection(security, SecuritySelectionSource.ExternalNavigation);
    }

    public bool ApplyReferenceNavigationSecuritySelection(Security security)
    {
        return ApplySecuritySelection(security, SecuritySelectionSource.ReferenceNavigation);
    }

    /// <summary>
    /// Sets a security from outside the panels. The first broadcasting panel carries it to its
    /// group; if there is none, it is offered to each widget directly.
    /// </summary>
    private bool ApplySecuritySelection(Security security, SecuritySelectionSource selectionSource)
    {
        if (Security.IsNullOrBad(security))
        {
            LogSelectionDebug("Page selection ignored invalid security");
            return false;
        }

        var candidateNodes = GetSelectedTabContainers();
        // Only the first broadcasting panel in enumeration order publishes, and the method returns
        // right after.
        foreach (var node in candidateNodes)
        {
            if (_panelLinkageController.ShouldBroadcastSecurity(node.PanelId))
            {
                _panelLinkageController.PublishSecurityFromPage(node.PanelId, security, selectionSource);
                SyncExternalSecurityListSelection(candidateNodes, security, selectionSource);
                LogSelectionDebug($"Page selection broadcast through linked panel, panelId={node.PanelId}, security={DescribeSecurity(security)}");
                return true;
            }
        }

        var applied = false;
        foreach (var node in candidateNodes)
        {
            var widget = node.CachedWidget ?? ResolveOrCreateWidget(node);
            // Reference navigation skips trade widgets, so they keep their own security.
            if (selectionSource == SecuritySelectionSource.ReferenceNavigation &&
                LinkageControlResolver.TryResolve<ITradeWidget>(widget, out _))
            {
                continue;
            }
            // Every receiver gets the security; `applied` becomes true if any one of them accepts
            // it.
            if (widget is ISecuritySelectionReceiver receiver &&
                receiver.TryApplySecuritySelection(security, selectionSource))
            {
                applied = true;
            }
        }

        // External lists are synced and the event is raised only if some widget accepted the
        // security.
        if (applied)
        {
            SyncExternalSecurityListSelection(candidateNodes, security, selectionSource);
            OnPanelLinkageSecuritySelectionChanged(security);
        }

        LogSelectionDebug($"Page selection direct-apply result={applied}, security={DescribeSecurity(security)}");
        return applied;
    }

    /// <summary>
    /// Brings external security list widgets in line with a page-level selection.
    /// </summary>
    private void SyncExternalSecurityListSelection(DiyLayoutNode[] candidateNodes, Security security, SecuritySelectionSource selectionSource = SecuritySelectionSource.ExternalNavigation)
    {
        foreach (var node in candidateNodes)
        {
            if (!IsExternalSecurityListWidget(node.WidgetKey))
            {
                continue;
            }

            var widget = node.CachedWidget ?? ResolveOrCreateWidget(node);
            // Widgets that support none of the three selection interfaces are left alone.
            if (widget is not (ISecuritySelectionReceiver or ISecuritySelectionClearable or ISecurityGridSelectionInterface))
            {
                continue;
            }

            // A receiver may refuse this selection source, in which case applying is not even
            // tried.
            var appliedWithoutBroadcast =
                widget is ISecuritySelectionReceiver receiver &&
                receiver.CanApplySecuritySelection(selectionSource) &&
                receiver.TryApplySecuritySelection(security, selectionSource);
            // If the list could not take the security, its selection is cleared rather than left
            // on a previous security.
            if (!appliedWithoutBroadcast)
            {
                ClearExternalSecurityListSelection(widget);
            }
        }
    }
}

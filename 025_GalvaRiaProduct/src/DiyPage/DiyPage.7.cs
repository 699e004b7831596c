/*
 * Persists and restores the page's tabbed layout, keeps single-tab panel headers in sync with
 * runtime titles, and routes security selections to the widgets of the selected tab. SaveLayout
 * gathers each workspace tab's widget configuration before passing the tabs to the persistence
 * store. LoadLayout filters and validates the stored tabs, and only then clears the runtime tabs
 * and rebuilds them. A selection first goes to the first panel whose linkage group broadcasts. If
 * no panel broadcasts, each receiving widget gets it directly. Either way, the external security
 * list widgets are then brought into line. Source controls are traced back to their panels through
 * the shared map of active widgets.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Business;
using GalvaRia.Interface;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Persistence;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Product.Widget.Painter;
using GalvaRia.Product.Widget.TimeShareStock;
using GalvaRia.Product.Widget.TQuote;
using GalvaRia.Product.Widget.XRangeQuotePanel;
using GalvaRia.ServiceBase;
using GalvaRia.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.Messaging;
using GalvaRia.Interface.Selection;

namespace GalvaRia.Product.DiyPage
{
    public partial class DiyPage : UserControl, IDiyPage, IPanelGroupSecuritySelectionHost
    {
        // 双界面最小宽度只作用于运行时解析结果，避免把产品内部窗口契约泄露到共享模型。
        private static double ResolveMinPaneWidth(DiyLayoutNode node)
        {
            // A negative configured width is clamped to 0 and counts as unset. For example, -10
            // becomes 0 and falls through to the default chosen by widget key.
            var configuredMinWidth = Math.Max(0, node.MinPanelContentWidth);
            if (configuredMinWidth > 0)
            {
                return configuredMinWidth;
            }

            // With no configured width, the two futures list widget keys (matched ignoring case)
            // get a fixed 152. Every other widget gets 0.
            return string.Equals(node.WidgetKey, WidgetKeys.FutureQuotationPageLeftItem, StringComparison.OrdinalIgnoreCase)
                || string.Equals(node.WidgetKey, WidgetKeys.FutureSecurityList, StringComparison.OrdinalIgnoreCase)
                ? 152
                : 0;
        }

        /// <summary>
        /// Indents written JSON, and matches property names ignoring case when reading.
        /// </summary>
        private static readonly JsonSerializerOptions AiLayoutJsonOptions = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
        };

        /// <summary>
        /// Maps the group identifiers "1" through "9" to brush resource keys. Any other identifier
        /// has no entry in this map.
        /// </summary>
        private static readonly Dictionary<string, string> GroupBrushKeys = new()
        {
            ["1"] = "Brush.Red1",
            ["2"] = "Brush.Orange1",
            ["3"] = "Brush.Yellow1",
            ["4"] = "Brush.Cyan1",
            ["5"] = "Brush.Cobalt1",
            ["6"] = "Brush.DarkBlue1",
            ["7"] = "Brush.Purple1",
            ["8"] = "Brush.Green1",
            ["9"] = "Brush.Emerald1",
        };

        /// <summary>
        /// Membership tests on this set ignore case, because it is built with
        /// StringComparer.OrdinalIgnoreCase.
        /// </summary>
        private static readonly HashSet<string> QuoteTitleBlockedWidgetKeys = new(StringComparer.OrdinalIgnoreCase)
        {
            WidgetKeys.OptionTQuote,
            WidgetKeys.TemporaryOptionQuote,
            WidgetKeys.QuoteRangeList,
            WidgetKeys.FutureSecurityList,
            WidgetKeys.FutureQuotationPageLeftItem,
            WidgetKeys.SecurityPaintGridAgent,
        };

        private void OnSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            // The page tab strip is laid out again whenever the page is resized.
            RefreshPageTabStripLayout();
        }

        private void OnDiyPageAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // Saves the layout each time the page is attached to the visual tree.
            SaveLayout();
        }

        private void ApplyPanelRuntimeTitle(DiyLayoutNode node, string? title)
        {
            // Panels with no tabs return here, as do panels whose header does not show a runtime
            // title. Because of this check, the indexing below always has a tab to read.
            if (node.Tabs.Count == 0 || !ShouldDisplayRuntimeTitleInHeader(node))
            {
                return;
            }

            if (!Dispatcher.UIThread.CheckAccess())
            {
                // Calls from other threads are reposted to the UI thread, where this method runs
                // again and repeats the checks above.
                Dispatcher.UIThread.Post(() => ApplyPanelRuntimeTitle(node, title));
                return;
            }

            // Only single-tab panels reach this point, so the clamp maps any stored index to 0.
            // For example, a stale ActiveTabIndex of 3 becomes 0.
            var activeTabIndex = Math.Clamp(node.ActiveTabIndex, 0, node.Tabs.Count - 1);
            var tab = node.Tabs[activeTabIndex];
            // The title is normalized before comparison. For example, "  IF2406 " becomes "IF2406"
            // and null becomes an empty string.
            var normalizedTitle = title?.Trim() ?? string.Empty;
            // An unchanged title skips the header rebuild completely.
            if (tab.RuntimeTitle == normalizedTitle)
            {
                return;
            }

            tab.RuntimeTitle = normalizedTitle;
            // Only the header is rebuilt; the widget content area stays as it is.
            RefreshPanel(node, rebuildHeader: true, rebuildContent: false);
        }

        private static bool ShouldDisplayRuntimeTitleInHeader(DiyLayoutNode node)
        {
            // A panel with more than one tab keeps the tab names in its header, so runtime titles
            // are not shown there.
            return node.Tabs.Count <= 1;
        }

        /// <summary>
        /// Resolves the panel's widget through ResolveOrCreateWidget, then passes it with the node
        /// to ShouldDisplayRuntimeQuoteInHeader.
        /// </summary>
        private bool ShouldUpdateRuntimeQuoteDisplayInHeader(DiyLayoutNode node) =>
            ShouldDisplayRuntimeQuoteInHeader(node, ResolveOrCreateWidget(node));

        private void UnregisterPanelActiveWidget(Guid panelId)
        {
            // Removes the widget entry whose panel id matches, by looking it up in the map's
            // reverse direction.
            _activeWidgetPanelMap.RemoveByReverse(panelId);
        }

        private bool TryGetSourcePanelId(Control sourceControl, out Guid panelId)
        {
            // Walks up from the source control, itself included, through its visual parents. The
            // nearest ancestor registered as an active widget supplies the panel id. If the walk
            // reaches the top without a match, it returns false with Guid.Empty.
            Avalonia.Visual? current = sourceControl;
            while (current != null)
            {
                if (current is Control znodeWidget &&
                    _activeWidgetPanelMap.TryGetByForward(znodeWidget, out panelId))
                {
                    return true;
                }

                current = current.GetVisualParent();
            }

            panelId = Guid.Empty;
            return false;
        }

        private bool RefreshPanel(DiyLayoutNode node, bool rebuildHeader = true, bool rebuildContent = true)
        {
            // A node without runtime controls, such as one that was never rendered, returns false
            // and nothing is changed.
            if (!_panelControls.TryGetValue(node, out var runtimeState))
            {
                return false;
            }

            // The header and content builders are passed as lambdas, so the refresher only builds
            // the parts that rebuildHeader and rebuildContent ask for.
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
        /// 保存当前布局
        /// </summary>
        public void SaveLayout()
        {
            // When the validator rejects any current tab, nothing is saved and the previously
            // stored layout stays in place.
            if (!AreCurrentTabsAcceptedForPersistence())
            {
                LogHelper.Quote.LogInfo("[DiyPage] Skip saving rejected layout, storageKey=" + _storageKey + ".");
                return;
            }
            // Only workspace tabs are persisted; tabs of any other kind are not saved.
            var persistedTabs = _tabs
                .Where(tab => tab.Kind == DiyPageTabKind.Workspace)
                .ToList();

            foreach (var tab in persistedTabs)
            {
                foreach (var item in tab.Root.EnumerateContainers())
                {
                    // Each container's widget configuration is captured before the tabs are
                    // converted, so the saved payload reflects the widgets' current state.
                    CaptureWidgetConfig(item);
                }
            }

            _layoutPersistence.Save(
                persistedTabs.ConvertAll(tab => CreatePersistenceTab(tab, null)),
                GetPersistedActiveTabIndex(persistedTabs));
        }

        /// <summary>
        /// Finds the selected tab within the filtered list by reference, so the stored index counts
        /// workspace tabs only. For example, with tabs [W1, X, W2] where X is not a workspace tab
        /// and W2 is selected, the result is 1, not 2. If the selected tab was filtered out, or
        /// nothing is selected, the result is 0.
        /// </summary>
        private int GetPersistedActiveTabIndex(IReadOnlyList<DiyPageTabData> persistedTabs)
        {
            if (persistedTabs.Count == 0)
            {
                return 0;
            }

            var selectedTab = GetSelectedTabData();
            if (selectedTab == null)
            {
                return 0;
            }

            for (var index = 0; index < persistedTabs.Count; index++)
            {
                if (ReferenceEquals(persistedTabs[index], selectedTab))
                {
                    return index;
                }
            }

            return 0;
        }

        private bool AreCurrentTabsAcceptedForPersistence()
        {
            if (_options.ValidateLoadedLayout == null)
            {
                return true;
            }

            // When a validator is set, an empty tab list is rejected, and every tab root has to
            // pass.
            return _tabs.Count > 0 && _tabs.All(tab => _options.ValidateLoadedLayout(tab.Root));
        }

        /// <summary>
        /// 读取已保存的布局并替换当前标签页
        /// </summary>
        private bool LoadLayout()
        {
            var loadedState = _layoutPersistence.Load();
            var loadedTabs = loadedState.Tabs;
            var loadedActiveTabIndex = loadedState.ActiveTabIndex;
            if (_isDiyPage)
            {
                // The page drops tabs that are not workspaces and clamps the stored index to the
                // remaining tabs. For example, an index of 5 with two tabs left becomes 1.
                loadedTabs = loadedTabs
                    .Where(tab => tab.Kind == DiyPageTabKind.Workspace)
                    .ToArray();
                loadedActiveTabIndex = Math.Clamp(loadedActiveTabIndex, 0, Math.Max(0, loadedTabs.Count - 1));
            }

            if (loadedTabs.Count == 0)
            {
                LogHelper.Quote.LogInfo("[DiyPage] LoadLayout found no persisted tabs, storageKey=" + _storageKey + ".");
                // Returns false before anything is cleared, so the current tabs survive an empty
                // store.
                return false;
            }

            if (!IsPersistedLayoutAccepted(loadedTabs))
            {
                LogHelper.Quote.LogInfo("[DiyPage] Persisted layout rejected, storageKey=" + _storageKey + "; fallback to default layout.");
                // A rejected layout also returns false before clearing, so the log's fallback to
                // the default layout is up to the caller.
                return false;
            }

            LogHelper.Quote.LogInfo($"[DiyPage] LoadLayout start, storageKey={_storageKey}, activeTabIndex={loadedActiveTabIndex}, tabs={string.Join(",", loadedTabs.Select(tab => tab.Name))}.");
            // The existing tabs and their runtime state are cleared only after the stored layout
            // has been found and accepted.
            ClearTabsAndRuntime();
            // This is the single-view mode. Only the first stored tab is used, it always becomes a
            // workspace tab named "Layout1" when it has no name, and its new FxGrid goes into the
            // single view slot.
            if (!_isDiyPage)
            {
                _tabCount = 1;
                var legacyTabPayload = loadedTabs[0];
                // The page policy is applied to the payload root before the tab data is created
                // from it.
                ApplyPagePolicy(legacyTabPayload.Root);
                var legacyRenderArea = new FxGrid();
                var legacyTabData = CreateTabData(string.IsNullOrWhiteSpace(legacyTabPayload.Name) ? "Layout1" : legacyTabPayload.Name, legacyTabPayload.Root, DiyPageTabKind.Workspace, legacyRenderArea);
                ApplyPersistedTemplateBinding(legacyTabData, legacyTabPayload);
                _tabs.Add(legacyTabData);
                if (_singleViewSlot != null)
                {
                    _singleViewSlot.Child = legacyTabData.RenderArea;
                }

                // There is no tab control selection in this mode, so the topology is built right
                // away.
                RefreshTabTopology(legacyTabData);
                return true;
            }

            // Restarts the counter used for default names, so an unnamed tab is named after its
            // 1-based position. For example, an unnamed third tab becomes "Tab3".
            _tabCount = 0;
            foreach (var tab in loadedTabs)
            {
                _tabCount++;
                var tabData = CreateTabData(string.IsNullOrWhiteSpace(tab.Name) ? $"Tab{_tabCount}" : tab.Name, tab.Root, tab.Kind, null);
                ApplyPersistedTemplateBinding(tabData, tab);
                _tabs.Add(tabData);
                ApplyPagePolicy(tabData.Root);

                // Every tab item gets a menu callback that captures its own tab data.
                var tabItem = CreatePageTabItem(tabData, tabData.Name, placementTarget =>
                {
                    OpenPageTabMenu(tabData, placementTarget);
                });
                InsertTabItem(tabItem);
                if (tabData.IsTemplateSelector)
                {
                    // Template selector tabs have their selector content set up while the tabs are
                    // being loaded.
                    EnsureTemplateSelectorContent(tabData);
                }
            }

            if (_tabs.Count > 0)
            {
                // The stored index is clamped again against the tabs that were actually created.
                var selectedIndex = Math.Clamp(loadedActiveTabIndex, 0, _tabs.Count - 1);
                _tabControl.SelectedIndex = selectedIndex;
                LogHelper.Quote.LogInfo($"[DiyPage] LoadLayout applied, storageKey={_storageKey}, selectedIndex={selectedIndex}, runtimeTabs={string.Join(",", _tabs.Select(tab => tab.Name))}.");
                // The topology is refreshed here if setting SelectedIndex left the selected tab
                // uninitialized.
                if (!_tabs[selectedIndex].IsTopologyInitialized)
                {
                    RefreshTabTopology(_tabs[selectedIndex]);
                }
            }

            return true;
        }

        private bool IsPersistedLayoutAccepted(IReadOnlyList<DiyLayoutPersistenceTab> persistedTabs)
        {
            if (_options.ValidateLoadedLayout == null)
            {
                return true;
            }

            // Single-view mode loads only the first stored tab, so only that tab's root is
            // validated.
            if (!_isDiyPage)
            {
                return persistedTabs.Count > 0 && _options.ValidateLoadedLayout(persistedTabs[0].Root);
            }

            // Every stored tab has to pass the validator. An empty list is never checked here,
            // because LoadLayout returns earlier when there are no tabs.
            return persistedTabs.All(tab => _options.ValidateLoadedLayout(tab.Root));
        }

        /// <summary>
        /// Tabs bound to the user template with the old name (matched ignoring case) are rebound to
        /// the new name. The layout is saved only if at least one tab changed.
        /// </summary>
        private void HandleUserTemplateRenamed(string originalName, string templateName)
        {
            var changed = false;
            foreach (var tabData in _tabs)
            {
                if (tabData.BoundTemplateSource == DiyPageTemplateSource.User
                    && string.Equals(tabData.BoundTemplateName, originalName, StringComparison.OrdinalIgnoreCase))
                {
                    ApplyTemplateBinding(tabData, templateName, DiyPageTemplateSource.User);
                    changed = true;
                }
            }

            if (changed)
            {
                SaveLayout();
            }
        }

        /// <summary>
        /// Tabs bound to the deleted user template lose their binding. The layout is saved only if
        /// a binding was actually removed.
        /// </summary>
        private void HandleUserTemplateDeleted(string templateName)
        {
            var changed = false;
            foreach (var tabData in _tabs)
            {
                if (tabData.BoundTemplateSource == DiyPageTemplateSource.User
                    && string.Equals(tabData.BoundTemplateName, templateName, StringComparison.OrdinalIgnoreCase))
                {
                    ApplyTemplateBinding(tabData, null, null);
                    changed = true;
                }
            }

            if (changed)
            {
                SaveLayout();
            }
        }

        private void OnPanelLinkageSecuritySelectionChanged(Security? security)
        {
            try
            {
                // An exception from a subscriber is logged and not rethrown, so the selection path
                // that raised the event still completes.
                SecuritySelectionChanged?.Invoke(security);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[DiyPage] Security selection subscriber failed: security={security}, error={ex}");
            }
        }

        #region IDiyPage

        /// <summary>
        /// 返回当前页面的布局链接作用域哈希值。
        /// </summary>
        public int GetLayoutScopeHashCode()
        {
            // Uses the selected tab's scope hash. When no tab is selected, it uses a deterministic
            // int derived from the page identity.
            return GetSelectedTabData()?.LayoutScopeHashCode
                ?? LinkageIdentityHelper.ToDeterministicInt(_pageIdentity);
        }

        public bool TryApplyCurrentPanelGroupSecuritySelection(SecuritySelectionRequest request)
        {
            var source = request?.SourceControl;
            var security = request?.Security ?? Security.BadSecurity;
            // A null request gives a null source and is rejected. Pages in single-view mode
            // without a fixed group policy are also rejected here.
            if ((!_isDiyPage && !_options.HasFixedGroupPolicy) || source == null || Security.IsNullOrBad(security))
            {
                LogSelectionDebug($"Skip panel-group selection, source={source?.GetType().Name ?? "<null>"}, security={DescribeSecurity(security)}, isDiyPage={_isDiyPage}, hasFixedGroupPolicy={_options.HasFixedGroupPolicy}");
                return false;
            }

            if (!TryGetSourcePanelId(source, out var panelId))
            {
                LogSelectionDebug($"Source panel not found, source={source.GetType().Name}, security={DescribeSecurity(security)}");
                return false;
            }

            // A panel whose group does not broadcast returns false, so the caller can handle the
            // selection another way.
            if (!_panelLinkageController.ShouldBroadcastSecurity(panelId))
            {
                LogSelectionDebug($"Panel group declined selection, panelId={panelId}, security={DescribeSecurity(security)}");
                return false;
            }

            // The request cannot be null at this point, because a null request would already have
            // been rejected through its null source.
            _panelLinkageController.PublishSecurity(panelId, security, request.SelectionSource);
            LogSelectionDebug($"Panel group handled selection, panelId={panelId}, security={DescribeSecurity(security)}");
            return true;
        }

        /// <summary>
        /// 页面级证券选择入口；优先通过联动面板广播，否则直接交给可接收证券选择的控件处理
        /// </summary>
        public bool ApplySecuritySelection(Security? security)
        {
            if (Security.IsNullOrBad(security))
            {
                LogSelectionDebug("Page selection ignored invalid security");
                return false;
            }

            // The first container whose panel broadcasts publishes once for the whole page, and no
            // other containers are tried.
            var candidateNodes = GetSelectedTabContainers();
            foreach (var candidateNode in candidateNodes)
            {
                if (_panelLinkageController.ShouldBroadcastSecurity(candidateNode.PanelId))
                {
                    _panelLinkageController.PublishSecurityFromPage(
                        candidateNode.PanelId,
                        security,
                        SecuritySelectionSource.HostExternal);
                    // After the broadcast, the external list widgets are synchronized to the
                    // published security.
                    SyncExternalSecurityListSelection(candidateNodes, security);
                    LogSelectionDebug($"Page selection broadcast through linked panel, panelId={candidateNode.PanelId}, security={DescribeSecurity(security)}");
                    return true;
                }
            }

            // There is no broadcasting panel, so every receiver widget in the tab gets the
            // security. The result is true if any of them accepts it.
            var handled = false;
            foreach (var candidateNode in candidateNodes)
            {
                // Uses the cached widget when one exists; otherwise the widget is resolved or
                // created for the node.
                var widget = candidateNode.CachedWidget ?? ResolveOrCreateWidget(candidateNode);
                if (widget is ISecuritySelectionReceiver receiver
                    && receiver.TryApplySecuritySelection(security, SecuritySelectionSource.HostExternal))
                {
                    handled = true;
                }
            }

            if (handled)
            {
                SyncExternalSecurityListSelection(candidateNodes, security);
                // This path publishes nothing through the linkage controller, so the page raises
                // its selection event itself.
                OnPanelLinkageSecuritySelectionChanged(security);
            }

            LogSelectionDebug($"Page selection direct-apply result={handled}, security={DescribeSecurity(security)}");
            return handled;
        }

        /// <summary>
        /// Each external list widget in the tab either takes the security or has its selection
        /// cleared, so it does not keep showing a previous selection.
        /// </summary>
        private void SyncExternalSecurityListSelection(DiyLayoutNode[] candidateNodes, Security security)
        {
            foreach (var candidateNode in candidateNodes)
            {
                if (!IsExternalSecurityListWidget(candidateNode.WidgetKey))
                {
                    continue;
                }

                var candidateWidget = candidateNode.CachedWidget ?? ResolveOrCreateWidget(candidateNode);
                // Widgets that implement none of the three selection interfaces are left alone.
                if (candidateWidget is not ISecuritySelectionReceiver
                    && candidateWidget is not ISecuritySelectionClearable
                    && candidateWidget is not ISecurityGridSelectionInterface)
                {
                    continue;
                }

                // The receiver is only asked to apply the security after it reports that it can
                // accept a host-external selection. A refusal at either step leads to clearing.
                if (candidateWidget is ISecuritySelectionReceiver receiver
                    && receiver.CanApplySecuritySelection(SecuritySelectionSource.HostExternal)
                    && receiver.TryApplySecuritySelection(security, SecuritySelectionSource.HostExternal))
                {
                    continue;
                }

                ClearExternalSecurityListSelection(candidateWidget);
            }
        }

        /// <summary>
        /// A widget that is clearable is cleared that way only. The grid-selection clear is used
        /// only for widgets that are not clearable.
        /// </summary>
        private static void ClearExternalSecurityListSelection(Control widget)
        {
            if (widget is ISecuritySelectionClearable clearable)
            {
                clearable.ClearSecuritySelection();
                return;
            }

            if (widget is ISecurityGridSelectionInterface securityGrid)
            {
                securityGrid.ClearSelection();
            }
        }

        /// <summary>
        /// 尝试将外部证券源应用到所有可接收的频道
        /// </summary>
        public bool TryApplyExternalSecuritySource(Block? block, string title, Security? selectedSecurity)
        {
            // An invalid block is rejected before any widget is touched.
            if (!Block.IsGood(block))
            {
                LogSelectionDebug("External security source ignored invalid block");
                return false;
            }

            var handled = false;
            // Only the two external list widget keys are considered. Each of them that implements
            // IExternalSecurityListReceiver gets the block, not just the first one.
            foreach (var candidateNode in GetSelectedTabContainers())
            {
                if (!IsExternalSecurityListWidget(candidateNode.WidgetKey))
                {
                    continue;
                }

                var candidateWidget = candidateNode.CachedWidget ?? ResolveOrCreateWidget(candidateNode);
                if (candidateWidget is not IExternalSecurityListReceiver receiver)
                {
                    continue;
                }

                receiver.SetExternalSecuritySource(block, title, selectedSecurity);
                handled = true;
            }

            LogSelectionDebug($"External security source apply result={handled}, title={title}, block={block.id}, selected={DescribeSecurity(selectedSecurity)}");
            return handled;
        }

        /// <summary>
        /// 尝试将证券列表应用到所有可接收的外部证券列表 widget。
        /// </summary>
        public bool TryApplyExternalSecurityList(IReadOnlyList<Security> securities, string title, Security? selectedSecurity)
        {
            // A null or empty list is rejected, so widgets never receive an empty source.
            if (securities == null || securities.Count == 0)
            {
                LogSelectionDebug("External security list ignored empty source");
                return false;
            }

            var handled = false;
            foreach (var candidateNode in GetSelectedTabContainers())
            {
                if (!IsExternalSecurityListWidget(candidateNode.WidgetKey))
                {
                    continue;
                }

                var candidateWidget = candidateNode.CachedWidget ?? ResolveOrCreateWidget(candidateNode);
                if (candidateWidget is not IExternalSecurityListReceiver receiver)
                {
                    continue;
                }

                receiver.SetExternalSecurities(securities, title, selectedSecurity);
                handled = true;
            }

            LogSelectionDebug($"External security list apply result={handled}, title={title}, count={securities.Count}, selected={DescribeSecurity(selectedSecurity)}");
            return handled;
        }

        /// <summary>
        /// 获取当前激活标签页的所有可容纳 Widget 的容器
        /// </summary>
        private DiyLayoutNode[] GetSelectedTabContainers()
        {
            var tabData = GetSelectedTabData();
            if (tabData == null)
            {
                LogSelectionDebug("Selection ignored because no active tab exists");
                // With no selected tab, an empty array is returned, so the callers' loops do
                // nothing and report no handling.
                return Array.Empty<DiyLayoutNode>();
            }
            return tabData.Root.EnumerateContainers().ToArray();
        }

        private static bool IsExternalSecurityListWidget(string widgetKey)
        {
            return string.Equals(widgetKey, WidgetKeys.FutureQuotationPageLeftItem, StringComparison.OrdinalIgnoreCase)
                || string.Equals(widgetKey, WidgetKeys.FutureSecurityList, StringComparison.OrdinalIgnoreCase);
        }

        private static void LogSelectionDebug(string message)
        {
            // When debug logging is off, this returns without logging. Callers still build the
            // message string before calling.
            if (!LogHelper.Quote.EnableDebugLog)
            {
                return;
            }

            LogHelper.Quote.LogDebug($"[DiyPageSelection] {message}");
        }

        private static string DescribeSecurity(Security? security)
        {
            // Invalid securities are shown as "<invalid>"; otherwise the security's code is shown.
            return Security.IsNullOrBad(security) ? "<invalid>" : security.Code.ToString();
        }

        #endregion

        /// <summary>
        /// Collects validation errors and warnings in separate lists.
        /// </summary>
        private sealed class AiLayoutValidationResult
        {
            public List<string> Errors { get; } = new();

            public List<string> Warnings { get; } = new();
        }

        /// <summary>
        /// JSON shape of the combo chart widget configuration. The copy-source scope id is left out
        /// of the output when it is null. The nullable flag lets a missing value be told apart from
        /// false.
        /// </summary>
        private sealed class ComboChartWidgetConfig
        {
            [JsonPropertyName("preferenceCopySourceScopeId")]
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
            public string? PreferenceCopySourceScopeId { get; set; }

            [JsonPropertyName("doubleClickNavigateToContractEnabled")]
            public bool? DoubleClickNavigateToContractEnabled { get; set; }

            [JsonPropertyName("uiState")]
            public WidgetUiStateSnapshot? UiState { get; set; }

            [JsonPropertyName("preferenceScopeId")]
            public string PreferenceScopeId { get; set; } = string.Empty;

            [JsonPropertyName("initialPeriodKey")]
            public string InitialPeriodKey { get; set; } = string.Empty;
        }

        /// <summary>
        /// Keeps the provider together with the exact handler instances attached to it. Removing an
        /// event subscription needs those same delegate instances.
        /// </summary>
        private sealed record PanelHeightRequestBinding(
            IDiyPanelHeightRequestProvider Provider,
            EventHandler<DiyPanelHeightRequestEventArgs> ExpandHandler,
            EventHandler RestoreHandler);

        private sealed partial record PanelHeightAdjustmentBinding(
            IDiyPanelHeightAdjustmentProvider Provider,
            EventHandler<DiyPanelHeightAdjustmentEventArgs> AdjustHandler);
    }
}

/*
 * Routes external security lists and block sources into the security-list widgets of the selected
 * tab, and runs the workbench tab set of a custom page. Apply calls go to every matching container
 * on the selected tab, creating widgets when needed. Context capture and focus calls only use
 * widgets that already exist. ApplyWorkbench checks an expected layout hash, validates a template,
 * then replaces or creates a page, saves, and rolls back on failure. EnsureFixedTabs builds the
 * workbench and content-host tabs from the configured policy and orders them. Content-host tab
 * contents are created on demand, cached per tab, and released later through a deferred gate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.VisualTree;
using GalvaRia.Business;
using GalvaRia.Interface;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Workspace.DiyPage
{
    public partial class DiyPage
    {
        /// <summary>
        /// The clearable interface takes precedence: the grid interface is only used when the
        /// widget does not implement it. A widget that implements neither is left untouched.
        /// </summary>
        private static void ClearExternalSecurityListSelection(Control widget)
        {
            if (widget is ISecuritySelectionClearable selectionClearable)
            {
                selectionClearable.ClearSecuritySelection();
                return;
            }

            if (widget is ISecurityGridSelectionInterface gridQuote)
            {
                gridQuote.ClearSelection();
            }
        }


        /// <summary>
        /// Sends a block-backed source to every external list widget on the selected tab. Returns
        /// true if at least one receiver accepted it. Returns false for an invalid block or when no
        /// container hosts such a widget. The fourth argument is always passed as false.
        /// </summary>
        public bool TryApplyExternalSecuritySource(
            Block block,
            string title,
            Security selectedSecurity,
            (QuoteField Field, SortOrder Order)? sort = null,
            double? verticalOffset = null)
        {
            if (!Block.IsGood(block))
            {
                LogSelectionDebug("External security source ignored invalid block");
                return false;
            }

            var applied = false;
            foreach (var container in GetSelectedTabContainers())
            {
                if (!IsExternalSecurityListWidget(container.WidgetKey))
                    continue;

                // A cached widget is reused; otherwise one is resolved or created, so this call
                // can instantiate list widgets that were not built yet.
                if ((container.CachedWidget ?? ResolveOrCreateWidget(container)) is IExternalSecurityListReceiver receiver)
                {
                    receiver.SetExternalSecuritySource(
                        block,
                        title,
                        selectedSecurity,
                        false,
                        sort,
                        verticalOffset);
                    applied = true;
                }
            }

            LogSelectionDebug($"External security source apply result={applied}, title={title}, block={block.id}, selected={DescribeSecurity(selectedSecurity)}");
            return applied;
        }


        /// <summary>
        /// Works like the block variant but takes an explicit list. A null or empty list returns
        /// false before any container is touched. Every matching receiver gets the same list
        /// instance, selection, offset and source control.
        /// </summary>
        public bool TryApplyExternalSecurityList(
            IReadOnlyList<Security> securities,
            string title,
            Security? selectedSecurity,
            double? verticalOffset = null,
            Control? sourceControl = null)
        {
            if (securities == null || securities.Count == 0)
            {
                LogSelectionDebug("External security list ignored empty source");
                return false;
            }

            var applied = false;
            foreach (var container in GetSelectedTabContainers())
            {
                if (!IsExternalSecurityListWidget(container.WidgetKey))
                    continue;

                if ((container.CachedWidget ?? ResolveOrCreateWidget(container)) is IExternalSecurityListReceiver receiver)
                {
                    receiver.SetExternalSecurities(securities, title, selectedSecurity, verticalOffset, sourceControl);
                    applied = true;
                }
            }

            LogSelectionDebug($"External security list apply result={applied}, title={title}, count={securities.Count}, selected={DescribeSecurity(selectedSecurity)}");
            return applied;
        }

        /// <summary>
        /// Returns an array snapshot of the selected tab's containers. When no tab is selected the
        /// result is empty, so the apply methods return false and context capture returns null.
        /// </summary>
        private DiyLayoutNode[] GetSelectedTabContainers()
        {
            var tabData = GetSelectedTabData();
            if (tabData == null)
            {
                LogSelectionDebug("Selection ignored because no active tab exists");
                return Array.Empty<DiyLayoutNode>();
            }

            return tabData.Root.EnumerateContainers().ToArray();
        }

        /// <summary>
        /// Returns the context from the first matching container whose cached widget can supply
        /// one. Unlike the apply methods it never creates widgets, so a list that is not yet built
        /// yields null.
        /// </summary>
        public SecuritySelectionRequest? CaptureExternalSecurityListContext(
            Security security,
            SecuritySelectionSource selectionSource)
        {
            foreach (var container in GetSelectedTabContainers())
            {
                if (!IsExternalSecurityListWidget(container.WidgetKey))
                    continue;

                if (container.CachedWidget is ISecuritySelectionContextSource source)
                    return source.CaptureSelectionContext(security, selectionSource);
            }

            return null;
        }

        public bool TryFocusExternalSecurityList()
        {
            // Any stops at the first list widget that is effectively visible and accepts focus.
            // Hidden or uncreated widgets count as false.
            return GetSelectedTabContainers().Any(node =>
            {
                if (!IsExternalSecurityListWidget(node.WidgetKey))
                    return false;

                var widget = node.CachedWidget;
                return widget is { IsEffectivelyVisible: true } &&
                       widget is ISecuritySelectionContextSource source &&
                       source.TryFocusList();
            });
        }

        /// <summary>
        /// Exactly two widget keys qualify, compared case-insensitively; a null key matches
        /// neither.
        /// </summary>
        private static bool IsExternalSecurityListWidget(string? widgetKey)
        {
            return string.Equals(widgetKey, WidgetKeys.FutureQuotationPageLeftItem, StringComparison.OrdinalIgnoreCase) || string.Equals(
                widgetKey,
                WidgetKeys.FutureSecurityList,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Callers build the message string before this check, so the interpolation cost is paid
        /// even when debug logging is off.
        /// </summary>
        private static void LogSelectionDebug(string message)
        {
            if (!LogHelper.Quote.EnableDebugLog)
                return;

            LogHelper.Quote.LogDebug($"[DiyPageSelection] {message}");
        }

        /// <summary>
        /// Null or bad securities are logged as "&lt;invalid&gt;" so that Code is never read from
        /// them.
        /// </summary>
        private static string DescribeSecurity(Security? security)
        {
            return Security.IsNullOrBad(security) ? "<invalid>" : security.Code.ToString();
        }

        /// <summary>
        /// Applies a validated layout template as a workbench page. With a pageId it replaces that
        /// page's layout; with no pageId it creates a new tab. expectedBaseHash works as an
        /// optimistic concurrency check against the layout the caller's draft was based on. On
        /// success the payload is JSON holding the page id and the new layout hash.
        /// </summary>
        public WorkspaceLayoutMutationResult ApplyWorkbench(
            Guid? pageId,
            string pageName,
            string templateJson,
            string expectedBaseHash)
        {
            if (!_isDiyPage)
                return new WorkspaceLayoutMutationResult(false, "仅自定义页面支持工作台。", null);

            // A pageId that matches no non-selector tab is rejected; no page is created in its
            // place.
            var targetTab = pageId.HasValue
                ? _tabs.FirstOrDefault(tab => !tab.IsTemplateSelector && tab.WorkspacePageId == pageId.Value)
                : null;
            if (pageId.HasValue && targetTab == null)
                return new WorkspaceLayoutMutationResult(false, "工作台页面不存在。", null);

            // With no target tab the current hash is a fixed constant, so a create request must
            // pass that exact value as expectedBaseHash.
            var currentHash = targetTab == null
                ? "sha256:74234e98afe7498fb5daf1f36ac2d78acc339464f950703b8c019892f982b90b"
                : ComputeWorkbenchLayoutHash(targetTab.Root);
            if (currentHash != expectedBaseHash)
                return new WorkspaceLayoutMutationResult(false, "工作台布局已变化，请重新生成草稿。", null);

            // Validation runs before any mutation, so errors or a null root abort with the page
            // unchanged.
            var validation = ValidateAiLayoutTemplateForCurrentPage(templateJson, out var root, out _);
            if (validation.Errors.Count > 0 || root == null)
                return new WorkspaceLayoutMutationResult(false, "布局模板校验失败。", null);

            var createHostRequested = targetTab == null;
            // The tab limit is only checked when a new page would be created; replacing an
            // existing page never hits it.
            if (createHostRequested && HasReachedPageTabLimit(true))
                return new WorkspaceLayoutMutationResult(false, "工作台页面数量已达上限。", null);
            var createdNewHost = createHostRequested;
            var originalTabCount = _tabs.Count;
            // This snapshot feeds RollbackCompositionMutation. The root is cloned so that in-place
            // changes to targetTab.Root cannot alter the backup.
            var originalSelectedIndex = GetSelectedTabIndex();
            var originalRoot = targetTab == null ? null : DiyLayoutCloneHelper.CloneNode(targetTab.Root);
            var originalName = targetTab?.Name;
            var originalBoundName = targetTab?.BoundTemplateName;
            var originalBoundSource = targetTab?.BoundTemplateSource;
            // Layout saving is deferred during the mutation. The finally block clears the flag on
            // every path, and the one save happens afterwards through TrySaveLayout.
            _deferCompositionLayoutSave = true;
            try
            {
                root.ApplyDefaultGroupSettingsToUngroupedContainers();
                ApplyPagePolicy(root);
                if (targetTab == null)
                {
                    // AddTab is expected to add exactly one tab and select it. If the selected tab
                    // is missing, is a template selector, or the count is off, the throw triggers
                    // rollback.
                    AddTab(root);
                    targetTab = GetSelectedTabData();
                    if (targetTab == null ||
                        targetTab.IsTemplateSelector ||
                        _tabs.Count != originalTabCount + 1)
                    {
                        throw new InvalidOperationException("工作台页面未创建。");
                    }
                }
                else
                {
                    // The old widgets' runtime is released before the root is swapped. The new
                    // root takes the tab's existing layout scope, so the replaced page keeps its
                    // scope.
                    ReleaseTabRuntime(targetTab);
                    root.ApplyRuntimeLayoutScope(targetTab.LayoutScopeHashCode);
                    DiyTabTopologyCoordinator.ApplyReplacementRoot(
                        targetTab,
                        new DiyLayoutMutationResult(true, root, null),
                        ApplyPagePolicy);
                }

                _tabControl.SelectedIndex = _tabs.IndexOf(targetTab);
                // Only a newly created page takes pageName, made unique against the other tabs; a
                // replaced page keeps its current name.
                if (createdNewHost && !string.IsNullOrWhiteSpace(pageName))
                {
                    SetTabName(targetTab, GetUniqueTabName(pageName, targetTab));
                }

                // The template binding is reset with null name and source, because the page layout
                // now comes from the applied template json.
                ApplyTemplateBinding(targetTab, null, null);
            }
            catch (Exception ex)
            {
                // Any exception restores the tab count, root, names, binding and selection
                // captured above. It returns a failure whose message ends with the exception text.
                RollbackCompositionMutation(
                    createdNewHost,
                    originalTabCount,
                    targetTab,
                    originalRoot,
                    originalName,
                    originalBoundName,
                    originalBoundSource,
                    originalSelectedIndex);
                return new WorkspaceLayoutMutationResult(false, "工作台应用失败，旧布局已恢复：" + ex.Message, null);
            }
            finally
            {
                _deferCompositionLayoutSave = false;
            }

            // Saving happens after deferral is cleared; a failed save rolls back the same way and
            // reports the save error.
            if (!TrySaveLayout(out var saveError))
            {
                RollbackCompositionMutation(
                    createdNewHost,
                    originalTabCount,
                    targetTab,
                    originalRoot,
                    originalName,
                    originalBoundName,
                    originalBoundSource,
                    originalSelectedIndex);
                return new WorkspaceLayoutMutationResult(false, "工作台保存失败，旧布局已恢复：" + saveError, null);
            }

            // Binding lifetimes are reconciled against the automation binding ids of every panel
            // tab on every page. Tabs without an id are dropped by OfType.
            ReconcileCompositionBindingLifetime(_tabs
                .SelectMany(page => page.Root.EnumerateContainers())
                .SelectMany(node => node.Tabs)
                .Select(tab => tab.AutomationBindingId)
                .OfType<string>());

            // The hash is recomputed from the applied root, so a caller can pass it back as
            // expectedBaseHash on its next apply.
            var result = new { PageId = targetTab.WorkspacePageId, LayoutHash = ComputeWorkbenchLayoutHash(targetTab.Root) };
            return new WorkspaceLayoutMutationResult(true, "工作台布局已应用。", JsonHelper.SerializeObjectByModelOrThrow(result));
        }

        /// <summary>
        /// Workbench behaviour is active only on a custom page with a configured workbench policy.
        /// </summary>
        private bool HasWorkbenchPolicy => _isDiyPage && WorkbenchPolicy != null;

        private WorkspaceWorkbenchPolicy? WorkbenchPolicy => _configuration.WorkbenchPolicy;

        /// <summary>
        /// Returns null without a policy. The workbench is looked up by the policy's default key
        /// first. Failing that, the host callback may adopt an ordinary page. Otherwise a new tab
        /// with one empty container is inserted at index 0. Missing content-host tabs are then
        /// added, and all tabs are reordered.
        /// </summary>
        internal DiyPageTabData? EnsureFixedTabs()
        {
            if (!HasWorkbenchPolicy)
                return null;

            var policy = WorkbenchPolicy!;
            var workbench = FindFixedTab(policy.DefaultTabKey);
            if (workbench == null && policy.SelectExistingPage is { } selectExistingPage)
            {
                var candidates = _tabs
                    .Where(tab => !tab.IsTemplateSelector && !tab.IsContentHostTab && !tab.IsFixedTab)
                    .Select(tab => new WorkspacePageCandidate(tab.WorkspacePageId, tab.Name))
                    .ToArray();
                // The host sees only ordinary pages as read-only candidates. Returning an id
                // outside them throws; returning null adopts nothing.
                var selectedId = selectExistingPage(Array.AsReadOnly(candidates));
                if (selectedId.HasValue)
                {
                    if (!candidates.Any(candidate => candidate.WorkspacePageId == selectedId.Value))
                        throw new InvalidOperationException("宿主指定的接管页面不在当前候选中。");
                    workbench = _tabs.Single(tab => tab.WorkspacePageId == selectedId.Value);
                    // Setting the key makes later FindFixedTab calls resolve this adopted page as
                    // the workbench.
                    workbench.FixedTabKey = policy.DefaultTabKey;
                }
            }
            if (workbench == null)
            {
                var root = DiyLayoutNode.CreateContainer(null, "面板");
                workbench = CreateTabData(
                    policy.LayoutHost?.Title ?? string.Empty,
                    root,
                    DiyPageTabKind.Workspace);
                workbench.FixedTabKey = policy.DefaultTabKey;
                _tabs.Insert(0, workbench);
            }
            else if (policy.LayoutHost is { } layoutHost &&
                     !string.Equals(
                         workbench.Name,
                         layoutHost.Title,
                         StringComparison.Ordinal))
            {
                SetTabName(workbench, layoutHost.Title);
            }

            foreach (var fixedTab in policy.Tabs)
            {
                // Only ContentHost definitions are created here, and only when no tab holds their
                // key, so repeated calls do not add duplicates.
                if (fixedTab.Kind != WorkspaceFixedTabKind.ContentHost ||
                    FindFixedTab(fixedTab.Key) != null)
                {
                    continue;
                }

                var tabData = DiyTabRuntimeFactory.InitializeContentHostTabRuntime(
                    fixedTab.Title,
                    CreateRenderArea(),
                    CreateLayoutSurface,
                    fixedTab.Key);
                _tabs.Add(tabData);
            }

            ReorderFixedTabs(workbench);
            // The workbench is selected only when nothing is selected, so an existing user
            // selection survives.
            if (_tabControl.SelectedItem == null)
            {
                var item = FindTabItem(workbench);
                if (item != null)
                    _tabControl.SelectedItem = item;
            }

            return workbench;
        }

        /// <summary>
        /// Linear, case-sensitive scan; a blank key returns null instead of matching tabs whose
        /// FixedTabKey is null.
        /// </summary>
        internal DiyPageTabData? FindFixedTab(string? fixedTabKey)
        {
            if (string.IsNullOrWhiteSpace(fixedTabKey))
                return null;

            foreach (var tab in _tabs)
            {
                if (string.Equals(tab.FixedTabKey, fixedTabKey, StringComparison.Ordinal))
                    return tab;
            }

            return null;
        }

        /// <summary>
        /// Null when no default workbench tab exists; otherwise it reports the page id, the layout
        /// hash, and whether the layout is blank.
        /// </summary>
        public WorkspaceWorkbenchState? CurrentWorkbenchState
        {
            get
            {
                var tab = DefaultWorkbenchTab;
                if (tab == null)
                    return null;

                return new WorkspaceWorkbenchState(
                    tab.WorkspacePageId,
                    ComputeWorkbenchLayoutHash(tab.Root),
                    IsBlankWorkspaceLayout(tab.Root));
            }
        }

        internal DiyPageTabData? DefaultWorkbenchTab
        {
            get
            {
                var policy = WorkbenchPolicy;
                return policy == null ? null : FindFixedTab(policy.DefaultTabKey);
            }
        }

        /// <summary>
        /// Calls EnsureFixedTabs first, so reading the list can create or reorder tabs. Template
        /// selectors are skipped. Unkeyed tabs report an empty key, and content-host tabs report
        /// "web" while others report "native".
        /// </summary>
        public IReadOnlyList<FixedTabSnapshot> GetFixedTabs()
        {
            EnsureFixedTabs();
            var selected = GetSelectedTabData();
            var result = new List<FixedTabSnapshot>(_tabs.Count);

            foreach (var tab in _tabs)
            {
                if (tab.IsTemplateSelector)
                    continue;

                result.Add(new FixedTabSnapshot(
                    tab.FixedTabKey ?? string.Empty,
                    tab.Name,
                    tab.IsContentHostTab ? "web" : "native",
                    tab.IsFixedTab,
                    ReferenceEquals(tab, selected),
                    tab.WorkspacePageId));
            }

            return result;
        }

        /// <summary>
        /// The key is trimmed and matched as a fixed tab key first. If that fails it is parsed as a
        /// workspace page GUID, so " 3f2a…" style ids with padding also resolve.
        /// </summary>
        public bool TrySelectFixedTab(string key, out string message)
        {
            message = string.Empty;
            if (!HasWorkbenchPolicy)
            {
                message = "当前页面未接入工作页策略";
                return false;
            }

            if (string.IsNullOrWhiteSpace(key))
            {
                message = "页签标识无效";
                return false;
            }

            var trimmed = key.Trim();
            var target = FindFixedTab(trimmed);
            if (target == null && Guid.TryParse(trimmed, out var workspacePageId))
            {
                target = _tabs.FirstOrDefault(tab => tab.WorkspacePageId == workspacePageId);
            }

            if (target == null)
            {
                message = "页签不存在";
                return false;
            }

            return TrySelectTab(target, out message);
        }

        public bool TryActivateWorkspacePage(Guid workspacePageId, out string message)
        {
            message = string.Empty;
            // Guid.Empty is rejected up front, so it can never match a tab that carries an empty
            // id.
            if (workspacePageId == Guid.Empty)
            {
                message = "工作页页面 ID 无效";
                return false;
            }

            var target = _tabs.FirstOrDefault(tab => tab.WorkspacePageId == workspacePageId);
            if (target == null)
            {
                message = "工作页页面不存在或已关闭";
                return false;
            }

            return TrySelectTab(target, out message);
        }

        /// <summary>
        /// Fails only when the tab has no TabItem in the strip. When the tab was already selected,
        /// its content is prepared here directly. Content-host content is created or reattached,
        /// and uninitialized topology is built, so reselecting still shows content.
        /// </summary>
        internal bool TrySelectTab(DiyPageTabData tabData, out string message)
        {
            message = string.Empty;
            var item = FindTabItem(tabData);
            if (item == null)
            {
                message = "页签不在当前页签条中";
                return false;
            }

            var wasSelected = ReferenceEquals(GetSelectedTabData(), tabData);
            _tabControl.SelectedItem = item;
            RefreshPageTabSelectionVisuals();
            if (wasSelected)
            {
                if (tabData.IsContentHostTab)
                {
                    EnsureContentHostTabContent(tabData);
                }
                else if (!tabData.IsTemplateSelector && !tabData.IsTopologyInitialized)
                {
                    RefreshTabTopology(tabData);
                }
            }

            message = "已切换页签";
            return true;
        }

        /// <summary>
        /// Iterates a snapshot because the map is cleared afterwards. Each content is detached from
        /// its render area and disposed when disposable. The next EnsureContentHostTabContent call
        /// then builds fresh content.
        /// </summary>
        private void ReleaseContentHostTabContents()
        {
            if (_fixedTabContents.Count == 0)
                return;

            foreach (var (tab, content) in _fixedTabContents.ToArray())
            {
                tab.RenderArea.Children.Remove(content);
                ReleaseContentHostTabContent(content);
            }

            _fixedTabContents.Clear();
            LogHelper.Quote.LogInfo("[DiyPage] Fixed tab contents released, storageKey=" + _storageKey + ".");
        }

        private static void ReleaseContentHostTabContent(Control content)
        {
            if (content is IDisposable disposable)
                disposable.Dispose();
        }

        /// <summary>
        /// The gate is created once, using the policy delay current at first scheduling. It
        /// receives the release action and a condition that is true when this page is not attached
        /// to the visual tree. Nothing is scheduled when no contents exist.
        /// </summary>
        private void ScheduleContentHostTabRelease()
        {
            if (!HasWorkbenchPolicy || _fixedTabContents.Count == 0 || WorkbenchPolicy is not { } policy)
                return;

            _fixedTabContentReleaseGate ??= new DeferredUiAction(
                policy.ContentReleaseDelay,
                ReleaseContentHostTabContents,
                () => !this.IsAttachedToVisualTree());
            _fixedTabContentReleaseGate.Schedule();
        }

        /// <summary>
        /// Cached content is reused and re-added if it was removed from the render area. New
        /// content replaces all children of the render area and is cached by tab.
        /// </summary>
        private void EnsureContentHostTabContent(DiyPageTabData tabData)
        {
            if (!tabData.IsContentHostTab)
                return;

            if (_fixedTabContents.TryGetValue(tabData, out var existingContent))
            {
                if (!tabData.RenderArea.Children.Contains(existingContent))
                    tabData.RenderArea.Children.Add(existingContent);
                return;
            }

            var content = CreateContentHostTabContent(tabData);
            tabData.RenderArea.Children.Clear();
            tabData.RenderArea.Children.Add(content);
            _fixedTabContents[tabData] = content;
        }

        private Control CreateContentHostTabContent(DiyPageTabData tabData)
        {
            Control? content = null;
            // The factory is only called for tabs with a fixed key. A thrown exception is logged,
            // and a null result or failure falls back to the placeholder.
            if (_configuration.CreateFixedTabContent is { } factory &&
                tabData.FixedTabKey is { } tabKey)
            {
                try
                {
                    content = factory(tabKey, tabData.RenderArea);
                }
                catch (Exception ex)
                {
                    LogHelper.Quote.LogError($"[DiyPage] Fixed tab content creation failed, tabKey={tabKey}: {ex}");
                }
            }

            return content ?? CreateUnavailableTabContent(tabData.Name);
        }

        /// <summary>
        /// A factory from options takes precedence. The default is centred body text, the title
        /// with a suffix appended, using the tertiary text brush.
        /// </summary>
        private Control CreateUnavailableTabContent(string title)
        {
            if (_options.CreateUnavailableTabContent is { } factory)
                return factory(title);

            var text = new FxTextBlock
            {
                Text = title + "暂不可用",
                Variant = FxTextBlockVariant.Body,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            text.SetForegroundKey("Brush.TextTertiary");
            return text;
        }

        /// <summary>
        /// Order is the workbench first, then policy tabs in policy order, then the remaining tabs
        /// in their existing order. Example: [A, W, F], with W the workbench and F a policy tab,
        /// becomes [W, F, A].
        /// </summary>
        private void ReorderFixedTabs(DiyPageTabData workbench)
        {
            var fixedOrdered = WorkbenchPolicy?.Tabs ?? Array.Empty<WorkspaceFixedTabDefinition>();
            var ordered = new List<DiyPageTabData>(_tabs.Count) { workbench };
            foreach (var fixedTab in fixedOrdered)
            {
                var tab = FindFixedTab(fixedTab.Key);
                if (tab != null && !ordered.Contains(tab))
                    ordered.Add(tab);
            }

            foreach (var tab in _tabs)
            {
                if (!ordered.Contains(tab))
                    ordered.Add(tab);
            }

            // When the order already matches, only missing TabItems are inserted and the strip is
            // not rebuilt.
            var needEquals = ordered.Count == _tabs.Count;
            if (needEquals)
            {
                for (var i = 0; i < ordered.Count; i++)
                {
                    if (!ReferenceEquals(ordered[i], _tabs[i]))
                    {
                        needEquals = false;
                        break;
                    }
                }
            }

            if (needEquals)
            {
                EnsureFixedTabItems(ordered);
                return;
            }

            // Rebuilding clears every TabItem, so the selected tab is captured first and
            // reselected afterwards.
            var selected = GetSelectedTabData();
            _tabs.Clear();
            _tabs.AddRange(ordered);
            RebuildFixedTabItems(ordered);

            if (selected != null)
            {
                var item = FindTabItem(selected);
                if (item != null)
                    _tabControl.SelectedItem = item;
            }

            RefreshPageTabSelectionVisuals();
            // The strip layout refresh is posted at Loaded priority instead of running inline.
            Avalonia.Threading.Dispatcher.UIThread.Post(RefreshPageTabStripLayout, Avalonia.Threading.DispatcherPriority.Loaded);
        }

        private void EnsureFixedTabItems(IReadOnlyList<DiyPageTabData> ordered)
        {
            foreach (var tab in ordered)
            {
                if (FindTabItem(tab) != null)
                    continue;

                InsertTabItem(CreateFixedTabItem(tab));
            }
        }

        private void RebuildFixedTabItems(IReadOnlyList<DiyPageTabData> ordered)
        {
            _tabControl.Items.Clear();
            foreach (var tab in ordered)
            {
                _tabControl.Items.Add(CreateFixedTabItem(tab));
            }
        }

        private TabItem CreateFixedTabItem(DiyPageTabData tabData)
        {
            // Content-host tabs get no context menu; other tabs open the page tab menu at the
            // given placement target.
            Func<Control, FxContextMenu?> contextMenuFactory = tabData.IsContentHostTab
                ? null
                : placementTarget => OpenPageTabMenu(tabData, placementTarget);

            return CreatePageTabItem(tabData, tabData.Name, contextMenuFactory);
        }

        /// <summary>
        /// A layout is blank when no container has panel tabs or a widget key; a tree of empty
        /// containers counts as blank.
        /// </summary>
        internal static bool IsBlankWorkspaceLayout(DiyLayoutNode root)
        {
            foreach (var container in root.EnumerateContainers())
            {
                if (container.Tabs.Count > 0 ||
                    !string.IsNullOrWhiteSpace(container.WidgetKey))
                {
                    return false;
                }
            }

            return true;
        }

        private void ReplaceWorkbenchLayout(DiyPageTabData tabData, DiyPageTemplateDefinition template)
        {
            ReleaseTabRuntime(tabData);
            // Cloning for new widget instances keeps the template's own root and widgets untouched
            // by this tab.
            var root = DiyLayoutCloneHelper.CloneNodeForNewWidgetInstances(template.Root);
            ApplyTemplateDefaultGroupSettings(root, template);

            tabData.Kind = DiyPageTabKind.Workspace;
            tabData.Root = root;
            tabData.Root.ApplyRuntimeLayoutScope(tabData.LayoutScopeHashCode);
            ApplyPagePolicy(tabData.Root);
            BindTabToTemplate(tabData, template);
            // The name becomes the policy host title when one exists, else stays unchanged.
            SetTabName(tabData, WorkbenchPolicy?.LayoutHost?.Title ?? tabData.Name);

            // Children are cleared and the topology flag is reset so RefreshTabTopology builds the
            // new layout from scratch.
            tabData.RenderArea.Children.Clear();
            tabData.IsTopologyInitialized = false;
            RefreshTabTopology(tabData);
            RaiseResetCapabilityChanged();
        }

        /// <summary>
        /// Returns override props from the options callback only when they are non-blank and differ
        /// from the tab's own props. Null means the tab's own props apply.
        /// </summary>
        private string? ResolveTabDisplayProps(DiyPanelTabEntry tab)
        {
            var json = _options.ResolveTabDisplayProps?.Invoke(tab);
            return string.IsNullOrWhiteSpace(json) || json == tab.WebComponentPropsJson ? null : json;
        }
    }
}

/*
 * Handles what happens when a docked panel is dragged and dropped, and manages the runtime
 * lifecycle of page tabs. During a drag, a highlighted floating-window merge target takes priority
 * over dock hints. On drop, the outcomes are checked in this order: floating merge, splitter
 * target, panel target, then tear-off. Moves run through _layoutCommands or the local tab-detach
 * helpers, and DiyTabTopologyCoordinator then applies the resulting roots to the source and target
 * page tabs. The rest of the code creates template-selector and workspace tabs, and disposes
 * cached widgets and per-panel bindings held in _tabs, _panelControls and the controllers. It also
 * positions the add-tab button after the tab strip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using Avalonia.Threading;
using GalvaRia.Product.DiyPage;
using GalvaRia.Interface.Layout;
using GalvaRia.Interface.Selection;
using GalvaRia.UI;
using System.Runtime.InteropServices;
using System.Text.Json;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Messaging;
using GalvaRia.Service.Diy;
using GalvaRia.Service.Diy.Linkage;
using GalvaRia.Service.Diy.Persistence;

namespace GalvaRia.Product.DiyPage;

/// <summary>
/// DIY 页面容器：接管 <see cref="DiyLayoutNode"/> 布局树的运行时渲染。
/// <para>
/// Widget 通过 <see cref="DiyWidgetCatalog"/> 加载和实例化。
/// </para>
/// </summary>
public partial class DiyPage : UserControl, IDiyPage, IPanelGroupSecuritySelectionHost
{
    /// <summary>
    /// 更新窗口面板拖拽
    /// </summary>
    private bool UpdateDockedPanelDrag(DiyPageTabData tabData, PixelPoint screenPt)
    {
        // The callback reports whether a dock hint applies at each point, but the method returns
        // _dockInteraction.LastHintBlockedCenter read after the update call, not the callback's
        // result.
        _dockInteraction.UpdateDockedPanelDrag(screenPt, point =>
        {
            // A highlighted floating-window merge target wins over docking, so dock previews are
            // hidden and any pending float dock is cancelled while it is highlighted.
            if (UpdateFloatingMergeHighlight(point))
            {
                HideAllDockPreviews();
                _dockInteraction.CancelFloatDock();
                return false;
            }

            return UpdateDockHint(point, tabData, true);
        });
        return _dockInteraction.LastHintBlockedCenter;
    }

    /// <summary>
    /// 结束窗口面板拖拽，根据拖拽动作更新布局
    /// </summary>
    private void EndDockedPanelDrag(DiyPageTabData tabData, DiyDockDragPayload payload, Border containerBorder, PixelPoint screenPt)
    {
        // A floating merge target is checked before anything else. The dock interaction is still
        // ended so its drag state is cleared, but its result is ignored on this path.
        var floatingMergeTarget = ResolveFloatingMergeTarget(screenPt);
        if (floatingMergeTarget != null)
        {
            _dockInteraction.EndDockedPanelDrag(containerBorder);
            MergeDockedDragIntoFloating(payload, tabData, floatingMergeTarget);
            ClearFloatingMergeHighlight();
            return;
        }

        // Clears the merge highlight before ending the drag, because this path does not merge into
        // a floating window.
        ClearFloatingMergeHighlight();
        var dragEndResult = _dockInteraction.EndDockedPanelDrag(containerBorder);
        // Targets are tried in a fixed order: splitter, then panel, then tear-off. If none
        // applies, the drop leaves the layout unchanged.
        if (dragEndResult.SplitterTarget != null)
        {
            CommitDockedMoveSplitter(payload, tabData, dragEndResult.SplitterTarget);
            return;
        }

        if (dragEndResult.PanelTarget != null)
        {
            CommitDockedMove(payload, tabData, dragEndResult.PanelTarget.Node, dragEndResult.PanelTarget.Position, dragEndResult.PanelTarget.Tab);
            return;
        }

        if (dragEndResult.TearOff)
        {
            // A Node payload tears off the whole node with all its tabs, while a Tab payload
            // detaches only the tab at payload.TabIndex.
            if (payload.Kind == DiyDockDragPayloadKind.Node)
            {
                TearOff(tabData, payload.SourceNode);
                return;
            }

            TearOffTab(tabData, payload);
        }
    }

    /// <summary>
    /// 提交停靠面板拖拽到目标节点
    /// </summary>
    private void CommitDockedMove(DiyDockDragPayload payload, DiyPageTabData sourceTab, DiyLayoutNode targetNode, DockPosition position, DiyPageTabData targetTab)
    {
        // A Center drop merges into the target's tab set, which a pinned node refuses, so the drop
        // is dropped and only the float-dock state is cancelled.
        if (position == DockPosition.Center && targetNode.IsPinned)
        {
            _dockInteraction.CancelFloatDock();
            return;
        }

        // Both page tabs must still be present in _tabs; otherwise nothing is moved.
        var sourceTabIndex = _tabs.IndexOf(sourceTab);
        var targetTabIndex = _tabs.IndexOf(targetTab);
        if (sourceTabIndex < 0 || targetTabIndex < 0)
        {
            return;
        }

        // A Node payload moves the whole node through MovePanelCommand, while a Tab payload goes
        // through MovePanelTab, which detaches just one tab.
        var moveResult = payload.Kind == DiyDockDragPayloadKind.Node
            ? _layoutCommands.Apply(new MovePanelCommand(payload.SourceNode, targetNode, position))
            : MovePanelTab(payload, targetNode, position);
        // Receives both the source and target tabs, so both page roots can be updated when the
        // drag crosses pages.
        DiyTabTopologyCoordinator.ApplyMoveMutation(sourceTab, targetTab, moveResult, ApplyPagePolicy);
        // After a single tab leaves, the source node is refreshed only if it still has tabs. An
        // emptied node was already removed by TryDetachTab.
        if (payload.Kind == DiyDockDragPayloadKind.Tab && payload.SourceNode.Tabs.Count > 0)
        {
            RefreshPanel(payload.SourceNode, isActive: true);
        }

        // A Center merge changes the target's tab set, so its bindings are reset and its cached
        // widget is disposed before RefreshPanel rebuilds it.
        if (position == DockPosition.Center)
        {
            ResetPanelTransientState(targetNode);
            DisposeCachedWidget(targetNode);
            RefreshPanel(targetNode, isActive: true);
        }
        _dockInteraction.CancelFloatDock();
    }

    /// <summary>
    /// 提交停靠面板拖拽到目标分隔条
    /// </summary>
    private void CommitDockedMoveSplitter(DiyDockDragPayload payload, DiyPageTabData sourceTab, DiyPageSplitterEntry splitterEntry)
    {
        var sourceNode = payload.SourceNode;
        // A whole node cannot be dropped on a splitter bordering itself (its left or right node).
        // Tab payloads are allowed because they form a new node.
        if (payload.Kind != DiyDockDragPayloadKind.Tab
            && (ReferenceEquals(sourceNode, splitterEntry.State.LeftNode) || ReferenceEquals(sourceNode, splitterEntry.State.RightNode)))
        {
            return;
        }

        var sourceTabIndex = _tabs.IndexOf(sourceTab);
        var targetTabIndex = _tabs.IndexOf(splitterEntry.Tab);
        if (sourceTabIndex < 0 || targetTabIndex < 0)
        {
            return;
        }

        // Mirrors CommitDockedMove: Node payloads use MovePanelToSplitterCommand, and Tab payloads
        // are detached and inserted at the split node.
        var moveResult = payload.Kind == DiyDockDragPayloadKind.Node
            ? _layoutCommands.Apply(new MovePanelToSplitterCommand(sourceNode, splitterEntry.State.SplitNode))
            : MovePanelTabToSplitter(payload, splitterEntry.State.SplitNode);
        DiyTabTopologyCoordinator.ApplyMoveMutation(sourceTab, splitterEntry.Tab, moveResult, ApplyPagePolicy);
        if (payload.Kind == DiyDockDragPayloadKind.Tab && payload.SourceNode.Tabs.Count > 0)
        {
            RefreshPanel(payload.SourceNode, isActive: true);
        }

        _dockInteraction.CancelFloatDock();
    }

    /// <summary>
    /// 解析窗口面板拖拽标题
    /// </summary>
    private string ResolveDockDragTitle(DiyDockDragPayload payload)
    {
        // A Tab payload uses the catalog display title of the dragged tab. Otherwise the node's
        // active tab title is used, with the index clamped, so ActiveTabIndex 5 with 3 tabs reads
        // index 2.
        if (payload.Kind == DiyDockDragPayloadKind.Tab && TryGetTab(payload, out var tab))
        {
            return DiyWidgetCatalog.ResolveDisplayTitle(tab.Title, tab.WidgetKey);
        }

        var node = payload.SourceNode;
        if (node.Tabs.Count > 0)
        {
            var activeIndex = Math.Clamp(node.ActiveTabIndex, 0, node.Tabs.Count - 1);
            return node.Tabs[activeIndex].Title;
        }

        // A node without tabs falls back to its own title.
        return node.Title;
    }

    /// <summary>
    /// 解析窗口面板拖拽组件键
    /// </summary>
    private string ResolveDockDragWidgetKey(DiyDockDragPayload payload)
    {
        // Same resolution order as ResolveDockDragTitle. It never returns null, because every
        // branch falls back to string.Empty.
        if (payload.Kind == DiyDockDragPayloadKind.Tab && TryGetTab(payload, out var tab))
        {
            return tab.WidgetKey ?? string.Empty;
        }

        var node = payload.SourceNode;
        if (node.Tabs.Count > 0)
        {
            var activeIndex = Math.Clamp(node.ActiveTabIndex, 0, node.Tabs.Count - 1);
            return node.Tabs[activeIndex].WidgetKey ?? string.Empty;
        }

        return node.WidgetKey ?? string.Empty;
    }

    /// <summary>
    /// 移动窗口面板标签
    /// </summary>
    private DiyLayoutMoveResult MovePanelTab(DiyDockDragPayload payload, DiyLayoutNode targetNode, DockPosition position)
    {
        // A non-tab payload or a failed detach yields an unsucceeded result with both roots null.
        if (payload.Kind != DiyDockDragPayloadKind.Tab || !TryDetachTab(payload, out var tab, out var tabNode, out var sourceRoot))
        {
            return new DiyLayoutMoveResult(false, null, null);
        }

        // A Center drop appends the tab and makes it active. A target with 2 tabs gets the new tab
        // at index 2, so ActiveTabIndex becomes 2.
        if (position == DockPosition.Center)
        {
            targetNode.Tabs.Add(tab);
            targetNode.ActiveTabIndex = targetNode.Tabs.Count - 1;
            // The target's tab set changed, so its cached widget is disposed to force a rebuild.
            DisposeCachedWidget(targetNode);
            return new DiyLayoutMoveResult(true, sourceRoot?.GetRoot(), targetNode.GetRoot());
        }

        // For edge positions, the single-tab container built by TryDetachTab is inserted beside
        // the target, and the root is taken from the inserted node.
        var insertedNode = targetNode.InsertNodeAt(position, tabNode);
        return new DiyLayoutMoveResult(true, sourceRoot?.GetRoot(), insertedNode.GetRoot());
    }

    /// <summary>
    /// 移动窗口面板标签到分隔条
    /// </summary>
    private DiyLayoutMoveResult MovePanelTabToSplitter(DiyDockDragPayload payload, DiyLayoutNode splitNode)
    {
        if (payload.Kind != DiyDockDragPayloadKind.Tab || !TryDetachTab(payload, out var tab, out var tabNode, out var sourceRoot))
        {
            return new DiyLayoutMoveResult(false, null, null);
        }

        // Success comes from the splitter insertion command, while the source root is reported
        // from the detach step either way.
        var insertionResult = _layoutCommands.Apply(new InsertNodeToSplitterCommand(splitNode, tabNode));
        return new DiyLayoutMoveResult(insertionResult.Succeeded, sourceRoot?.GetRoot(), insertionResult.Root);
    }

    /// <summary>
    /// 尝试分离窗口面板标签
    /// </summary>
    private bool TryDetachTab(DiyDockDragPayload payload, out DiyPanelTabEntry? tab, out DiyLayoutNode? tabNode, out DiyLayoutNode? sourceRoot)
    {
        // The out values start as null so every false return leaves them cleared.
        tab = null;
        tabNode = null;
        sourceRoot = null;
        var sourceNode = payload.SourceNode;
        // The index is validated before any mutation, so an out-of-range TabIndex leaves the
        // source untouched.
        if (payload.TabIndex < 0 || payload.TabIndex >= sourceNode.Tabs.Count)
        {
            return false;
        }

        // The tab is removed, the active index is fixed up, and the source's cached widget is
        // disposed because its content changed.
        tab = sourceNode.Tabs[payload.TabIndex];
        sourceNode.Tabs.RemoveAt(payload.TabIndex);
        UpdateActiveTabAfterDetach(sourceNode, payload.TabIndex);
        DisposeCachedWidget(sourceNode);

        // Wraps the tab in a new untitled-key container with that tab active, the same shape
        // CreateDockNodeFromTab builds.
        tabNode = DiyLayoutNode.CreateContainer(null, "面板");
        tabNode.Tabs.Add(tab);
        tabNode.ActiveTabIndex = 0;

        // A source left with no tabs is removed from the tree, and the root comes from Remove.
        // Otherwise the source's current root is used.
        sourceRoot = sourceNode.Tabs.Count == 0 ? sourceNode.Remove() : sourceNode.GetRoot();
        // Counts as success when a root was obtained, or when the source node has no parent at the
        // time of the check.
        return sourceRoot is not null || sourceNode.Parent is null;
    }

    /// <summary>
    /// 分离并打开窗口面板标签
    /// </summary>
    private void TearOffTab(DiyPageTabData tabData, DiyDockDragPayload payload)
    {
        if (!TryDetachTab(payload, out var tab, out var tabNode, out var sourceRoot))
        {
            return;
        }
        
        // Clears the source panel's bindings before its page root is replaced.
        ResetPanelTransientState(payload.SourceNode);
        // When no source root came back, a fresh empty container becomes the page root, so the
        // page still has a root.
        DiyTabTopologyCoordinator.ApplyReplacementRoot(
            tabData,
            new DiyLayoutMutationResult(true, sourceRoot ?? DiyLayoutNode.CreateContainer(null, "面板"), null),
            ApplyPagePolicy);
        
        if (payload.SourceNode.Tabs.Count > 0)
        {
            RefreshPanel(payload.SourceNode, isActive: true);
        }
        
        // The widget is created for the detached node and its saved config restored before the
        // floating window is built around it.
        var widgetControl = CreateWidgetControl(tab.WidgetKey, tabNode);
        RestoreWidgetConfig(tabNode, widgetControl);
        // A non-blank RuntimeTitle wins; otherwise the catalog display title is used.
        var floatTitle = string.IsNullOrWhiteSpace(tab.RuntimeTitle)
            ? DiyWidgetCatalog.ResolveDisplayTitle(tab.Title, tab.WidgetKey)
            : tab.RuntimeTitle;
        var window = DiyFloatingWindowFactory.Create(tabNode, widgetControl, this, floatTitle, tab.WidgetKey, tab.Title);
        // Reattaching docks the node at the bottom of the root this page tab has when the event
        // fires. CachedWidget is cleared first so the layout builds a new widget.
        window.ReattachRequested += (_, reattachNode) =>
        {
            reattachNode.CachedWidget = null;
            var reattachResult = _layoutCommands.Apply(new InsertNodeCommand(tabData.Root, DockPosition.Bottom, reattachNode));
            DiyTabTopologyCoordinator.TryApplyRootMutation(tabData, reattachResult, ApplyPagePolicy);
        };
        // Closing the window resets the floating node's runtime state.
        window.WindowClosed += (_, _) => ResetFloatingPanelRuntime(tabNode);
        window.Position = GetTearOffPosition(payload.SourceNode);
        ShowFloatingWindowOwned(window);
    }

    /// <summary>
    /// 从窗口面板标签创建窗口面板节点
    /// </summary>
    internal DiyLayoutNode CreateDockNodeFromTab(DiyPanelTabEntry tab)
    {
        // Builds the same single-tab container as TryDetachTab, without touching any source node.
        var node = DiyLayoutNode.CreateContainer(null, "面板");
        node.Tabs.Add(tab);
        node.ActiveTabIndex = 0;
        return node;
    }

    /// <summary>
    /// 从窗口面板标签生成窗口面板
    /// </summary>
    internal void SpawnFloatingFromDetachedTab(DiyPanelTabEntry tab, PixelPoint dropScreenPoint)
    {
        var tabNode = DiyLayoutNode.CreateContainer(null, "面板");
        tabNode.Tabs.Add(tab);
        tabNode.ActiveTabIndex = 0;
        var widgetControl = CreateWidgetControl(tab.WidgetKey, tabNode);
        RestoreWidgetConfig(tabNode, widgetControl);
        var floatTitle = string.IsNullOrWhiteSpace(tab.RuntimeTitle)
            ? DiyWidgetCatalog.ResolveDisplayTitle(tab.Title, tab.WidgetKey)
            : tab.RuntimeTitle;
        var window = DiyFloatingWindowFactory.Create(tabNode, widgetControl, this, floatTitle, tab.WidgetKey, tab.Title);

        // The target page is captured when the window is spawned, not when reattach is requested.
        // If no page was selected then, reattach does nothing.
        var currentTab = GetSelectedTabData();
        window.ReattachRequested += (_, reattachNode) =>
        {
            if (currentTab == null)
            {
                return;
            }

            reattachNode.CachedWidget = null;
            var reattachResult = _layoutCommands.Apply(new InsertNodeCommand(currentTab.Root, DockPosition.Bottom, reattachNode));
            DiyTabTopologyCoordinator.TryApplyRootMutation(currentTab, reattachResult, ApplyPagePolicy);
        };
        window.WindowClosed += (_, _) => ResetFloatingPanelRuntime(tabNode);
        // Offsets the window 40 px left and 16 px up from the drop point, so a drop at (500, 300)
        // places it at (460, 284).
        var adjusted = new PixelPoint(dropScreenPoint.X - 40, dropScreenPoint.Y - 16);
        window.Position = adjusted;
        ShowFloatingWindowOwned(window);
    }

    /// <summary>
    /// 更新窗口面板分离后的活动标签
    /// </summary>
    private static void UpdateActiveTabAfterDetach(DiyLayoutNode sourceNode, int removedIndex)
    {
        // With no tabs left, the index resets to 0.
        if (sourceNode.Tabs.Count == 0)
        {
            sourceNode.ActiveTabIndex = 0;
            return;
        }

        // An active tab after the removed one shifts left: active 3 with index 1 removed becomes
        // 2.
        if (sourceNode.ActiveTabIndex > removedIndex)
        {
            sourceNode.ActiveTabIndex -= 1;
            return;
        }

        // If the active tab was the removed last tab, the index is clamped. With 3 tabs, active 2
        // and index 2 removed, it becomes 1. If the removed tab was active but not last, the index
        // stays the same and now points at the following tab.
        if (sourceNode.ActiveTabIndex >= sourceNode.Tabs.Count)
        {
            sourceNode.ActiveTabIndex = sourceNode.Tabs.Count - 1;
        }
    }

    /// <summary>
    /// 尝试获取窗口面板标签
    /// </summary>
    private static bool TryGetTab(DiyDockDragPayload payload, out DiyPanelTabEntry? tab)
    {
        // Same bounds check as TryDetachTab, but read-only.
        if (payload.TabIndex >= 0 && payload.TabIndex < payload.SourceNode.Tabs.Count)
        {
            tab = payload.SourceNode.Tabs[payload.TabIndex];
            return true;
        }

        tab = null;
        return false;
    }

    /// <summary>
    /// 从目录生成 Widget，作为独立窗口展示（不嵌入布局树）。
    /// </summary>
    public Control SpawnFloatingWidget(string key, PixelPoint? position = null)
    {
        // The container takes the key as its widget key and the display name as its title. Page
        // policy is applied before the widget is created.
        var displayName = DiyWidgetCatalog.GetDisplayName(key);
        var tabNode = DiyLayoutNode.CreateContainer(key, displayName);
        ApplyPagePolicy(tabNode);
        var floatingWidget = CreateWidgetControl(key, tabNode);
        var window = DiyFloatingWindowFactory.Create(tabNode, floatingWidget, this, displayName, key, displayName);
        window.ReattachRequested += (_, reattachNode) =>
        {
            // Clears cached widgets on the node and every container below it. Reattach then docks
            // a fresh widget built from the key and title rather than reusing this node.
            reattachNode.CachedWidget = null;
            foreach (var child in reattachNode.EnumerateContainers())
            {
                child.CachedWidget = null;
            }

            // The target is the selected page on a DIY page, otherwise the first tab. An index
            // past the end of _tabs skips docking.
            var currentTabIndex = _isDiyPage && _tabControl.SelectedIndex >= 0 ? _tabControl.SelectedIndex : 0;
            if (currentTabIndex < _tabs.Count)
            {
                var currentTab = _tabs[currentTabIndex];
                // The key comes from the node's active tab when it has tabs, otherwise from the
                // node itself. An empty key docks nothing.
                var widgetKey = reattachNode.Tabs.Count > 0 ? reattachNode.Tabs[reattachNode.ActiveTabIndex].WidgetKey : reattachNode.WidgetKey;
                var title = reattachNode.Title;
                if (!string.IsNullOrEmpty(widgetKey))
                {
                    var reattachResult = _layoutCommands.Apply(new DockWidgetCommand(currentTab.Root, DockPosition.Bottom, widgetKey, title));
                    DiyTabTopologyCoordinator.TryApplyRootMutation(currentTab, reattachResult, ApplyPagePolicy);
                }
            }
        };
        // Without an explicit position, the factory computes a tear-off position from the owner
        // window.
        window.Position = position ?? DiyFloatingWindowFactory.GetTearOffPosition(ResolveFloatingOwnerWindow(window));
        ShowFloatingWindowOwned(window);
        // Returns the widget control itself, not the window hosting it.
        return floatingWidget;
    }

    /// <summary>
    /// Returns false for a blank key, an empty _tabs, an out-of-range selection or a failed
    /// DockWidgetCommand. The page root is only updated after the command succeeds.
    /// </summary>
    public bool TryDockWidgetToCurrentTab(string widgetKey)
    {
        if (string.IsNullOrWhiteSpace(widgetKey) || _tabs.Count == 0)
        {
            return false;
        }

        var currentTabIndex = _isDiyPage && _tabControl.SelectedIndex >= 0 ? _tabControl.SelectedIndex : 0;
        if (currentTabIndex >= _tabs.Count)
        {
            return false;
        }

        var tabData = _tabs[currentTabIndex];
        var displayName = DiyWidgetCatalog.GetDisplayName(widgetKey);
        var result = _layoutCommands.Apply(new DockWidgetCommand(tabData.Root, DockPosition.Bottom, widgetKey, displayName));
        if (!result.Succeeded)
        {
            return false;
        }

        DiyTabTopologyCoordinator.TryApplyRootMutation(tabData, result, ApplyPagePolicy);
        return true;
    }

    /// <summary>
    /// The limit applies only on DIY pages, where a count at or above MaxPageTabCount blocks
    /// adding. The warning toast shows for 3000 ms unless showToast is false.
    /// </summary>
    private bool HasReachedPageTabLimit(bool showToast = true)
    {
        if (!_isDiyPage || _tabs.Count < MaxPageTabCount)
        {
            return false;
        }

        if (showToast)
        {
            ToastService.ShowWarning("页面数量超出上限", 3000);
        }

        return true;
    }

    /// <summary>
    /// Unbinds per-panel providers keyed by PanelId, closes any open search and detaches the active
    /// widget. Unlike ReleasePanelRuntimeState, it keeps the controller entries, so the panel can
    /// be rebound.
    /// </summary>
    private void ResetPanelTransientState(DiyLayoutNode node)
    {
        UnbindPanelTitleProvider(node.PanelId);
        UnbindPanelHeightRequestProvider(node.PanelId);
        UnbindPanelHeightAdjustmentProvider(node.PanelId);
        UnregisterPanelActiveWidget(node.PanelId);
        _panelSecuritySearchController.Close(node.PanelId);
        _panelSecuritySearchController.BindActiveWidget(node.PanelId, null);
        _panelLinkageController.DetachActiveWidget(node.PanelId);
    }

    /// <summary>
    /// Does nothing when no widget is cached. Otherwise the whole widget tree is disposed, and the
    /// reference is cleared so the next render creates a new widget.
    /// </summary>
    private void DisposeCachedWidget(DiyLayoutNode node)
    {
        if (node.CachedWidget == null)
        {
            return;
        }

        GalvaRia.Business.Layout.WidgetLifecycleDisposer.DisposeTree(node.CachedWidget);
        node.CachedWidget = null;
    }

    /// <summary>
    /// Applies DisposeCachedWidget to every container that EnumerateContainers yields for this
    /// node.
    /// </summary>
    private void DisposeCachedWidgetTree(DiyLayoutNode node)
    {
        foreach (var child in node.EnumerateContainers())
        {
            DisposeCachedWidget(child);
        }
    }

    /// <summary>
    /// Shares the unbinding steps with ResetPanelTransientState, but releases the search and
    /// linkage controller entries instead of only closing or detaching them.
    /// </summary>
    private void ReleasePanelRuntimeState(DiyLayoutNode node)
    {
        UnbindPanelTitleProvider(node.PanelId);
        UnbindPanelHeightRequestProvider(node.PanelId);
        UnbindPanelHeightAdjustmentProvider(node.PanelId);
        UnregisterPanelActiveWidget(node.PanelId);
        _panelSecuritySearchController.Release(node.PanelId);
        _panelLinkageController.Release(node.PanelId);
    }

    private void ReleaseTabRuntime(DiyPageTabData tabData)
    {
        // Interactive resizes are ended before any panel of this tab is torn down.
        EndAllInteractiveResize();

        // If this tab owns the maximize overlay, the overlay is hidden and the maximize state
        // cleared, so it does not point at a disposed node.
        if (ReferenceEquals(_maximizedTab, tabData))
        {
            DiyPanelMaximizeCoordinator.Hide(_maximizeOverlay, _maximizedNode?.CachedWidget);
            _maximizedNode = null;
            _maximizedTab = null;
        }

        // In single-view mode, the render area is detached from the slot only if it is the one
        // currently shown.
        if (_singleViewSlot != null && ReferenceEquals(_singleViewSlot.Child, tabData.RenderArea))
        {
            _singleViewSlot.Child = null;
        }

        // Each container goes through reset, release and widget disposal in that order.
        foreach (var container in tabData.Root.EnumerateContainers())
        {
            ResetPanelTransientState(container);
            ReleasePanelRuntimeState(container);
            DisposeCachedWidget(container);
        }

        // Matching panels are collected first and removed afterwards, so _panelControls is not
        // modified while it is being enumerated.
        var disposedPanels = new List<DiyLayoutNode>();
        foreach (var (panel, state) in _panelControls)
        {
            if (ReferenceEquals(state.Tab, tabData))
            {
                disposedPanels.Add(panel);
            }
        }

        foreach (var panel in disposedPanels)
        {
            _panelControls.Remove(panel);
        }

        // The render area is emptied and the topology flag reset, so a later selection would
        // rebuild it.
        tabData.RenderArea.Children.Clear();
        tabData.IsTopologyInitialized = false;
    }

    private void ClearTabsAndRuntime()
    {
        // Iterates over a snapshot because the lists are cleared only after every tab's runtime
        // has been released.
        foreach (var tabData in _tabs.ToArray())
        {
            ReleaseTabRuntime(tabData);
        }

        _tabs.Clear();
        _tabControl.Items.Clear();
    }

    private void HandleTabControlSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Selection changes are ignored while _suppressTabSelectionChanged is set.
        if (_suppressTabSelectionChanged)
        {
            return;
        }

        var tabData = GetSelectedTabData();
        if (tabData == null)
        {
            return;
        }

        // Template-selector tabs get their selector view ensured instead of a layout topology.
        if (tabData.IsTemplateSelector)
        {
            EnsureTemplateSelectorContent(tabData);
            RaiseResetCapabilityChanged();
            return;
        }

        // Workspace topology is built lazily on the first selection, or again after
        // ReleaseTabRuntime cleared the flag.
        if (!tabData.IsTopologyInitialized)
        {
            RefreshTabTopology(tabData);
        }

        RaiseResetCapabilityChanged();
    }

    private FxBorder CreateAddTabButtonHost()
    {
        var button = PanelHeaderActionButtonFactory.CreateIconButton(
            FigmaIconKeys.CommonAdd24,
            TemplateThumbnailMinimumSize,
            true,
            true,
            1.0,
            NewPageTabNamePrefix,
            _ =>
            {
                // The click checks the page limit, which shows the toast, before logging and
                // adding a template-selector tab.
                if (HasReachedPageTabLimit())
                {
                    return;
                }

                LogHelper.Quote.LogInfo(
                    $"[DiyPage] Add-tab trigger pressed, storageKey={_storageKey}, runtimeTabs={string.Join(",", _tabs.Select(tab => tab.Name))}.");
                AddTemplateSelectorTab();
            });
        button.Margin = new Thickness(0);
        var host = new FxBorder
        {
            Width = AddTabOverlayWidth,
            Height = AddTabOverlayHeight,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            ZIndex = 1,
            Child = button
        };

        // The strip layout is posted at Loaded priority, because RefreshPageTabStripLayout returns
        // early while the tab control's width is still 0.
        Dispatcher.UIThread.Post(RefreshPageTabStripLayout, DispatcherPriority.Loaded);
        return host;
    }

    private void RefreshPageTabStripLayout()
    {
        // Runs only on DIY pages once the add-tab host exists and the tab control has a positive
        // width.
        if (!_isDiyPage || _addTabButtonHost == null || _tabControl.Bounds.Width <= 0)
        {
            return;
        }

        var currentTabCount = 0;
        foreach (var item in _tabControl.Items)
        {
            if (item is DiyPageMenuTabItem)
            {
                currentTabCount++;
            }
        }

        // The width left after the overlay and a 4 px gap is shared equally and clamped to the tab
        // item's minimum and preferred widths. For example, 556 px over 4 tabs gives 139 each if
        // that lies within the bounds.
        var availableTabWidth = Math.Max(0, _tabControl.Bounds.Width - AddTabOverlayWidth - 4);
        var dynamicTabWidth = DiyPageMenuTabItem.PreferredLayoutWidth;
        if (currentTabCount > 0)
        {
            dynamicTabWidth = Math.Clamp(
                availableTabWidth / currentTabCount,
                DiyPageMenuTabItem.MinimumLayoutWidth,
                DiyPageMenuTabItem.PreferredLayoutWidth);
        }

        // Despite its name, occupiedWidth counts the tab items that were resized.
        var occupiedWidth = 0;
        foreach (var item in _tabControl.Items)
        {
            if (item is DiyPageMenuTabItem menuTabItem)
            {
                menuTabItem.ApplyLayoutWidth(dynamicTabWidth);
                occupiedWidth++;
            }
        }

        var occupiedTabWidth = occupiedWidth * dynamicTabWidth;
        // The add button sits 4 px after the last tab but never beyond the point where the overlay
        // would overflow the right edge. With no tabs it sits at 0.
        var x = occupiedWidth <= 0 ? 0 : Math.Max(0, Math.Min(occupiedTabWidth + 4, _tabControl.Bounds.Width - AddTabOverlayWidth));
        _addTabButtonHost.Margin = new Thickness(x, 0, 0, 0);
    }

    private void InsertTabItem(TabItem tabItem)
    {
        _tabControl.Items.Add(tabItem);
        // Selection visuals are refreshed right away, while the strip width is recomputed after
        // layout.
        RefreshPageTabSelectionVisuals();
        Dispatcher.UIThread.Post(RefreshPageTabStripLayout, DispatcherPriority.Loaded);
    }

    private static TabItem CreatePageTabItem(DiyPageTabData tabData, string name, Action<Control> onOpenMenu)
    {
        // The tab item hosts the tab's own render area.
        return new DiyPageMenuTabItem(tabData.RenderArea, name, onOpenMenu);
    }

    private Grid CreateRenderArea(Grid? renderArea = null)
    {
        // Reuses the supplied grid or creates an FxGrid. The background is a dynamic resource, so
        // it follows theme resource changes.
        var result = renderArea ?? new FxGrid();
        result.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Brush.SurfacePrimary"));
        return result;
    }

    private DiyPageTabData CreateTabData(
        string name,
        DiyLayoutNode root,
        DiyPageTabKind kind = DiyPageTabKind.Workspace,
        Grid? renderArea = null)
    {
        // Routes the tab's splitter drag-drop and resize-preview events back into this page's
        // handlers.
        var splitterCallbacks = new DiyTabRuntimeFactory.SplitterCallbacks
        {
            DragEnter = HandleSurfaceSplitterDragEnter,
            DragLeave = HandleSurfaceSplitterDragLeave,
            Drop = HandleSurfaceSplitterDrop,
            ResizePreviewStarted = BeginSplitterResizePreview,
            ResizePreviewEnded = EndSplitterResizePreview
        };
        return DiyTabRuntimeFactory.InitializeTabRuntime(name, kind, root, CreateRenderArea(renderArea), CreateLayoutSurface, splitterCallbacks);
    }

    private void AddTemplateSelectorTab(bool saveAfterChange = true)
    {
        if (HasReachedPageTabLimit())
        {
            return;
        }

        // A template-selector tab starts with an empty container root and shows the selector view
        // instead of panels.
        var tabData = CreateTabData(
            TemplateSelectorTabTitle,
            DiyLayoutNode.CreateContainer(null, "面板"),
            DiyPageTabKind.TemplateSelector);
        _tabs.Add(tabData);

        if (_isDiyPage)
        {
            var item = CreatePageTabItem(
                tabData,
                tabData.Name,
                placementTarget => OpenPageTabMenu(tabData, placementTarget));
            InsertTabItem(item);
            // The new selector tab is selected immediately on DIY pages.
            _tabControl.SelectedItem = item;
        }

        EnsureTemplateSelectorContent(tabData);
        // Saves by default, but callers can pass false to skip saving.
        if (saveAfterChange)
        {
            SaveLayout();
        }
    }

    private void AddTab(DiyLayoutNode? initialRoot = null)
    {
        // The page limit applies only on DIY pages.
        if (_isDiyPage && HasReachedPageTabLimit())
        {
            return;
        }

        _tabCount++;
        // DIY pages use the next new-page name, while other pages number layouts from _tabCount,
        // so the third call yields 布局3.
        var name = _isDiyPage ? GetNextNewPageName() : $"布局{_tabCount}";
        // A supplied root is cloned, so the caller's tree is not shared with the new page.
        var root = initialRoot == null
            ? DiyLayoutNode.CreateContainer(null, "面板")
            : DiyLayoutCloneHelper.CloneNode(initialRoot);
        ApplyPagePolicy(root);

        var tabData = CreateTabData(name, root, DiyPageTabKind.Workspace);
        // The layout scope depends on the hash taken from the created tab data, so it can only be
        // applied after CreateTabData.
        root.ApplyRuntimeLayoutScope(tabData.LayoutScopeHashCode);
        _tabs.Add(tabData);
        
        if (_isDiyPage)
        {
            var item = CreatePageTabItem(
                tabData,
                name,
                placementTarget => OpenPageTabMenu(tabData, placementTarget));
            InsertTabItem(item);
            _tabControl.SelectedItem = item;
        }
        else if (_singleViewSlot != null)
        {
            _singleViewSlot.Child = tabData.RenderArea;
        }

        if (!tabData.IsTopologyInitialized)
        {
            RefreshTabTopology(tabData);
        }
    }

    private void RefreshTabTopology(DiyPageTabData tabData)
    {
        DiyTabTopologyCoordinator.Refresh(tabData, ApplyPagePolicy);
    }

    private void EnsureTemplateSelectorContent(DiyPageTabData tabData)
    {
        if (!tabData.IsTemplateSelector)
        {
            return;
        }

        // An existing selector view is reused and its template list refreshed. Any other content
        // is replaced.
        if (tabData.RenderArea.Children.Count == 1 && tabData.RenderArea.Children[0] is DiyPageTemplateSelectorView selectorView)
        {
            selectorView.RefreshTemplates();
            return;
        }

        tabData.RenderArea.Children.Clear();
        // Picking a template applies it to this same tab.
        var selector = new DiyPageTemplateSelectorView(_templateService, template =>
        {
            ApplyTemplateToTab(tabData, template);
        });
        tabData.RenderArea.Children.Add(selector);
    }

    private static void ApplyTemplateBinding(DiyPageTabData tabData, string? templateName, DiyPageTemplateSource? templateSource)
    {
        // Whitespace-only names become null and others are trimmed, so "  A  " binds as "A". A
        // source is kept only while a name is bound.
        var normalizedName = string.IsNullOrWhiteSpace(templateName) ? null : templateName.Trim();
        tabData.BoundTemplateName = normalizedName;
        tabData.BoundTemplateSource = normalizedName == null ? null : templateSource;
    }

    private static void BindTabToTemplate(DiyPageTabData tabData, DiyPageTemplateDefinition template)
    {
        // Only user and system templates keep a binding. Any other source clears it.
        if (template.Source is DiyPageTemplateSource.UserTemplate or DiyPageTemplateSource.SystemTemplate)
        {
            ApplyTemplateBinding(tabData, template.Name, template.Source);
            return;
        }

        ApplyTemplateBinding(tabData, null, null);
    }

    private static void ApplyPersistedTemplateBinding(DiyPageTabData tabData, DiyLayoutPersistenceTab persistedTab)
    {
        // Restores the binding from persisted data through the same normalization.
        ApplyTemplateBinding(tabData, persistedTab.BoundTemplateName, persistedTab.BoundTemplateSource);
    }
}

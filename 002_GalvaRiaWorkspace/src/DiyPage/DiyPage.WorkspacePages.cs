/*
 * Keeps the page tab strip of a DIY workspace page in order: it creates, closes, renames, lists
 * and drag-reorders page tabs, and it tears down per-panel runtime state when a tab or the whole
 * page goes away. Teardown runs in a fixed order: panel providers and controllers are unbound and
 * released first, then cached widgets are disposed or dropped. The lists `_tabs` and
 * `_tabControl.Items` are kept index-aligned, and the reorder code depends on that. Drag
 * reordering turns a screen point into a target index using tab centers cached at drag start. It
 * then either previews with translate transforms and commits in CompletePageTabReorder, or moves
 * on every pointer update. Mutations are persisted through SaveLayout or TrySaveLayout, and the
 * public Try methods undo their change when saving fails.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.CompositeControl;
using GalvaRia.Interface;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.UI;

namespace GalvaRia.Workspace.DiyPage;

public partial class DiyPage : UserControl, IDiyPage, IPanelGroupSecuritySelectionHost, IDisposable
{
    public bool CanAddWidget(string widgetKey)
    {
        // A blank key is always rejected; when the options supply no CanAddWidget callback, any
        // non-blank key is accepted.
        return !string.IsNullOrWhiteSpace(widgetKey) && (_options.CanAddWidget?.Invoke(widgetKey) ?? true);
    }

    public void Dispose()
    {
        // Dispose is idempotent: a second call returns here before any state is touched.
        if (_disposed)
        {
            return;
        }

        // The layout is saved before anything is released, so it still sees every tab and panel.
        SaveLayout();
        _disposed = true;
        _fixedTabContentReleaseGate?.Dispose();
        _fixedTabContentReleaseGate = null;
        _panelLinkageController.CancelPendingDefaultSecuritySeeds();

        // Only visible floating windows whose OwnerDiyPage is this instance are collected, and
        // ToArray fixes the list before any window is closed.
        var ownedFloatingWindows = GalvaRiaFloatingWindowRegistry.GetVisibleWindows()
            .OfType<DiyFloatingWindow>()
            .Where(window => ReferenceEquals(window.OwnerDiyPage, this))
            .ToArray();
        foreach (var floatingWindow in ownedFloatingWindows)
        {
            // Panel state is reset and released while the window is still open; only after Close
            // are the widget references cleared.
            foreach (var node in floatingWindow.Node.EnumerateContainers())
            {
                ResetPanelTransientState(node);
                ReleasePanelRuntimeState(node);
            }

            floatingWindow.Close();
            // These nodes' widgets are nulled here rather than passed through
            // WidgetLifecycleDisposer.
            foreach (var node in floatingWindow.Node.EnumerateContainers())
            {
                node.CachedWidget = null;
            }
            floatingWindow.OwnerDiyPage = null;
        }

        // ClearTabsAndRuntime releases the panels of every tab; the loop below then catches any
        // node still registered in `_panelControls`, such as one no longer under a tab root.
        ClearTabsAndRuntime();
        foreach (var node in _panelControls.Keys.ToArray())
        {
            ResetPanelTransientState(node);
            ReleasePanelRuntimeState(node);
            DisposeCachedWidget(node);
        }
        _panelControls.Clear();
        _aiUndoStack.Clear();
        // Dropping these event subscribers keeps outside handlers from keeping the page alive or
        // being called after disposal.
        ResetCapabilityChanged = null;
        BlankTemplateApplied = null;
    }

    private bool HasReachedPageTabLimit(bool showToast = true)
    {
        // Fixed tabs do not count toward MaxPageTabCount, but template selector tabs do, because
        // they are not fixed. For example, with a limit of 10, two fixed tabs and ten user tabs,
        // the limit counts as reached. A page that is not a DIY page never reports the limit.
        var actualUserPageCount = _tabs.Count(tab => !tab.IsFixedTab);
        if (!_isDiyPage || actualUserPageCount < MaxPageTabCount)
        {
            return false;
        }

        if (showToast)
        {
            ToastService.ShowWarning("页面数量超出上限", 3000);
        }
        return true;
    }

    private void ResetPanelTransientState(DiyLayoutNode node)
    {
        // Unbinds the same providers as ReleasePanelRuntimeState, but only closes the search UI
        // and detaches the active widget. Callers run this first and ReleasePanelRuntimeState
        // second.
        UnbindPanelTitleProvider(node.PanelId);
        UnbindPanelHeightRequestProvider(node.PanelId);
        UnbindPanelHeightAdjustmentProvider(node.PanelId);
        UnregisterPanelActiveWidget(node.PanelId);
        _panelSecuritySearchController.Close(node.PanelId);
        _panelSecuritySearchController.BindActiveWidget(node.PanelId, null);
        _panelLinkageController.DetachActiveWidget(node.PanelId);
    }

    private void DisposeCachedWidget(DiyLayoutNode node)
    {
        if (node.CachedWidget == null)
        {
            return;
        }

        // The reference is cleared after disposal, so calling this again on the same node returns
        // early.
        WidgetLifecycleDisposer.DisposeTree(node.CachedWidget);
        node.CachedWidget = null;
    }

    private void DisposeCachedWidgetTree(DiyLayoutNode node)
    {
        // Disposes the cached widget of every container yielded by EnumerateContainers for this
        // node.
        foreach (var childNode in node.EnumerateContainers())
        {
            DisposeCachedWidget(childNode);
        }
    }

    private void ReleasePanelRuntimeState(DiyLayoutNode node)
    {
        UnbindPanelTitleProvider(node.PanelId);
        UnbindPanelHeightRequestProvider(node.PanelId);
        UnbindPanelHeightAdjustmentProvider(node.PanelId);
        UnregisterPanelActiveWidget(node.PanelId);
        // Unlike the reset step, this calls Release on the search and linkage controllers for the
        // panel id.
        _panelSecuritySearchController.Release(node.PanelId);
        _panelLinkageController.Release(node.PanelId);
    }

    private void ReleaseTabRuntime(DiyPageTabData tabData)
    {
        // Any live resize is ended before panels disappear from under it.
        EndAllInteractiveResize();
        // If this tab holds the maximized panel, the overlay is hidden and the maximize state
        // cleared, so no stale node is left pointing at a disposed widget.
        if (ReferenceEquals(_maximizedTab, tabData))
        {
            DiyPanelMaximizeCoordinator.Hide(_maximizeOverlay, _maximizedNode?.CachedWidget);
            _maximizedNode = null;
            _maximizedTab = null;
        }

        // The single-view slot is emptied only when it is currently showing this tab's render
        // area.
        if (_singleViewSlot != null && ReferenceEquals(_singleViewSlot.Child, tabData.RenderArea))
        {
            _singleViewSlot.Child = null;
        }

        // Fixed-tab template content is removed from the dictionary and from the render area
        // before it is released.
        if (_fixedTabContents.Remove(tabData, out var templateContent))
        {
            tabData.RenderArea.Children.Remove(templateContent);
            ReleaseContentHostTabContent(templateContent);
        }

        foreach (var node in tabData.Root.EnumerateContainers())
        {
            ResetPanelTransientState(node);
            ReleasePanelRuntimeState(node);
            DisposeCachedWidget(node);
        }

        // Matching nodes are gathered first and removed afterwards, because removing entries from
        // a Dictionary while enumerating it throws.
        var removedNodes = new List<DiyLayoutNode>();
        foreach (var item in _panelControls)
        {
            var node = item.Key;
            var state = item.Value;
            if (ReferenceEquals(state.Tab, tabData))
            {
                removedNodes.Add(node);
            }
        }
        foreach (var node in removedNodes)
        {
            _panelControls.Remove(node);
        }

        tabData.RenderArea.Children.Clear();
        // Clearing this flag makes the next selection of the tab rebuild its topology through
        // RefreshTabTopology.
        tabData.IsTopologyInitialized = false;
    }

    private void ClearTabsAndRuntime()
    {
        // The tab list is copied first because it is cleared only after every tab has been
        // released.
        foreach (var tabData in _tabs.ToArray())
        {
            ReleaseTabRuntime(tabData);
        }
        _fixedTabContents.Clear();
        _tabs.Clear();
        _tabControl.Items.Clear();
    }

    private void HandleTabControlSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // This is set while code changes the selection itself, for example while
        // MovePageTabToIndex reinserts items, so no content is built at that point.
        if (_suppressTabSelectionChanged)
        {
            return;
        }

        var tabData = GetSelectedTabData();
        if (tabData == null)
        {
            return;
        }

        // Template selector and content-host tabs build their content lazily on selection. An
        // ordinary tab builds its topology only the first time, until ReleaseTabRuntime resets the
        // flag.
        if (tabData.IsTemplateSelector)
        {
            EnsureTemplateSelectorContent(tabData);
            RaiseResetCapabilityChanged();
            return;
        }
        if (tabData.IsContentHostTab)
        {
            EnsureContentHostTabContent(tabData);
            RaiseResetCapabilityChanged();
            return;
        }

        if (!tabData.IsTopologyInitialized)
        {
            RefreshTabTopology(tabData);
        }
        RaiseResetCapabilityChanged();
    }

    private FxBorder CreateAddTabButtonHost()
    {
        var addButton = PanelHeaderActionButtonFactory.CreateIconButton(
            IconKeys.CommonAdd,
            TemplateThumbnailMinimumSize,
            true,
            true,
            1.0,
            "新建页面",
            _ =>
            {
                // A failed request shows its message as a warning toast for 3000 ms.
                if (!TryRequestNewPageTab(out var resultMessage))
                {
                    ToastService.ShowWarning(resultMessage, 3000);
                }
            });
        addButton.Margin = new Thickness(0);

        var addButtonHost = new FxBorder
        {
            Width = AddTabOverlayWidth,
            Height = AddTabOverlayHeight,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            ZIndex = 1,
            Child = addButton
        };

        // The strip layout is posted at Loaded priority so that it runs after the tab control has
        // real bounds; RefreshPageTabStripLayout exits while the width is still 0.
        Dispatcher.UIThread.Post(RefreshPageTabStripLayout, DispatcherPriority.Loaded);
        return addButtonHost;
    }

    public bool TryRequestNewPageTab(out string message)
    {
        // In blank-page mode this delegates entirely to TryCreateBlankWorkspacePage, which does
        // its own DIY-page and limit checks.
        if (_options.CreateBlankPageOnAdd)
        {
            return TryCreateBlankWorkspacePage("新建页面", out _, out message);
        }

        if (!_isDiyPage)
        {
            message = "当前页面不支持新建页面";
            return false;
        }

        // The toast is suppressed because the caller reports the returned message itself.
        if (HasReachedPageTabLimit(showToast: false))
        {
            message = "页面数量超出上限";
            return false;
        }

        LogHelper.Quote.LogInfo($"[DiyPage] New page tab requested, storageKey={_storageKey}, runtimeTabs={string.Join(",", _tabs.Select(tab => tab.Name))}.");
        // Outside blank-page mode a new page starts as a template selector tab.
        AddTemplateSelectorTab(true);
        message = "已新建页面";
        return true;
    }

    public bool TryCreateBlankWorkspacePage(string title, out Guid pageId, out string message)
    {
        pageId = Guid.Empty;
        message = string.Empty;
        if (!_isDiyPage || HasReachedPageTabLimit(showToast: false))
        {
            message = _isDiyPage ? "页面数量超出上限" : "当前页面不支持新建页面";
            return false;
        }

        // The title is trimmed, passed through TrimTabName, and then checked for emptiness.
        var normalizedTitle = TrimTabName((title ?? string.Empty).Trim());
        if (string.IsNullOrWhiteSpace(normalizedTitle))
        {
            message = "页面名称不能为空";
            return false;
        }

        var previousTab = GetSelectedTabData();
        // When the only tab is a selected template selector, the new page replaces it: the
        // selector is excluded from the uniqueness check and is closed once the new page has been
        // saved.
        var replaceDefaultTemplateSelector = previousTab is { IsTemplateSelector: true } && _tabs.Count == 1;
        normalizedTitle = GetUniqueTabName(normalizedTitle, replaceDefaultTemplateSelector ? previousTab : null);
        AddTab(null, normalizedTitle);

        // Success is judged by the selection: the new tab must be selected and must differ from
        // the previous tab. If the selection did not change, or the layout save fails, the attempt
        // counts as failed.
        var tabData = GetSelectedTabData();
        if (tabData == null || ReferenceEquals(tabData, previousTab) || !TrySaveLayout(out message))
        {
            // On failure the newly added tab is closed without saving, which undoes the AddTab
            // call; a leftover selector is kept.
            if (tabData != null && !ReferenceEquals(tabData, previousTab))
            {
                ClosePageTab(tabData, saveAfterChange: false);
            }

            // An empty message from TrySaveLayout, or a failure before saving, falls back to a
            // generic failure text.
            message = string.IsNullOrWhiteSpace(message) ? "页面创建失败" : message;
            return false;
        }

        if (replaceDefaultTemplateSelector && previousTab != null)
        {
            ClosePageTab(previousTab, saveAfterChange: false);
        }

        pageId = tabData.WorkspacePageId;
        message = "已新建页面";
        return true;
    }

    public IReadOnlyList<(Guid PageId, string Title)> GetWorkspacePages()
    {
        // Only user pages are listed, in tab order; fixed tabs and template selectors are left
        // out.
        var pages = new List<(Guid PageId, string Title)>();
        pages.AddRange(_tabs
            .Where(item => !item.IsFixedTab && !item.IsTemplateSelector)
            .Select(item => (item.WorkspacePageId, item.Name)));
        return pages.AsReadOnly();
    }

    public bool TryCloseWorkspacePage(Guid pageId, out string message)
    {
        // Fixed tabs and template selectors cannot be closed through this API and are reported as
        // not found.
        var tabData = _tabs.FirstOrDefault(item => item.WorkspacePageId == pageId && !item.IsFixedTab && !item.IsTemplateSelector);
        if (tabData == null)
        {
            message = "工作页页面不存在或不可关闭";
            return false;
        }

        var title = tabData.Name;
        ClosePageTab(tabData, saveAfterChange: true);
        message = $"已关闭页面 {title}";
        return true;
    }

    public bool TryRenameWorkspacePage(Guid pageId, string title, out string message)
    {
        var tabData = _tabs.FirstOrDefault(item => item.WorkspacePageId == pageId && !item.IsFixedTab && !item.IsTemplateSelector);
        if (tabData == null)
        {
            message = "工作页页面不存在或不可重命名";
            return false;
        }

        // Normalization matches the one used when creating a page: trimmed, then passed through
        // TrimTabName.
        var normalized = TrimTabName((title ?? string.Empty).Trim());
        if (string.IsNullOrWhiteSpace(normalized))
        {
            message = "页面名称不能为空";
            return false;
        }
        // The name must be unique among the other tabs and must not clash with any saved template
        // name.
        if (IsDuplicateTabName(normalized, tabData) || _templateService.HasTemplateName(normalized))
        {
            message = $"页面名称 {normalized} 已存在";
            return false;
        }
        var originalName = tabData.Name;
        SetTabName(tabData, normalized);
        // If saving fails, the old name is restored and the message from TrySaveLayout is
        // returned.
        if (!TrySaveLayout(out message))
        {
            SetTabName(tabData, originalName);
            return false;
        }
        message = $"已重命名页面为 {normalized}";
        return true;
    }

    private void RefreshPageTabStripLayout()
    {
        if (!_isDiyPage || _addTabButtonHost == null || _tabControl.Bounds.Width <= 0)
        {
            return;
        }

        // Content-sized tabs keep their own widths, so neither the tab widths nor the add-button
        // margin is changed.
        if (_options.ContentSizedPageTabs)
        {
            return;
        }

        var tabCount = 0;
        foreach (var item in _tabControl.Items)
        {
            if (item is DiyPageMenuTabItem)
            {
                tabCount++;
            }
        }

        var totalWidth = _tabControl.Bounds.Width;
        // The space left for tabs is the strip width minus the add-button overlay and a 4 px gap.
        var availableWidth = Math.Max(0, totalWidth - AddTabOverlayWidth - 4);
        var layoutWidth = DiyPageMenuTabItem.PreferredLayoutWidth;
        // Each tab gets an equal share of that space, clamped between the tab item's minimum and
        // preferred widths. With example values of 600 available, 5 tabs, a minimum of 80 and a
        // preferred width of 160, the share of 120 is used unchanged. With 10 tabs the share is
        // 60, which is raised to 80 and so overflows.
        if (tabCount > 0)
        {
            layoutWidth = Math.Clamp(
                availableWidth / tabCount,
                DiyPageMenuTabItem.MinimumLayoutWidth,
                DiyPageMenuTabItem.PreferredLayoutWidth);
        }

        var appliedCount = 0;
        foreach (var item in _tabControl.Items)
        {
            if (item is not DiyPageMenuTabItem tabItem)
            {
                continue;
            }

            tabItem.ApplyLayoutWidth(layoutWidth);
            appliedCount++;
        }

        var tabStripContentWidth = appliedCount * layoutWidth;
        // The add button sits 4 px after the last tab but never past the right edge, where it
        // would leave less than its own width. With no tabs it sits at 0.
        var overlayLeft = appliedCount <= 0
            ? 0
            : Math.Max(0, Math.Min(tabStripContentWidth + 4, totalWidth - AddTabOverlayWidth));
        _addTabButtonHost.Margin = new Thickness(overlayLeft, 0, 0, 0);
    }

    private void InsertTabItem(TabItem tabItem)
    {
        _tabControl.Items.Add(tabItem);
        RefreshPageTabSelectionVisuals();
        Dispatcher.UIThread.Post(RefreshPageTabStripLayout, DispatcherPriority.Loaded);
    }

    private void InsertAndSelectTabItem(TabItem tabItem)
    {
        // The page transition is turned off so that selecting the new tab switches content without
        // animating; the finally block restores it even if a step throws.
        var previousPageTransition = _tabControl.PageTransition;
        _tabControl.PageTransition = null;
        try
        {
            InsertTabItem(tabItem);
            _tabControl.SelectedItem = tabItem;
        }
        finally
        {
            _tabControl.PageTransition = previousPageTransition;
        }
    }

    private bool MovePageTabToIndex(Guid workspacePageId, int targetIndex)
    {
        var tabData = _tabs.FirstOrDefault(tab => tab.WorkspacePageId == workspacePageId);
        // A template selector can be moved only in immediate-move mode; in drop mode it stays put.
        if (tabData == null || tabData.IsFixedTab || (tabData.IsTemplateSelector && _options.ReorderPageTabOnDrop))
        {
            return false;
        }

        var sourceIndex = _tabs.IndexOf(tabData);
        // The clamp keeps user tabs behind the fixed tabs, which are assumed to lead the list. For
        // example, with 2 fixed tabs among 6, a target of 0 becomes 2 and a target of 9 becomes 5.
        var minimumIndex = _tabs.Count(tab => tab.IsFixedTab);
        var resolvedTargetIndex = Math.Clamp(targetIndex, minimumIndex, _tabs.Count - 1);
        if (sourceIndex == resolvedTargetIndex || FindTabItem(tabData) is not TabItem tabItem)
        {
            return false;
        }

        var selectedItem = _tabControl.SelectedItem;
        var previousPageTransition = _tabControl.PageTransition;
        _tabControl.PageTransition = null;
        try
        {
            // `_tabs` and the Items list are moved to the same index so they stay aligned.
            // Selection events are suppressed, and the selected item is reassigned because
            // removing it from Items can change the selection.
            ExecuteWithoutTabSelectionChanged(() =>
            {
                _tabs.RemoveAt(sourceIndex);
                _tabs.Insert(resolvedTargetIndex, tabData);
                _tabControl.Items.Remove(tabItem);
                _tabControl.Items.Insert(resolvedTargetIndex, tabItem);
                _tabControl.SelectedItem = selectedItem;
            });
        }
        finally
        {
            _tabControl.PageTransition = previousPageTransition;
        }
        RefreshPageTabSelectionVisuals();
        Dispatcher.UIThread.Post(RefreshPageTabStripLayout, DispatcherPriority.Loaded);
        return true;
    }

    private static double GetPageTabLayoutCenter(Control item, Control host)
    {
        // The center is summed from each visual's Bounds.X up to the host. If the host is not an
        // ancestor, the sum runs to the visual root.
        var center = item.Bounds.Width / 2d;
        Visual? visual = item;
        while (visual != null && !ReferenceEquals(visual, host))
        {
            center += visual.Bounds.X;
            visual = visual.GetVisualParent();
        }

        return center;
    }

    private static TranslateTransform GetPageTabReorderTransform(TabItem item)
    {
        // An existing TranslateTransform is reused, so its transitions and current offset carry
        // over; any other RenderTransform is replaced.
        if (item.RenderTransform is TranslateTransform transform)
        {
            return transform;
        }

        transform = new TranslateTransform();
        item.RenderTransform = transform;
        return transform;
    }

    private static void EnablePageTabReorderTransition(TranslateTransform transform)
    {
        if (transform.Transitions != null)
        {
            return;
        }

        // Transitions are attached once per transform. A duration resource that is missing or not
        // positive falls back to 150 ms.
        var duration = ResourceMap.FindResourceAs<TimeSpan>("duration.normal");
        transform.Transitions = new Transitions
        {
            new DoubleTransition
            {
                Property = TranslateTransform.XProperty,
                Duration = duration > TimeSpan.Zero ? duration : TimeSpan.FromMilliseconds(150),
                Easing = new CubicEaseOut()
            }
        };
    }

    private void PreviewPageTabReorder(int sourceIndex, int targetIndex)
    {
        // A repeated preview for the same page and target is skipped, which avoids restarting
        // animations on every pointer move.
        if (_pendingReorderPageId == _tabs[sourceIndex].WorkspacePageId && _pendingReorderTargetIndex == targetIndex)
        {
            return;
        }

        var sourceWidth = _tabControl.Items[sourceIndex] is TabItem sourceTabItem ? sourceTabItem.Bounds.Width : 0;
        for (var index = 0; index < _tabControl.Items.Count; index++)
        {
            if (index == sourceIndex || _tabControl.Items[index] is not TabItem tabItem)
            {
                continue;
            }

            // Tabs between the source and the target slide by the dragged tab's width to open a
            // gap, and the dragged tab itself is not transformed. With a source of 2 and a target
            // of 4, items 3 and 4 shift by the negative width. With a source of 4 and a target of
            // 1, items 1 to 3 shift right.
            var displacement = targetIndex > sourceIndex && index > sourceIndex && index <= targetIndex
                ? -sourceWidth
                : targetIndex < sourceIndex && index >= targetIndex && index < sourceIndex
                    ? sourceWidth
                    : 0;
            var transform = GetPageTabReorderTransform(tabItem);
            EnablePageTabReorderTransition(transform);
            transform.X = displacement;
        }
    }

    private void ResetPageTabReorderPreview()
    {
        // Clearing the cached centers makes the next drag measure them afresh.
        _pendingReorderPageId = null;
        _reorderCoordinateHost = null;
        _reorderTabCenters = null;
        foreach (var tabItem in _tabControl.Items.OfType<TabItem>())
        {
            if (tabItem.RenderTransform is TranslateTransform transform)
            {
                EnablePageTabReorderTransition(transform);
                transform.X = 0;
            }
        }
    }

    private void MovePageTabToPointer(DiyPageTabData tabData, PixelPoint screenPoint)
    {
        var sourceIndex = _tabs.IndexOf(tabData);
        if (sourceIndex < 0 || tabData.IsFixedTab || (tabData.IsTemplateSelector && _options.ReorderPageTabOnDrop))
        {
            return;
        }

        // Auto-scroll only applies to content-sized tabs, whose items presenter sits in a
        // StackPanel inside a ScrollViewer.
        var tabStripScrollViewer = _options.ContentSizedPageTabs
            ? _tabControl.GetVisualDescendants().OfType<ScrollViewer>()
                .FirstOrDefault(viewer => viewer.Content is StackPanel stackPanel && stackPanel.Children.OfType<ItemsPresenter>().Any())
            : null;
        if (tabStripScrollViewer is { } scrollViewer
            && scrollViewer.Extent.Width > scrollViewer.Viewport.Width)
        {
            const double autoScrollEdgeThreshold = 24;
            const double autoScrollStep = 20;
            var host = tabStripScrollViewer.PointToScreen(default);
            // When the pointer is within 24 px of either edge, the strip scrolls 20 px that way.
            // The offset is clamped between 0 and extent minus viewport.
            var direction = screenPoint.X < host.X + autoScrollEdgeThreshold
                ? -autoScrollStep
                : screenPoint.X > host.X + tabStripScrollViewer.Bounds.Width - autoScrollEdgeThreshold
                    ? autoScrollStep
                    : 0;
            if (direction != 0)
            {
                scrollViewer.Offset = new Vector(
                    Math.Clamp(scrollViewer.Offset.X + direction, 0, scrollViewer.Extent.Width - scrollViewer.Viewport.Width),
                    scrollViewer.Offset.Y);
            }
        }

        // 页码会随预览横移变化，命中中线使用拖拽起点的稳定布局坐标，避免左移后假中心造成反向闪烁。
        var reorderHost = (tabStripScrollViewer?.Content as Control) ?? _tabControl;
        // Centers are recomputed only when the host or the item count changes, so preview
        // transforms never move the measured hit lines mid-drag.
        if (!ReferenceEquals(_reorderCoordinateHost, reorderHost) ||
            _reorderTabCenters?.Length != _tabControl.Items.Count)
        {
            _reorderCoordinateHost = reorderHost;
            _reorderTabCenters = new double[_tabControl.Items.Count];
            for (var index = 0; index < _tabControl.Items.Count; index++)
            {
                if (_tabControl.Items[index] is Control item)
                {
                    _reorderTabCenters[index] = GetPageTabLayoutCenter(item, reorderHost);
                }
            }
        }
        var pointerPosition = reorderHost.PointToClient(screenPoint);
        var pointerX = pointerPosition.X;
        // Fixed tabs are never candidates. The candidate is the first other user tab whose center
        // lies to the right of the pointer, or the end of the list if there is none. With a source
        // of 1 and the pointer between the centers of tabs 3 and 4, the candidate is 4 and the
        // target is 3.
        var firstUserPageIndex = _tabs.Count(tab => tab.IsFixedTab);
        var candidateIndex = _tabs.Count;
        for (var pageIndex = firstUserPageIndex; pageIndex < _tabControl.Items.Count; pageIndex++)
        {
            if (pageIndex != sourceIndex && pointerX < _reorderTabCenters[pageIndex])
            {
                candidateIndex = pageIndex;
                break;
            }
        }
        // 向后移动时插入法需左移一格。
        var targetIndex = sourceIndex < candidateIndex ? candidateIndex - 1 : candidateIndex;
        // This adds hysteresis: once a target is pending, a new target replaces it only after the
        // pointer moves more than 4 px past the relevant cached center. That stops the target
        // flickering at a boundary.
        if (_pendingReorderPageId == tabData.WorkspacePageId)
        {
            var pendingTargetIndex = _pendingReorderTargetIndex;
            if (targetIndex > pendingTargetIndex && pointerX < _reorderTabCenters[Math.Min(pendingTargetIndex < sourceIndex ? pendingTargetIndex : targetIndex, _reorderTabCenters.Length - 1)] + 4)
            {
                targetIndex = pendingTargetIndex;
            }
            else if (targetIndex < pendingTargetIndex && pointerX > _reorderTabCenters[Math.Max(pendingTargetIndex > sourceIndex ? pendingTargetIndex : targetIndex, 0)] - 4)
            {
                targetIndex = pendingTargetIndex;
            }
        }
        // In drop mode only the preview and the pending target are stored; the real move waits for
        // CompletePageTabReorder.
        if (_options.ReorderPageTabOnDrop)
        {
            PreviewPageTabReorder(sourceIndex, targetIndex);
            _pendingReorderPageId = tabData.WorkspacePageId;
            _pendingReorderTargetIndex = targetIndex;
            return;
        }
        MovePageTabToIndex(tabData.WorkspacePageId, targetIndex);
    }

    private void CompletePageTabReorder()
    {
        // In immediate mode the tabs have already moved during the drag, so completion only
        // persists the result.
        if (!_options.ReorderPageTabOnDrop)
        {
            SaveLayout();
            return;
        }

        var pendingReorderPageId = _pendingReorderPageId;
        // The pending state is cleared before the move, so a failed or empty reorder still ends
        // the drag cleanly.
        _pendingReorderPageId = null;
        _reorderCoordinateHost = null;
        _reorderTabCenters = null;
        if (pendingReorderPageId is not Guid workspacePageId)
        {
            ResetPageTabReorderPreview();
            return;
        }
        // On-screen positions are captured before the move, and they include any preview
        // translation.
        var visualPositions = _tabControl.Items.OfType<TabItem>()
            .ToDictionary(item => item, item => item.TranslatePoint(default, _tabControl)?.X ?? 0);
        var moved = MovePageTabToIndex(workspacePageId, _pendingReorderTargetIndex);
        // A synchronous layout pass gives the reinserted items their new positions before they are
        // measured.
        _tabControl.UpdateLayout();
        foreach (var (item, previousX) in visualPositions)
        {
            var transform = GetPageTabReorderTransform(item);
            var currentX = item.TranslatePoint(default, _tabControl)?.X ?? previousX;
            // Each tab is placed back where it appeared (preview offset plus old minus new
            // position) with transitions off, then animated to 0. A tab that moved right by 100
            // with no preview starts at -100.
            var visualOffset = transform.X + previousX - currentX;
            transform.Transitions = null;
            transform.X = visualOffset;
            EnablePageTabReorderTransition(transform);
            transform.X = 0;
        }
        // The layout is saved only when MovePageTabToIndex actually changed the order.
        if (moved)
        {
            SaveLayout();
        }
    }
}

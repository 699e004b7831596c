/*
 * Manages the panel side of a dockable layout page: it builds and caches each layout node's
 * widget, normalizes and persists per-tab widget configuration JSON, and docks, tears off, closes,
 * maximizes and merges panels. During a drag, screen points go through UpdateFloatDockHint or
 * UpdateDockedDragHint into the shared _dockInteraction state. Commits such as
 * TryCommitToolboxDrop and CommitFloatDock then consume the splitter or panel target that the last
 * hint left there. Layout changes go through _layoutCommands.Apply, and the mutation result is
 * handed to DiyTabTopologyCoordinator with ApplyPagePolicy so the tab's root is replaced and the
 * page policy reapplied. _panelControls maps rendered nodes to their overlay, grid and border, and
 * _interactiveResizeNodes tracks nodes told that a splitter resize is under way.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Persistence;
using GalvaRia.Interface.Selection;
using GalvaRia.Util;
using GalvaRia.UI;
using FxUI = GalvaRia.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.Product.DiyPage;

public partial class DiyPage : UserControl, IDiyPage, IPanelGroupSecuritySelectionHost
{
    /// <summary>
    /// Unknown group names fall back to the "Brush.Gray6" key. The Contains check returns
    /// Transparent when the theme lacks that key, instead of indexing a missing entry.
    /// </summary>
    private static IBrush GetGroupBrush(string groupName)
    {
        string brushKey = GroupBrushKeys.GetValueOrDefault(groupName, "Brush.Gray6");
        if (!GalvaRia.UI.Themes.Brushes.Contains(brushKey)) return Brushes.Transparent;
        return GalvaRia.UI.Themes.Brushes[brushKey];
    }

    /// <summary>
    /// The widget is created and its config restored only when nothing is cached, so later calls
    /// return the same instance without adding another config-change handler. With an empty
    /// WidgetKey and no cached widget, the returned reference is null.
    /// </summary>
    private Control ResolveOrCreateWidget(DiyLayoutNode node)
    {
        var key = node.WidgetKey;
        if (!string.IsNullOrEmpty(key) && node.CachedWidget == null)
        {
            node.CachedWidget = CreateWidgetControl(key, node);
            RestoreWidgetConfig(node, node.CachedWidget);
        }
        return node.CachedWidget!;
    }

    /// <summary>
    /// When the node has tabs, the active tab decides the key and, if no config was passed, the
    /// config. effectiveKey is read after normalization because NormalizeWidgetDescriptorForHost
    /// can rewrite the tab's WidgetKey. When a config is passed in, normalization is skipped and
    /// the key is not rewritten.
    /// </summary>
    internal Control CreateWidgetControl(string widgetKey, DiyLayoutNode node, string? normalizedWidgetConfigJson = null)
    {
        var activeTab = GetActiveTab(node);
        var effectiveConfig = normalizedWidgetConfigJson;
        var effectiveKey = widgetKey;
        if (activeTab != null)
        {
            effectiveConfig ??= NormalizeWidgetDescriptorForHost(activeTab);
            effectiveKey = activeTab.WidgetKey;
        }

        // A host-supplied resolver wins; ModuleHost builds the widget only when there is no
        // resolver or it returns null.
        return _options.ResolveWidgetControl?.Invoke(effectiveKey, node)
            ?? ModuleHost.CreateWidget(effectiveKey, effectiveConfig);
    }

    /// <summary>
    /// The index is clamped, so an out-of-range ActiveTabIndex still picks a tab: with 3 tabs,
    /// index 5 gives tab 2 and index -1 gives tab 0.
    /// </summary>
    private static DiyPanelTabEntry? GetActiveTab(DiyLayoutNode node)
        => node.Tabs.Count == 0 ? null : node.Tabs[Math.Clamp(node.ActiveTabIndex, 0, node.Tabs.Count - 1)];

    /// <summary>
    /// Without a host predicate, every tab's config is persisted.
    /// </summary>
    private bool ShouldPersistWidgetConfig(DiyPanelTabEntry activeTab)
        => _options.ShouldPersistWidgetConfig?.Invoke(activeTab) ?? true;

    /// <summary>
    /// For widgets that implement IWidgetPersistentConfigurable, this links config in both
    /// directions: widget changes are written to the tab entry and the whole layout is saved, and
    /// the normalized stored config is pushed into the widget. The handler is subscribed before
    /// RestoreWidgetConfigJson, so a change event raised during restore also saves. The lambda
    /// captures the entry that is active now, not a tab that becomes active later.
    /// </summary>
    private void RestoreWidgetConfig(DiyLayoutNode node, Control widget, string? normalizedConfigJson = null)
    {
        var activeTab = GetActiveTab(node);
        if (activeTab is not { } entry || !ShouldPersistWidgetConfig(entry))
            return;
        if (widget is not IWidgetPersistentConfigurable configurable)
            return;

        // Each call adds another handler, so calling this twice for the same widget would save
        // twice per change.
        configurable.WidgetConfigChanged += (_, _) =>
        {
            entry.WidgetConfigJson = configurable.CaptureWidgetConfigJson();
            SaveLayout();
        };

        var normalized = normalizedConfigJson ?? NormalizeWidgetDescriptorForHost(entry);
        entry.WidgetConfigJson = normalized;
        configurable.RestoreWidgetConfigJson(normalized);
    }

    /// <summary>
    /// Legacy quote chart keys are migrated to ComboChart by rewriting the tab's WidgetKey in
    /// place. Trend charts start on the "TREND" period and candle charts on "1d", both with
    /// double-click navigation on. Other non-ComboChart keys return their stored JSON untouched.
    /// </summary>
    private string? NormalizeWidgetDescriptorForHost(DiyPanelTabEntry activeTab)
    {
        if (string.Equals(activeTab.WidgetKey, WidgetKeys.QuoteRightTrendChart, StringComparison.OrdinalIgnoreCase))
        {
            activeTab.WidgetKey = WidgetKeys.ComboChart;
            return NormalizeComboChartConfig(activeTab.WidgetConfigJson, enableDoubleClickNavigate: true, initialPeriodKey: "TREND");
        }

        if (string.Equals(activeTab.WidgetKey, WidgetKeys.QuoteRightCandleChart, StringComparison.OrdinalIgnoreCase))
        {
            activeTab.WidgetKey = WidgetKeys.ComboChart;
            return NormalizeComboChartConfig(activeTab.WidgetConfigJson, enableDoubleClickNavigate: true, initialPeriodKey: "1d");
        }

        if (!string.Equals(activeTab.WidgetKey, WidgetKeys.ComboChart, StringComparison.OrdinalIgnoreCase))
            return activeTab.WidgetConfigJson;

        // Existing ComboChart tabs get double-click navigation on every page except the one whose
        // storage key is exactly "futures_contract".
        bool enableDoubleClick = !string.Equals(_options.StorageKey, "futures_contract", StringComparison.Ordinal);
        // An empty period key keeps the stored InitialPeriodKey, as NormalizeComboChartConfig only
        // overrides it for a non-blank key.
        return NormalizeComboChartConfig(activeTab.WidgetConfigJson, enableDoubleClick, string.Empty);
    }

    /// <summary>
    /// Blank input, JSON that deserializes to null, and JSON that throws all fall back to a default
    /// config, so a malformed stored config is replaced rather than raising. The double-click flag
    /// is always forced, and the result is re-serialized.
    /// </summary>
    private static string NormalizeComboChartConfig(string? widgetConfigJson, bool enableDoubleClickNavigate, string? initialPeriodKey)
    {
        ComboChartWidgetConfig config;
        if (string.IsNullOrWhiteSpace(widgetConfigJson))
        {
            config = new ComboChartWidgetConfig();
        }
        else
        {
            try
            {
                config = JsonHelper.DeserializeObjectByString<ComboChartWidgetConfig>(widgetConfigJson) ?? new ComboChartWidgetConfig();
            }
            catch
            {
                config = new ComboChartWidgetConfig();
            }
        }

        config.DoubleClickNavigateToContractEnabled = enableDoubleClickNavigate;
        if (!string.IsNullOrWhiteSpace(initialPeriodKey))
            config.InitialPeriodKey = initialPeriodKey;
        return JsonHelper.SerializeObjectByModel(config);
    }

    /// <summary>
    /// Copies the cached widget's current config into the active tab entry without saving the
    /// layout. Unlike the restore path, it never creates a widget, so nodes without a cached widget
    /// keep their stored JSON.
    /// </summary>
    private void CaptureWidgetConfig(DiyLayoutNode node)
    {
        var activeTab = GetActiveTab(node);
        if (activeTab is not { } entry || !ShouldPersistWidgetConfig(entry))
            return;
        if (node.CachedWidget is not IWidgetPersistentConfigurable configurable)
            return;

        entry.WidgetConfigJson = configurable.CaptureWidgetConfigJson();
    }

    private void ApplyPagePolicy(DiyLayoutNode node)
    {
        _pagePolicy.Apply(node, _options);
    }

    /// <summary>
    /// Non-DIY pages always use index 0. Otherwise SelectedIndex is clamped into 0..Count-1, so -1
    /// (nothing selected) maps to 0, and with zero tabs Max keeps the upper bound at 0.
    /// </summary>
    private int GetSelectedTabIndex()
        => _isDiyPage ? Math.Clamp(_tabControl.SelectedIndex, 0, Math.Max(0, _tabs.Count - 1)) : 0;

    /// <summary>
    /// Checking for zero tabs first avoids indexing an empty list.
    /// </summary>
    private DiyPageTabData? GetSelectedTabData()
        => _tabs.Count == 0 ? null : _tabs[GetSelectedTabIndex()];

    /// <summary>
    /// -1 is the "no runtime scope" value. Lookup then falls back to the selected tab's scope hash,
    /// and finally to a deterministic int derived from the page identity.
    /// </summary>
    private int GetLayoutScopeHashCode(DiyLayoutNode node)
    {
        if (node.RuntimeLayoutScopeHashCode != -1)
            return node.RuntimeLayoutScopeHashCode;

        return GetSelectedTabData()?.LayoutScopeHashCode
            ?? LinkageIdentityHelper.ToDeterministicInt(_pageIdentity);
    }

    /// <summary>
    /// Entries are yielded lazily and pair each splitter with the tab that owns it.
    /// </summary>
    private IEnumerable<DiyPageSplitterEntry> GetSplitterEntries(DiyPageTabData tabData)
    {
        foreach (var layoutSplitter in tabData.LayoutSurface.Splitters)
        {
            yield return new DiyPageSplitterEntry(layoutSplitter, tabData);
        }
    }

    /// <summary>
    /// Panel overlays are hidden so only the splitter hint shows while over a splitter.
    /// </summary>
    private void HandleSurfaceSplitterDragEnter(DiyPageTabData tabData, DiyLayoutSurface.LayoutSplitterState splitter, DragEventArgs e)
    {
        HideAllDockPreviews();
        _dockInteraction.HandleSurfaceSplitterDragEnter(tabData, splitter, e);
    }

    private void HandleSurfaceSplitterDragLeave(DiyPageTabData tabData, DiyLayoutSurface.LayoutSplitterState splitter, DragEventArgs e)
    {
        _dockInteraction.HandleSurfaceSplitterDragLeave(e);
    }

    /// <summary>
    /// Only drops that carry a widget key are committed and marked handled; other drops pass
    /// through.
    /// </summary>
    private void HandleSurfaceSplitterDrop(DiyPageTabData tabData, DiyLayoutSurface.LayoutSplitterState splitter, DragEventArgs e)
    {
        HideAllDockPreviews();
        if (WidgetContainer.TryGetDraggedWidgetKey(e, out var widgetKey))
        {
            CommitToolboxSplitterDock(tabData, splitter.SplitNode, widgetKey);
            e.Handled = true;
        }
    }

    /// <summary>
    /// 显示 Dock 预览,自动隐藏所有其他面板的预览
    /// </summary>
    private void ShowDockPreview(DiyLayoutNode previewNode)
    {
        // Only the other panels' overlays are hidden and cleared; previewNode's overlay keeps
        // whatever state it already had.
        _dockInteraction.ClearVisualHints();

        foreach (var (node, state) in _panelControls)
        {
            if (node != previewNode)
            {
                state.Overlay.IsVisible = false;
                state.Overlay.Clear();
            }
        }
    }

    /// <summary>
    /// 隐藏单个面板的预览
    /// </summary>
    private void HideDockPreview(DiyLayoutNode previewNode)
    {
        // Nodes without rendered controls are ignored.
        if (!_panelControls.TryGetValue(previewNode, out var state))
            return;

        state.Overlay.IsVisible = false;
        state.Overlay.Clear();
    }

    /// <summary>
    /// 隐藏所有预览
    /// </summary>
    private void HideAllDockPreviews()
    {
        foreach (var (_, state) in _panelControls)
        {
            state.Overlay.IsVisible = false;
            state.Overlay.Clear();
        }
    }

    /// <inheritdoc />
    public void SetToolboxDragReceptorsActive(bool active)
    {
        // Turning receptors off also drops any floating tab strip highlight left from the toolbox
        // drag.
        if (!active) ClearFloatingMergeHighlight();

        // 只处理当前选中标签页中的 overlay
        var tabData = GetSelectedTabData();

        // Overlays on other page tabs are left unchanged; when no tab is selected, every overlay
        // is toggled.
        foreach (var (_, state) in _panelControls)
        {
            if (tabData == null || state.Tab == tabData)
            {
                state.Overlay.SetReceptor(active);
            }
        }
    }

    /// <inheritdoc />
    public bool TryCommitToolboxDrop(string widgetKey, PixelPoint screenPt)
    {
        // Drop targets are tried in this order: floating window tab strip merge, then splitter
        // target, then panel target. Each path calls CancelFloatDock, so the drag feedback is
        // reset whether or not the drop lands.
        if (string.IsNullOrEmpty(widgetKey)) { CancelFloatDock(); return false; }

        // 1. 先检查是否在浮动窗口的 TabStrip 上
        if (ResolveFloatingMergeTarget(screenPt) is { } floatingTarget)
        {
            MergeWidgetIntoFloating(floatingTarget, widgetKey);
            CancelFloatDock();
            ClearFloatingMergeHighlight();
            return true;
        }

        ClearFloatingMergeHighlight();

        // 2. 刷新 dock 预览命中
        UpdateFloatDockHint(screenPt);

        var tabData = GetSelectedTabData();
        if (tabData == null)
        {
            CancelFloatDock();
            return false;
        }

        // The splitter target is consumed before the panel target, so it takes precedence.
        if (_dockInteraction.TryConsumeSplitterTarget(out var splitterTarget))
        {
            CommitToolboxSplitterDock(splitterTarget.Tab, splitterTarget.State.SplitNode, widgetKey);
            CancelFloatDock();
            return true;
        }

        if (_dockInteraction.TryConsumePanelTarget(out var panelTarget))
        {
            DockWidget(panelTarget.Tab, panelTarget.Node, panelTarget.Position, widgetKey);
            CancelFloatDock();
            return true;
        }

        CancelFloatDock();
        return false;
    }

    /// <summary>
    /// Nodes from an unfinished earlier resize get their End call before the new set gets Begin.
    /// </summary>
    private void BeginSplitterResizePreview(DiyPageTabData tabData, IReadOnlyList<DiyLayoutNode> nodes)
    {
        EndAllInteractiveResize();
        foreach (var node in nodes)
        {
            BeginInteractiveResize(node);
        }
    }

    private void EndSplitterResizePreview(DiyPageTabData tabData, IReadOnlyList<DiyLayoutNode> nodes)
    {
        foreach (var node in nodes)
        {
            EndInteractiveResize(node);
        }
    }

    /// <summary>
    /// Iterates a snapshot because EndInteractiveResize removes nodes from the set being
    /// enumerated.
    /// </summary>
    private void EndAllInteractiveResize()
    {
        foreach (var node in _interactiveResizeNodes.ToArray())
        {
            EndInteractiveResize(node);
        }
    }

    /// <summary>
    /// The set's Add returns false for a node already resizing, so each node gets at most one Begin
    /// until its End. The widget may be created here just to notify it.
    /// </summary>
    private void BeginInteractiveResize(DiyLayoutNode node)
    {
        if (!_interactiveResizeNodes.Add(node))
            return;

        if ((node.CachedWidget ?? ResolveOrCreateWidget(node)) is IInteractiveResizeAware aware)
            aware.BeginInteractiveResize();
    }

    /// <summary>
    /// Only nodes that received Begin get End.
    /// </summary>
    private void EndInteractiveResize(DiyLayoutNode node)
    {
        if (!_interactiveResizeNodes.Remove(node))
            return;

        if ((node.CachedWidget ?? ResolveOrCreateWidget(node)) is IInteractiveResizeAware aware)
            aware.EndInteractiveResize();
    }

    /// <summary>
    /// 按鼠标在面板内的位置判定停靠方向（Top / Bottom / Left / Right）
    /// </summary>
    private static DockPosition ResolveDockZone(double x, double y, double width, double height)
    {
        if (height <= 0 || width <= 0) return DockPosition.None;

        var zTop = height * x / width;
        var zBottom = height * (1 - x / width);

        if (y < zTop && y < zBottom) return DockPosition.Top;
        if (y > zTop && y > zBottom) return DockPosition.Bottom;
        if (x < width / 2) return DockPosition.Left;
        return DockPosition.Right;
    }

    /// <summary>
    /// Center drops onto a pinned node are ignored.
    /// </summary>
    private void DockWidget(DiyPageTabData tabData, DiyLayoutNode targetNode, DockPosition position, string widgetKey)
    {
        HideAllDockPreviews();

        if (position == DockPosition.Center && targetNode.IsPinned)
            return;

        var title = DiyWidgetCatalog.GetDisplayName(widgetKey);
        var mutation = _layoutCommands.Apply(new DockWidgetCommand(targetNode, position, widgetKey, title));
        // For Center, the target panel is refreshed first, and the root mutation is applied only
        // if that refresh returns false. For the other positions, the root is always reapplied
        // after a successful command.
        if (mutation.Succeeded && (position != DockPosition.Center || !RefreshPanel(targetNode)))
        {
            DiyTabTopologyCoordinator.TryApplyRootMutation(tabData, mutation, ApplyPagePolicy);
        }

        // A Center drop reuses the existing panel, so it animates without fading in.
        if (mutation.Succeeded && mutation.InsertedNode is { } inserted)
            ScheduleLandingAnimation(inserted, fadeInPanel: position != DockPosition.Center);
    }

    /// <summary>新面板首帧落下：动画需要挂在已呈现控件上,推到 Loaded 之后触发。</summary>
    private void ScheduleLandingAnimation(DiyLayoutNode node, bool fadeInPanel)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_panelControls.TryGetValue(node, out var state))
                DiyPanelLandingAnimator.Play(state.Grid, state.Border, fadeInPanel);
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Title, key and screen position are captured before the runtime state is released and the
    /// node is removed. The widget is then taken out of its parent Panel, because an Avalonia
    /// control can have only one visual parent.
    /// </summary>
    private void TearOff(DiyPageTabData tabData, DiyLayoutNode node)
    {
        var title = ResolveRuntimePanelTitle(node);
        var widgetKey = node.WidgetKey;

        // 计算弹出位置
        var popupPosition = GetTearOffPosition(node);

        // 释放面板运行时状态
        ReleasePanelRuntimeState(node);

        // 获取控件逻辑处理:当前容器存放的widgetKey所产生的控件实例移动到浮动窗口
        Control widgetControl;
        if (!string.IsNullOrEmpty(widgetKey))
        {
            if (node.CachedWidget == null)
                node.CachedWidget = CreateWidgetControl(widgetKey, node);
            var w = node.CachedWidget;
            // A placeholder text block stands in when widget creation yields null.
            if (w == null)
                w = new FxUI.FxTextBlock { Text = "(控件缺失)" };
            widgetControl = w;
            // 从原容器摘除, 移交给浮动窗口
            if (widgetControl.Parent is Panel panel)
                panel.Children.Remove(widgetControl);
        }
        else
        {
            widgetControl = new FxTextBlock { Text = "(空)" };
        }

        // Removing the node produces a replacement root that is applied to the source tab.
        var mutation = _layoutCommands.Apply(new RemovePanelCommand(node));
        DiyTabTopologyCoordinator.ApplyReplacementRoot(tabData, mutation, ApplyPagePolicy);

        // 创建浮动窗口
        var floatingWindow = DiyFloatingWindowFactory.Create(

            node,
            widgetControl,
            this,
            title,
            widgetKey ?? string.Empty,
            title
        );

        // 浮动窗口请求回归时,将节点添加到原页面
        floatingWindow.ReattachRequested += (_, reattachNode) =>
        {
            // Cached widgets on the returning node and its containers are cleared, so new
            // instances are created when those panels render again.
            reattachNode.CachedWidget = null;
            foreach (var container in reattachNode.EnumerateContainers())
                container.CachedWidget = null;
            // The source tab is remembered by reference, so reattaching goes back to it while it is
            // still open, and otherwise to the selected tab.
            var targetTab = _tabs.Contains(tabData) ? tabData : GetSelectedTabData();
            // The source tab is used if it is still in _tabs; otherwise the selected tab. With no
            // tabs, the reattach is dropped.
            if (targetTab == null)
                return;
            // A reattached panel always docks at the bottom of the target tab's root.
            var reattach = _layoutCommands.Apply(new InsertNodeCommand(targetTab.Root, DockPosition.Bottom, reattachNode));
            DiyTabTopologyCoordinator.TryApplyRootMutation(targetTab, reattach, ApplyPagePolicy);
        };

        // 浮动窗口关闭时重建控件并刷新面板
        floatingWindow.WindowClosed += (_, closedWidgetKey) =>
        {
            // On close, a fresh widget is built from the key reported by the window, and the
            // original node's panel is refreshed without a full refresh.
            if (!string.IsNullOrEmpty(closedWidgetKey))
                node.CachedWidget = CreateWidgetControl(closedWidgetKey, node);
            RefreshPanel(node, fullRefresh: false);
        };


        // The position is set before the window is shown.
        floatingWindow.Position = popupPosition;

        ShowFloatingWindowOwned(floatingWindow);
    }

    /// <summary>
    /// A node with several tabs and a valid active index tears off only the active tab; otherwise
    /// the whole panel goes.
    /// </summary>
    private void TearOffCurrentPanelEntry(DiyPageTabData tabData, DiyLayoutNode node)
    {
        if (node.Tabs.Count > 1 && node.ActiveTabIndex >= 0 && node.ActiveTabIndex < node.Tabs.Count)
        {
            TearOffTab(tabData, DiyDockDragPayload.Tab(node, node.ActiveTabIndex));
            return;
        }

        TearOff(tabData, node);
    }

    private void ShowFloatingWindowOwned(DiyFloatingWindow floatingWindow)
    {
        // Excluding the floating window itself keeps it from being chosen as its own owner.
        var owner = ResolveFloatingOwnerWindow(excludedWindow: floatingWindow);
        if (owner != null)
        {
            floatingWindow.Show(owner);
            return;
        }

        floatingWindow.Show();
    }

    /// <summary>
    /// A visible main window is preferred, then the first other visible window. Null is returned
    /// outside a classic desktop lifetime or when no window is visible, and the window is then
    /// shown unowned.
    /// </summary>
    private static Window? ResolveFloatingOwnerWindow(Window? excludedWindow = null)
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
            return null;

        var mainWindow = desktop.MainWindow;
        if (mainWindow != null && mainWindow.IsVisible && !ReferenceEquals(mainWindow, excludedWindow))
            return mainWindow;

        return desktop.Windows.FirstOrDefault(window => window.IsVisible && !ReferenceEquals(window, excludedWindow));
    }

    /// <summary>
    /// 计算面板移出后浮动窗口的弹出位置（当前位置）
    /// </summary>
    private PixelPoint GetTearOffPosition(DiyLayoutNode node)
    {
        // The panel's top-left screen point is used when the panel is attached to a TopLevel;
        // otherwise the factory computes a default relative to the owner window.
        if (_panelControls.TryGetValue(node, out var state)
            && TopLevel.GetTopLevel(state.Border) != null)
        {
            return state.Border.PointToScreen(new Point(0, 0));
        }

        return DiyFloatingWindowFactory.GetTearOffPosition(ResolveFloatingOwnerWindow());
    }

    /// <summary>
    /// Unlike TearOff, which moves the widget elsewhere, closing disposes the node's cached widget
    /// tree before the node is removed.
    /// </summary>
    private void ClosePanel(DiyPageTabData tabData, DiyLayoutNode node)
    {
        ReleasePanelRuntimeState(node);

        DisposeCachedWidgetTree(node);

        // 移除节点
        var mutation = _layoutCommands.Apply(new RemovePanelCommand(node));
        DiyTabTopologyCoordinator.ApplyReplacementRoot(tabData, mutation, ApplyPagePolicy);
    }

    /// <summary>
    /// Same rule as tear-off: with several tabs, only the active tab is closed.
    /// </summary>
    private void CloseCurrentPanelEntry(DiyPageTabData tabData, DiyLayoutNode node)
    {
        if (node.Tabs.Count > 1 && node.ActiveTabIndex >= 0 && node.ActiveTabIndex < node.Tabs.Count)
        {
            ClosePanelTab(tabData, node, node.ActiveTabIndex);
            return;
        }

        ClosePanel(tabData, node);
    }

    /// <summary>
    /// The widget is moved from its container into the maximize overlay. RestorePanel is registered
    /// as the restore callback, and the node and tab are remembered for it.
    /// </summary>
    private void MaximizePanel(DiyPageTabData tabData, DiyLayoutNode node)
    {
        var widgetKey = node.WidgetKey;
        var title = ResolveRuntimePanelTitle(node);

        Control content;
        if (!string.IsNullOrEmpty(widgetKey))
        {
            if (node.CachedWidget == null)
                node.CachedWidget = CreateWidgetControl(widgetKey, node);
            var widget = node.CachedWidget;
            content = widget;

            // 先从原容器摘除, 再交给最大化覆盖层
            if (content.Parent is Panel panel)
                panel.Children.Remove(content);
        }
        else
        {
            content = new FxUI.FxTextBlock
            {
                Text = "(空)",
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
        }

        DiyPanelMaximizeCoordinator.Show(_maximizeOverlay, title, content, RestorePanel);
        _maximizedNode = node;
        _maximizedTab = tabData;
    }

    /// <summary>恢复最大化</summary>
    private void RestorePanel()
    {
        // The overlay is hidden with the maximized widget, then the original container is
        // refreshed so the widget appears in the layout again.
        DiyPanelMaximizeCoordinator.Hide(_maximizeOverlay, _maximizedNode?.CachedWidget);

        // 刷新原容器
        if (_maximizedNode != null)
            RefreshPanel(_maximizedNode, fullRefresh: false);

        _maximizedNode = null;
        _maximizedTab = null;
    }

    /// <inheritdoc />
    /// <returns>true 表示屏幕点命中浮动窗口的合并区域或当前选中标签页的停靠预览区域。</returns>
    public bool UpdateFloatDockHint(PixelPoint screenPt)
    {
        // A floating tab strip hit beats docking: previews and dock targets are cleared, so a
        // commit at this point merges instead of docking.
        var tabData = GetSelectedTabData();
        if (tabData == null) return false;

        if (UpdateFloatingMergeHighlight(screenPt))
        {
            HideAllDockPreviews();
            _dockInteraction.CancelFloatDock();
            return true;
        }

        return UpdateDockHint(screenPt, tabData);
    }

    /// <inheritdoc />
    /// <returns>true 表示屏幕点命中当前停靠面板候选区域。</returns>
    public bool UpdateDockedDragHint(PixelPoint screenPt)
    {
        // Docked-panel drags skip the floating merge check and use per-panel previews.
        var tabData = GetSelectedTabData();
        if (tabData == null) return false;

        return UpdateDockHint(screenPt, tabData, usePerPanelPreview: true);
    }

    private bool UpdateDockHint(PixelPoint screenPt, DiyPageTabData tabData, bool usePerPanelPreview = false)
    {
        return _dockInteraction.UpdateFloatDockHint(
            screenPt,
            tabData,
            GetSplitterEntries(tabData),
            _panelControls,
            ResolveDockZone,
            usePerPanelPreview);
    }

    /// <summary>最近一次 Hint 评估是否命中被阻止的 Center 区域。</summary>
    public bool IsLastDockHintBlocked => _dockInteraction.LastHintBlockedCenter;

    /// <summary>
    /// A panel target is reported only while its node is still rendered. Otherwise a splitter
    /// target is reported, with its visual's screen bounds and last hit point. The result is null
    /// when neither applies or the splitter visual has no screen bounds.
    /// </summary>
    public FloatDockPreviewInfo? CurrentFloatDockPreview
    {
        get
        {
            var panelTarget = _dockInteraction.CurrentPanelTarget;
            if (panelTarget != null && _panelControls.ContainsKey(panelTarget.Node))
            {
                return new FloatDockPreviewInfo(
                    panelTarget.Position,
                    panelTarget.PreviewScreenBounds,
                    panelTarget.PreviewShape,
                    _dockInteraction.LastHintBlockedCenter,
                    _dockInteraction.LastHintEmptyTarget,
                    false,
                    default);
            }

            var splitterTarget = _dockInteraction.CurrentSplitterTarget;
            if (splitterTarget != null && TryGetScreenBounds(ResolveSplitterVisual(splitterTarget.State), out var splitterBounds))
            {
                var point = _dockInteraction.LastSplitterHitScreenPoint;
                return new FloatDockPreviewInfo(
                    DockPosition.None,
                    splitterBounds,
                    DockPreviewShape.Default,
                    false,
                    false,
                    true,
                    new Point(point.X, point.Y));
            }

            return null;
        }
    }

    /// <summary>
    /// For a Decorator handle, its child is used as the visual; any other handle is used directly.
    /// </summary>
    private static Control ResolveSplitterVisual(DiyLayoutSurface.LayoutSplitterState splitter)
        => (splitter.Handle as Decorator)?.Child ?? splitter.Handle;

    /// <summary>
    /// Requires a control that is attached, visible and of non-zero size. Both corners are mapped
    /// to the screen, so the size comes out in screen pixels: a 4×100 control at scaling 1.5 yields
    /// about 6×150.
    /// </summary>
    private static bool TryGetScreenBounds(Control control, out Rect screenBounds)
    {
        screenBounds = default;
        if (TopLevel.GetTopLevel(control) == null || !control.IsVisible || control.Bounds.Width <= 0 || control.Bounds.Height <= 0)
            return false;

        var topLeft = control.PointToScreen(new Point(0, 0));
        var bottomRight = control.PointToScreen(new Point(control.Bounds.Width, control.Bounds.Height));
        screenBounds = new Rect(topLeft.X, topLeft.Y, bottomRight.X - topLeft.X, bottomRight.Y - topLeft.Y);
        return screenBounds.Width > 0 && screenBounds.Height > 0;
    }

    /// <inheritdoc />
    public void CommitFloatDock(DiyLayoutNode floatNode)
    {
        HideAllDockPreviews();

        if (_dockInteraction.TryConsumeSplitterTarget(out var splitterTarget))
        {
            var mutation = _layoutCommands.Apply(new InsertNodeToSplitterCommand(splitterTarget.State.SplitNode, floatNode));
            DiyTabTopologyCoordinator.TryApplyRootMutation(splitterTarget.Tab, mutation, ApplyPagePolicy);
            _dockInteraction.CancelFloatDock();
            if (mutation.Succeeded && mutation.InsertedNode != null)
                ScheduleLandingAnimation(mutation.InsertedNode, fadeInPanel: true);
            return;
        }

        if (!_dockInteraction.TryConsumePanelTarget(out var panelTarget))
            return;

        var targetMutation = _layoutCommands.Apply(new InsertNodeCommand(panelTarget.Node, panelTarget.Position, floatNode));
        DiyTabTopologyCoordinator.TryApplyRootMutation(panelTarget.Tab, targetMutation, ApplyPagePolicy);

        if (panelTarget.Position == DockPosition.Center)
        {
            ResetPanelTransientState(panelTarget.Node);
            DisposeCachedWidget(panelTarget.Node);
            RefreshPanel(panelTarget.Node);
        }

        _dockInteraction.CancelFloatDock();
        if (targetMutation.Succeeded)
        {
            var centerSwap = panelTarget.Position == DockPosition.Center;
            ScheduleLandingAnimation(centerSwap ? panelTarget.Node : floatNode, fadeInPanel: !centerSwap);
        }
    }

    /// <inheritdoc />
    public void CancelFloatDock()
    {
        HideAllDockPreviews();
        _dockInteraction.CancelFloatDock();
        ClearFloatingMergeHighlight();
    }

    /// <summary>
    /// Dock targets are cancelled before the insert, so none are left behind for a later commit.
    /// </summary>
    private void CommitToolboxSplitterDock(DiyPageTabData tabData, DiyLayoutNode splitNode, string widgetKey)
    {
        HideAllDockPreviews();
        _dockInteraction.CancelFloatDock();

        var title = DiyWidgetCatalog.GetDisplayName(widgetKey);
        var mutation = _layoutCommands.Apply(new InsertWidgetToSplitterCommand(splitNode, widgetKey, title));
        DiyTabTopologyCoordinator.TryApplyRootMutation(tabData, mutation, ApplyPagePolicy);
        if (mutation.Succeeded && mutation.InsertedNode is { } inserted)
            ScheduleLandingAnimation(inserted, fadeInPanel: true);
    }

    /// <summary>
    /// Only visible floating windows owned by this page are considered; the first one whose tab
    /// strip contains the point wins.
    /// </summary>
    private DiyFloatingWindow? ResolveFloatingMergeTarget(PixelPoint screenPt)
    {
        foreach (var floatingWindow in GalvaRiaFloatingWindowRegistry.GetVisibleWindows())
        {
            if (floatingWindow is DiyFloatingWindow diyFloatingWindow &&
                ReferenceEquals(diyFloatingWindow.OwnerDiyPage, this) &&
                diyFloatingWindow.HitTestTabStrip(screenPt))
            {
                return diyFloatingWindow;
            }
        }

        return null;
    }

    /// <summary>
    /// The highlight changes only when the hovered window changes, which avoids repeated calls on
    /// every drag move. Returns whether the point is over a strip.
    /// </summary>
    private bool UpdateFloatingMergeHighlight(PixelPoint screenPt)
    {
        var target = ResolveFloatingMergeTarget(screenPt);
        if (!ReferenceEquals(target, _dockDragFloatingTarget))
        {
            _dockDragFloatingTarget?.SetTabStripMergeHighlight(false);
            _dockDragFloatingTarget = target;
            _dockDragFloatingTarget?.SetTabStripMergeHighlight(true);
        }

        return target != null;
    }

    private void ClearFloatingMergeHighlight()
    {
        _dockDragFloatingTarget?.SetTabStripMergeHighlight(false);
        _dockDragFloatingTarget = null;
    }

    /// <summary>
    /// The window is activated after the widget is added.
    /// </summary>
    private void MergeWidgetIntoFloating(DiyFloatingWindow target, string widgetKey)
    {
        target.AcceptMergedWidget(widgetKey);
        target.Activate();
    }

    /// <summary>
    /// A Tab payload detaches one tab and replaces the root; if detaching left nothing, an empty
    /// "面板" container is used. The source panel is refreshed if it still has tabs. A whole-panel
    /// payload moves every tab entry and removes the source node from the tree.
    /// </summary>
    private void MergeDockedDragIntoFloating(DiyDockDragPayload payload, DiyPageTabData tabData, DiyFloatingWindow target)
    {
        if (payload.Kind == DiyDockDragPayloadKind.Tab)
        {
            if (!TryDetachTab(payload, out var entry, out _, out var replacement))
                return;

            DiyTabTopologyCoordinator.ApplyReplacementRoot(
                tabData,
                new DiyLayoutMutationResult(true, replacement ?? DiyLayoutNode.CreateContainer(null, "面板"), null),
                ApplyPagePolicy);
            if (payload.SourceNode.Tabs.Count > 0)
                RefreshPanel(payload.SourceNode);

            target.AcceptMergedTab(entry);
        }
        else
        {
            // The entries are copied first because Tabs.Clear empties the list that would
            // otherwise be handed over.
            var entries = new List<DiyPanelTabEntry>(payload.SourceNode.Tabs);
            payload.SourceNode.Tabs.Clear();
            ResetPanelTransientState(payload.SourceNode);
            DisposeCachedWidget(payload.SourceNode);
            var sourceRoot = payload.SourceNode.Remove();
            DiyTabTopologyCoordinator.ApplyReplacementRoot(
                tabData,
                new DiyLayoutMutationResult(true, sourceRoot ?? DiyLayoutNode.CreateContainer(null, "面板"), null),
                ApplyPagePolicy);

            foreach (var entry in entries)
                target.AcceptMergedTab(entry);
        }

        target.Activate();
        _dockInteraction.CancelFloatDock();
    }

    /// <summary>
    /// The hint callback captures tabData, so hints during this drag are evaluated against the tab
    /// where the drag began, with per-panel previews.
    /// </summary>
    private void BeginDockedPanelDrag(DiyPageTabData tabData, DiyDockDragPayload payload, Border containerBorder, PixelPoint screenPt)
    {
        var widgetKey = ResolveDockDragWidgetKey(payload);
        _dockInteraction.BeginDockedPanelDrag(
            payload.SourceNode,
            payload.Kind,
            containerBorder,
            widgetKey,
            screenPt,
            point => UpdateDockHint(point, tabData, usePerPanelPreview: true));
    }

}

/*
 * Hosts the market workspace: one theme-resource object is shared by a tab frame and a content
 * area, and this control routes security selections, navigation requests, the F10 key and tab
 * changes between them. For security selection and navigation, the content area is asked first,
 * and the frame switches tabs only when the content area reports success. When the selected tab
 * changes, the detail selection is activated or its source update is cancelled, the shell drawer
 * is closed, and the change is then re-raised to the host. Dispose unsubscribes from every handler
 * that the constructor attached, then disposes the frame, the content area and the theme
 * resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.UI;
using GalvaRia.Workspace.DiyPage;
using System;
using System.Linq;

namespace GalvaRia.Product.Pages;

/// <summary>
/// 行情工作区最小页面骨架。
/// 它只负责装配顶部页签和页面切换，不承载任何业务指标、数据刷新旧逻辑。
/// </summary>
internal sealed class MarketWorkspacePage : UserControl, IDisposable,
    IMainPageSecuritySelectionHost, IPanelGroupSecuritySelectionHost
{
    /// <summary>当前激活分区或行情页签发生变化时通知主框架同步工作区 Workbar。</summary>
    public event EventHandler<MarketWorkspaceTab>? SelectedTabChanged;

    /// <summary>行情工作区配置模式发生后通知主框架刷新总工具栏。</summary>
    public event EventHandler? DetailWorkspaceChanged;

    /// <summary>当前行情页签是否选择了股票详情工作区。</summary>
    public bool IsDetailSelected => _frame.SelectedTabId == MarketWorkspaceModel.StockTabId;

    /// <summary>股票详情页内部承载的 DIY 工作空间；不改变行情区页签结构。</summary>
    public GalvaRia.Workspace.DiyPage.DiyPage DetailWorkspace => _content.DetailWorkspace;

    internal StockDetailPage DetailPage => _content.DetailPage;

    /// <summary>当前真正可交互的图表 DIY；详情页直接返回详情工作空间，否则只在唯一可见的 DIY 存在时返回它。</summary>
    internal GalvaRia.Workspace.DiyPage.DiyPage? ActiveChartWorkspace
    {
        get
        {
            // On the stock tab the detail workspace is returned even if it is not visible or has
            // zero size.
            if (IsDetailSelected) return DetailWorkspace;
            // Two results are enough to tell "none", "exactly one" and "several" apart. When
            // several DIY pages are visible, no single page is the target, so the result is null.
            var pages = _frame.GetVisualDescendants()
                .OfType<GalvaRia.Workspace.DiyPage.DiyPage>()
                .Where(page => page.IsEffectivelyVisible && page.Bounds.Width > 0 && page.Bounds.Height > 0)
                .Take(2)
                .ToArray();
            return pages.Length == 1 ? pages[0] : null;
        }
    }

    private readonly MarketWorkspaceContent _content;
    private readonly MarketWorkspaceFrame _frame;
    private readonly MarketWorkspaceThemeResources _themeResources;
    private bool _disposed;

    public MarketWorkspacePage(string? initialTabId = null, bool deferInitialContent = false)
    {
        ThemeMetricAutoBinder.EnableFor(this);
        _themeResources = new MarketWorkspaceThemeResources();
        _content = new MarketWorkspaceContent(_themeResources);
        _content.DetailWorkspaceChanged += OnDetailWorkspaceChanged;
        // The frame receives the content area's CreateSlot as a factory, so the content area
        // builds each tab's content when the frame asks for it. This is why the content area must
        // exist before this line.
        _frame = new MarketWorkspaceFrame(initialTabId, _content.CreateSlot, _themeResources, deferInitialContent);
        _frame.ResetDetailLayoutRequested += OnResetDetailLayoutRequested;
        _frame.ExtensionSelected += OnExtensionSelected;
        _frame.SelectedTabChanged += OnSelectedTabChanged;
        Content = _frame;
        // The handler is registered with the Tunnel strategy, so it sees KeyDown before any
        // descendant control does. It skips the event only if an outer element has already handled
        // it.
        AddHandler(KeyDownEvent, OnDetailKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>主框架标的的唯一行情页入口；热点、板块、扩展都必须通过它进入当前详情页签。</summary>
    public bool TryApplyMainPageSecuritySelection(Security security)
        => ShowMarketSecurity(security);

    /// <summary>完整请求入口：有效标的进入详情内容，成功后切换到详情页签。</summary>
    public bool TryApplyMainPageSecuritySelection(SecuritySelectionRequest request)
    {
        // A null or bad security is rejected before the content area or the selected tab is
        // touched.
        if (Security.IsNullOrBad(request.Security))
            return false;
        bool selected = _content.SelectDetail(request);
        // The tab switches only after the content area accepts the selection, so a failed
        // selection leaves the current tab in place.
        if (selected)
            _frame.SelectTab(MarketWorkspaceModel.StockTabId);
        return selected;
    }

    /// <summary>菜单重新同步主选择时清理详情局部专属层，回到股票标准布局。</summary>
    public void ResetDetailLayout() => _content.ResetDetailLayout();

    /// <summary>详情导出范围或放大快照变化后，把总工具栏状态交回主框架刷新。</summary>
    private void OnDetailWorkspaceChanged(object? sender, EventArgs e)
        => DetailWorkspaceChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>面板组自身改变选择时不把代码发给子区，避免复制面板之间互相联动。</summary>
    public bool TryApplyCurrentPanelGroupSecuritySelection(SecuritySelectionRequest request)
    {
        // This check applies only to a PanelLinkageSync source while a detail profile is active.
        // If the incoming security maps to a different profile, it is refused. Every other source
        // goes straight to SetSecurity.
        if (request.SelectionSource is SecuritySelectionSource.PanelLinkageSync && _content.DetailPage?.ActiveProfile is { } profile
            && StockDetailProfile.For(request.Security) != profile)
            return false;
        return _content.SetSecurity(request.Security);
    }

    /// <summary>框架输入栏的“关键字 + 子目录”入口；只允许行情关键字，子目录进入内容区恢复路径。</summary>
    public bool TryNavigateToTab(string primaryKey, string? secondaryKey)
    {
        string? tabId = MarketWorkspaceModel.ResolveNavigationTabId(primaryKey, secondaryKey);
        if (tabId is null)
            return false;
        // For example, "A > B" becomes ["A", "B"], with each entry trimmed and empty entries
        // dropped. A null or blank secondaryKey gives an empty path.
        string[] path = string.IsNullOrWhiteSpace(secondaryKey)
            ? []
            : secondaryKey.Split(" > ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (!_content.Navigate(tabId, path))
            return false;
        // The tab is selected only after the content area has restored the path. A failed
        // navigation leaves the tab unchanged.
        _frame.SelectTab(tabId);
        return true;
    }

    /// <summary>工作区菜单输入栏要求旧行情页签选择独立成公共语义。</summary>
    public void SelectWorkspaceTab(string tabId) => _frame.SelectTab(tabId);

    /// <summary>当前内容树路径会回写工作区菜单；股票详情仍是独立业务形态。</summary>
    public (string Primary, string? Secondary) GetCurrentTabPath()
    {
        var tab = MarketWorkspaceModel.FindTab(_frame.SelectedTabId);
        // The stock tab and an unknown tab both report no secondary path. An unknown tab also
        // reports an empty title. A path such as ["A", "B"] is joined back to "A > B", which
        // mirrors the split in TryNavigateToTab.
        string[] path = tab is null || tab.Id == MarketWorkspaceModel.StockTabId
            ? []
            : _content.GetNavigationPath(tab.Id).ToArray();
        return (tab?.Title ?? string.Empty, path.Length == 0 ? null : string.Join(" > ", path));
    }

    /// <summary>关闭时解除框架与内容区的事件订阅，并释放内部资源。</summary>
    public void Dispose()
    {
        // The flag makes repeated Dispose calls do nothing after the first.
        if (_disposed) return;
        _disposed = true;
        _frame.SelectedTabChanged -= OnSelectedTabChanged;
        _frame.ResetDetailLayoutRequested -= OnResetDetailLayoutRequested;
        _frame.ExtensionSelected -= OnExtensionSelected;
        _frame.Dispose();
        _content.DetailWorkspaceChanged -= OnDetailWorkspaceChanged;
        _content.Dispose();
        _themeResources.Dispose();
    }

    private bool ShowMarketSecurity(Security security)
        => TryApplyMainPageSecuritySelection(new SecuritySelectionRequest { Security = security });

    private void OnResetDetailLayoutRequested(object? sender, EventArgs e) => _content.ResetDetailLayout();

    /// <summary>Tab/F10 是市场工作区业务快捷键；这里只处理 F10，Tab 继续保留给输入栏和菜单投影。</summary>
    private void OnDetailKeyDown(object? sender, KeyEventArgs e)
    {
        // Only F10 is handled, and only while the stock tab is selected.
        if (e.Handled || e.Key != Key.F10 || _frame.SelectedTabId != MarketWorkspaceModel.StockTabId) return;
        _content.ShowDetailF10();
        e.Handled = true;
    }

    private void OnExtensionSelected(object? sender, string title) => _content.SelectExtension(title);

    /// <summary>工作区页可能被外层窗口动态移除；移除时同步停止详情页的源数据更新。</summary>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // When the control leaves the visual tree, it stops the detail page's source update and
        // closes the shell drawer, if the root implements the host interface.
        DetailPage?.CancelSourceUpdate();
        (e.RootVisual as CalreVioShellDrawerHost)?.CloseShellDrawer(true);
        base.OnDetachedFromVisualTree(e);
    }

    private void OnSelectedTabChanged(object? sender, MarketWorkspaceTab tab)
    {
        if (tab.Id == MarketWorkspaceModel.StockTabId)
            _content.ActivateDetailSelection();
        else
            DetailPage?.CancelSourceUpdate();
        (TopLevel.GetTopLevel(this) as CalreVioShellDrawerHost)?.CloseShellDrawer(true);
        // The host is notified last, after the local activation or cancellation has already run.
        SelectedTabChanged?.Invoke(this, tab);
    }
}

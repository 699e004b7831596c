/*
 * Hosts a market table and, when analysis charts are available, swaps it for a dockable workspace
 * built around them. RefreshWorkspace is the single path that decides what is shown: it reads the
 * show flags and the chart control placed in AnalysisHost, then either shows TableHost alone or
 * builds a split layout. In that layout the table, introduction and sector-chart hosts are handed
 * out as panel leases, and every other widget key is resolved by the charts. ReleaseWorkspace
 * undoes one build and must run before the next. Dispose ends all further rebuilds.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Interactivity;
using GalvaRia.UI;
using GalvaRia.Workspace.DiyPage;

namespace GalvaRia.Product.Pages;

internal sealed class HushenjingBodyHost : FxContentControl, IDisposable
{
    private const string TableKey = "__market_list";
    private const string IntroKey = "__market_introduction";
    private const string SectorChartKey = "__market_sector_chart";
    private GalvaRia.Workspace.DiyPage.DiyPage? _workspace;
    private MarketAnalysisCharts? _charts;
    private bool _showAnalysis;
    private bool _disposed;
    private bool _showIntroduction;
    private string? _layoutKey;
    private readonly FxContextMenu _layoutContextMenu;

    public FxContentControl TableHost { get; }
    public FxBorder AnalysisHost { get; }
    public FxContentControl IntroductionHost { get; }
    public FxContentControl SectorChartHost { get; }

    public HushenjingBodyHost()
    {
        TableHost = new FxContentControl { ClipToBounds = true, Padding = new Thickness(0) };
        AnalysisHost = new FxBorder();
        IntroductionHost = new FxContentControl { ClipToBounds = true, Padding = new Thickness(0) };
        SectorChartHost = new FxContentControl { ClipToBounds = true, Padding = new Thickness(0) };
        Padding = new Thickness(0);
        AnalysisHost.PropertyChanged += OnAnalysisHostPropertyChanged;
        Content = TableHost;
        var resetItem = new FxMenuItem
        {
            Header = "恢复默认布局"
        };
        resetItem.Click += OnResetLayoutClick;
        _layoutContextMenu = new FxContextMenu
        {
            Variant = FxContextMenuVariant.Default,
            Items =
            {
                resetItem
            }
        };
        ContextMenu = _layoutContextMenu;
    }

    public void SetLayoutContextMenuEnabled(bool enabled)
    {
        // A menu that is already open is closed before it is detached, so it does not stay on
        // screen without an owner.
        if (!enabled) _layoutContextMenu.Close();
        ContextMenu = enabled ? _layoutContextMenu : null;
    }

    public void SetAnalysisVisible(bool visible, bool showIntroduction = false)
    {
        _showAnalysis = visible;
        // The introduction panels can only appear together with the analysis view.
        _showIntroduction = visible && showIntroduction;
        RefreshWorkspace();
    }

    public void MaximizeTablePanel() => _workspace?.TryMaximizePanelContaining(TableHost);

    /// <summary>
    /// Rebuilds only when the layout key or the chart instance changes, so repeated calls with the
    /// same state keep the current workspace and its panel arrangement.
    /// </summary>
    private void RefreshWorkspace()
    {
        if (_disposed) return;
        var charts = _showAnalysis ? AnalysisHost.Child as MarketAnalysisCharts : null;
        // The key joins the charts' storage key with a suffix for the panel set, so the two- and
        // three-row layouts get separate keys.
        var layoutKey = $"{charts?.StorageKey}{(_showIntroduction ? "-sector-panels-3" : "-list-panels")}";
        if (charts is null)
        {
            if (_workspace is not null) ReleaseWorkspace();
            Content = TableHost;
            return;
        }
        if (_workspace is not null && _layoutKey == layoutKey && ReferenceEquals(_charts, charts)) return;
        ReleaseWorkspace();
        Content = null;
        // TableHost is detached from whatever ContentControl still holds it before a new lease
        // places it, because an Avalonia control can have only one logical parent.
        if (TableHost.Parent is ContentControl originalHost) originalHost.Content = null;
        var table = DiyLayoutNode.CreateContainer(TableKey, "行情列表");
        // The table takes 74% of the height above the charts' own layout; with the introduction,
        // this pair takes 80% over a 50/50 row of introduction and sector chart.
        var layout = DiyLayoutNode.CreateSplitFromChildren(DiyLayoutNode.SplitDirection.Vertical, table, charts.CreateLayout(), 0.74);
        if (_showIntroduction)
        {
            var middle = DiyLayoutNode.CreateSplitFromChildren(
                DiyLayoutNode.SplitDirection.Horizontal,
                DiyLayoutNode.CreateContainer(IntroKey, "板块简介"),
                DiyLayoutNode.CreateContainer(SectorChartKey, "板块分析图"),
                0.5);
            layout = DiyLayoutNode.CreateSplitFromChildren(
                DiyLayoutNode.SplitDirection.Vertical,
                layout,
                middle,
                0.8);
        }
        var options = DiyPageOptions.CreateContractPage(layoutKey);
        options.FixedGroupLinkSecurity = false;
        // The header is hidden only for a panel whose single tab is the table.
        options.ShouldShowPanelHeader = node => node.Tabs.Count != 1 || node.Tabs[0].WidgetKey != TableKey;
        options.ResolveWidgetControl = (widgetKey, node) =>
        {
            Control content;
            switch (widgetKey)
            {
                case TableKey: content = new MarketPanelLease(TableHost, false); break;
                case IntroKey: content = new MarketPanelLease(IntroductionHost, false); break;
                case SectorChartKey: content = new MarketPanelLease(SectorChartHost, true); break;
                default: content = charts.ResolveContent(widgetKey, node); break;
            }
            return content!;
        };
        // The three host panels are excluded from saved widget configuration; only chart widgets
        // persist theirs.
        options.ShouldPersistWidgetConfig = tab => tab.WidgetKey != TableKey && tab.WidgetKey != IntroKey && tab.WidgetKey != SectorChartKey;
        _workspace = ProductWorkspace.Create(options, layout);
        _layoutKey = layoutKey;
        _charts = charts;
        charts.ConnectWorkspace(_workspace);
        // AnalysisHost stays in the grid next to the workspace, but at zero size and without hit
        // testing it takes no space and gets no input.
        AnalysisHost.Width = AnalysisHost.Height = 0d;
        AnalysisHost.IsHitTestVisible = false;
        Content = new FxGrid { Children = { _workspace, AnalysisHost } };
    }

    private void ReleaseWorkspace()
    {
        // The charts are disconnected before the workspace is disposed, and the grid's children
        // are cleared so the workspace and AnalysisHost leave the visual tree first.
        _charts?.DisconnectWorkspace();
        _charts = null;
        if (Content is Panel panel) panel.Children.Clear();
        Content = null;
        _workspace?.Dispose();
        _workspace = null;
        _layoutKey = null;
    }

    public void Dispose()
    {
        // Repeated calls do nothing, and the flag also makes later RefreshWorkspace calls return
        // at once.
        if (_disposed) return;
        _disposed = true;
        ContextMenu?.Close();
        ReleaseWorkspace();
    }

    private void OnAnalysisHostPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Placing or replacing the chart control in AnalysisHost triggers a rebuild.
        if (e.Property == Decorator.ChildProperty) RefreshWorkspace();
    }

    private void OnResetLayoutClick(object? sender, RoutedEventArgs e)
    {
        _workspace?.ResetToDefaultLayout();
    }
}

/*
 * Builds the live A-share market overview: index cards, a one-line market brief, the index chart,
 * the rise/fall distribution, limit-up strength, rising and falling sector lists, fund flows and
 * the connect panel, all stacked in one vertical scroller. Data is fetched through PanoramaRequest
 * objects and the child panels while the control is active, meaning not disposed, effectively
 * visible and attached. A 30-second timer repeats the refresh, and detaching or hiding the control
 * stops it. Each index refresh resolves the index securities, fills the cards and loads their
 * sparklines. The first index's trend can move the shared trading date `_date`, which makes every
 * date-keyed section query again. Index quotes and breadth data both feed RefreshMarketSummary,
 * and ApplyLayout rearranges the grids across three width bands.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.Messaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Business;
using GalvaRia.Business.CodeDecimal;
using GalvaRia.Business.Formatting;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace GalvaRia.Product.Pages;

/// <summary>
/// 填充 A 股资讯样例中的真实信息面板；所有数据均现时获取，不内置历史样本。
/// </summary>
internal sealed class AStockPanoramaPanel : UserControl, IDisposable
{
    /// <summary>
    /// One index card. Container is the element placed and moved in `_indexGrid`. Card carries the
    /// selection border and the accessible name. Spark is the sparkline, shown only in the wide
    /// layout.
    /// </summary>
    private sealed record IndexVisual(FxGrid Container, FxButton Card, FxTextBlock Price, FxTextBlock Change, PanoramaPlot Spark);

    /// <summary>
    /// Started by UpdateActivity when the panel becomes active and stopped by Stop. Each tick calls
    /// Refresh, which does nothing unless IsActive holds.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// The panel and its visual ancestors whose PropertyChanged was subscribed on attach. Keeping
    /// them lets UnbindVisibility remove exactly those handlers and then empty the list.
    /// </summary>
    private readonly List<Visual> _visibilitySources = [];
    private readonly FxGrid _indexGrid = new();
    private readonly FxGrid _firstRow = new(), _lastRow = new();
    private readonly PanoramaSection _chartPanel = new("上证指数");
    private readonly PanoramaSection _breadthPanel = new("涨跌分布", "按真实全市场分布统计上涨、平盘和下跌家数。首尾超过10%的区间不等同于涨跌停；分布与不含ST的涨停榜统计范围不同。");
    private readonly PanoramaSection _strengthPanel = new("强弱评级", "各时点的涨停、非一字涨停和跌停家数。曲线来自实际分时统计，封板成功率来自独立披露的日统计。");
    private readonly PanoramaPlot _breadthPlot = new(), _strengthPlot = new();
    /// <summary>
    /// A 6-pixel ratio bar. Its columns are rebuilt on each breadth load, with star widths
    /// proportional to the up, flat and down counts.
    /// </summary>
    private readonly FxGrid _breadthRatio = new() { Height = 6, Margin = new Thickness(12, 8, 12, 0) };
    /// <summary>
    /// Child panels receive IsActive, together with the quote-core lookup and Open where needed, so
    /// they can check activity and open securities through this panel.
    /// </summary>
    private readonly PanoramaSectorPanel _rising, _falling;
    private readonly PanoramaLimitPanel _limits;
    private readonly PanoramaFlowPanel _flow;
    private readonly PanoramaConnectPanel _connect;
    private readonly Widget _chart;
    private readonly List<IndexVisual> _indices = [];
    /// <summary>
    /// One request object per asynchronous fetch: index quotes, breadth, intraday strength and
    /// daily limit statistics. Stop cancels all four, and Dispose also disposes them.
    /// </summary>
    private readonly PanoramaRequest _indexRequest, _breadthRequest, _strengthRequest, _statisticsRequest;
    private readonly FxTextBlock _briefText = PanoramaUi.Text("正在读取真实行情…", FontKeys.Small, "Brush.TextSecondary"), _briefTime = PanoramaUi.Text("", FontKeys.Micro, "Brush.TextTertiary");
    /// <summary>
    /// Up, flat and down counts, in that order. The order matches the labels in BuildBreadth and
    /// the segment order in RefreshBreadth.
    /// </summary>
    private readonly FxTextBlock[] _breadthCounts = [PanoramaUi.Number("--"), PanoramaUi.Number("--"), PanoramaUi.Number("--")];
    /// <summary>
    /// Footer statistics: two-market turnover, the median change band and the share of rising
    /// stocks.
    /// </summary>
    private readonly FxTextBlock[] _marketStats = [PanoramaUi.Number("--", FontKeys.Big), PanoramaUi.Number("--", FontKeys.Big), PanoramaUi.Number("--", FontKeys.Big)];
    private readonly FxTextBlock[] _strengthValues = [PanoramaUi.Number("涨停 --", FontKeys.Smaller), PanoramaUi.Number("非一字 --", FontKeys.Smaller), PanoramaUi.Number("跌停 --", FontKeys.Smaller)];
    /// <summary>
    /// Resolved index securities, by position in IndexDefinitions. The field is null until the
    /// first resolve, and resolving runs again while any entry is bad.
    /// </summary>
    private Security[]? _securities;
    /// <summary>
    /// The latest index quotes, by card position. RefreshMarketSummary sums turnover from the first
    /// two entries and reads the first entry's percent for the brief.
    /// </summary>
    private IReadOnlyList<PanoramaIndexQuote> _quotes = [];
    /// <summary>
    /// Null before the first successful breadth load and after a failed one. The brief and footer
    /// then show placeholders.
    /// </summary>
    private PanoramaBreadth? _breadth;
    // 全市场视图锚定服务器时间而非客户端时钟：初值只取服务器日期，
    // 之后按指数分时的最新交易日对齐。
    private DateTime _date = DateTimeService.ServerTime.Date;
    /// <summary>
    /// `_layout` starts at -1 so the first ApplyLayout call can never match the cached band and
    /// always assigns grid definitions. `_selectedIndex` defaults to the first card.
    /// </summary>
    private int _selectedIndex, _layout = -1;
    private bool _disposed;
    /// <summary>
    /// Kept so Dispose can release the avatar bitmap created in BuildBrief.
    /// </summary>
    private Avalonia.Media.Imaging.Bitmap? _briefAvatar;

    /// <summary>
    /// Raised by both sector panels with a kind string. Dispose sets it to null, which drops all
    /// subscribers.
    /// </summary>
    internal event Action<string>? SectorListRequested;

    internal AStockPanoramaPanel()
    {
        // The lambda reads SectorListRequested only when it runs, so handlers attached after
        // construction still receive requests from the sector panels.
        _rising = new(true, IsActive, QuoteCore, Open, kind => SectorListRequested?.Invoke(kind));
        _falling = new(false, IsActive, QuoteCore, Open, kind => SectorListRequested?.Invoke(kind));
        _limits = new(IsActive, Open);
        _flow = new(IsActive, Open);
        _connect = new(IsActive);
        _indexRequest = new(IsActive);
        _breadthRequest = new(IsActive);
        _strengthRequest = new(IsActive);
        _statisticsRequest = new(IsActive);
        // The combo chart starts in trend period with day plates on, passed as JSON settings. Its
        // optional abilities are detected through the interface checks below.
        _chart = ModuleHost.CreateWidget(
            WidgetKeys.ComboChart,
            JsonHelper.SerializeObjectByModel(new { Period = Periods.trend.Key, IsDaysPlates = true }));
        _chartPanel.Body.Content = _chart;
        // The chart's period toolbar moves into the section header only when the widget provides
        // one.
        if (_chart is IChartPeriodToolbarProvider chartToolbarProvider)
        {
            _chartPanel.UseFlexibleExtra();
            _chartPanel.Extra.Content = chartToolbarProvider.TakePeriodToolbar();
        }
        // The overlay is requested with a context of a single panel tab. Nothing is added when the
        // chart returns null.
        if (_chart is IDiyPanelMenuContributor panelMenuContributor &&
            panelMenuContributor.GetPanelTopRightOverlay(
                new DiyPanelMenuContext { PanelTabCount = 1 }) is { } chartOverlay)
        {
            _chartPanel.Actions.Children.Add(chartOverlay);
        }
        // BuildIndices fills `_indices`, which ApplyIndexTypography and ApplyLayout both iterate.
        // The theme binding re-runs the typography whenever theme tokens change.
        BuildIndices();
        this.BindThemeTokens(ApplyIndexTypography);
        BuildBreadth();
        BuildStrength();
        _firstRow.SetGridSpacingMetric(ComponentMetricKeys.GapSm, ComponentMetricKeys.GapSm);
        _firstRow.Children.Add(_chartPanel);
        _firstRow.Children.Add(_breadthPanel);
        _firstRow.Children.Add(_limits);
        _lastRow.SetGridSpacingMetric(ComponentMetricKeys.GapSm, ComponentMetricKeys.GapSm);
        _lastRow.Children.Add(_strengthPanel);
        _lastRow.Children.Add(_flow);
        _lastRow.Children.Add(_connect);
        var root = new FxStackPanel { Margin = new Thickness(12), HorizontalAlignment = HorizontalAlignment.Stretch };
        root.SetSpacingMetric(ComponentMetricKeys.GapSm);
        root.Children.Add(_indexGrid);
        root.Children.Add(BuildBrief());
        root.Children.Add(_firstRow);
        root.Children.Add(_rising);
        root.Children.Add(_falling);
        root.Children.Add(_lastRow);
        Content = new FxScrollViewer { Content = root, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        this.SetBackgroundKey("Brush.SurfacePrimary");
        // These static handlers cast the sender instead of capturing `this`. A resize only changes
        // anything when the width crosses into another band.
        SizeChanged += static (sender, _) => ((AStockPanoramaPanel)sender!).ApplyLayout();
        AttachedToVisualTree += static (sender, _) =>
        {
            var panel = (AStockPanoramaPanel)sender!;
            if (panel._disposed) return;
            // IsEffectivelyVisible depends on every ancestor's IsVisible, so all of them are
            // watched. Hiding any one of them then reaches VisibilityChanged and can stop the
            // refreshes. The `_disposed` guard keeps a disposed panel from subscribing again.
            foreach (var visual in panel.GetVisualAncestors().Prepend(panel))
            {
                visual.PropertyChanged += panel.VisibilityChanged;
                panel._visibilitySources.Add(visual);
            }
            panel.ApplyLayout();
            panel.UpdateActivity();
        };
        // Detaching drops the visibility handlers and stops all fetching. Re-attaching subscribes
        // again and restarts through UpdateActivity.
        DetachedFromVisualTree += static (sender, _) => { var panel = (AStockPanoramaPanel)sender!; panel.UnbindVisibility(); panel.Stop(); };
        _timer.Tick += (_, _) => Refresh();
        // Bounds width is still 0 here, so the narrow band is applied and the grids have
        // definitions before the first measure.
        ApplyLayout();
    }

    /// <summary>
    /// 未释放、实际可见且已挂到可视树时才视为活动。
    /// </summary>
    private bool IsActive() => !_disposed && IsEffectivelyVisible && this.IsAttachedToVisualTree();
    /// <summary>
    /// Returns null when no quote service is registered. RefreshIndices turns that case into an
    /// exception.
    /// </summary>
    private static IQuoteDataCore? QuoteCore() => ServiceLocator.TryGetService<IQuoteDataCore>();

    /// <summary>
    /// Only IsVisible changes on any tracked visual matter. All other property changes are ignored.
    /// </summary>
    private void VisibilityChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == IsVisibleProperty && !_disposed)
            UpdateActivity();
    }

    /// <summary>
    /// When the panel becomes active it refreshes at once instead of waiting 30 seconds for the
    /// first tick.
    /// </summary>
    private void UpdateActivity()
    {
        if (IsActive()) { _timer.Start(); Refresh(); }
        else Stop();
    }

    private void UnbindVisibility()
    {
        foreach (var visual in _visibilitySources)
            visual.PropertyChanged -= VisibilityChanged;
        _visibilitySources.Clear();
    }

    /// <summary>
    /// Indices load first and the sections use the current `_date`. The index trend may move
    /// `_date` later, and that triggers a second RefreshSections.
    /// </summary>
    private void Refresh()
    {
        if (!IsActive())
            return;
        RefreshIndices();
        RefreshSections();
        _connect.Refresh();
    }

    /// <summary>
    /// Every section here is keyed by `_date`, so these calls are the ones repeated when the
    /// trading date changes.
    /// </summary>
    private void RefreshSections()
    {
        RefreshBreadth();
        RefreshStrength();
        _limits.Refresh(_date);
        _rising.Refresh(_date);
        _falling.Refresh(_date);
        _flow.Refresh(_date);
    }

    /// <summary>
    /// Invalid securities are ignored. The peer list is filtered to valid securities and
    /// de-duplicated before dispatch, and nothing happens when no selection dispatcher is
    /// registered.
    /// </summary>
    private void Open(Security security, string title, IReadOnlyList<Security> securities)
    {
        if (!Security.IsGood(security)) return;
        ServiceLocator.TryGetService<ISecuritySelectionDispatcher>()?.Dispatch(new()
        {
            Security = security,
            SourceControl = this,
            PreferredScope = SecuritySelectionScopeKind.Auto,
            SelectionSource = SecuritySelectionSource.UserInteraction,
            SourceTitle = title,
            SourceSecurities = securities.Where(Security.IsGood).Distinct().ToArray()
        });
    }

    /// <summary>
    /// The bands are: below 760 px is 0, below 1100 px is 1, and otherwise 2. For example, a width
    /// of 900 gives band 1, and the method returns early while the band is unchanged.
    /// </summary>
    private void ApplyLayout()
    {
        var width = Math.Max(0, Bounds.Width);
        var layout = width < 760 ? 0 : width < 1100 ? 1 : 2;
        if (_layout == layout) return;
        _layout = layout;
        // The narrow band uses three columns and two 76-pixel rows, and the others use six columns
        // in one row. Card i goes to column i % columns and row i / columns, so with three columns
        // card 4 lands at column 1, row 1.
        var columns = layout == 0 ? 3 : 6;
        _indexGrid.ColumnDefinitions = new(string.Join(',', Enumerable.Repeat("*", columns)));
        _indexGrid.RowDefinitions = new(layout == 0 ? "76,76" : "76");
        for (var index = 0; index < _indices.Count; index++)
        {
            Grid.SetColumn(_indices[index].Container, index % columns);
            Grid.SetRow(_indices[index].Container, index / columns);
            _indices[index].Spark.IsVisible = layout == 2;
        }
        ApplyIndexTypography();

        var wide = layout == 2;
        // The wide band puts the chart, breadth and limits side by side at 392 pixels. Otherwise
        // the chart spans both columns of the 340 row and breadth and limits share the 380 row,
        // with the height set explicitly to 728.
        _firstRow.ColumnDefinitions = new(wide ? "1.6*,*,1.2*" : "*,*");
        _firstRow.RowDefinitions = new(wide ? "392" : "340,380");
        _firstRow.Height = wide ? 392 : 728;
        Grid.SetColumn(_chartPanel, 0);
        Grid.SetRow(_chartPanel, 0);
        Grid.SetColumnSpan(_chartPanel, wide ? 1 : 2);
        Grid.SetColumn(_breadthPanel, wide ? 1 : 0);
        Grid.SetRow(_breadthPanel, wide ? 0 : 1);
        Grid.SetColumn(_limits, wide ? 2 : 1);
        Grid.SetRow(_limits, wide ? 0 : 1);
        _rising.SetNarrow(layout == 0);
        _falling.SetNarrow(layout == 0);
        // The narrow band puts strength and flow side by side, with connect spanning both columns
        // on row 1. The other bands use three equal columns; strength and flow keep the default
        // row 0.
        _lastRow.ColumnDefinitions = new(layout == 0 ? "*,*" : "*,*,*");
        _lastRow.RowDefinitions = new(layout == 0 ? "276,276" : "276");
        _lastRow.Height = layout == 0 ? 560 : 276;
        Grid.SetColumn(_strengthPanel, 0);
        Grid.SetColumn(_flow, 1);
        Grid.SetColumn(_connect, layout == 0 ? 0 : 2);
        Grid.SetRow(_connect, layout == 0 ? 1 : 0);
        Grid.SetColumnSpan(_connect, layout == 0 ? 2 : 1);
    }

    private void ApplyIndexTypography()
    {
        // 宽布局下价格字号取 Biggest 的 5/6，其余布局用 Large。
        var size = _layout == 2 ? Themes.Fonts[FontKeys.Biggest] * 5d / 6d : Themes.Fonts[FontKeys.Large];
        // Theme changes re-run this, so the size follows the current font table. For example, a
        // Biggest size of 36 gives 30.
        foreach (var indexVisual in _indices) indexVisual.Price.FontSize = size;
    }

    /// <summary>
    /// This only halts work and does not dispose anything, so UpdateActivity can restart the same
    /// requests and panels later.
    /// </summary>
    private void Stop()
    {
        _timer.Stop();
        _indexRequest.Cancel();
        _breadthRequest.Cancel();
        _strengthRequest.Cancel();
        _statisticsRequest.Cancel();
        _rising.Stop();
        _falling.Stop();
        _limits.Stop();
        _flow.Stop();
        _connect.Stop();
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set first so IsActive turns false at once and any late visibility or attach
        // handlers do nothing.
        _disposed = true;
        UnbindVisibility();
        Stop();
        _indexRequest.Dispose();
        _breadthRequest.Dispose();
        _strengthRequest.Dispose();
        _statisticsRequest.Dispose();
        _rising.Dispose();
        _falling.Dispose();
        _limits.Dispose();
        _flow.Dispose();
        _connect.Dispose();
        // The chart's data feed stops before the widget is disposed.
        _chart.StopDataFeed();
        _chart.Dispose();
        _briefAvatar?.Dispose();
        _briefAvatar = null;
        SectorListRequested = null;
    }

    private void BuildIndices()
    {
        _indexGrid.SetGridSpacingMetric(ComponentMetricKeys.GapSm, ComponentMetricKeys.GapSm);
        // One card per index definition. `index` is a per-iteration copy, so each click and
        // double-tap lambda refers to its own card position.
        for (var position = 0; position < PanoramaMarketSource.IndexDefinitions.Length; position++)
        {
            var index = position;
            var item = PanoramaMarketSource.IndexDefinitions[index];
            var stack = new FxStackPanel { Spacing = 0 };
            var name = PanoramaUi.Text(item.Name, FontKeys.Smaller, "Brush.TextSecondary");
            name.FontWeight = Avalonia.Media.FontWeight.Medium;
            stack.Children.Add(name);
            var price = PanoramaUi.Number("--", FontKeys.Large);
            price.FontWeight = Avalonia.Media.FontWeight.SemiBold;
            var change = PanoramaUi.Number("--", FontKeys.Smaller);
            stack.Children.Add(price);
            stack.Children.Add(change);
            var row = new FxGrid { ColumnDefinitions = new("*,Auto") };
            row.Margin = new(12, 10, 12, 9);
            row.Children.Add(stack);
            var spark = new PanoramaPlot(true, false) { Width = 64, Height = 34, Margin = new(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(spark, 1);
            row.Children.Add(spark);
            // ActionSurface returns the focusable card through `out`. A click selects this index
            // for the chart.
            var container = PanoramaUi.ActionSurface(row, item.Name + "指数卡片", () => SelectIndex(index), out var card);
            card.BorderThickness = new(1);
            card.Bind(FxButton.NormalBackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.SurfaceQuaternaryTrans"));
            card.BindThemeTokens(() => card.CornerRadius = new Avalonia.CornerRadius(ComponentMetricKeys.RadiusLg.EvaluateMetricExpression()));
            PanoramaUi.ActionBorder(card, index == _selectedIndex ? "Brush.TextTertiary" : "Brush.Transparent");
            // A double-tap opens this card's security only once a quote exists at that position.
            // The peers are all valid index securities.
            card.DoubleTapped += (_, _) =>
            {
                if (_quotes.Count > index)
                    Open(_quotes[index].Security, "全景指数", _quotes.Select(static item => item.Security).Where(Security.IsGood).ToArray());
            };
            _indices.Add(new(container, card, price, change, spark));
            _indexGrid.Children.Add(container);
        }
    }

    /// <summary>
    /// Updates the chart title and card borders at once. The chart's security changes only when the
    /// resolved list exists, the entry is valid, the chart accepts a security and that security
    /// differs, so the same security is not assigned again.
    /// </summary>
    private void SelectIndex(int index)
    {
        _selectedIndex = index;
        _chartPanel.Title.Text = PanoramaMarketSource.IndexDefinitions[index].Name;
        for (var cardIndex = 0; cardIndex < _indices.Count; cardIndex++)
            PanoramaUi.ActionBorder(_indices[cardIndex].Card, cardIndex == index ? "Brush.TextTertiary" : "Brush.Transparent");
        if (_securities is { } securities && Security.IsGood(securities[index]) &&
            _chart is ISecuritySettable chartSecuritySettable &&
            chartSecuritySettable.security != securities[index])
        {
            chartSecuritySettable.security = securities[index];
        }
    }

    private Control BuildBrief()
    {
        var grid = new FxGrid { ColumnDefinitions = new("Auto,Auto,*,Auto,Auto"), MinHeight = 38 };
        // The asset stream is disposed when the method ends. The bitmap stays alive in
        // `_briefAvatar` until Dispose.
        using var stream = AssetLoader.Open(new Uri("avares://GalvaRia.Product/Assets/lumi-avatar.webp"));
        var bitmap = new Avalonia.Media.Imaging.Bitmap(stream);
        var icon = new Image { Source = bitmap, Width = 20, Height = 20, VerticalAlignment = VerticalAlignment.Center, Stretch = Avalonia.Media.Stretch.Uniform };
        _briefAvatar = bitmap;
        grid.Children.Add(icon);
        var title = PanoramaUi.Text("盘面速览", null, null, true);
        title.Margin = new(8, 0);
        Grid.SetColumn(title, 1);
        grid.Children.Add(title);
        Grid.SetColumn(_briefText, 2);
        grid.Children.Add(_briefText);
        _briefTime.Margin = new(8, 0);
        Grid.SetColumn(_briefTime, 3);
        grid.Children.Add(_briefTime);
        // The button passes the current brief text block and the market label to AskLumi.
        var ask = PanoramaUi.Button("问 Lumi", () => PanoramaUi.AskLumi(_briefText, "A 股"));
        ask.Bind(FxButton.NormalBackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.SurfaceQuaternaryTrans"));
        ToolTip.SetTip(ask, "打开 Lumi，结合当前A股全景继续提问");
        Grid.SetColumn(ask, 4);
        grid.Children.Add(ask);
        var border = new FxBorder { Child = grid, Padding = new(12, 0, 6, 0), BorderThickness = new(1) };
        border.SetBorderBrushKey("Brush.Border12");
        border.SetCornerRadiusMetric(ComponentMetricKeys.RadiusLg);
        return border;
    }

    // 涨跌分布独有的内部布局：横向计数卡、占比条、成交/赚钱效应条。
    private void BuildBreadth()
    {
        // Rows, in order: the count cards, the 6-pixel ratio bar, the histogram filling the
        // remaining height, and the footer statistics.
        var stack = new FxGrid { RowDefinitions = new("Auto,Auto,*,Auto") };
        var counts = new FxGrid { ColumnDefinitions = new("*,*,*") };
        counts.Margin = new(12, 2, 12, 0);
        var labels = new[] { "上涨", "平盘", "下跌" };
        var keys = new[] { "Brush.DataRise", "Brush.TextSecondary", "Brush.DataFall" };
        for (var index = 0; index < labels.Length; index++)
        {
            // Left, center and right alignment spreads the up, flat and down counts across the
            // panel width.
            var item = new FxStackPanel { Spacing = 1, HorizontalAlignment = index == 0 ? HorizontalAlignment.Left : index == 1 ? HorizontalAlignment.Center : HorizontalAlignment.Right };
            item.Children.Add(PanoramaUi.Text(labels[index], FontKeys.Micro, "Brush.TextTertiary"));
            _breadthCounts[index].SetForegroundKey(keys[index]);
            _breadthCounts[index].SetFontSizeKey(FontKeys.Biggest);
            _breadthCounts[index].FontWeight = Avalonia.Media.FontWeight.SemiBold;
            item.Children.Add(_breadthCounts[index]);
            Grid.SetColumn(item, index);
            counts.Children.Add(item);
        }
        stack.Children.Add(counts);
        _breadthRatio.ColumnSpacing = 2;
        Grid.SetRow(_breadthRatio, 1);
        stack.Children.Add(_breadthRatio);
        Grid.SetRow(_breadthPlot, 2);
        stack.Children.Add(_breadthPlot);
        var stats = new FxGrid { ColumnDefinitions = new("*,*,*") };
        stats.SetColumnSpacingMetric(ComponentMetricKeys.GapSm);
        var captions = new[] { "两市成交", "涨跌中位区间", "赚钱效应" };
        for (var index = 0; index < captions.Length; index++)
        {
            var item = new FxStackPanel { Spacing = 1 };
            item.Children.Add(PanoramaUi.Text(captions[index], FontKeys.Micro, "Brush.TextTertiary"));
            _marketStats[index].FontWeight = Avalonia.Media.FontWeight.SemiBold;
            item.Children.Add(_marketStats[index]);
            // The profit-effect cell gets a sub-caption, and the median cell gets a tooltip
            // explaining how the band is chosen.
            if (index == 2) item.Children.Add(PanoramaUi.Text("上涨家数占比", FontKeys.Micro, "Brush.TextTertiary"));
            if (index == 1) ToolTip.SetTip(item, "由实际分布定位中位数所在区间，不用区间中点估算精确中位数。");
            Grid.SetColumn(item, index);
            stats.Children.Add(item);
        }
        var footer = new FxBorder { Child = stats, Margin = new(12), Padding = new(0, 10, 0, 0), BorderThickness = new(0, 1, 0, 0) };
        footer.SetBorderBrushKey("Brush.Divider04");
        Grid.SetRow(footer, 3);
        stack.Children.Add(footer);
        _breadthPanel.Body.Content = stack;
    }

    // 强弱评级独有的横向计数行（仅点位确认后展示数值，否则 `--`）。
    private void BuildStrength()
    {
        // A legend row above the plot. The dot colors follow the same order as the series brushes
        // passed in RefreshStrength.
        var stack = new FxGrid { RowDefinitions = new("Auto,*") };
        var legend = new FxStackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new(12, 0, 12, 2) };
        var keys = new[] { "Brush.DataRise", "Brush.TextSecondary", "Brush.DataFall" };
        for (var index = 0; index < _strengthValues.Length; index++)
        {
            var item = new FxStackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            var dot = new FxBorder { Width = 7, Height = 7, VerticalAlignment = VerticalAlignment.Center };
            dot.SetBackgroundKey(keys[index]);
            dot.SetCornerRadiusMetric(ComponentMetricKeys.RadiusFull);
            item.Children.Add(dot);
            _strengthValues[index].SetForegroundKey("Brush.TextTertiary");
            item.Children.Add(_strengthValues[index]);
            legend.Children.Add(item);
        }
        stack.Children.Add(legend);
        Grid.SetRow(_strengthPlot, 1);
        stack.Children.Add(_strengthPlot);
        _strengthPanel.Body.Content = stack;
    }

    private void RefreshIndices() => _indexRequest.Start(async token =>
    {
        // With no quote service registered, the work throws rather than filling cards with partial
        // data.
        var quote = QuoteCore() ?? throw new InvalidOperationException("行情服务未连接");
        // 尚未解析或存在无效代码时重新解析指数代码；解析成功后，后续刷新只查询已确认的代码。
        var refreshedSecurities = _securities is null || _securities.Any(Security.IsNullOrBad)
            ? await PanoramaMarketSource.ResolveIndicesAsync(quote, token)
            : _securities;
        // A check follows every await, so a cancelled or stopped request writes nothing to the UI.
        if (token.IsCancellationRequested) return;
        _securities = refreshedSecurities;
        // Runs after `_securities` is set so the chart receives the selected index's newly
        // resolved security.
        SelectIndex(_selectedIndex);
        var indices = await PanoramaMarketSource.IndicesAsync(quote, refreshedSecurities, token);
        if (token.IsCancellationRequested) return;
        _quotes = indices;
        for (var index = 0; index < _indices.Count; index++)
        {
            var indexQuote = indices[index];
            var cells = _indices[index];
            // The format is `F` plus the security's display digits, with `F0` for an invalid
            // security. For example, 2 digits and 3051.2 give "3051.20".
            var format = "F" + (uint)(Security.IsGood(indexQuote.Security) ? CodeDecimalHelper.ResolveDisplayDigits(indexQuote.Security) : 0);
            cells.Price.Text = indexQuote.Price?.ToString(format, CultureInfo.InvariantCulture) ?? "--";
            // A plus sign is added only to positive changes, since negative values carry their own
            // minus. The percent follows after two spaces.
            cells.Change.Text = indexQuote.Change is null ? "--" : (indexQuote.Change > 0 ? "+" : "") + indexQuote.Change.Value.ToString(format, CultureInfo.InvariantCulture) + "  " + PanoramaUi.Percent(indexQuote.Percent);
            cells.Price.SetForegroundKey(PanoramaUi.Direction(indexQuote.Percent));
            cells.Change.SetForegroundKey(PanoramaUi.Direction(indexQuote.Percent));
            // The accessible name joins the index name, price and change so screen readers
            // announce the whole card.
            AutomationProperties.SetName(cells.Card, indexQuote.Name + " " + cells.Price.Text + " " + cells.Change.Text);
        }
        RefreshMarketSummary();
        // Trends for all cards load in parallel, and each one fills its own sparkline.
        await Task.WhenAll(indices.Select(async (item, index) =>
        {
            var trend = await PanoramaMarketSource.ReadIndexTrendAsync(quote, item.Security, token);
            if (token.IsCancellationRequested) return;
            _indices[index].Spark.SetSeries([trend], [item.Name], [PanoramaUi.Direction(item.Percent)], "暂无分时数据");
            // Only card 0, the index the brief calls 沪指, moves the date. Its last trend point must
            // be after the year 2000, not later than the server date, and different from `_date`.
            // For example, on a weekend a last point on Friday sets `_date` to Friday and the
            // sections reload for that day.
            if (index == 0 && trend is { Count: > 0 } && trend[^1].Time.Date is { Year: > 2000 } tradingDate && tradingDate <= DateTimeService.ServerTime.Date && tradingDate != _date)
            {
                _date = tradingDate;
                RefreshSections();
            }
        }));
    }, () =>
    {
        // The second delegate clears the quotes and the cards, then rebuilds the summary without
        // index data.
        _quotes = [];
        foreach (var indexVisual in _indices)
        {
            indexVisual.Price.Text = "--";
            indexVisual.Change.Text = "行情暂不可用";
            indexVisual.Spark.SetSeries([], [], [], "暂无分时数据");
        }
        RefreshMarketSummary();
    });

    private void RefreshBreadth()
    {
        _breadthRequest.Start(async token =>
        {
            var data = await AStockPanoramaData.BreadthAsync(_date, token);
            if (token.IsCancellationRequested) return;
            _breadth = data;
            // `N0` adds group separators; for example, 5123 shows as "5,123只".
            _breadthPanel.Meta.Text = $"{data.Total:N0}只";
            _breadthCounts[0].Text = data.Up.ToString("N0"); _breadthCounts[1].Text = data.Flat.ToString("N0"); _breadthCounts[2].Text = data.Down.ToString("N0");
            _breadthPlot.SetBars(data.Buckets, "暂无涨跌分布");
            _breadthRatio.Children.Clear(); _breadthRatio.ColumnDefinitions.Clear();
            var segments = new[] { data.Up, data.Flat, data.Down };
            var keys = new[] { "Brush.DataRise", "Brush.TextTertiary", "Brush.DataFall" };
            for (var index = 0; index < segments.Length; index++)
            {
                // Star widths make each segment proportional to its count. For example, 3000 up,
                // 200 flat and 1800 down give 60%, 4% and 36%, and a zero count gives a zero-width
                // segment.
                _breadthRatio.ColumnDefinitions.Add(new(segments[index], GridUnitType.Star));
                var bar = new FxBorder(); bar.SetBackgroundKey(keys[index]); Grid.SetColumn(bar, index); _breadthRatio.Children.Add(bar);
            }
            RefreshMarketSummary();
        }, () =>
        {
            _breadth = null;
            // Clearing the ratio bar's children leaves it empty until the next successful load.
            _breadthPanel.Meta.Text = "读取失败"; _breadthPlot.SetBars(null, "涨跌分布暂不可用"); _breadthRatio.Children.Clear();
            foreach (var count in _breadthCounts) count.Text = "--";
            RefreshMarketSummary();
        });
    }

    private void RefreshStrength()
    {
        // Intraday series and daily limit statistics use separate requests, so a failure in one
        // leaves the other's display in place.
        _strengthRequest.Start(async token =>
        {
            var data = await AStockPanoramaData.StrengthAsync(_date, token);
            if (token.IsCancellationRequested) return;
            _strengthPlot.SetSeries([data.Up, data.NonStraight, data.Down], ["涨停", "非一字涨停", "跌停"], ["Brush.DataRise", "Brush.TextSecondary", "Brush.DataFall"], "暂无分时数据");
            // Each legend shows the last point's value, or "--" when the series is empty or its
            // last value is null.
            _strengthValues[0].Text = "涨停 " + (data.Up.Count > 0 && data.Up[^1].Value is { } up ? up.ToString("0") : "--");
            _strengthValues[1].Text = "非一字 " + (data.NonStraight.Count > 0 && data.NonStraight[^1].Value is { } nonStraight ? nonStraight.ToString("0") : "--");
            _strengthValues[2].Text = "跌停 " + (data.Down.Count > 0 && data.Down[^1].Value is { } down ? down.ToString("0") : "--");
            ToolTip.SetTip(_strengthPanel, $"分时数据：{data.UpdatedAt:yyyy-MM-dd HH:mm}");
        }, () => { _strengthPlot.SetSeries([], [], [], "强弱分时暂不可用"); _strengthValues[0].Text = "涨停 --"; _strengthValues[1].Text = "非一字 --"; _strengthValues[2].Text = "跌停 --"; });
        _statisticsRequest.Start(async token =>
        {
            var data = await AStockPanoramaData.LimitStatisticsAsync(_date, token);
            if (token.IsCancellationRequested) return;
            // The seal rate is a fraction scaled to a percent with two decimals. For example,
            // 0.7345 shows as "73.45%".
            _strengthPanel.Meta.Text = "封板率 " + (data.SealRate is not { } sealRate ? "--" : (sealRate * 100).ToString("0.00") + "%");
        }, () => _strengthPanel.Meta.Text = "封板率 --");
    }

    private void RefreshMarketSummary()
    {
        // Turnover is the sum of the first two quotes' amounts, and it is null when fewer than two
        // quotes exist or either amount is missing.
        var amount = _quotes.Count < 2 || _quotes[0].Amount is not { } first || _quotes[1].Amount is not { } second ? (double?)null : first + second;
        var amountText = amount is null ? "--" : FieldTextConverter.Convert(Security.BadSecurity, QuoteFields.transaction_amount, amount.Value, FieldValueFormat.number, null);
        _marketStats[0].Text = amountText;
        // Both statistics need a non-zero Total, which also guards the division. For example, 2000
        // up out of 5000 gives "40.0%".
        _marketStats[1].Text = _breadth is not null && _breadth.Total > 0 ? MedianBand(_breadth) : "--";
        _marketStats[2].Text = _breadth is not null && _breadth.Total > 0 ? (100d * _breadth.Up / _breadth.Total).ToString("0.0") + "%" : "--";
        var hasIndex = _quotes.Count > 0;
        var indexChange = hasIndex ? _quotes[0].Percent : null;
        // Each part is a text and an optional brush key. Missing data turns parts into empty
        // strings, so the sentence shrinks instead of showing gaps.
        PanoramaUi.SetBrief(_briefText,
            (hasIndex ? "沪指 " : "", null),
            (hasIndex ? PanoramaUi.Percent(indexChange) : "", PanoramaUi.Direction(indexChange)),
            (hasIndex ? "；" : "", null),
            (_breadth is not null ? $"上涨{_breadth.Up:N0}家" : "涨跌分布暂不可用", _breadth is not null ? "Brush.DataRise" : null),
            (_breadth is not null ? "、" : "", null),
            (_breadth is not null ? $"下跌{_breadth.Down:N0}家" : "", "Brush.DataFall"),
            (_breadth is not null ? "，平盘" : "", null),
            (_breadth is not null ? $"{_breadth.Flat:N0}家" : "", "Brush.TextTertiary"),
            ("；两市成交 ", null),
            (amountText, amount is null ? null : "Brush.TextBrand"),
            ("。", null));
        // Shows the breadth timestamp, and stays empty when no breadth data is loaded.
        _briefTime.Text = _breadth?.UpdatedAt.ToString("MM-dd HH:mm") ?? "";
    }

    private static string MedianBand(PanoramaBreadth data)
    {
        // There are 11 labels, ordered from the highest band to the lowest. Buckets are read by
        // the same index, so they must follow that order.
        string[] labels = [">10%", "7%~10%", "5%~7%", "3%~5%", "0%~3%", "0%", "−3%~0%", "−5%~−3%", "−7%~−5%", "−10%~−7%", "<−10%"];
        // Walks the cumulative bucket counts and returns the first band where the count exceeds
        // the zero-based rank. It returns "--" when the rank is not reached. For example, buckets
        // [1,1,2,…] with Total 4 give rank 1 as "7%~10%" and rank 2 as "5%~7%", so the result is
        // "7%~10%/5%~7%".
        string At(int rank)
        {
            var cumulative = 0;
            for (var index = 0; index < data.Buckets.Length; index++)
            {
                cumulative += data.Buckets[index];
                if (cumulative > rank) return labels[index];
            }
            return "--";
        }
        // 成员数为偶数时取中间两名成员所在区间各列一次；两端相同则只列一次。
        var lower = At((data.Total - 1) / 2);
        var upper = At(data.Total / 2);
        return lower == upper ? lower : lower + "/" + upper;
    }
}

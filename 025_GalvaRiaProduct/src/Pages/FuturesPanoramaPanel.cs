/*
 * Builds and drives a futures market dashboard: index cards, a one-sentence market brief, a heat
 * map of main contracts, a rise/fall breadth panel with histogram and totals, three quote lists,
 * and a sector money-flow chart. While the panel is visible and attached, a 30-second timer calls
 * RefreshAsync, which loads a snapshot and hands it to ApplySnapshot. ApplySnapshot stores the
 * snapshot in _snapshot, and every Update method renders from that field. Real-time pushes for the
 * snapshot's securities queue into a LiveQuoteSession from the push callbacks. A one-second UI
 * timer then folds them into a re-derived _snapshot and refreshes only the sections whose rows
 * changed. The 5-day flow history loads separately and is reused while the trading day and
 * contract set stay the same.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace GalvaRia.Product.Pages;

internal sealed class FuturesPanoramaPanel : UserControl
{
    /// <summary>
    /// Drives full snapshot reloads. UpdateActivity starts it only while the panel is effectively
    /// visible and attached, and Stop halts it.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Holds the panel and each visual ancestor whose PropertyChanged was hooked on attach, so
    /// detaching unhooks exactly the same objects.
    /// </summary>
    private readonly List<Visual> _visibilitySources = [];
    private readonly List<IndexCard> _indexCards = [];
    /// <summary>
    /// Remembers the resource key and binding currently driving each block's foreground, so
    /// UpdateForeground can skip rebinding to the same key and can dispose the old binding when the
    /// key changes. The weak table does not keep removed text blocks alive.
    /// </summary>
    private readonly ConditionalWeakTable<FxTextBlock, ForegroundBinding> _foregroundBindings = [];
    /// <summary>
    /// Maps each main contract's security to its heat-map tile. RebuildHeat rebuilds it, and
    /// UpdateHeat skips any contract that has no entry here.
    /// </summary>
    private readonly Dictionary<Security, Tile> _tiles = [];
    /// <summary>
    /// Keyed by the heat-map group name, which is a sector or an exchange depending on the selected
    /// grouping tab; RebuildHeat and UpdateHeat must group the same way for the lookups to hit.
    /// </summary>
    private readonly Dictionary<string, FxTextBlock> _groupAverages = [];
    private readonly FxGrid _indices = new();
    private readonly FxGrid _middle = new();
    private readonly FxGrid _lower = new();
    private readonly FxTextBlock _brief = PanoramaUi.Text("正在读取期货行情…");
    /// <summary>
    /// Ordered rise, flat, fall; the constructor's label and brush arrays and UpdateBreadth's
    /// counts use the same order.
    /// </summary>
    private readonly FxTextBlock[] _breadthCounts =
    [
        PanoramaUi.Number("--", FontKeys.Biggest),
        PanoramaUi.Number("--", FontKeys.Biggest),
        PanoramaUi.Number("--", FontKeys.Biggest)
    ];
    /// <summary>
    /// A proportional three-colour strip; UpdateBreadth recreates its columns on every call.
    /// </summary>
    private readonly FxGrid _breadthRatio = new() { Height = 5, ColumnSpacing = 2 };
    private readonly FxTextBlock _briefTime = PanoramaUi.Text("", FontKeys.Micro, "Brush.TextTertiary");
    /// <summary>
    /// Assigned in the constructor from the distribution section's Meta text block, so
    /// UpdateBreadth can write the contract count there.
    /// </summary>
    private readonly FxTextBlock _breadthMeta;
    private readonly FxTextBlock _deposit = PanoramaUi.Number("--", null);
    private readonly FxTextBlock _depositChange = PanoramaUi.Text("较昨日 --", FontKeys.Micro);
    private readonly FxTextBlock _turnover = PanoramaUi.Number("--", null);
    private readonly FxTextBlock _turnoverTime = PanoramaUi.Text("", FontKeys.Micro, "Brush.TextTertiary");
    private readonly FxTextBlock _riseRatio = PanoramaUi.Number("--", null);
    private readonly FxGrid _histogram = new() { Height = 120 };
    private readonly PanoramaSection _heat = new(
        "品种热力图",
        "实时展示国内主力合约按昨结计算的涨跌幅。颜色越深，涨跌幅越大，最深一档为 ±3%。可按板块或交易所浏览，并按名称、代码或拼音首字母定位。");
    private readonly FxStackPanel _heatRows = new() { Margin = new(12, 0, 12, 12) };
    private readonly FxTextBlock _heatStatus = PanoramaUi.Text("正在读取主力合约…", FontKeys.Smaller);
    private readonly FxStackPanel _heatLegend = new()
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Right,
        Spacing = 3
    };
    private readonly FxTextBox _search = new() { Variant = FxTextBoxVariant.Search, PlaceholderText = "定位品种：名称、代码或拼音", Width = 208 };
    private readonly PanoramaChoices _heatTabs = new("分组方式", ["按板块", "按交易所"], "按板块", false);
    private readonly PanoramaChoices _rankTabs = new("排行榜", ["涨速榜", "涨幅榜", "跌幅榜", "增仓榜"], "涨速榜", false);
    private readonly PanoramaChoices _foreignTabs = new("外盘联动", ["商品", "金融"], "商品", false);
    private readonly PanoramaChoices _mainTabs = new("主力合约", ["商品", "股指", "国债"], "商品", false);
    private readonly PanoramaChoices _flowTabs = new("板块资金", ["今日", "5日"], "今日", true);
    private readonly FxStackPanel _flowRows = new() { Margin = new(12, 0, 12, 12), Spacing = 4 };
    private readonly PanoramaSection _rank = new("排行榜");
    private readonly PanoramaSection _foreign = new(
        "外盘联动",
        "展示与国内品种相关的境外商品和金融期货，并标出对应的国内品种，方便对照内外盘涨跌方向。");
    private readonly PanoramaSection _main = new(
        "主力合约",
        "商品页签展示成交额靠前的八个主力合约。股指页签展示基差，即期货价格减现货指数，以升水、贴水或平水表示。国债页签展示日增仓。");
    private readonly FxTextBlock _rankHeading = PanoramaUi.Text("5分钟涨速", FontKeys.Micro, "Brush.TextTertiary");
    private readonly FxTextBlock _mainHeading = PanoramaUi.Text("日增仓", FontKeys.Micro, "Brush.TextTertiary");
    /// <summary>
    /// The three list fields are created by CreateList in the constructor and filled by
    /// UpdateTables through SetRows.
    /// </summary>
    private readonly FxListBox _rankList;
    private readonly FxListBox _foreignList;
    private readonly FxListBox _mainList;
    /// <summary>
    /// Source for the snapshot load in flight. Non-null means a load is running, and RefreshAsync
    /// then refuses to start a second one. IsCurrentLoad also compares against it to drop stale
    /// results.
    /// </summary>
    private CancellationTokenSource? _load;
    /// <summary>
    /// Source for the 5-day flow history load in flight. Non-null both blocks a second load and
    /// makes UpdateFlow show a loading message.
    /// </summary>
    private CancellationTokenSource? _flowLoad;
    /// <summary>
    /// The last non-empty 5-day history. UpdateFlow uses it only while Matches accepts the current
    /// trading day and contract set.
    /// </summary>
    private FuturesPanoramaData.FlowHistory? _flowHistory;
    /// <summary>
    /// Passed to every LoadFlowHistoryAsync call, so it persists between history loads for the life
    /// of the panel.
    /// </summary>
    private readonly ConcurrentDictionary<(Security Security, DateTime Date), double> _closingFlows = [];
    /// <summary>
    /// UTC time before which RefreshFlowHistoryAsync will not retry after an empty or failed load.
    /// Its default value means no wait.
    /// </summary>
    private DateTime _flowRetryAfter;
    /// <summary>
    /// The snapshot currently on screen, with live values overlaid. It stays null until the first
    /// load publishes, and every Update method returns early or shows a placeholder while it is
    /// null.
    /// </summary>
    private FuturesPanoramaData.Snapshot? _snapshot;
    /// <summary>
    /// Zero until the first ApplyLayout, then 1 to 4 from narrowest to widest. Only mode 4 shows
    /// index trend plots and triggers trend reads.
    /// </summary>
    private int _layout;
    /// <summary>
    /// Trend series are read at most once every two minutes. The stamp moves only after a read
    /// returns at least one value, so an empty or failed read is retried on the next refresh.
    /// </summary>
    private DateTime _lastTrendRefresh;
    /// <summary>
    /// Pushed values older than 45 seconds, measured with Environment.TickCount64, are dropped by
    /// CaptureLiveQuotes. For example, a value sent at tick 100000 is still used at 140000 but
    /// dropped at 150000.
    /// </summary>
    private const long LiveQuoteFreshnessMs = 45000;
    /// <summary>
    /// Owns the registered push jobs under named keys. SubscribeQuotes adds to it, and
    /// StopLiveQuotes stops all of them at once.
    /// </summary>
    private readonly WidgetFeedScope _feeds;
    /// <summary>
    /// Ticks on the UI thread once a second to move queued pushes into the displayed snapshot.
    /// EnsureLiveQuotes starts it and StopLiveQuotes stops it.
    /// </summary>
    private readonly DispatcherTimer _liveTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Current subscription session. It is replaced whenever the domestic contract list changes and
    /// set to null by StopLiveQuotes.
    /// </summary>
    private LiveQuoteSession? _liveQuotes;
    /// <summary>
    /// Resolved on attach and released on detach; its two events both route to OnQuoteRecovered.
    /// </summary>
    private IQuoteReconnectNotificationService? _recovery;
    /// <summary>
    /// Static and lazy, so the avatar asset is decoded once on first use and then shared by every
    /// panel instance.
    /// </summary>
    private static readonly Lazy<Bitmap> LumiAvatar = new(() =>
    {
        using var stream = AssetLoader.Open(new Uri("avares://GalvaRia.Product/Assets/lumi-avatar.webp"));
        return new Bitmap(stream);
    });

    /// <summary>
    /// The pair cached per text block in _foregroundBindings; Binding is disposed when the key
    /// changes.
    /// </summary>
    private sealed record ForegroundBinding(string Key, IDisposable Binding);

    /// <summary>
    /// One row of any of the three quote lists. Extra is the fourth column's text, and Direction
    /// picks its colour (null gives no direction). Record equality lets SetRows skip unchanged
    /// lists.
    /// </summary>
    private sealed record QuoteRow(Security Security, string Name, string Code, string Price,
        double? Percent, string Extra, double? Direction);

    /// <summary>
    /// Background records the brush key currently bound to the tile, so UpdateHeat rebinds only
    /// when the bucket changes; BackgroundBinding is disposed on rebind and in RebuildHeat.
    /// </summary>
    private sealed record Tile(FxButton Button, FxTextBlock Percent)
    {
        internal string? Background { get; set; }

        internal IDisposable? BackgroundBinding { get; set; }
    }

    /// <summary>
    /// Points is the series last drawn on the plot, and TrendBrush is the brush last used.
    /// UpdateIndices clears TrendBrush to force a redraw with new points.
    /// </summary>
    private sealed record IndexCard(FxButton Button, FxTextBlock Price, FxTextBlock Change, PanoramaPlot Trend)
    {
        internal IReadOnlyList<PanoramaPoint> Points { get; set; } = [];

        internal string? TrendBrush { get; set; }
    }

    /// <summary>
    /// Domestic is the exact contract list the session was created for. Push callbacks write
    /// Pending under Sync, while FlushLiveQuotes moves Pending into Values under the same lock on
    /// the UI thread. Subscribed records which of the groups index, domestic and overseas already
    /// have jobs, so each subscribes at most once per session.
    /// </summary>
    private sealed class LiveQuoteSession(Security[] domestic)
    {
        internal readonly Security[] Domestic = domestic;
        internal readonly Lock Sync = new();
        internal readonly HashSet<string> Subscribed = [];
        internal readonly Dictionary<(Security Security, QuoteField Field), (double Value, long Sent)> Pending = [];
        internal readonly Dictionary<(Security Security, QuoteField Field), (double Value, long Sent)> Values = [];
    }

    /// <summary>
    /// Builds the whole visual tree once. Live data only starts flowing when attaching to a visible
    /// tree calls UpdateActivity.
    /// </summary>
    internal FuturesPanoramaPanel()
    {
        // Created before anything can subscribe, because SubscribeQuotes registers every push job
        // through this scope.
        _feeds = new WidgetFeedScope(this);
        _liveTimer.Tick += (_, _) => FlushLiveQuotes();
        var content = new FxStackPanel { Margin = new(12) };
        ThemeMetricExtension.SetSpacingMetric(content, ComponentMetricKeys.GapSm);
        // Builds the index cards before _indices is added, so ApplyLayout later finds all cards to
        // place.
        BuildIndices();
        content.Children.Add(_indices);
        var brief = new FxGrid
        {
            ColumnDefinitions = new("Auto,Auto,*,Auto,Auto"),
            MinHeight = 38,
            Margin = new(12, 0, 6, 0)
        };
        ThemeMetricExtension.SetColumnSpacingMetric(brief, ComponentMetricKeys.GapSm);
        var ask = PanoramaUi.Button("问 Lumi", () => PanoramaUi.AskLumi(_brief, "期货"));
        var icon = new Image { Width = 20, Height = 20, VerticalAlignment = VerticalAlignment.Center, Source = LumiAvatar.Value };
        var prefix = PanoramaUi.Text("盘面速览", null, null, true);
        Grid.SetColumn(prefix, 1);
        _brief.TextWrapping = TextWrapping.Wrap;
        Grid.SetColumn(_brief, 2);
        Grid.SetColumn(_briefTime, 3);
        Grid.SetColumn(ask, 4);
        brief.Children.Add(icon);
        brief.Children.Add(prefix);
        brief.Children.Add(_brief);
        brief.Children.Add(_briefTime);
        brief.Children.Add(ask);
        var briefBorder = new FxBorder { Child = brief, BorderThickness = new(1) };
        BorderExtension.SetBorderBrushKey(briefBorder, "Brush.Border12");
        ThemeMetricExtension.SetCornerRadiusMetric(briefBorder, ComponentMetricKeys.RadiusLg);
        content.Children.Add(briefBorder);
        content.Children.Add(_heat);
        content.Children.Add(_middle);
        content.Children.Add(_lower);
        // The grouping tab changes how tiles are grouped, so it needs a full RebuildHeat. Typing
        // only re-filters existing tiles through UpdateHeat.
        _heat.Extra.Content = _heatTabs;
        _heat.Actions.Children.Add(_search);
        _heat.Body.Content = _heatRows;
        ThemeMetricExtension.SetSpacingMetric(_heatRows, ComponentMetricKeys.GapXs);
        _heatRows.Children.Add(_heatStatus);
        BuildHeatLegend();
        _heatTabs.Changed += _ => RebuildHeat();
        _search.TextChanged += (_, _) => UpdateHeat();
        // Escape clears the search text, and the text change reruns UpdateHeat. Enter opens the
        // first tile whose contract matches. Every other key returns before Handled is set, so
        // normal typing still reaches the box.
        _search.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                _search.Text = string.Empty;
            }
            else if (e.Key == Key.Enter && !string.IsNullOrWhiteSpace(_search.Text))
            {
                // Walks the tiles' securities, looks up each one's snapshot row, and takes the
                // first row that matches the search; a tile without a snapshot row yields null and
                // is skipped.
                var first = _tiles.Keys
                    .Select(security => _snapshot?.Contracts.FirstOrDefault(row => row.Security == security))
                    .FirstOrDefault(row => row is not null && Matches(row));
                if (first is not null)
                {
                    OpenContinuous(first.Security);
                }
            }
            else
            {
                return;
            }

            e.Handled = true;
        };
        var distribution = new PanoramaSection(
            "品种涨跌分布",
            "按有昨结涨跌幅的国内主力合约统计。沉淀资金和成交额汇总已返回行情的主力合约，缺报时标注覆盖数量。上涨品种占比以全部主力合约为分母。");
        // Keeps the section's Meta block so UpdateBreadth can show the count of contracts with a
        // percentage.
        _breadthMeta = distribution.Meta;
        var breadth = new FxStackPanel { Margin = new(12, 0, 12, 12), Spacing = 4 };
        var labels = new FxGrid { ColumnDefinitions = new("*,*,*") };
        string[] names = ["上涨", "平盘", "下跌"];
        string[] brushes = ["Brush.DataRise", "Brush.TextSecondary", "Brush.DataFall"];
        // Builds the rise, flat and fall columns. The alignments spread the three counts across
        // the width: left, centre and right.
        for (var index = 0; index < names.Length; index++)
        {
            var alignment = index switch
            {
                0 => HorizontalAlignment.Left,
                1 => HorizontalAlignment.Center,
                _ => HorizontalAlignment.Right
            };
            var cell = new FxStackPanel { HorizontalAlignment = alignment };
            cell.Children.Add(PanoramaUi.Text(names[index], FontKeys.Micro, "Brush.TextTertiary"));
            _breadthCounts[index].HorizontalAlignment = alignment;
            TextBlockExtension.SetForegroundKey(_breadthCounts[index], brushes[index]);
            _breadthCounts[index].FontWeight = FontWeight.SemiBold;
            cell.Children.Add(_breadthCounts[index]);
            Grid.SetColumn(cell, index);
            labels.Children.Add(cell);
        }
        breadth.Children.Add(labels);
        breadth.Children.Add(_breadthRatio);
        breadth.Children.Add(_histogram);
        var statsGrid = new FxGrid { ColumnDefinitions = new("*,*,*") };
        ThemeMetricExtension.SetColumnSpacingMetric(statsGrid, ComponentMetricKeys.GapSm);
        // Stat places each figure, with its caption and optional subtitle, into one of the three
        // columns of statsGrid.
        Stat("沉淀资金", _deposit, _depositChange, 0);
        Stat("成交额", _turnover, _turnoverTime, 1);
        Stat("上涨品种占比", _riseRatio, PanoramaUi.Text("上涨品种 / 全部主力", FontKeys.Micro,
            "Brush.TextTertiary"), 2);
        var stats = new FxBorder
        {
            BorderThickness = new(0, 1, 0, 0),
            Padding = new(0, 8, 0, 0),
            Child = statsGrid
        };
        BorderExtension.SetBorderBrushKey(stats, "Brush.Border12");
        breadth.Children.Add(stats);
        distribution.Body.Content = breadth;
        AutomationProperties.SetName(_rank, "排行榜");
        _rank.Title.IsVisible = false;
        _rank.Meta.Text = "主力合约";
        // All three lists share one builder. Only the foreign list is non-domestic, which makes
        // its extra column plain text and changes its headings.
        _rankList = CreateList(_rank, _rankTabs, _rankHeading, true);
        _foreignList = CreateList(_foreign, _foreignTabs, PanoramaUi.Text("对应国内", FontKeys.Micro,
            "Brush.TextTertiary"), false);
        _mainList = CreateList(_main, _mainTabs, _mainHeading, true);
        _rankTabs.Changed += _ => UpdateTables();
        _foreignTabs.Changed += _ => UpdateTables();
        _mainTabs.Changed += _ => UpdateTables();
        var flow = new PanoramaSection(
            "板块资金流向",
            "按行业汇总主力合约的沉淀资金净变化，单位为亿元。红色表示净流入，绿色表示净流出。5 日按当前主力合约计算，包含当前交易日及前四个交易日。仅汇总数据齐全的合约。");
        flow.Actions.Children.Add(_flowTabs);
        flow.Body.Content = new FxScrollViewer
        {
            Content = _flowRows,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            IsScrollChainingEnabled = false
        };
        // Choosing 5日 starts a history load, and choosing 今日 cancels any load in flight.
        // UpdateFlow then redraws straight away, showing a loading message or today's figures.
        _flowTabs.Changed += period =>
        {
            if (period == "5日")
            {
                _ = RefreshFlowHistoryAsync();
            }
            else
            {
                StopFlowHistory();
            }

            UpdateFlow();
        };
        // Runs before any snapshot exists, so the flow section starts with its loading
        // placeholder.
        UpdateFlow();
        // Fixed heights keep sections in the same row aligned and let the lists and the flow area
        // scroll inside them.
        distribution.Height = _rank.Height = _foreign.Height = 308;
        _main.Height = flow.Height = 332;
        _middle.Children.Add(distribution);
        _middle.Children.Add(_rank);
        _middle.Children.Add(_foreign);
        _lower.Children.Add(_main);
        _lower.Children.Add(flow);
        var scroll = new FxScrollViewer { Content = content, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        Content = scroll;
        // Width changes may switch the layout mode; ApplyLayout returns early when the mode stays
        // the same.
        SizeChanged += (_, _) => ApplyLayout();
        _timer.Tick += (_, _) => _ = RefreshAsync();
        // IsEffectivelyVisible turns false when any ancestor hides, so IsVisible changes are
        // watched on the panel and on every ancestor, not just on the panel itself.
        AttachedToVisualTree += (_, _) =>
        {
            foreach (var source in this.GetVisualAncestors().Prepend(this))
            {
                source.PropertyChanged += OnVisibilityChanged;
                _visibilitySources.Add(source);
            }

            _recovery = ServiceLocator.TryGetService<IQuoteReconnectNotificationService>();
            if (_recovery is not null)
            {
                _recovery.Onlined += OnQuoteRecovered;
                _recovery.ResumeRecovered += OnQuoteRecovered;
            }

            UpdateActivity();
        };
        // Unhooks exactly the objects hooked on attach, then stops timers, subscriptions and
        // loads.
        DetachedFromVisualTree += (_, _) =>
        {
            foreach (var source in _visibilitySources)
            {
                source.PropertyChanged -= OnVisibilityChanged;
            }

            _visibilitySources.Clear();
            if (_recovery is not null)
            {
                _recovery.Onlined -= OnQuoteRecovered;
                _recovery.ResumeRecovered -= OnQuoteRecovered;
                _recovery = null;
            }

            Stop();
        };
        // At construction Bounds.Width is 0, which is at most 760, so the first layout is narrow
        // mode 1 until a real size arrives.
        ApplyLayout();

        // Local helper that appends one labelled figure, with an optional subtitle, to the stats
        // grid in the given column.
        void Stat(string label, FxTextBlock value, FxTextBlock? subtitle, int column)
        {
            var cell = new FxStackPanel();
            cell.Children.Add(PanoramaUi.Text(label, FontKeys.Micro, "Brush.TextTertiary"));
            cell.Children.Add(value);
            value.TextWrapping = TextWrapping.Wrap;
            if (subtitle is not null)
            {
                subtitle.TextWrapping = TextWrapping.Wrap;
                cell.Children.Add(subtitle);
            }

            Grid.SetColumn(cell, column);
            statsGrid.Children.Add(cell);
        }
    }

    /// <summary>
    /// Any IsVisible change on the panel or an ancestor re-evaluates whether the panel should be
    /// running.
    /// </summary>
    private void OnVisibilityChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        if (args.Property == IsVisibleProperty)
        {
            UpdateActivity();
        }
    }

    /// <summary>
    /// Starts the refresh timer and an immediate load only on the change from stopped to running,
    /// so repeated visibility events while already running do nothing. Once the panel is hidden or
    /// detached, everything stops.
    /// </summary>
    private void UpdateActivity()
    {
        if (IsEffectivelyVisible && this.IsAttachedToVisualTree())
        {
            if (!_timer.IsEnabled)
            {
                _timer.Start();
                _ = RefreshAsync();
            }

            return;
        }

        Stop();
    }

    /// <summary>
    /// Cancelling _load here does not trigger a reload, because RefreshAsync's finally block
    /// restarts only while the panel is visible and attached.
    /// </summary>
    private void Stop()
    {
        _timer.Stop();
        StopLiveQuotes();
        _load?.Cancel();
        StopFlowHistory();
    }

    /// <summary>
    /// Loads one snapshot and publishes it. Only one load runs at a time, and results are dropped
    /// once the load is superseded, times out or the panel is hidden. When running in mode 4 it can
    /// also refresh the index trend series.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (_load is not null || !IsEffectivelyVisible || !this.IsAttachedToVisualTree())
        {
            return;
        }

        IQuoteDataCore? quote = ServiceLocator.TryGetService<IQuoteDataCore>();
        if (quote is null)
        {
            PanoramaUi.SetBrief(_brief, ("行情服务未连接", null));
            return;
        }

        // load is cancelled by Stop and OnQuoteRecovered. timeout is linked to it and additionally
        // fires after 20 seconds, so a load that hangs gives up without being treated as a
        // deliberate cancel.
        using var load = new CancellationTokenSource();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(load.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        _load = load;
        // Trends are read only in the widest layout and at most every two minutes. For example, a
        // refresh 90 seconds after the last successful trend read skips them.
        var trends = _layout == 4 && DateTime.UtcNow - _lastTrendRefresh >= TimeSpan.FromMinutes(2);
        var publishedDomestic = false;
        try
        {
            Task<IReadOnlyList<PanoramaPoint>>[]? trendReads = null;
            // Passes in the live values that are fresh right now. On the first load only, it also
            // supplies a callback that publishes an early snapshot on the UI thread, so the page
            // fills before the full load ends. publishedDomestic records that this happened.
            var snapshot = await FuturesPanoramaData.LoadAsync(quote, CaptureLiveQuotes(), _snapshot is null ? async displayed =>
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (!IsCurrentLoad())
                    {
                        return;
                    }

                    ApplySnapshot(quote, displayed, true);
                    publishedDomestic = true;
                }) : null, timeout.Token);
            if (!IsCurrentLoad())
            {
                return;
            }

            // If the early callback already updated the domestic sections, this pass skips them
            // and refreshes only indices, tables and any structural heat change.
            ApplySnapshot(quote, snapshot, !publishedDomestic);
            publishedDomestic = true;

            if (!trends)
            {
                return;
            }

            // Reads every index trend in parallel with the same timeout. Task.WhenAll keeps the
            // result order, so points[i] belongs to the i-th index.
            trendReads = [.. snapshot.Indices.Select(index => FuturesPanoramaData.ReadTrendAsync(
                quote,
                index.Security,
                timeout.Token))];
            var points = await Task.WhenAll(trendReads);
            // Discards the series when the load is stale or none of them holds a value. That keeps
            // the previous trend lines and leaves _lastTrendRefresh unchanged so the next refresh
            // retries.
            if (!IsCurrentLoad() || _snapshot is null || !points.Any(series => series.Any(point => point.Value.HasValue)))
            {
                return;
            }

            _lastTrendRefresh = DateTime.UtcNow;
            // Pairs each series with the index at the same position in _snapshot, which a live
            // flush may have replaced during the await.
            _snapshot = _snapshot with
            {
                Indices = [.. _snapshot.Indices.Select((index, i) => index with { Trend = points[i] })]
            };
            UpdateIndices();
        }
        catch (OperationCanceledException) when (load.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            // The failure message is shown only when nothing from this load was published. It
            // tells apart the case with no data yet from the case still showing older data.
            if (ReferenceEquals(_load, load) && !publishedDomestic)
            {
                PanoramaUi.SetBrief(_brief, (_snapshot is null ? "行情读取失败，稍后重试" : "行情更新失败，显示上次数据", null));
                if (_snapshot is null)
                {
                    _heatStatus.Text = "主力行情读取失败";
                }
            }

            LogHelper.Quote.LogWarn($"[FuturesPanorama] 行情读取失败: {error.GetType().Name}");
        }
        finally
        {
            // Clearing _load here releases the single-load guard. A load cancelled by Stop or
            // OnQuoteRecovered restarts at once if the panel is still visible and attached.
            _load = null;
            if (load.IsCancellationRequested && IsEffectivelyVisible && this.IsAttachedToVisualTree())
            {
                _ = RefreshAsync();
            }
        }

        // True only while this load still owns _load, its timeout has not fired, and the panel is
        // visible and attached.
        bool IsCurrentLoad() => ReferenceEquals(_load, load) && !timeout.IsCancellationRequested &&
            IsEffectivelyVisible && this.IsAttachedToVisualTree();
    }

    /// <summary>
    /// Publishes a snapshot. It works out whether the heat-map layout must be rebuilt, makes sure
    /// the live subscriptions match, overlays fresh live values, and redraws the sections. With
    /// updateDomestic false, the heat values, brief, breadth and flow are left alone, but a
    /// structural change still rebuilds the heat map.
    /// </summary>
    private void ApplySnapshot(IQuoteDataCore quote, FuturesPanoramaData.Snapshot snapshot, bool updateDomestic)
    {
        // Compares only the identity fields of each contract, in order, so price and percent
        // changes update tiles in place instead of recreating them.
        var structurallyChanged = _snapshot is null || !_snapshot.Contracts.Select(HeatIdentity).SequenceEqual(
            snapshot.Contracts.Select(HeatIdentity));
        // Must run before CaptureLiveQuotes. If the contract list changed, it starts a new empty
        // session, so no values from the old contract set get overlaid.
        EnsureLiveQuotes(quote, snapshot);
        var live = CaptureLiveQuotes();
        var displayed = live.Count == 0
            ? snapshot
            : FuturesPanoramaData.WithLiveQuotes(snapshot, (security, field) =>
                FuturesPanoramaData.LiveNumber(live, security, field));
        // The live-adjusted snapshot is combined with the previous _snapshot through
        // MergeSupplementQuotes before it becomes current.
        _snapshot = FuturesPanoramaData.MergeSupplementQuotes(displayed, _snapshot);
        UpdateOverseasTime();
        if (structurallyChanged)
        {
            RebuildHeat();
        }
        else if (updateDomestic)
        {
            UpdateHeat();
        }
        if (updateDomestic)
        {
            _briefTime.Text = $"{DateTimeService.ServerTime:HH:mm} 更新";
            UpdateBreadth();
            UpdateFlow();
            // A new snapshot may bring a new trading day or contract set. The call returns early
            // unless 5日 is selected and the stored history no longer matches.
            _ = RefreshFlowHistoryAsync();
        }

        UpdateIndices();
        UpdateTables();
    }

    /// <summary>
    /// Shows the overseas update time only when the snapshot carries one; otherwise the previous
    /// text stays.
    /// </summary>
    private void UpdateOverseasTime()
    {
        if (_snapshot?.OverseasUpdatedAt is { } updated)
        {
            _foreign.Meta.Text = $"更新于 {updated:HH:mm}";
        }
    }

    /// <summary>
    /// The contract fields that decide how tiles are grouped, labelled and linked; changing any of
    /// them requires RebuildHeat.
    /// </summary>
    private static (Security Security, Security Continuous, string Name, string Variety, string Exchange, string Sector) HeatIdentity(
        FuturesPanoramaData.Contract row) => (row.Security, row.Continuous, row.Name, row.Variety, row.Exchange, row.Sector);

    /// <summary>
    /// Maps width to four modes: at most 760 is 1, below 1050 is 2, below 1400 is 3, otherwise 4.
    /// For example, 900 gives 2 and 1500 gives 4. Work is done only when the mode changes; entering
    /// mode 4 shows the trend plots but leaves the trend read to the next refresh.
    /// </summary>
    private void ApplyLayout()
    {
        var narrow = Bounds.Width <= 760;
        var mode = narrow ? 1 : Bounds.Width < 1050 ? 2 : Bounds.Width < 1400 ? 3 : 4;
        if (_layout == mode)
        {
            return;
        }

        _layout = mode;
        Arrange(_indices, narrow ? 4 : 7);
        Arrange(_middle, narrow ? 1 : 3, "*,1.2*,0.95*");
        Arrange(_lower, narrow ? 1 : 2);
        foreach (var card in _indexCards)
        {
            card.Trend.IsVisible = mode == 4;
        }

        _heat.SetStackedHeader(narrow);
        _briefTime.IsVisible = !narrow;
        // In mode 2 the three middle columns are narrowest, so the rank and foreign section meta
        // texts are hidden there.
        _rank.Meta.IsVisible = mode != 2;
        _foreign.Meta.IsVisible = mode != 2;
    }

    /// <summary>
    /// Lays children out row by row. The rows needed are the child count divided by columns,
    /// rounded up; for example, 10 children in 4 columns need 3 rows, with the tenth child at row
    /// 2, column 1. Custom widths apply only when there are exactly 3 columns.
    /// </summary>
    private static void Arrange(FxGrid grid, int columns, string? widths = null)
    {
        grid.ColumnDefinitions = new(columns == 3 && widths is not null ? widths : string.Join(",", Enumerable.Repeat("*", columns)));
        grid.RowDefinitions = new(string.Join(",", Enumerable.Repeat("Auto", (grid.Children.Count + columns - 1) / columns)));
        ThemeMetricExtension.SetGridSpacingMetric(grid, ComponentMetricKeys.GapSm, ComponentMetricKeys.GapSm);
        for (var index = 0; index < grid.Children.Count; index++)
        {
            Grid.SetColumn(grid.Children[index], index % columns);
            Grid.SetRow(grid.Children[index], index / columns);
        }
    }

    /// <summary>
    /// Creates one card per index name. Each card's button stays disabled until UpdateIndices sees
    /// a price, and clicking opens that index with all index securities as the browse list.
    /// </summary>
    private void BuildIndices()
    {
        for (var i = 0; i < FuturesPanoramaData.IndexNames.Length; i++)
        {
            // Copies the loop counter so each click handler captures its own card position.
            var index = i;
            var name = PanoramaUi.Text(FuturesPanoramaData.IndexNames[i], FontKeys.Smaller, "Brush.TextSecondary");
            var price = PanoramaUi.Number("--", FontKeys.Large);
            var change = PanoramaUi.Number("--", FontKeys.Smaller);
            var text = new FxStackPanel();
            text.Children.Add(name);
            text.Children.Add(price);
            text.Children.Add(change);
            var trend = new PanoramaPlot(true, true) { Width = 42, Height = 32, VerticalAlignment = VerticalAlignment.Center };
            var body = new FxGrid { ColumnDefinitions = new("*,Auto"), Margin = new(8) };
            body.Children.Add(text);
            body.Children.Add(trend);
            Grid.SetColumn(trend, 1);
            var surface = PanoramaUi.ActionSurface(body, FuturesPanoramaData.IndexNames[i], () =>
            {
                if (_snapshot is { } snapshot)
                {
                    Open(snapshot.Indices[index].Security, "商品指数", snapshot.Indices.Select(row => row.Security));
                }
            }, out var button);
            button.IsEnabled = false;
            button.Bind(FxButton.NormalBackgroundProperty, new DynamicResourceExtension("Brush.SurfaceQuaternaryTrans"));
            surface.MinHeight = 64;
            _indexCards.Add(new IndexCard(button, price, change, trend));
            _indices.Children.Add(surface);
        }
    }

    /// <summary>
    /// Fills each card from the snapshot index at the same position, so Indices must have an entry
    /// for every card, in card order. A price of "--" disables the card.
    /// </summary>
    private void UpdateIndices()
    {
        if (_snapshot is null)
        {
            return;
        }

        for (var i = 0; i < _indexCards.Count; i++)
        {
            var index = _snapshot.Indices[i];
            var card = _indexCards[i];
            card.Price.Text = index.Price;
            card.Change.Text = index.Change + "  " + PanoramaUi.Percent(index.Percent);
            var brush = PanoramaUi.Direction(index.Percent);
            UpdateForeground(card.Price, brush);
            UpdateForeground(card.Change, brush);
            card.Button.IsEnabled = index.Price != "--";
            // Takes a new series only when it is a different list that has at least one value, so
            // an empty reload keeps the old line. Clearing TrendBrush forces the redraw below.
            if (!ReferenceEquals(card.Points, index.Trend) && index.Trend.Any(point => point.Value.HasValue))
            {
                card.Points = index.Trend;
                card.TrendBrush = null;
            }

            // Redraws when new points arrived or the direction colour flipped, and never while no
            // series has been accepted yet.
            if (card.Points.Count > 0 && card.TrendBrush != brush)
            {
                card.TrendBrush = brush;
                card.Trend.SetSeries([card.Points], [index.Name], [brush], "暂无分时数据");
            }
        }
    }

    /// <summary>
    /// Rebinds a block's foreground only when the resource key changes, disposing the previous
    /// binding so it stops tracking theme changes.
    /// </summary>
    private void UpdateForeground(FxTextBlock block, string key)
    {
        if (_foregroundBindings.TryGetValue(block, out var current))
        {
            if (current.Key == key)
            {
                return;
            }

            current.Binding.Dispose();
        }

        _foregroundBindings.AddOrUpdate(block, new ForegroundBinding(key,
            block.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension(key))));
    }

    /// <summary>
    /// Recreates every tile and group header from the current snapshot and grouping tab, then fills
    /// values through UpdateHeat. Old background bindings are disposed first so removed tiles stop
    /// following the theme.
    /// </summary>
    private void RebuildHeat()
    {
        foreach (var tile in _tiles.Values)
        {
            tile.BackgroundBinding?.Dispose();
        }

        _tiles.Clear();
        _groupAverages.Clear();
        _heatRows.Children.Clear();
        if (_snapshot is null || _snapshot.Contracts.Length == 0)
        {
            _heatStatus.Text = "暂无主力合约";
            _heatRows.Children.Add(_heatStatus);
            return;
        }

        var exchange = _heatTabs.Selected == "按交易所";
        // GroupBy keeps groups in the order their first contract appears in the snapshot.
        foreach (var group in _snapshot.Contracts.GroupBy(row => exchange ? row.Exchange : row.Sector))
        {
            var line = new FxGrid { ColumnDefinitions = new("62,*") };
            var average = PanoramaUi.Number("--", FontKeys.Micro);
            _groupAverages.Add(group.Key, average);
            var header = new FxStackPanel { Margin = new(0, 4, 0, 0) };
            header.Children.Add(PanoramaUi.Text(group.Key, FontKeys.Smaller, null, true));
            header.Children.Add(average);
            line.Children.Add(header);
            var tiles = new FxWrapPanel();
            Grid.SetColumn(tiles, 1);
            line.Children.Add(tiles);
            foreach (var row in group)
            {
                var percent = PanoramaUi.Number("--", FontKeys.Smaller);
                var text = new FxStackPanel { Margin = new(6, 0), VerticalAlignment = VerticalAlignment.Center };
                text.Children.Add(PanoramaUi.Text(VarietyName(row), FontKeys.Smaller));
                text.Children.Add(percent);
                var surface = PanoramaUi.ActionSurface(text, VarietyName(row), () => OpenContinuous(row.Security), out var button);
                surface.Width = 68;
                surface.Height = 40;
                surface.Margin = new(0, 0, 4, 4);
                ThemeMetricExtension.SetCornerRadiusMetric(button, ComponentMetricKeys.RadiusSm);
                // A tile can open something only when the contract has a valid continuous
                // contract; otherwise the tooltip explains that none exists.
                button.IsEnabled = Security.IsGood(row.Continuous);
                ToolTip.SetTip(surface, button.IsEnabled ? row.Continuous.Code.ToString() : "暂无主连合约");
                tiles.Children.Add(surface);
                // Dictionary.Add throws on a repeated key, so contracts in a snapshot must have
                // distinct securities.
                _tiles.Add(row.Security, new Tile(button, percent));
            }

            _heatRows.Children.Add(line);
        }

        _heatRows.Children.Add(_heatLegend);
        UpdateHeat();
    }

    /// <summary>
    /// The five swatches run from strong fall to strong rise, using the same brush keys UpdateHeat
    /// picks for its percentage buckets.
    /// </summary>
    private void BuildHeatLegend()
    {
        _heatLegend.Children.Add(PanoramaUi.Text("−3%", FontKeys.Micro, "Brush.TextTertiary"));
        foreach (var key in new[] { "Brush.DataFall40", "Brush.DataFall10", "Brush.SurfaceQuaternaryTrans", "Brush.DataRise10", "Brush.DataRise40" })
        {
            var swatch = new FxBorder { Width = 16, Height = 8, VerticalAlignment = VerticalAlignment.Center };
            BorderExtension.SetBackgroundKey(swatch, key);
            ThemeMetricExtension.SetCornerRadiusMetric(swatch, ComponentMetricKeys.RadiusXs);
            _heatLegend.Children.Add(swatch);
        }

        _heatLegend.Children.Add(PanoramaUi.Text("+3%", FontKeys.Micro, "Brush.TextTertiary"));
    }

    /// <summary>
    /// Case-insensitive substring match on name, code, variety or pinyin. An empty or
    /// whitespace-only search trims to "", which every string contains, so every row matches.
    /// </summary>
    private bool Matches(FuturesPanoramaData.Contract row)
    {
        var text = _search.Text?.Trim() ?? string.Empty;
        return row.Name.Contains(text, StringComparison.OrdinalIgnoreCase)
            || row.Code.Contains(text, StringComparison.OrdinalIgnoreCase)
            || row.Variety.Contains(text, StringComparison.OrdinalIgnoreCase)
            || row.Pinyin.Contains(text, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Updates tile values, search dimming, the search summary and group averages without
    /// rebuilding any controls.
    /// </summary>
    private void UpdateHeat()
    {
        if (_snapshot is null)
        {
            return;
        }

        var searching = !string.IsNullOrWhiteSpace(_search.Text);
        var found = 0;
        foreach (var row in _snapshot.Contracts)
        {
            if (!_tiles.TryGetValue(row.Security, out var tile))
            {
                continue;
            }

            var matched = Matches(row);
            if (matched)
            {
                found++;
            }

            if (tile.Button.Parent is Control surface)
            {
                // While searching, non-matching tiles fade to a quarter opacity instead of hiding,
                // so the grid keeps its shape.
                surface.Opacity = searching && !matched ? 0.25 : 1;
            }

            tile.Percent.Text = PanoramaUi.Percent(row.Percent);
            UpdateForeground(tile.Percent, PanoramaUi.Direction(row.Percent));
            // Buckets the percentage change. For example, +3.2 gives strong rise, +0.5 gives light
            // rise, exactly -3 gives strong fall, and 0 or a missing value gives the neutral
            // surface.
            var background = row.Percent switch
            {
                >= 3 => "Brush.DataRise40",
                > 0 => "Brush.DataRise10",
                <= -3 => "Brush.DataFall40",
                < 0 => "Brush.DataFall10",
                _ => "Brush.SurfaceQuaternaryTrans"
            };
            if (tile.Background != background)
            {
                tile.Background = background;
                tile.BackgroundBinding?.Dispose();
                tile.BackgroundBinding = tile.Button.Bind(FxButton.NormalBackgroundProperty, new DynamicResourceExtension(background));
            }
        }

        _heat.Meta.Text = searching ? found > 0 ? $"找到 {found} 个，回车打开第一个" : "没有找到匹配品种" : "";
        var exchange = _heatTabs.Selected == "按交易所";
        foreach (var group in _snapshot.Contracts.GroupBy(row => exchange ? row.Exchange : row.Sector))
        {
            if (_groupAverages.TryGetValue(group.Key, out var average))
            {
                // Average over nullable values skips missing percentages and gives null when the
                // group has none.
                var value = group.Average(row => row.Percent);
                average.Text = PanoramaUi.Percent(value);
                UpdateForeground(average, PanoramaUi.Direction(value));
            }
        }
    }

    /// <summary>
    /// Tiles are keyed by the main contract, but opening goes to its continuous contract, with all
    /// continuous contracts as the browse list.
    /// </summary>
    private void OpenContinuous(Security security)
    {
        if (_snapshot is null)
        {
            return;
        }

        var contract = _snapshot.Contracts.FirstOrDefault(row => row.Security == security);
        if (contract is not null)
        {
            Open(contract.Continuous, "品种热力图", _snapshot.Contracts.Select(row => row.Continuous));
        }
    }

    /// <summary>
    /// Computes breadth only from contracts that have a percentage. It then fills the counts, ratio
    /// strip, totals, tooltips and brief, and redraws the histogram.
    /// </summary>
    private void UpdateBreadth()
    {
        if (_snapshot is null)
        {
            return;
        }

        var rows = _snapshot.Contracts.Where(row => row.Percent.HasValue).ToArray();
        var rise = rows.Count(row => row.Percent > 0);
        var fall = rows.Count(row => row.Percent < 0);
        _breadthMeta.Text = $"{rows.Length} 个主力合约";
        // Flat is what remains after rises and falls. For example, 50 rows with 30 up and 15 down
        // give 30, 5, 15.
        int[] counts = [rise, rows.Length - rise - fall, fall];
        string[] brushes = ["Brush.DataRise", "Brush.TextTertiary", "Brush.DataFall"];
        _breadthRatio.Children.Clear();
        _breadthRatio.ColumnDefinitions.Clear();
        for (var index = 0; index < counts.Length; index++)
        {
            _breadthCounts[index].Text = rows.Length == 0 ? "--" : counts[index].ToString();
            // A zero count gets no column, so the strip never shows an empty segment. The example
            // above becomes columns 30*, 5* and 15*.
            if (counts[index] == 0)
            {
                continue;
            }

            var segment = new FxBorder();
            BorderExtension.SetBackgroundKey(segment, brushes[index]);
            Grid.SetColumn(segment, _breadthRatio.ColumnDefinitions.Count);
            _breadthRatio.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(counts[index], GridUnitType.Star)));
            _breadthRatio.Children.Add(segment);
        }

        // The denominator is every contract, including those without a percentage. For example, 30
        // rises among 60 contracts, of which only 50 have a percentage, shows 50.0%.
        _riseRatio.Text = rows.Length == 0 ? "--" : $"{100d * rise / _snapshot.Contracts.Length:0.0}%";
        var deposit = Sum(_snapshot.Contracts.Select(row => row.Deposit));
        var flow = Sum(_snapshot.Contracts.Select(row => row.Flow));
        var amount = Sum(_snapshot.Contracts.Select(row => row.Amount));
        var total = _snapshot.Contracts.Length;
        _deposit.Text = Billions(deposit.Total);
        _depositChange.Text = "较昨日 " + Billions(flow.Total, true);
        UpdateForeground(_depositChange, PanoramaUi.Direction(flow.Total));
        // Turnover of at least 1e12 is shown in 万亿; for example, 1.5e12 becomes "1.5万亿". Anything
        // smaller goes through Billions.
        _turnover.Text = amount.Total is { } turnover && turnover >= 1e12
            ? $"{turnover / 1e12:0.##}万亿"
            : Billions(amount.Total);
        _turnoverTime.Text = _snapshot.TurnoverAt is { } turnoverAt ? $"截至 {turnoverAt:HH:mm}" : "";
        ToolTip.SetTip(_deposit, $"沉淀资金覆盖 {deposit.Count}/{total} 个主力合约");
        ToolTip.SetTip(_depositChange, $"资金变化覆盖 {flow.Count}/{total} 个主力合约");
        ToolTip.SetTip(_turnover, $"成交额覆盖 {amount.Count}/{total} 个主力合约");
        var leader = rows.Where(row => row.Percent > 0).MaxBy(row => row.Percent);
        var laggard = rows.Where(row => row.Percent < 0).MinBy(row => row.Percent);
        // Every segment is always passed; a part that does not apply gets empty text, so the brief
        // drops it.
        PanoramaUi.SetBrief(_brief,
            (rows.Length == 0 ? "暂无可用的主力合约涨跌数据" : "", null),
            (rows.Length != 0 ? $"{rise} 涨" : "", "Brush.DataRise"),
            (rows.Length != 0 ? $" {counts[1]} 平 " : "", null),
            (rows.Length != 0 ? $"{fall} 跌" : "", "Brush.DataFall"),
            (leader is not null ? "，领涨 " : "", null),
            (leader is not null ? VarietyName(leader) + " " + PanoramaUi.Percent(leader.Percent) : "", "Brush.DataRise"),
            (laggard is not null ? "，领跌 " : "", null),
            (laggard is not null ? VarietyName(laggard) + " " + PanoramaUi.Percent(laggard.Percent) : "", "Brush.DataFall"),
            (flow.Total.HasValue ? "；沉淀资金较昨日 " : "", null),
            (flow.Total.HasValue ? Billions(flow.Total, true) : "", PanoramaUi.Direction(flow.Total)));
        DrawHistogram(rows);
    }

    /// <summary>
    /// Sums only the values present and returns how many there were. With no values the total is
    /// null, not 0, so callers show "--".
    /// </summary>
    private static (double? Total, int Count) Sum(IEnumerable<double?> values)
    {
        var numbers = values.OfType<double>().ToArray();
        double? total = numbers.Length != 0 ? numbers.Sum() : null;
        return (total, numbers.Length);
    }

    /// <summary>
    /// Scales to 亿 (1e8). For example, 123456789 gives "1.23亿". In signed form, -5e7 gives "-0.5亿"
    /// and zero gives "0亿".
    /// </summary>
    private static string Billions(double? value, bool signed = false)
    {
        if (value is not { } number)
        {
            return "--";
        }

        return (number / 1e8).ToString(signed ? "+#,##0.##;-#,##0.##;0" : "#,##0.##") + "亿";
    }

    /// <summary>
    /// Loads the 5-day flow history only when every precondition holds and the stored history does
    /// not already match. A non-empty result is kept, while an empty or failed load blocks retries
    /// for two minutes.
    /// </summary>
    private async Task RefreshFlowHistoryAsync()
    {
        // The trading day comes from the snapshot's turnover time, so a snapshot without one never
        // loads history.
        if (_flowTabs.Selected != "5日"
            || _snapshot is not { TurnoverAt: { } tradingDay } snapshot
            || snapshot.Contracts.Length == 0
            || _flowLoad is not null
            || DateTime.UtcNow < _flowRetryAfter
            || !IsEffectivelyVisible
            || !this.IsAttachedToVisualTree()
            || ServiceLocator.TryGetService<IQuoteDataCore>() is not { } quote)
        {
            return;
        }

        var securities = snapshot.Contracts.Select(row => row.Security).ToArray();
        if (_flowHistory?.Matches(tradingDay, securities) ?? false)
        {
            return;
        }

        using var load = new CancellationTokenSource();
        _flowLoad = load;
        // Redraws now so the section shows the loading message while _flowLoad is set.
        UpdateFlow();
        try
        {
            var history = await FuturesPanoramaData.LoadFlowHistoryAsync(quote, tradingDay, securities, _closingFlows, load.Token);
            if (!load.IsCancellationRequested && history.Totals.Count > 0)
            {
                _flowHistory = history;
                _flowRetryAfter = default;
            }
            else if (!load.IsCancellationRequested)
            {
                _flowRetryAfter = DateTime.UtcNow.AddMinutes(2);
            }
        }
        catch (OperationCanceledException) when (load.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            _flowRetryAfter = DateTime.UtcNow.AddMinutes(2);
            LogHelper.Quote.LogWarn($"[FuturesPanorama] 五日资金读取失败: {error.GetType().Name}");
        }
        finally
        {
            _flowLoad = null;
            // Redraws only if the 5-day tab is still showing. A load that was cancelled while the
            // tab stays selected is started again.
            if (_flowTabs.Selected == "5日" && IsEffectivelyVisible && this.IsAttachedToVisualTree())
            {
                UpdateFlow();
                if (load.IsCancellationRequested)
                {
                    _ = RefreshFlowHistoryAsync();
                }
            }
        }
    }

    private void StopFlowHistory()
    {
        _flowLoad?.Cancel();
    }

    /// <summary>
    /// Redraws the sector flow bars from scratch. Today uses each contract's own flow. Five days
    /// adds the contract's history total to today's flow, so a contract with no flow today gives
    /// null and Sum leaves it out.
    /// </summary>
    private void UpdateFlow()
    {
        _flowRows.Children.Clear();
        var fiveDays = _flowTabs.Selected == "5日";
        if (_snapshot is null)
        {
            _flowRows.Children.Add(PanoramaUi.Text("正在读取期货资金…"));
            return;
        }

        var history = _flowHistory;
        // Five-day figures are shown only when the stored history matches this snapshot's trading
        // day and contracts; otherwise a loading or no-data message appears.
        if (fiveDays && (_snapshot.TurnoverAt is not { } tradingDay || history is null
            || !history.Matches(tradingDay, _snapshot.Contracts.Select(row => row.Security))))
        {
            _flowRows.Children.Add(PanoramaUi.Text(_flowLoad is not null ? "正在读取前四个交易日的资金流向…" : "暂无可用的 5 日资金数据"));
            return;
        }

        var sectors = _snapshot.Contracts
            .GroupBy(row => row.Sector)
            .Select(group => (Name: group.Key, Flow: Sum(group.Select(row => fiveDays
                ? history!.Totals.GetValueOrDefault(row.Security) + row.Flow
                : row.Flow)).Total))
            .OrderByDescending(row => row.Flow)
            .ToArray();
        if (!sectors.Any(row => row.Flow.HasValue))
        {
            _flowRows.Children.Add(PanoramaUi.Text(fiveDays ? "暂无覆盖完整 5 个交易日的合约" : "暂无今日板块资金数据"));
            return;
        }

        var max = sectors.Max(row => Math.Abs(row.Flow.GetValueOrDefault()));
        foreach (var (name, value) in sectors)
        {
            var line = new FxGrid { ColumnDefinitions = new("70,*,96"), MinHeight = 24 };
            ThemeMetricExtension.SetColumnSpacingMetric(line, ComponentMetricKeys.GapSm);
            line.Children.Add(PanoramaUi.Text(name, FontKeys.Smaller));
            var track = new FxGrid { ColumnDefinitions = new("*,*"), VerticalAlignment = VerticalAlignment.Center };
            // Draws a bar diverging from the centre. Inflow fills the right half from its left
            // edge, and outflow fills the left half from its right edge. For example, with a
            // largest absolute flow of 10亿, -4亿 gives a share of 0.4 anchored at the centre on the
            // left.
            if (value is { } amount && max > 0 && amount != 0)
            {
                var share = Math.Abs(amount) / max;
                var inflow = amount > 0;
                var bar = new FxGrid
                {
                    ColumnDefinitions = inflow
                        ? new ColumnDefinitions
                        {
                            new ColumnDefinition(new GridLength(share, GridUnitType.Star)),
                            new ColumnDefinition(new GridLength(1 - share, GridUnitType.Star))
                        }
                        : new ColumnDefinitions
                        {
                            new ColumnDefinition(new GridLength(1 - share, GridUnitType.Star)),
                            new ColumnDefinition(new GridLength(share, GridUnitType.Star))
                        }
                };
                var fill = new FxBorder { Height = 8 };
                BorderExtension.SetBackgroundKey(fill, PanoramaUi.Direction(value));
                Grid.SetColumn(fill, inflow ? 0 : 1);
                bar.Children.Add(fill);
                Grid.SetColumn(bar, inflow ? 1 : 0);
                track.Children.Add(bar);
            }

            Grid.SetColumn(track, 1);
            line.Children.Add(track);
            var total = PanoramaUi.Number(Billions(value, true), FontKeys.Smaller);
            TextBlockExtension.SetForegroundKey(total, PanoramaUi.Direction(value));
            Grid.SetColumn(total, 2);
            line.Children.Add(total);
            _flowRows.Children.Add(line);
        }
    }

    /// <summary>
    /// Buckets rows into nine bins by percentage, rises on the left and falls on the right. A bin's
    /// upper bound is inclusive. For example, +2.5 gives bucket 3 at index 4-3=1 ("2~3" rise),
    /// exactly 3 also gives bucket 3, -0.4 gives index 5, and 0 lands in the middle bin 4.
    /// </summary>
    private void DrawHistogram(FuturesPanoramaData.Contract[] rows)
    {
        string[] labels = [">3", "2~3", "1~2", "0~1", "平", "0~1", "1~2", "2~3", ">3"];
        var counts = new int[labels.Length];
        foreach (var row in rows)
        {
            var percent = row.Percent.GetValueOrDefault();
            var size = Math.Abs(percent);
            var bucket = size > 3 ? 4 : size > 2 ? 3 : size > 1 ? 2 : size > 0 ? 1 : 0;
            counts[4 - Math.Sign(percent) * bucket]++;
        }

        // The tallest bar is 76 units and the others are scaled to it. The floor of 1 avoids
        // dividing by zero when there are no rows.
        var max = Math.Max(counts.Max(), 1);
        _histogram.Children.Clear();
        _histogram.ColumnDefinitions = new("*,*,*,*,*,*,*,*,*");
        for (var index = 0; index < labels.Length; index++)
        {
            var brush = index < 4 ? "Brush.DataRise" : index > 4 ? "Brush.DataFall" : "Brush.TextTertiary";
            var bar = new FxBorder { Height = Math.Round(76d * counts[index] / max), MaxWidth = 24, Margin = new(2, 0) };
            BorderExtension.SetBackgroundKey(bar, brush);
            var label = PanoramaUi.Text(labels[index], FontKeys.Micro, "Brush.TextTertiary");
            label.HorizontalAlignment = HorizontalAlignment.Center;
            var count = PanoramaUi.Number(counts[index].ToString(), FontKeys.Micro);
            count.HorizontalAlignment = HorizontalAlignment.Center;
            var column = new FxStackPanel { VerticalAlignment = VerticalAlignment.Bottom };
            column.Children.Add(count);
            column.Children.Add(bar);
            column.Children.Add(label);
            ToolTip.SetTip(column, $"{(index < 4 ? "+" : index > 4 ? "−" : "")}{labels[index]}% · {counts[index]} 个");
            Grid.SetColumn(column, index);
            _histogram.Children.Add(column);
        }
    }

    /// <summary>
    /// Builds a section body with a header grid and a list whose rows use the same column grid,
    /// then wires open-on-double-tap and open-on-Enter. It also shows an empty message whenever the
    /// list has no rows.
    /// </summary>
    private FxListBox CreateList(PanoramaSection section, PanoramaChoices tabs, FxTextBlock extraHeading, bool domestic)
    {
        section.Extra.Content = tabs;
        var body = new FxGrid { Margin = new(8, 0, 8, 8), RowDefinitions = new("26,*") };
        body.Children.Add(QuoteGrid(
            PanoramaUi.Text(domestic ? "合约" : "名称", FontKeys.Micro, "Brush.TextTertiary"),
            PanoramaUi.Text("最新", FontKeys.Micro, "Brush.TextTertiary"),
            PanoramaUi.Text(domestic ? "涨幅(结)" : "涨幅", FontKeys.Micro, "Brush.TextTertiary"),
            extraHeading,
            domestic));
        var list = new FxListBox
        {
            BorderThickness = new(0),
            Padding = new(0),
            ItemTemplate = new FuncDataTemplate<QuoteRow>((row, _) => row is null ? null : BuildQuoteRow(row, domestic), false)
        };
        ScrollViewer.SetIsScrollChainingEnabled(list, false);
        // Forces every item to a fixed 32-unit height with no padding, so rows line up with the
        // header columns.
        var itemStyle = new Style(selector => selector.OfType<ListBoxItem>());
        itemStyle.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0)));
        itemStyle.Setters.Add(new Setter(Layoutable.MinHeightProperty, 32d));
        itemStyle.Setters.Add(new Setter(Layoutable.HeightProperty, 32d));
        list.Styles.Add(itemStyle);
        list.DoubleTapped += (_, e) =>
        {
            // Opens only when the double tap lands on a list item, not on blank space in the list.
            if (e.Source is Visual source && source.GetVisualAncestors().Prepend(source).OfType<ListBoxItem>().Any())
            {
                OpenSelected();
            }
        };
        // Registered on the tunnel route, so Enter is seen and marked handled before the list
        // processes it itself.
        list.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Enter || list.SelectedItem is not QuoteRow)
            {
                return;
            }

            OpenSelected();
            e.Handled = true;
        }, RoutingStrategies.Tunnel);
        Grid.SetRow(list, 1);
        body.Children.Add(list);
        var empty = PanoramaUi.Text("暂无行情数据", FontKeys.Smaller, "Brush.TextTertiary");
        Grid.SetRow(empty, 1);
        empty.VerticalAlignment = VerticalAlignment.Top;
        empty.Margin = new(0, 6, 0, 0);
        body.Children.Add(empty);
        list.PropertyChanged += (_, e) =>
        {
            if (e.Property == ItemsControl.ItemsSourceProperty)
            {
                // The empty message shows whenever ItemsSource is not a non-empty QuoteRow array,
                // including before the first SetRows.
                empty.IsVisible = list.ItemsSource is not QuoteRow[] { Length: > 0 };
            }
        };
        section.Body.Content = body;
        return list;

        void OpenSelected()
        {
            if (list.SelectedItem is QuoteRow row && list.ItemsSource is QuoteRow[] rows)
            {
                // The section title becomes the source title, and the list's current rows become
                // the browse list.
                Open(row.Security, section.Title.Text ?? "期货全景", rows.Select(item => item.Security));
            }
        }
    }

    /// <summary>
    /// Shared by the header and every row so the four columns line up. Price and percent are always
    /// right-aligned; the fourth column is right-aligned only when it is numeric.
    /// </summary>
    private static FxGrid QuoteGrid(Control name, Control price, Control percent, Control extra, bool numericExtra)
    {
        var grid = new FxGrid { ColumnDefinitions = new("1.5*,*,*,1.25*"), MinHeight = 28 };
        ThemeMetricExtension.SetColumnSpacingMetric(grid, ComponentMetricKeys.GapXs);
        Control[] cells = [name, price, percent, extra];
        for (var index = 0; index < cells.Length; index++)
        {
            Grid.SetColumn(cells[index], index);
            if (index is 1 or 2 || index == 3 && numericExtra)
            {
                cells[index].HorizontalAlignment = HorizontalAlignment.Right;
            }

            grid.Children.Add(cells[index]);
        }

        return grid;
    }

    /// <summary>
    /// Builds one list row. The code follows the name as a smaller, dimmer run. Price and percent
    /// are coloured by the row's percent, and the extra column by Direction.
    /// </summary>
    private static Control BuildQuoteRow(QuoteRow row, bool domestic)
    {
        var name = PanoramaUi.Text("", FontKeys.Smaller);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        var code = new Run("  " + row.Code);
        code.Bind(TextElement.ForegroundProperty, new DynamicResourceExtension("Brush.TextTertiary"));
        code.Bind(TextElement.FontSizeProperty, new DynamicResourceExtension(FontKeys.Micro));
        name.Inlines = new InlineCollection { new Run(row.Name), code };
        ToolTip.SetTip(name, row.Name + " " + row.Code);
        var price = PanoramaUi.Number(row.Price, FontKeys.Smaller);
        TextBlockExtension.SetForegroundKey(price, PanoramaUi.Direction(row.Percent));
        var percent = PanoramaUi.Number(PanoramaUi.Percent(row.Percent), FontKeys.Smaller);
        TextBlockExtension.SetForegroundKey(percent, PanoramaUi.Direction(row.Percent));
        var extra = domestic ? PanoramaUi.Number(row.Extra, FontKeys.Smaller) : PanoramaUi.Text(row.Extra, FontKeys.Smaller);
        TextBlockExtension.SetForegroundKey(extra, PanoramaUi.Direction(row.Direction));
        return QuoteGrid(name, price, percent, extra, domestic);
    }

    /// <summary>
    /// Refills all three lists from _snapshot according to their tabs. SetRows leaves a list alone
    /// when its rows are unchanged.
    /// </summary>
    private void UpdateTables()
    {
        if (_snapshot is null)
        {
            return;
        }

        var speed = _rankTabs.Selected == "涨速榜";
        var position = _rankTabs.Selected == "增仓榜";
        _rankHeading.Text = speed ? "5分钟" : "增仓(万手)";
        // Contracts without a value for the active ranking are left out. 跌幅榜 sorts ascending and
        // every other tab sorts descending, then the top 12 are kept.
        var ranked = _snapshot.Contracts.Where(row => RankValue(row).HasValue);
        ranked = _rankTabs.Selected == "跌幅榜"
            ? ranked.OrderBy(row => RankValue(row))
            : ranked.OrderByDescending(row => RankValue(row));
        // Only the speed tab shows speed in the extra column; every other rank tab shows the
        // position change in 万手.
        SetRows(_rankList, ranked.Take(12).Select(row => new QuoteRow(row.Security, VarietyName(row), row.Code, row.Price,
            row.Percent, speed ? PanoramaUi.Percent(row.Speed) : Lots(row.Position), speed ? row.Speed : row.Position)));
        var financial = _foreignTabs.Selected == "金融";
        SetRows(_foreignList, _snapshot.Overseas.Where(row => row.Financial == financial).Select(row =>
            new QuoteRow(row.Security, row.Name, row.Security.Code.ToString(), row.Price, row.Percent, row.Link, null)));
        var stockIndex = _mainTabs.Selected == "股指";
        // 股指 and 国债 list every matching contract. The commodity tab excludes both and keeps the 8
        // with the highest turnover.
        var main = _mainTabs.Selected switch
        {
            "股指" => _snapshot.Contracts.Where(FuturesPanoramaData.IsStockIndex),
            "国债" => _snapshot.Contracts.Where(IsTreasury),
            _ => _snapshot.Contracts
                .Where(row => !FuturesPanoramaData.IsStockIndex(row) && !IsTreasury(row))
                .OrderByDescending(row => row.Amount)
                .Take(8)
        };
        _mainHeading.Text = stockIndex ? "基差" : "增仓(万手)";
        // Basis rows carry no Direction, so the basis column is not colour-coded.
        SetRows(_mainList, main.Select(row => new QuoteRow(row.Security, VarietyName(row), row.Code, row.Price, row.Percent,
            stockIndex ? row.Basis : Lots(row.Position), stockIndex ? null : row.Position)));

        double? RankValue(FuturesPanoramaData.Contract row) => speed ? row.Speed : position ? row.Position : row.Percent;
    }

    /// <summary>
    /// Any contract in the index-future market that is not a stock index is counted as a treasury
    /// future.
    /// </summary>
    private static bool IsTreasury(FuturesPanoramaData.Contract row) =>
        row.Security.Market == Markets.IndexFuture && !FuturesPanoramaData.IsStockIndex(row);

    /// <summary>
    /// Strips trailing digits from the name; for example, "ABC2406" becomes "ABC". A name made only
    /// of digits falls back to the variety.
    /// </summary>
    private static string VarietyName(FuturesPanoramaData.Contract row)
    {
        var name = row.Name.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
        return name.Length > 0 ? name : row.Variety;
    }

    /// <summary>
    /// Converts to 万手 with a sign. For example, 12345 becomes "+1.23", -500 becomes "-0.05", and 0
    /// becomes "0".
    /// </summary>
    private static string Lots(double? value)
    {
        if (value is not { } lots)
        {
            return "--";
        }

        return $"{lots / 10000d:+0.##;-0.##;0}";
    }

    private static void SetRows(FxListBox list, IEnumerable<QuoteRow> rows)
    {
        var items = rows.ToArray();
        // Identical rows leave the list untouched, which keeps its selection and scroll position
        // during frequent refreshes.
        if (list.ItemsSource is QuoteRow[] current && current.AsSpan().SequenceEqual(items))
        {
            return;
        }

        // Reselects the row for the same security in the new items, or clears the selection when
        // it is gone.
        var selected = (list.SelectedItem as QuoteRow)?.Security;
        list.ItemsSource = items;
        list.SelectedItem = items.FirstOrDefault(row => row.Security == selected);
    }

    /// <summary>
    /// Invalid securities are ignored. The browse list keeps only valid securities, without
    /// duplicates, in their first-seen order.
    /// </summary>
    private void Open(Security security, string title, IEnumerable<Security> securities)
    {
        if (!Security.IsGood(security))
        {
            return;
        }

        ServiceLocator.TryGetService<ISecuritySelectionDispatcher>()?.Dispatch(new SecuritySelectionRequest
        {
            Security = security,
            SourceControl = this,
            PreferredScope = SecuritySelectionScopeKind.MainPage,
            SelectionSource = SecuritySelectionSource.UserInteraction,
            SourceTitle = title,
            SourceSecurities = securities.Where(Security.IsGood).Distinct().ToArray()
        });
    }

    /// <summary>
    /// Keeps one subscription session per exact, order-sensitive domestic contract list. A
    /// different list stops all feeds and starts a new session, so all three groups subscribe
    /// again. The flush timer runs once any group is subscribed.
    /// </summary>
    private void EnsureLiveQuotes(IQuoteDataCore quote, FuturesPanoramaData.Snapshot snapshot)
    {
        var domestic = snapshot.Contracts.Select(row => row.Security).ToArray();
        if (_liveQuotes is null || !_liveQuotes.Domestic.AsSpan().SequenceEqual(domestic))
        {
            StopLiveQuotes();
            _liveQuotes = new LiveQuoteSession(domestic);
        }

        var session = _liveQuotes;
        SubscribeQuotes(quote, session, "index", snapshot.Indices.Select(row => row.Security).ToArray(),
            FuturesPanoramaData.IndexQuoteFields);
        SubscribeQuotes(quote, session, "domestic", domestic, FuturesPanoramaData.DomesticQuoteFields);
        SubscribeQuotes(quote, session, "overseas", snapshot.Overseas.Select(row => row.Security).ToArray(),
            FuturesPanoramaData.ForeignQuoteFields);
        if (session.Subscribed.Count > 0)
        {
            _liveTimer.Start();
        }
    }

    /// <summary>
    /// Subscribes one group and registers each returned push job under a key built from the group
    /// name and the job's position. A group is marked subscribed only when jobs came back, so an
    /// empty or failed attempt is retried on the next snapshot.
    /// </summary>
    private void SubscribeQuotes(IQuoteDataCore quote, LiveQuoteSession session, string group, Security[] securities, QuoteField[] fields)
    {
        if (securities.Length == 0 || session.Subscribed.Contains(group))
        {
            return;
        }

        // Pushes are filtered to the securities this group asked for, so updates for other
        // securities are ignored.
        var allowed = securities.ToHashSet();
        IPushJob<IRealTimePushData>[] jobs = [];
        var registered = 0;
        try
        {
            jobs = quote.SubscribeRealtimeV2(securities, fields).ToArray();
            while (registered < jobs.Length)
            {
                var index = registered++;
                _feeds.TryRegisterPushJob($"futures-panorama:{group}:{index}", securities[0], jobs[index],
                    (_, data) => QueueLiveQuotes(session, allowed, fields, data));
            }

            if (jobs.Length != 0)
            {
                session.Subscribed.Add(group);
            }
        }
        catch (Exception error)
        {
            // Jobs already registered are stopped through the feed scope, and the rest directly.
            // Each direct stop is guarded so one failure does not leave later jobs running.
            for (var index = 0; index < registered; index++)
            {
                _feeds.Stop($"futures-panorama:{group}:{index}");
            }

            for (var index = registered; index < jobs.Length; index++)
            {
                try
                {
                    jobs[index].Stop();
                }
                catch (Exception stopError)
                {
                    LogHelper.Quote.LogWarn($"[FuturesPanorama] 停止未登记行情订阅失败: {stopError.GetType().Name}");
                }
            }

            LogHelper.Quote.LogWarn($"[FuturesPanorama] {group} 行情订阅启动失败，将在下一轮快照重试: {error.GetType().Name}");
        }
    }

    /// <summary>
    /// Runs in the push callback and touches only Pending, under Sync. A later push for the same
    /// security and field overwrites the pending one, and non-finite numbers are skipped. Parse
    /// errors are logged, not thrown.
    /// </summary>
    private static void QueueLiveQuotes(LiveQuoteSession session, HashSet<Security> allowed, QuoteField[] fields, IRealTimePushData data)
    {
        try
        {
            var sent = Environment.TickCount64;
            lock (session.Sync)
            {
                foreach (var item in data.data)
                {
                    if (!item.TryGetValue(QuoteFields.full_code, out var code) || code is not Security security
                        || !allowed.Contains(security))
                    {
                        continue;
                    }

                    foreach (var field in fields)
                    {
                        if (PanoramaMarketSource.Number(item, field) is { } value && double.IsFinite(value))
                        {
                            session.Pending[(security, field)] = (value, sent);
                        }
                    }
                }
            }
        }
        catch (Exception error)
        {
            LogHelper.Quote.LogWarn($"[FuturesPanorama] 行情推送解析失败: {error.GetType().Name}");
        }
    }

    /// <summary>
    /// Returns the current session's values that are no older than LiveQuoteFreshnessMs. With no
    /// session the result is empty. Values is written only by FlushLiveQuotes on the UI thread.
    /// </summary>
    private Dictionary<(Security Security, QuoteField Field), double> CaptureLiveQuotes()
    {
        var live = new Dictionary<(Security Security, QuoteField Field), double>();
        var session = _liveQuotes;
        if (session is null)
        {
            return live;
        }

        var now = Environment.TickCount64;
        foreach (var (key, (value, sent)) in session.Values)
        {
            if (now - sent <= LiveQuoteFreshnessMs)
            {
                live[key] = value;
            }
        }

        return live;
    }

    /// <summary>
    /// Moves queued pushes into Values, then re-derives _snapshot from the previous one with fresh
    /// live values and redraws only the sections whose records changed. Breadth, brief and flow are
    /// not touched here; they follow full reloads only.
    /// </summary>
    private void FlushLiveQuotes()
    {
        var session = _liveQuotes;
        var previous = _snapshot;
        if (session is null || previous is null)
        {
            return;
        }

        var changed = false;
        lock (session.Sync)
        {
            foreach (var (key, pushed) in session.Pending)
            {
                // A new timestamp with the same value is still stored, which keeps it fresh, but
                // it does not count as a change.
                changed |= !session.Values.TryGetValue(key, out var current) || current.Value != pushed.Value;
                session.Values[key] = pushed;
            }

            session.Pending.Clear();
        }

        if (!changed)
        {
            return;
        }

        var live = CaptureLiveQuotes();
        _snapshot = FuturesPanoramaData.WithLiveQuotes(previous, (security, field) =>
            FuturesPanoramaData.LiveNumber(live, security, field));
        if (!previous.Indices.AsSpan().SequenceEqual(_snapshot.Indices))
        {
            UpdateIndices();
        }

        var domesticChanged = !previous.Contracts.AsSpan().SequenceEqual(_snapshot.Contracts);
        if (domesticChanged)
        {
            UpdateHeat();
        }

        var overseasChanged = !previous.Overseas.AsSpan().SequenceEqual(_snapshot.Overseas);
        if (overseasChanged)
        {
            // Live overseas changes stamp the server time as the overseas update time.
            _snapshot = _snapshot with { OverseasUpdatedAt = DateTimeService.ServerTime };
            UpdateOverseasTime();
        }

        if (domesticChanged | overseasChanged)
        {
            UpdateTables();
        }
    }

    /// <summary>
    /// A dropped session can still receive late pushes into its own Pending, but nothing reads that
    /// object any more.
    /// </summary>
    private void StopLiveQuotes()
    {
        _liveTimer.Stop();
        _liveQuotes = null;
        _feeds.StopAll();
    }

    /// <summary>
    /// Events may arrive off the UI thread, so the work is posted to it. This runs only while the
    /// panel is active. It drops all subscriptions, then either cancels the running load, whose
    /// finally starts a new one, or refreshes at once; the next ApplySnapshot subscribes again.
    /// </summary>
    private void OnQuoteRecovered()
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (!_timer.IsEnabled || !IsEffectivelyVisible || !this.IsAttachedToVisualTree())
            {
                return;
            }

            StopLiveQuotes();
            if (_load is not null)
            {
                _load.Cancel();
                return;
            }

            _ = RefreshAsync();
        });
    }
}

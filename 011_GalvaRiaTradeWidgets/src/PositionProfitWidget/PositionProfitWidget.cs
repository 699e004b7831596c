/*
 * Shows an intraday chart of account profit, profit ratio or current balance, with metric radios
 * and value texts above it. Loading goes through ReloadAsync: it cancels any earlier load, asks
 * the data service for the current account's result, then marshals ApplyResult or an empty-state
 * message onto the UI dispatcher. A one-minute DispatcherTimer, started on account switch, repeats
 * the reload while the widget is visible. The selected metric, the last result, the session bounds
 * and the rendered timeline are shared fields. RenderChart and the tooltip callbacks read them
 * after each data arrival or radio change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Business.PositionProfit;
using GalvaRia.CompositeControl.Plotting;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.UI;

namespace GalvaRia.Trade.Widgets.PositionProfitWidget;

public sealed class PositionProfitWidget : TradeWidgetBase
{
    private readonly PositionProfitDataService _dataService;
    private readonly SeriesPlotControl _chart = new();
    /// <summary>
    /// A per-instance group name, so the radios of two of these widgets in one window form separate
    /// groups and don't uncheck each other.
    /// </summary>
    private readonly string _metricGroupName = $"{nameof(PositionProfitWidget)}-{Guid.NewGuid():N}";

    private FxRadioButton _amountRadio = null!;
    private FxRadioButton _ratioRadio = null!;
    private FxRadioButton _balanceRadio = null!;
    private FxTextBlock _amountText = null!;
    private FxTextBlock _ratioText = null!;
    private FxTextBlock _balanceText = null!;
    private FxTextBlock _preBalanceText = null!;
    /// <summary>
    /// Session minutes from the last render. Tooltip titles look up chart indices in this list.
    /// </summary>
    private IReadOnlyList<DateTime> _timeline = Array.Empty<DateTime>();
    private PositionProfitMetric _metric;
    private PositionProfitResult? _result;
    private DateTime _sessionStart;
    private DateTime _sessionEnd;
    private CancellationTokenSource? _loadCts;
    private DispatcherTimer? _refreshTimer;
    /// <summary>
    /// Set while ApplyResult switches radios itself, so that switch isn't reported as a user
    /// action.
    /// </summary>
    private bool _suppressMetricCbas;

    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(1);
    private const string MetricTooltip =
        "1.当日收益与当日收益率都以收盘价进行计算\r\n2.收益图每分钟更新一次";
    private const string CbasPageName = "收益图";
    private const string NotOpenedMessage = "未开盘，暂无数据";
    private const string NoAccountMessage = "暂无交易账户";
    private const string LoadFailedMessage = "数据加载失败";
    private const string NoPositionMessage = "暂无数据";
    private const string LoadingMessage = "加载中";
    private const double MetricSpacing = 8;
    private const double HeaderHeight = 24;
    private const double MinChartHeight = 155;
    private const int SymmetricAxisTickCount = 3;
    /// <summary>
    /// Divisors for the two magnitude suffixes used by FormatAmount, 10^4 and 10^8.
    /// </summary>
    private const double WanThreshold = 10000.0;
    private const double YiThreshold = 100000000.0;

    public PositionProfitWidget(ITrade trade) : base(trade)
    {
        _dataService = new PositionProfitDataService(trade);
    }

    protected override bool ShowTradeContextGroupBar => false;

    protected override Control BuildContent()
    {
        _amountRadio = CreateMetricRadio("Brush.Purple6");
        _ratioRadio = CreateMetricRadio("Brush.Blue6");
        _balanceRadio = CreateMetricRadio("Brush.Gold6");
        _amountText = CreateMetricText("Brush.Purple6");
        _ratioText = CreateMetricText("Brush.Blue6");
        _balanceText = CreateMetricText("Brush.Gold6");
        _preBalanceText = CreateMetricText("Brush.TextSecondary");

        // IsCheckedChanged fires on both check and uncheck. OnMetricChecked ignores the uncheck
        // half.
        _amountRadio.IsCheckedChanged += (_, _) => OnMetricChecked(_amountRadio, PositionProfitMetric.ProfitAmount, "当日收益");
        _ratioRadio.IsCheckedChanged += (_, _) => OnMetricChecked(_ratioRadio, PositionProfitMetric.ProfitRatio, "当日收益率");
        _balanceRadio.IsCheckedChanged += (_, _) => OnMetricChecked(_balanceRadio, PositionProfitMetric.CurrentBalance, "当前权益");

        _chart.MinHeight = MinChartHeight;
        // These first options carry no tick indices. RenderChart replaces them once a session
        // timeline exists.
        _chart.SetOptions(BuildOptions(_metric));

        var metricPanel = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Height = HeaderHeight,
            Spacing = MetricSpacing,
            VerticalAlignment = VerticalAlignment.Center
        };
        metricPanel.Children.Add(_amountRadio);
        metricPanel.Children.Add(_amountText);
        metricPanel.Children.Add(_ratioRadio);
        metricPanel.Children.Add(_ratioText);
        metricPanel.Children.Add(_balanceRadio);
        metricPanel.Children.Add(_balanceText);
        metricPanel.Children.Add(_preBalanceText);
        metricPanel.Children.Add(CreateTooltipIcon());

        var root = new FxGrid();
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        Grid.SetRow(metricPanel, 0);
        Grid.SetRow(_chart, 1);
        root.Children.Add(metricPanel);
        root.Children.Add(_chart);

        // If _metric isn't already ProfitAmount, this runs OnMetricChecked. With no result loaded
        // yet, that shows the no-data state.
        _amountRadio.IsChecked = true;
        // All four texts start as "--" placeholders.
        UpdateMetricTexts(null);
        return root;
    }

    protected override async Task OnAccountSwitchedAsync(BrokerAccount? newAccount)
    {
        // With no account the timer is stopped, so ticks stop reloading a widget that has nothing
        // to show.
        if (newAccount is null)
        {
            StopRefreshTimer();
            await Dispatcher.UIThread.InvokeAsync(() => ShowEmpty(NoAccountMessage));
            return;
        }

        // The daily base cache is cleared on every switch, so the next load doesn't reuse entries
        // built for the previous account.
        _dataService.ClearDailyBaseCache();
        await Dispatcher.UIThread.InvokeAsync(() => ShowEmpty(LoadingMessage));
        // StartRefreshTimer returns early if a timer exists, so repeated switches keep a single
        // timer.
        StartRefreshTimer();
        await ReloadAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// There are no data events or feed here. Data arrives only through account switches, the
    /// refresh timer and RefreshAsync.
    /// </summary>
    protected override void SubscribeToDataEvents()
    {
    }

    protected override void UnsubscribeFromDataEvents()
    {
    }

    public override Task RefreshAsync() => ReloadAsync();

    public override void StartDataFeed()
    {
    }

    public override void StopDataFeed()
    {
    }

    public override void Dispose()
    {
        // The timer is stopped and any load cancelled before the chart is disposed, so no later
        // tick or completed load draws into it.
        StopRefreshTimer();
        CancelPendingLoad();
        _chart.Dispose();
        base.Dispose();
    }

    private async Task ReloadAsync()
    {
        // Cancelling first means that among overlapping reloads (timer tick, RefreshAsync, account
        // switch) only the newest can apply its result.
        CancelPendingLoad();
        var account = CurrentAccount;
        if (account is null)
        {
            await Dispatcher.UIThread.InvokeAsync(() => ShowEmpty(NoAccountMessage));
            return;
        }

        var cts = new CancellationTokenSource();
        _loadCts = cts;
        try
        {
            var loaded = await _dataService.LoadAsync(account, cts.Token).ConfigureAwait(false);
            // A load cancelled after the service returned is dropped, so a stale result never
            // overwrites a newer one.
            if (cts.IsCancellationRequested)
            {
                return;
            }

            await Dispatcher.UIThread.InvokeAsync(() => ApplyResult(loaded));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Other failures are logged and shown as the load-failed message rather than
            // propagated. Timer ticks discard the returned task.
            LogHelper.Trade.LogError($"[PositionProfit] Reload failed: {ex}");
            await Dispatcher.UIThread.InvokeAsync(() => ShowEmpty(LoadFailedMessage));
        }
        finally
        {
            // The field is cleared only if no newer reload has replaced it. This source is
            // disposed either way.
            if (ReferenceEquals(_loadCts, cts))
            {
                _loadCts = null;
            }
            cts.Dispose();
        }
    }

    private void ApplyResult(PositionProfitLoadResult loaded)
    {
        // Any non-Ok status, or Ok without a profit result, is mapped through GetEmptyMessage.
        if (loaded.Status != PositionProfitLoadStatus.Ok || loaded.Profit is null)
        {
            ShowEmpty(GetEmptyMessage(loaded.Status));
            return;
        }

        if (loaded.Profit.Points.Count == 0)
        {
            ShowEmpty(NoPositionMessage);
            return;
        }

        _result = loaded.Profit;
        _sessionStart = loaded.SessionStart;
        _sessionEnd = loaded.SessionEnd;

        // These null checks cover a call made before BuildContent has created the radios.
        if (_ratioRadio is not null)
        {
            _ratioRadio.IsEnabled = loaded.Profit.IsProfitRatioAvailable;
        }

        // If the ratio metric is selected but ratio is now unavailable, checking the amount radio
        // runs OnMetricChecked. That call renders and updates the texts itself, hence the early
        // return. The flag keeps this forced switch out of action reporting.
        if (!loaded.Profit.IsProfitRatioAvailable && _metric == PositionProfitMetric.ProfitRatio)
        {
            _suppressMetricCbas = true;
            try
            {
                if (_amountRadio is not null)
                {
                    _amountRadio.IsChecked = true;
                }
            }
            finally
            {
                _suppressMetricCbas = false;
            }

            return;
        }

        RenderChart();
        // Texts show the result's last point. The count is above zero here because of the earlier
        // check.
        UpdateMetricTexts(_result.Points.Count > 0 ? _result.Points[_result.Points.Count - 1] : null);
    }

    private void RenderChart()
    {
        if (_result is null || _result.Points.Count == 0)
        {
            ShowEmpty(NoPositionMessage);
            return;
        }

        // The x axis spans the whole session rather than only the loaded points, so the chart
        // keeps its full width before the session ends.
        var timeline = PositionProfitSessionSchedule.BuildSessionTimeline(_sessionStart, _sessionEnd);
        if (timeline.Count == 0)
        {
            ShowEmpty(NoPositionMessage);
            return;
        }

        // Indexer assignment means that if two points share a time, the later one wins.
        var values = new Dictionary<DateTime, double>(_result.Points.Count);
        foreach (var point in _result.Points)
        {
            values[point.Time] = SelectValue(point, _metric);
        }

        var data = new PlotData();
        var series = new PlotSeries
        {
            Name = GetMetricName(_metric),
            Color = GetMetricColor(_metric),
            Type = _metric == PositionProfitMetric.ProfitAmount ? PlotSeriesType.Bar : PlotSeriesType.Line,
            ColorBySign = _metric == PositionProfitMetric.ProfitAmount
        };

        foreach (var time in timeline)
        {
            // X values are Unix milliseconds. new DateTimeOffset(time) applies the local offset
            // when Kind is Local or Unspecified.
            data.XValues.Add(new DateTimeOffset(time).ToUnixTimeMilliseconds());
            // Minutes without a point get NaN, so the x and y lists stay the same length.
            series.Values.Add(values.TryGetValue(time, out var value) ? value : double.NaN);
        }

        data.Series.Add(series);
        // The timeline is stored with the data it was built for, so tooltip indices map to these
        // times.
        _timeline = timeline;
        _chart.SetOptions(BuildOptions(_metric, ResolveAxisTickIndices(timeline)));
        _chart.SetData(data);
    }

    /// <summary>
    /// For each schedule tick, takes the first timeline index with the same hour and minute, skips
    /// ticks with no match, then sorts. For example, a timeline 09:30, 09:31, 09:32 with ticks
    /// 09:32 and 09:30 yields [0, 2].
    /// </summary>
    private static IReadOnlyList<int> ResolveAxisTickIndices(IReadOnlyList<DateTime> timeline)
    {
        var indices = new List<int>();
        foreach (var tick in PositionProfitSessionSchedule.AxisTicks)
        {
            for (var i = 0; i < timeline.Count; i++)
            {
                if (timeline[i].Hour != tick.Hour || timeline[i].Minute != tick.Minute) continue;
                // This only triggers when two ticks share an hour and minute. The second one adds
                // nothing.
                if (indices.Contains(i)) break;
                indices.Add(i);
                break;
            }
        }

        indices.Sort();
        return indices;
    }

    private PlotOptions BuildOptions(PositionProfitMetric metric, IReadOnlyList<int>? tickIndices = null)
    {
        // For balance the reference line sits at opening equity, or 0 with no result. For amount
        // and ratio it sits at 0. In every case it is flagged as the axis's symmetric center.
        var balanceReference = metric == PositionProfitMetric.CurrentBalance
            ? _result?.OpeningEquity ?? 0
            : 0;

        return new PlotOptions
        {
            XAxis = new XAxisOptions
            {
                Type = AxisType.Category,
                DataType = XAxisDataType.Number,
                LabelFormat = "HH:mm",
                TooltipFormat = "HH:mm",
                ShowGridLines = false,
                TickIndices = tickIndices
            },
            YAxis = new YAxisOptions
            {
                ShowGridLines = false,
                TickCount = SymmetricAxisTickCount,
                ReferenceLine = new ReferenceLineConfig
                {
                    Value = balanceReference,
                    Color = "Brush.TextSecondary",
                    IsSymmetricCenter = true
                }
            },
            Interaction = new InteractionOptions
            {
                ShowCrosshair = true,
                ShowTooltip = true,
                TooltipTitleProvider = (_, index) => $"时间: {ResolvePointTime(index)}",
                TooltipValueProvider = (value, index) => BuildTooltipValue(value, index, metric)
            },
            Visual = new VisualOptions
            {
                ShowAxis = true,
                ShowGrid = false,
                ShowLegend = false
            }
        };
    }

    private void StartRefreshTimer()
    {
        // At most one timer exists, created on the first account switch.
        if (_refreshTimer is not null)
        {
            return;
        }

        _refreshTimer = new DispatcherTimer { Interval = RefreshInterval };
        _refreshTimer.Tick += OnRefreshTick;
        _refreshTimer.Start();
    }

    private void StopRefreshTimer()
    {
        var timer = _refreshTimer;
        _refreshTimer = null;
        if (timer is null)
        {
            return;
        }

        // Unhooking the handler after stopping leaves the old timer with no reference to this
        // widget.
        timer.Stop();
        timer.Tick -= OnRefreshTick;
    }

    private void OnRefreshTick(object? sender, EventArgs e)
    {
        // Hidden widgets skip the tick but the timer keeps running, so the first tick after the
        // widget becomes visible reloads.
        if (!IsEffectivelyVisible)
        {
            return;
        }

        // Fire-and-forget is acceptable because ReloadAsync catches its own failures.
        _ = ReloadAsync();
    }

    private void OnMetricChecked(FxRadioButton? source, PositionProfitMetric metric, string cbasName)
    {
        // Acts only for the radio that became checked and only when the metric actually changes.
        // The previous radio's uncheck event and repeated checks do nothing.
        if (source is null || source.IsChecked != true || _metric == metric)
        {
            return;
        }

        _metric = metric;
        // With no result, RenderChart falls back to the no-data state.
        RenderChart();
        // With a null result, the lifted comparison is false, so the texts reset to "--".
        UpdateMetricTexts(_result?.Points.Count > 0 ? _result.Points[^1] : null);
        if (_suppressMetricCbas)
        {
            return;
        }

        Business.Cbas.ReportAction(CbasPageName, cbasName);
    }

    private void UpdateMetricTexts(PositionProfitPoint? point)
    {
        // Guards calls, such as ShowEmpty from an account switch, that arrive before BuildContent
        // has created the texts.
        if (_amountText is null || _ratioText is null || _balanceText is null || _preBalanceText is null)
        {
            return;
        }

        // A null point shows "--" for all four values.
        _amountText.Text = $"当日收益: {(point is null ? "--" : FormatAmount(point.ProfitAmount))}";
        _ratioText.Text = $"当日收益率: {(point is null ? "--" : FormatRatio(point.ProfitRatio))}";
        _balanceText.Text = $"当前权益: {(point is null ? "--" : FormatAmount(point.CurrentBalance))}";
        _preBalanceText.Text = $"期初权益: {(point is null ? "--" : FormatAmount(point.PreBalance))}";
    }

    private static string GetEmptyMessage(PositionProfitLoadStatus status)
    {
        // Ok and unknown statuses fall to the no-data message. Ok reaches this method only when
        // Profit is null.
        return status switch
        {
            PositionProfitLoadStatus.NotOpened => NotOpenedMessage,
            PositionProfitLoadStatus.NoAccount => NoAccountMessage,
            PositionProfitLoadStatus.Failed => LoadFailedMessage,
            _ => NoPositionMessage
        };
    }

    private void ShowEmpty(string message)
    {
        // Clearing the result means later radio changes render the generic no-data message rather
        // than this one, until a new load succeeds.
        _result = null;
        _chart.ShowEmptyState(message);
        UpdateMetricTexts(null);
    }

    private void CancelPendingLoad()
    {
        var cts = _loadCts;
        // ReloadAsync's finally may already have disposed this source, which makes Cancel throw
        // ObjectDisposedException. That case is ignored.
        _loadCts = null;
        if (cts is null)
        {
            return;
        }

        try
        {
            cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private FxRadioButton CreateMetricRadio(string brushKey)
    {
        var button = new FxRadioButton();
        button.GroupName = _metricGroupName;
        button.VerticalAlignment = VerticalAlignment.Center;
        button.SetForegroundKey(brushKey);
        return button;
    }

    private static FxTextBlock CreateMetricText(string brushKey)
    {
        var text = new FxTextBlock();
        text.VerticalAlignment = VerticalAlignment.Center;
        text.SetForegroundKey(brushKey);
        return text;
    }

    private static Control CreateTooltipIcon()
    {
        var icon = new GalvaRiaIcon(FigmaIconKeys.CommonHelp24, "Brush.IconSecondary", "Brush.IconPrimary")
        {
            SizePattern = IconSizePattern.Middle
        };
        icon.VerticalAlignment = VerticalAlignment.Center;
        ToolTip.SetTip(icon, MetricTooltip);
        return icon;
    }

    private static double SelectValue(PositionProfitPoint point, PositionProfitMetric metric)
    {
        return metric switch
        {
            PositionProfitMetric.ProfitRatio => point.ProfitRatio,
            PositionProfitMetric.CurrentBalance => point.CurrentBalance,
            _ => point.ProfitAmount
        };
    }

    private static string GetMetricName(PositionProfitMetric metric)
    {
        return metric switch
        {
            PositionProfitMetric.ProfitRatio => "当日收益率",
            PositionProfitMetric.CurrentBalance => "当前权益",
            _ => "当日收益"
        };
    }

    private static string GetMetricColor(PositionProfitMetric metric)
    {
        return metric switch
        {
            PositionProfitMetric.ProfitRatio => "Brush.Blue6",
            PositionProfitMetric.CurrentBalance => "Brush.Gold6",
            _ => "Brush.Purple6"
        };
    }

    private string ResolvePointTime(int index)
    {
        // Out-of-range indices, including any before the first render, give "--".
        if (index < 0 || index >= _timeline.Count)
        {
            return "--";
        }

        return _timeline[index].ToString("HH:mm", CultureInfo.InvariantCulture);
    }

    private string BuildTooltipValue(double value, int index, PositionProfitMetric metric)
    {
        var metricText = $"{GetMetricName(metric)}: {FormatMetric(value, metric)}";
        // An opening-equity line is added only when a result exists and its opening equity isn't
        // NaN.
        var balance = _result?.OpeningEquity;
        if (balance is null || double.IsNaN(balance.Value))
        {
            return metricText;
        }

        return $"{metricText}\n期初权益: {FormatAmount(balance.Value)}";
    }

    private static string FormatMetric(double value, PositionProfitMetric metric)
    {
        return metric == PositionProfitMetric.ProfitRatio
            ? FormatRatio(value)
            : FormatAmount(value);
    }

    private static string FormatRatio(double value)
    {
        // The value isn't multiplied by 100: 1.234 prints as 1.23%.
        return value.ToString("0.##", CultureInfo.InvariantCulture) + "%";
    }

    private static string FormatAmount(double value)
    {
        // NaN and infinities print as "--".
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return "--";
        }

        // Examples: 123456 is at least 10^4, so it becomes 12.3456 and prints "12.35万". -250000000
        // prints "-2.5亿". 9999.999 stays below 10^4 but rounds to "10000".
        var abs = Math.Abs(value);
        if (abs >= YiThreshold)
        {
            return (value / YiThreshold).ToString("0.##", CultureInfo.InvariantCulture) + "亿";
        }

        if (abs >= WanThreshold)
        {
            return (value / WanThreshold).ToString("0.##", CultureInfo.InvariantCulture) + "万";
        }

        return value.ToString("0.##", CultureInfo.InvariantCulture);
    }
}

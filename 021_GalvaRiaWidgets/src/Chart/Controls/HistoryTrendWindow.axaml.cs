/*
 * Shows one security's intraday trend for a single past date in a small window, with buttons that
 * step to the previous or next trade day. Opening the window and each button press run
 * LoadTrendDataAsync. It fetches the trend reply and a one-bar daily candle in parallel, fills the
 * reply's baseline fields from the candle, turns the reply into TrendItem points and passes them
 * to the embedded TrendChartWidget on the UI thread. A date equal to the latest trend date, or a
 * first load flagged to prefer the current trade date, skips all requests and asks the widget to
 * reload its current data instead. The shared _loadGeneration counter lets a newer load make older
 * in-flight loads return at their next checkpoint, before they touch the UI.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business.TradeDayAndTimeManager;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Chart.Controls;

/// <summary>
/// 历史分时窗口
/// </summary>
public class HistoryTrendWindow : GalvaRiaWindow
{
    private readonly Security _security;
    private readonly Button _prevButton;
    private readonly Button _nextButton;

    private readonly TrendChartWidget _trendWidget;
    private readonly GalvaRiaEmptyStatePanel _emptyHint;
    /// <summary>
    /// Upper bound for forward navigation. A date equal to it is shown through
    /// LoadCurrentTrendData, not through a historical request.
    /// </summary>
    private readonly DateTime? _latestTrendDate;
    /// <summary>
    /// When false, LoadTrendDataAsync blanks both baseline prices to NaN before converting points,
    /// so points are built without a previous-close reference.
    /// </summary>
    private readonly bool _isRightsOff;

    /// <summary>
    /// Set at the very start of each load, before any await. The buttons therefore step from the
    /// last requested date even while its load is pending or after it failed.
    /// </summary>
    private DateTime _currentDate;
    /// <summary>
    /// One-shot flag: the first load that sees it set clears it and takes the current-data path,
    /// whatever date was asked for.
    /// </summary>
    private bool _preferCurrentTradeDateOnNextLoad;
    /// <summary>
    /// Each load takes the incremented value. After every await it compares its copy with this
    /// field and quits if a later load has started, so a slow stale reply never overwrites a newer
    /// one.
    /// </summary>
    private int _loadGeneration;

    public HistoryTrendWindow(
        Security security,
        DateTime historyDate,
        Action<IChartPluginHost>? setupPlugins = null,
        bool preferCurrentTradeDateOnNextLoad = false,
        DateTime? latestTrendDate = null,
        bool isRightsOff = true) : base($"{security.Code} {historyDate:yyyy-MM-dd} 分时", null, 600, 500, false, default, false, true, null)
    {
        _security = security;
        _currentDate = historyDate;
        _isRightsOff = isRightsOff;
        _preferCurrentTradeDateOnNextLoad = preferCurrentTradeDateOnNextLoad;
        // With no explicit latest date, a window opened to prefer the current trade date treats
        // historyDate itself as the latest date. Next then stops there, and returning to it
        // reloads current data.
        _latestTrendDate = latestTrendDate?.Date ?? (preferCurrentTradeDateOnNextLoad ? historyDate.Date : null);

        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetWindowBackgroundKey("Brush.SurfaceSecondary");

        // 创建分时走势组件
        _trendWidget = new TrendChartWidget();
        // The plugin setup action is handed over before the first load, so plugins exist when data
        // arrives.
        _trendWidget.SetTrendPluginsSetupAction(setupPlugins);

        // 创建布局
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto")  // 主内容 + 底部按钮栏
        };

        // 分时走势区域
        _trendWidget.Width = double.NaN;
        // NaN size lets the widget stretch to fill grid row 0 instead of keeping a fixed size.
        _trendWidget.Height = double.NaN;
        Grid.SetRow(_trendWidget, 0);
        grid.Children.Add(_trendWidget);

        _emptyHint = new GalvaRiaEmptyStatePanel("暂无分时数据")
        {
            IsVisible = false
        };
        // The empty hint shares row 0 with the chart. Every load outcome shows exactly one of the
        // two by toggling IsVisible.
        Grid.SetRow(_emptyHint, 0);
        grid.Children.Add(_emptyHint);

        // 底部按钮栏
        var bottomPanel = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,*")
        };

        // 前一天按钮
        _prevButton = new FxButton
        {
            Content = "< 前一天",
            MinWidth = 70,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Columns 0 and 2 of the "*,Auto,*" grid are equal stars, so the buttons sit at the left
        // and right edges.
        Grid.SetColumn(_prevButton, 0);
        bottomPanel.Children.Add(_prevButton);

        // 后一天按钮
        _nextButton = new FxButton
        {
            Content = "后一天 >",
            MinWidth = 70,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(_nextButton, 2);
        bottomPanel.Children.Add(_nextButton);

        // 底部面板边框
        var borderWrapper = new Border
        {
            Padding = new Thickness(12, 8)
        };
        BorderExtension.SetBackgroundKey(borderWrapper, "Brush.SurfaceTertiary");
        borderWrapper.Child = bottomPanel;
        Grid.SetRow(borderWrapper, 1);
        grid.Children.Add(borderWrapper);

        // 设置窗口内容
        WindowContent = grid;

        // 绑定事件
        _prevButton.Click += OnPrevClick;
        _nextButton.Click += OnNextClick;

        // 窗口加载完成后请求历史分时数据
        Opened += OnWindowOpened;
    }

    public void SetSpecialIndicatorFactory(ISpecialIndicatorFactory factory)
    {
        _trendWidget.SetSpecialIndicatorFactory(factory);
    }

    private void OnWindowOpened(object? sender, EventArgs e)
    {
        // Discarded task. LoadTrendDataAsync catches and logs its own exceptions, so nothing is
        // lost unobserved.
        _ = LoadTrendDataAsync(_currentDate);
    }

    private async void OnPrevClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Steps back from the last requested date. If the trade-day lookup reports an error,
            // the window stays on its current date without any message.
            var previousTradeDate = await TradeDate.GetLastTradeDay(_currentDate);
            if (previousTradeDate.IsError)
            {
                return;
            }

            await LoadTrendDataAsync(previousTradeDate.Data);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"HistoryTrendWindow.OnPrevClick failed: {ex}");
        }
    }

    private async void OnNextClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var nextTradeDate = await TradeDate.GetNextTradeDay(_currentDate);
            if (nextTradeDate.IsError)
            {
                // When the next trade day cannot be resolved, the window can still move forward by
                // jumping straight to the latest trend date, as long as it is currently behind it.
                if (_latestTrendDate.HasValue && _currentDate.Date < _latestTrendDate.Value)
                {
                    await LoadTrendDataAsync(_latestTrendDate.Value);
                }

                return;
            }

            var targetDate = nextTradeDate.Data.Date;
            // Clamps overshoot. If the next trade day lies beyond the latest trend date while the
            // window is still before it, the window loads the latest date instead, which then
            // takes the current-data path.
            if (_latestTrendDate.HasValue && _currentDate.Date < _latestTrendDate.Value && targetDate > _latestTrendDate.Value)
            {
                targetDate = _latestTrendDate.Value;
            }

            await LoadTrendDataAsync(targetDate);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"HistoryTrendWindow.OnNextClick failed: {ex}");
        }
    }

    private async Task LoadTrendDataAsync(DateTime date, CancellationToken cancellationToken = default)
    {
        _currentDate = date;
        // Taken before the first await, so a load started later always gets a higher number than
        // this one.
        var generation = ++_loadGeneration;
        try
        {
            var quoteCore = ServiceLocator.GetService<IQuoteDataCore>();
            if (quoteCore is null)
            {
                return;
            }

            // Current-data shortcut. It runs before the time-axis wait and any request, and it
            // clears the one-shot flag so later navigation loads history normally.
            if (_preferCurrentTradeDateOnNextLoad || IsLatestTrendDate(date))
            {
                _preferCurrentTradeDateOnNextLoad = false;
                LoadCurrentTrendData(date);
                return;
            }

            // The time axis must be ready before points are normalized to display minutes. The
            // generation check right after drops this load if a newer one began during the wait.
            await TrendChartWidget.EnsureTimeAxisReadyAsync(quoteCore, _security, cancellationToken);
            if (generation != _loadGeneration)
            {
                return;
            }

            // The market service's current trade date as yyyyMMdd text is preferred. If it is
            // empty, unparsable or MinValue, today is used, walked back one day at a time until
            // TradeDate.IsWeekDay accepts it.
            var currentTradeDateText = TimeZoneMarketInfoService.instance.GetTradeDate(_security);
            DateTime currentTradeDate;
            if (!string.IsNullOrEmpty(currentTradeDateText) &&
                DateTime.TryParseExact(currentTradeDateText, "yyyyMMdd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var parsedCurrentTradeDate) &&
                parsedCurrentTradeDate != DateTime.MinValue)
            {
                currentTradeDate = parsedCurrentTradeDate.Date;
            }
            else if (!(TradeDate.IsWeekDay(DateTime.Today)))
            {
                currentTradeDate = DateTime.Today;
                while (!TradeDate.IsWeekDay(currentTradeDate))
                {
                    currentTradeDate = currentTradeDate.AddDays(-1);
                }
            }
            else
            {
                currentTradeDate = DateTime.Today;
            }

            base.Title = $"{_security.Code} {date:yyyy-MM-dd} 分时";
            var nextTradeDate = await TradeDate.GetNextTradeDay(date);
            if (generation != _loadGeneration)
            {
                return;
            }
            if (_latestTrendDate.HasValue)
            {
                // With a latest trend date known, Next stays enabled only while the shown date is
                // before it. Otherwise Next needs a resolvable next trade day that does not pass
                // the current trade date.
                _nextButton.IsEnabled = date.Date < _latestTrendDate.Value;
            }
            else
            {
                _nextButton.IsEnabled = !nextTradeDate.IsError && nextTradeDate.Data.Date <= currentTradeDate;
            }

            string dateStr = date.ToString("yyyyMMdd");
            var isToday = false;
            var requestTrendFields = TrendChartWidget.BuildTrendRequestFields(_security);
            // prev_close is added to the widget's standard field set because the historical
            // baseline is resolved from the reply's data_ex afterwards.
            requestTrendFields.Add(QuoteFields.prev_close);
            var trendTask = quoteCore.RequestTrendV2(
                207,
                _security,
                dateStr,
                requestTrendFields);
            // Runs at the same time as the trend request. It returns null instead of throwing, so
            // a candle failure does not fault the Task.WhenAll below.
            var baselineTask = RequestHistoricalBaselineAsync(quoteCore, _security, dateStr);
            var realtimeTask = isToday
                ? quoteCore.RequestRealtimeV2(_security, TrendChartWidget.BuildRealtimeRequestFields(_security))
                : null;

            if (realtimeTask is null)
            {
                await Task.WhenAll(trendTask, baselineTask);
            }
            else
            {
                await Task.WhenAll(trendTask, baselineTask, realtimeTask);
            }

            if (generation != _loadGeneration)
            {
                return;
            }

            var reply = trendTask.Result;

            // A missing or empty trend reply hides the chart and shows the empty hint.
            // _currentDate still points at this date, so the buttons can move away from it.
            if (reply?.data is null || reply.data.Count == 0)
            {
                _emptyHint.IsVisible = true;
                _trendWidget.IsVisible = false;
                return;
            }

            // The candle's latest row before the date gives the previous trade date. The trade-day
            // service is asked only when no such row exists, and a failed query leaves the value
            // null.
            var historicalPreviousTradeDate = ResolveHistoricalPreviousTradeDate(baselineTask.Result, date);
            if (!historicalPreviousTradeDate.HasValue)
            {
                var previousTradeQuery = await TradeDate.GetLastTradeDay(date);
                if (!previousTradeQuery.IsError)
                {
                    historicalPreviousTradeDate = previousTradeQuery.Data.Date;
                }
            }
            if (generation != _loadGeneration)
            {
                return;
            }

            double upperLimit = double.NaN;
            double lowerLimit = double.NaN;
            var realtimeFieldsApplied = false;
            if (isToday && realtimeTask is not null)
            {
                var realtimeReply = realtimeTask.Result;
                if (realtimeReply?.data is not null &&
                    realtimeReply.data.Count > 0 &&
                    realtimeReply.data.TryGetValue(_security, out var realtimeFields))
                {
                    reply.data_ex = realtimeFields.ConvertToFieldValueDic();
                    TrendChartWidget.ExtractLimitPrices(realtimeFields, out upperLimit, out lowerLimit);
                    realtimeFieldsApplied = true;
                }
            }

            // Without realtime fields, the day candle fills data_ex: either all of the matching
            // day's fields or, failing that, just prev_close from an earlier close.
            if (!realtimeFieldsApplied)
            {
                ApplyHistoricalCandleFieldsToTrendReply(reply, baselineTask.Result, date);
            }
            double preClose = ResolveHistoricalPreClose(_security, reply);
            double previousCloseLinePrice = TrendChartWidget.ResolvePreviousCloseLinePrice(reply);
            // Both baselines become NaN here. NormalizeHistoricalPreClose can later replace
            // preClose with the first point's price, but previousCloseLinePrice stays NaN.
            if (!_isRightsOff)
            {
                preClose = double.NaN;
                previousCloseLinePrice = double.NaN;
            }
            var items = ConvertReplyToHistoricalTrendItems(_security, reply, preClose);

            if (items.Count == 0)
            {
                _emptyHint.IsVisible = true;
                _trendWidget.IsVisible = false;
                return;
            }

            // Runs only after items are known to be non-empty, so a missing baseline falls back to
            // the first accepted point's price.
            preClose = NormalizeHistoricalPreClose(preClose, items);
            // Visibility changes and widget loading happen on the UI thread, because the awaits
            // before this point may have resumed elsewhere.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _emptyHint.IsVisible = false;
                _trendWidget.IsVisible = true;
                _trendWidget.SetDataSourceLimits(upperLimit, lowerLimit);
                _trendWidget.LoadHistoricalData(
                    _security,
                    date,
                    items,
                    preClose,
                    previousCloseLinePrice,
                    historicalPreviousTradeDate);
            });

            if (isToday)
            {
                await _trendWidget.FinalizeTodayHistoricalDataAsync(_security, preClose);
            }
            else
            {
                await _trendWidget.FinalizeHistoricalDataAsync(_security);
            }
        }
        catch (OperationCanceledException)
        {
            // interrupted historical request, normal path
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"HistoryTrendWindow.LoadTrendDataAsync failed: {ex}");
        }
    }

    private void LoadCurrentTrendData(DateTime displayDate)
    {
        // Keeps only the date part. This path never reaches a historical request, so Next is
        // disabled because no newer day exists.
        _currentDate = displayDate.Date;
        base.Title = $"{_security.Code} {displayDate:yyyy-MM-dd} 分时";
        _nextButton.IsEnabled = false;
        _emptyHint.IsVisible = false;
        _trendWidget.IsVisible = true;
        _trendWidget.ReloadCurrentTrendData(_security);
    }

    private bool IsLatestTrendDate(DateTime date)
    {
        // Compares date parts only. It is always false when no latest trend date was set.
        return _latestTrendDate.HasValue && date.Date == _latestTrendDate.Value;
    }

    /// <summary>
    /// Builds chart points from the per-minute normalized reply. Each point's price is latest, then
    /// close, then a sparse-gap fill. The server's cumulative volume becomes a per-minute volume,
    /// and the points are finally sorted by time.
    /// </summary>
    internal static List<TrendItem> ConvertReplyToHistoricalTrendItems(
        Security security,
        ITrendReplyData reply,
        double preClose)
    {
        var result = new List<TrendItem>();
        double? prevVolume = null;
        // Seeded with preClose and shared across the loop, so each point's average depends on
        // every point accepted before it.
        var averageState = new TrendChartWidget.TrendAverageState(preClose);
        // 历史分时中可能存在缺少价格的残缺点，这里沿用前一个有效价格承接。
        bool hasValidSparseBaseline = false;
        double sparseLastValidPrice = double.NaN;

        foreach (var kvp in TrendChartWidget.NormalizeHistoricalReplyItemsByDisplayMinute(security, reply.data))
        {
            var time = kvp.Key;
            var item = kvp.Value;
            var price = GetDouble(item.field_values, QuoteFields.latest);
            if (double.IsNaN(price))
            {
                price = GetDouble(item.field_values, QuoteFields.close);
            }

            // A priceless point takes the last accepted price, or the baseline before any price
            // was seen. A point still NaN is skipped entirely and does not move the volume
            // baseline.
            price = TrendChartWidget.ResolveSparseTrendPointPrice(price, preClose, hasValidSparseBaseline, sparseLastValidPrice);
            if (double.IsNaN(price))
            {
                continue;
            }

            hasValidSparseBaseline = true;
            sparseLastValidPrice = price;

            var totalVolume = GetDouble(item.field_values, QuoteFields.transaction_volume);
            if (double.IsNaN(totalVolume))
            {
                // A missing total reuses the previous total, so that minute's volume is 0. A first
                // point with no total counts 0.
                totalVolume = prevVolume ?? 0;
            }

            var turnover = GetDouble(item.field_values, QuoteFields.transaction_amount);
            var aggregatedAveragePrice = TrendChartWidget.CalculateTrendAveragePrice(
                security, item, price, totalVolume, turnover, preClose, averageState);
            if (double.IsNaN(aggregatedAveragePrice))
            {
                // Falls back to the server-supplied average when no average can be computed from
                // price, volume and turnover.
                aggregatedAveragePrice = TrendChartWidget.GetLegacyServerAveragePrice(security, item.field_values);
            }

            // Totals 100, 250, 240 give volumes 100, 150, 240. A total that drops is treated as a
            // reset, and the full total is used as that minute's volume.
            var volume = prevVolume.HasValue && totalVolume >= prevVolume.Value
                ? totalVolume - prevVolume.Value
                : totalVolume;
            // The baseline follows every accepted point, including those whose total was
            // carried over from the previous point.
            prevVolume = totalVolume;

            var openInterest = GetDouble(item.field_values, QuoteFields.position);
            if (double.IsNaN(openInterest))
            {
                // Missing or bad open interest counts as 0, so the point is still added.
                openInterest = 0;
            }

            // 解析 transaction_count：无效或负值 → 0
            var transactionCount = GetDouble(item.field_values, QuoteFields.transaction_count);
            if (double.IsNaN(transactionCount) || transactionCount == double.MinValue || transactionCount < 0)
            {
                transactionCount = 0;
            }

            result.Add(new TrendItem(time, price, aggregatedAveragePrice, volume, totalVolume, openInterest, transactionCount));
        }

        // Normalization may not yield minutes in time order, so points are ordered by Time before
        // returning.
        result.Sort((left, right) => left.Time.CompareTo(right.Time));
        return result;
    }

    /// <summary>
    /// Two passes over the candle rows. A row dated exactly on historyDate copies all its fields
    /// into data_ex, overwriting existing keys. Otherwise the first earlier-dated row, in reply
    /// order, with a positive close sets prev_close. Returns whether anything was written.
    /// </summary>
    internal static bool ApplyHistoricalCandleFieldsToTrendReply(
        ITrendReplyData? trendReply,
        ICandleReplyData? candleReply,
        DateTime historyDate)
    {
        // data_ex must already exist. It is never created here, so a reply without it keeps its
        // fields unchanged.
        if (trendReply?.data_ex is null || candleReply?.data is null || candleReply.data.Count == 0)
        {
            return false;
        }

        var historyDateText = historyDate.ToString("yyyyMMdd");
        foreach (var candleRow in candleReply.data)
        {
            if (!TryReadCandleDate(candleRow, out var candleDateText) || candleDateText != historyDateText)
            {
                continue;
            }

            foreach (var kvp in candleRow)
            {
                trendReply.data_ex[kvp.Key] = kvp.Value;
            }

            return true;
        }

        foreach (var candleRow in candleReply.data)
        {
            if (!TryReadCandleDate(candleRow, out var candleDateText) ||
                string.CompareOrdinal(candleDateText, historyDateText) >= 0)
            {
                continue;
            }

            if (TryReadPositiveDouble(candleRow, QuoteFields.close, out var previousClose))
            {
                // 用目标日之前的日线收盘价补齐分时走势的基线。
                trendReply.data_ex[QuoteFields.prev_close] = new FieldValue(previousClose);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Baseline precedence: the resolver's display reference, then prev_close, pre_settlement and
    /// open from data_ex, and finally the widget's own resolution when none of them is a positive
    /// finite number.
    /// </summary>
    internal static double ResolveHistoricalPreClose(Security security, ITrendReplyData? reply)
    {
        if (reply?.data_ex is not null)
        {
            var displayReference = RiseFallReferenceResolver.GetDisplayReferencePrice(security, reply.data_ex);
            if (IsValidHistoricalPreClose(displayReference))
            {
                return displayReference;
            }

            // The out variable is reused, so only the first check that succeeds determines the
            // returned value.
            if (TryReadPositiveDouble(reply.data_ex, QuoteFields.prev_close, out displayReference) ||
                TryReadPositiveDouble(reply.data_ex, QuoteFields.pre_settlement, out displayReference) ||
                TryReadPositiveDouble(reply.data_ex, QuoteFields.open, out displayReference))
            {
                return displayReference;
            }
        }

        return TrendChartWidget.ResolvePreClose(security, reply);
    }

    /// <summary>
    /// Returns a valid preClose unchanged, otherwise the first point's price if valid, otherwise
    /// NaN. A zero or negative baseline counts as missing.
    /// </summary>
    internal static double NormalizeHistoricalPreClose(double preClose, IReadOnlyList<TrendItem> items)
    {
        if (IsValidHistoricalPreClose(preClose))
        {
            return preClose;
        }

        if (items.Count > 0 && IsValidHistoricalPreClose(items[0].Price))
        {
            return items[0].Price;
        }

        return double.NaN;
    }

    /// <summary>
    /// Returns the latest candle date strictly before historyDate, or null when none qualifies.
    /// Ordinal comparison is correct here because both strings are fixed-width eight-digit dates.
    /// </summary>
    internal static DateTime? ResolveHistoricalPreviousTradeDate(ICandleReplyData? candleReply, DateTime historyDate)
    {
        if (candleReply?.data is null || candleReply.data.Count == 0)
        {
            return null;
        }

        var historyDateText = historyDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        DateTime? previousTradeDate = null;
        foreach (var candleRow in candleReply.data)
        {
            if (!TryReadCandleDate(candleRow, out var candleDateText) ||
                string.CompareOrdinal(candleDateText, historyDateText) >= 0)
            {
                continue;
            }

            if (!DateTime.TryParseExact(candleDateText, "yyyyMMdd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var parsedDate))
            {
                continue;
            }

            if (!previousTradeDate.HasValue || parsedDate > previousTradeDate.Value)
            {
                previousTradeDate = parsedDate.Date;
            }
        }

        return previousTradeDate;
    }

    /// <summary>
    /// Only the date and the price fields used as baselines. Volume fields are not requested.
    /// </summary>
    private static HashSet<QuoteField> BuildHistoricalBaselineRequestFields()
    {
        return new HashSet<QuoteField>
        {
            QuoteFields.date_time,
            QuoteFields.close,
            QuoteFields.prev_close,
            QuoteFields.pre_settlement,
            QuoteFields.high,
            QuoteFields.low,
            QuoteFields.open
        };
    }

    private static async Task<ICandleReplyData?> RequestHistoricalBaselineAsync(
        IQuoteDataCore quoteCore,
        Security security,
        string dateStr)
    {
        try
        {
            // Requests a single day-period candle tied to the target date. The result feeds both
            // the baseline-field fill and the previous-trade-date lookup.
            var reply = await quoteCore.RequestCandleV2(
                security,
                Periods.day,
                1,
                dateStr,
                BuildHistoricalBaselineRequestFields(),
                new RightArgs
                {
                    Status = RightStatus.Exclude,
                    IsVolumeExclude = false
                });

            return reply;
        }
        catch (Exception ex)
        {
            // The error is logged and turned into null. Every consumer of this result checks for
            // null and falls back.
            LogHelper.Quote.LogError($"HistoryTrendWindow.RequestHistoricalBaselineAsync failed: {ex}");
            return null;
        }
    }

    /// <summary>
    /// Returns the first eight characters of date_time, so a value with a time suffix still
    /// compares by day. Missing, bad or shorter values return false with an empty string.
    /// </summary>
    private static bool TryReadCandleDate(IReadOnlyDictionary<QuoteField, FieldValue> candleRow, out string dateText)
    {
        dateText = string.Empty;
        if (!candleRow.TryGetValue(QuoteFields.date_time, out var value) || value.IsBad)
        {
            return false;
        }

        var rawDate = value.ValueAsString();
        if (rawDate.Length < 8)
        {
            return false;
        }

        dateText = rawDate[..8];
        return true;
    }

    /// <summary>
    /// True only for present, non-bad values that pass IsValidHistoricalPreClose. On false, result
    /// may still hold the parsed but rejected number.
    /// </summary>
    private static bool TryReadPositiveDouble(
        IReadOnlyDictionary<QuoteField, FieldValue> fields,
        QuoteField field,
        out double result)
    {
        result = double.NaN;
        if (!fields.TryGetValue(field, out var value) || value.IsBad)
        {
            return false;
        }

        result = value.ValueAsDouble();
        return IsValidHistoricalPreClose(result);
    }

    /// <summary>
    /// Accepts only finite prices above zero. MinValue is listed separately, even though it would
    /// already fail the positive check.
    /// </summary>
    private static bool IsValidHistoricalPreClose(double price)
    {
        return !double.IsNaN(price) &&
               !double.IsInfinity(price) &&
               price != double.MinValue &&
               price > 0;
    }

    /// <summary>
    /// Missing or bad fields become NaN. Callers rely on this to trigger their own fallbacks.
    /// </summary>
    private static double GetDouble(Dictionary<QuoteField, FieldValue> fieldValues, QuoteField field)
    {
        if (TrendChartWidget.TryGetFieldValue(fieldValues, field, out var value) && !value.IsBad)
        {
            return value.ValueAsDouble();
        }

        return double.NaN;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Focus returns to the chart after every key press, so later keys reach it even after a
        // button had focus.
        _trendWidget.Focus();
    }
}

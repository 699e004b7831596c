/*
 * Holds the trend chart widget's nested helper types and a few event handlers that pass UI actions
 * on to the overlay coordinator, the watch list and the data request path. TrendAveragePushState
 * computes the average price for each pushed quote. At the start of each minute it snapshots the
 * running weighted totals, so repeated pushes for the same minute are recomputed from that
 * snapshot rather than added on top of each other. TrendPushMergeCoordinator gathers pushed items
 * under a lock, keeps one item per time and gives them to a single processor at a time, which
 * drains until nothing is left. The records and structs carry formula results, load results and
 * time-normalization settings between steps.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using GalvaRia.Business;
using GalvaRia.Business.Chart;
using GalvaRia.Business.Layout;
using GalvaRia.Interface;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.WatchList;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Model.Quote;
using GalvaRia.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 分时图小部件。
/// 继承自Widget基类，展示股票的分时图、均价线等。
/// </summary>
public partial class TrendChartWidget : Widget, ISecuritySettable, ISecuritySelectionReceiver, IAICapableWidget, IChartPreferenceRefreshable, IIndicatorSelectorHost
{
    /// <summary>
    /// Both services are static, so every widget instance shares them.
    /// </summary>
    private static readonly OverlayConfigPersistenceService _overlayPersistence = new OverlayConfigPersistenceService();
    private static readonly ChartPreferenceService _preferenceService = ChartPreferenceService.Shared;
    
    /// <summary>
    /// 叠加标题下拉使用的颜色Key列表
    /// </summary>
    private static readonly string[] OverlayColorKeys = { "Brush.DataTrendLine", "Brush.NewTrend3", "Brush.DataAveLine", "Brush.NewTrend1", "Brush.NewTrend2" };

    private void AddOverlayTitleBar(Security security, string colorKey)
    {
        // The lambda runs when the title bar's action fires. It removes the overlay for the
        // current main security and forces a full redraw so the removed series goes away.
        _overlayManager.AddOverlapTitleBar(security, colorKey, () =>
        {
            _trendOverlayCoordinator.Remove(security, _security);
            _chartControl.RequestFullRefresh();
        });
    }

    private void OnAddToWatchList(Security security)
    {
        if (_watchList == null)
        {
            return;
        }
        
        // Futures markets go to the futures watch list and every other market goes to the stock
        // watch list.
        var watchListType = security.Market.IsFuturesSelf() 
            ? WatchListType.FuturesWatchList
            : WatchListType.StockWatchList;
        
        // Fire-and-forget: the task's result and exceptions are not observed here.
        _ = _watchList.AddAsync(security, watchListType, true);
    }

    private void OnRemoveFromWatchList(Security security)
    {
        if (_watchList == null)
        {
            return;
        }
        
        _ = _watchList.RemoveAsync(security);
    }

    /// <summary>
    /// 刷新所有标题栏副曲线的数值。
    /// </summary>
    private void RefreshAllTitleBarLines()
    {
        _indicatorSettingWindow?.RefreshCalculatedLineStyles();
        // Values are read at the last bar. For example, 241 bars give index 240, and an empty
        // source gives null.
        int? dataIndex = _chartControl.DataSource.Count > 0 ? _chartControl.DataSource.Count - 1 : (int?)null;
        _overlayManager.UpdateAllMainIndicatorValues(_chartControl.GetMainIndicatorResult, dataIndex);
        _overlayManager.UpdateAllSubChartValues(_chartControl.SubChartManager, dataIndex);
    }

    private void OnRiseTypeChanged()
    {
        // The feed and security check runs when the posted work executes, not when it is posted.
        // If the feed stopped or the security went bad in the meantime, nothing is requested.
        Dispatcher.UIThread.Post(() =>
        {
            if (!_isDataFeedActive || Security.IsNullOrBad(_security))
            {
                return;
            }

            _ = RequestTrendDataAsync();
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// 推送数据的均价计算状态。
    /// </summary>
    internal sealed class TrendAveragePushState
    {
        private readonly bool _allowNonPositivePrice;
        /// <summary>
        /// Time and cumulative volume of the last accepted push; later pushes may not go back in
        /// time or shrink the volume.
        /// </summary>
        private DateTime _time;
        private double _volume;
        /// <summary>
        /// Running totals captured when the current minute began; every push within that minute
        /// restarts from them.
        /// </summary>
        private double _minuteBaseAmount;
        private double _minuteBaseVolume;
        private readonly TrendAverageState _running = new TrendAverageState(0d);
        private double _price = double.NaN;
        private double _averagePrice = double.NaN;
        private double _serverAverage = double.NaN;

        public TrendAveragePushState(bool allowNonPositivePrice = false)
        {
            _allowNonPositivePrice = allowNonPositivePrice;
        }

        public DateTime LastTime => _time;

        /// <summary>
        /// Running totals are rebuilt from the seed point, but the displayed and server averages
        /// are taken as given.
        /// </summary>
        public void Seed(DateTime time, double price, double volume, double averagePrice, double serverAverage, double baseLineValue)
        {
            UpdateLocalAverage(time, price, volume, baseLineValue);
            _averagePrice = averagePrice;
            _serverAverage = serverAverage;
        }

        public bool TryUpdate(DateTime time, IReadOnlyDictionary<QuoteField, FieldValue> fields, double baseLineValue,
            out double price, out double volume, out double averagePrice)
        {
            price = GetDouble(fields, QuoteFields.latest);
            volume = GetDouble(fields, QuoteFields.transaction_volume);
            averagePrice = _averagePrice;

            // A push for the same minute is accepted as an update; an earlier time or a default
            // time is rejected.
            if (time == default(DateTime) || time < _time)
            {
                return false;
            }

            // A missing price or volume falls back to the last accepted value. A volume below the
            // previous cumulative volume is rejected, for example 4800 after 5000.
            price = IsUsableNumber(price) ? price : _price;
            volume = IsUsableNumber(volume) && volume >= 0d ? volume : _volume;
            if (!IsUsableNumber(price) || volume < _volume)
            {
                return false;
            }

            // A server average carries over only within the same minute; a new minute starts with
            // none unless the field is present.
            double serverAverage = time == _time ? _serverAverage : double.NaN;
            if (TryGetFieldValue(fields, QuoteFields.index_futures_average, out FieldValue averageField))
            {
                serverAverage = averageField.ValueAsDouble();
            }

            double localAverage = UpdateLocalAverage(time, price, volume, baseLineValue);
            // A usable server average wins. A server value equal to double.MinValue keeps the
            // previous average, and anything else falls back to the local average.
            averagePrice = IsUsableNumber(serverAverage)
                ? serverAverage
                : serverAverage == double.MinValue ? _averagePrice : localAverage;
            _serverAverage = serverAverage;
            _averagePrice = averagePrice;
            return true;
        }

        private double UpdateLocalAverage(DateTime time, double price, double volume, double baseLineValue)
        {
            // 进入新的分钟时，以上一分钟累计值作为本分钟的基准
            if (time != _time)
            {
                _minuteBaseAmount = _running.WeightedAmount;
                _minuteBaseVolume = _running.PreviousAmountOrVolume;
            }

            // Restoring the minute baseline before each calculation makes a second 09:31 push
            // replace the first instead of adding to it. Both pushes start from the totals as they
            // stood at the end of 09:30.
            _running.WeightedAmount = _minuteBaseAmount;
            _running.PreviousAmountOrVolume = _minuteBaseVolume;
            double average = CalculateVolumeWeightedAverage(price, volume, _running, baseLineValue, _allowNonPositivePrice);
            _time = time;
            _price = price;
            _volume = volume;
            return average;
        }
    }

    private sealed record FormulaCalculationBatch(
        long Version,
        List<(string Key, FormulaEngine Engine, FormulaResult Result)> MainResults,
        List<(string Key, FormulaEngine Engine, FormulaResult Result)> SubResults,
        long FormulaElapsedMs = 0L,
        bool IsCanceled = false);

    private sealed record TrendPushWorkload(List<TrendItem> Snapshot, TrendDrawingControl.TrendRealtimeUpdateInfo UpdateInfo);

    private readonly record struct MultipleTrendDayLoadResult(DateTime Date, List<TrendItem> Items, double PreClose);

    /// <summary>
    /// 合并待处理的推送分时数据，同一时间点只保留最新一条。
    /// </summary>
    private sealed class TrendPushMergeCoordinator
    {
        /// <summary>
        /// True while a processor is draining; it makes sure only one caller starts processing.
        /// </summary>
        private bool _isProcessorRunning;
        private readonly object _sync = new object();
        private readonly SortedDictionary<DateTime, TrendItem> _pendingItems = new SortedDictionary<DateTime, TrendItem>();

        /// <summary>
        /// 加入待处理数据；返回 true 表示调用方需要启动处理。
        /// </summary>
        public bool Enqueue(IReadOnlyList<TrendItem> items)
        {
            lock (_sync)
            {
                foreach (TrendItem item in items)
                {
                    // A later item with the same time overwrites the earlier one, and the sorted
                    // dictionary keeps the batch in ascending time order.
                    _pendingItems[item.Time] = item;
                }

                if (_isProcessorRunning)
                {
                    return false;
                }

                _isProcessorRunning = true;
                return true;
            }
        }

        /// <summary>
        /// Returns the pending items as one time-ordered batch. When nothing is pending, it clears
        /// the running flag inside the same lock and returns null, so an Enqueue that follows
        /// returns true and starts a new processor.
        /// </summary>
        public List<TrendItem> DrainPending()
        {
            lock (_sync)
            {
                if (_pendingItems.Count == 0)
                {
                    _isProcessorRunning = false;
                    return null;
                }

                List<TrendItem> items = _pendingItems.Values.ToList();
                _pendingItems.Clear();
                return items;
            }
        }

        /// <summary>
        /// Drops queued items and clears the flag, so the next Enqueue starts processing again.
        /// </summary>
        public void Reset()
        {
            lock (_sync)
            {
                _pendingItems.Clear();
                _isProcessorRunning = false;
            }
        }
    }

    private readonly record struct OverlayTrendDayLoadResult(List<TrendItem> Items, double PreClose);

    private readonly struct TrendTimeNormalizationContext
    {
        public TrendTimeNormalizationContext(bool requiresConversion, int timeOffsetSeconds, TradeTimeSpanCollection tradeTimeSpans)
        {
            RequiresConversion = requiresConversion;
            TimeOffsetSeconds = timeOffsetSeconds;
            TradeTimeSpans = tradeTimeSpans;
        }

        public bool RequiresConversion { get; }

        public int TimeOffsetSeconds { get; }

        public TradeTimeSpanCollection TradeTimeSpans { get; }

        /// <summary>
        /// No conversion, zero offset and no trade time spans.
        /// </summary>
        public static TrendTimeNormalizationContext None { get; } = new TrendTimeNormalizationContext(false, 0, null);
    }

    internal sealed class TrendAverageState
    {
        public TrendAverageState(double baseLineValue)
        {
            BaseLineValue = baseLineValue;
        }

        public double LastAveragePrice { get; set; } = double.NaN;

        public double BaseLineValue { get; }

        public DateTime PreviousTime { get; set; }

        public double WeightedAmount { get; set; }

        public double PreviousAmountOrVolume { get; set; }

        public bool HasAccumulated { get; set; }

        /// <summary>
        /// Only the accumulators are cleared; PreviousTime and BaseLineValue keep their values.
        /// </summary>
        public void ResetRunningTotals()
        {
            WeightedAmount = 0d;
            PreviousAmountOrVolume = 0d;
            LastAveragePrice = double.NaN;
            HasAccumulated = false;
        }
    }

    /// <summary>
    /// 均价线指标运行时，仅控制均价线的显示。
    /// </summary>
    private sealed class TrendAverageIndicatorRuntime : IChartIndicatorRuntime
    {
        private readonly TrendChartWidget _owner;

        public TrendAverageIndicatorRuntime(TrendChartWidget owner, string indicatorId, IndicatorModel model)
        {
            _owner = owner;
            IndicatorId = indicatorId;
            Model = model;
        }

        public string IndicatorId { get; }

        public IndicatorModel Model { get; private set; }

        public bool IsMain => true;

        public bool IsSpecialRuntime => false;

        /// <summary>
        /// Attaching and detaching this runtime only shows or hides the chart's average price line.
        /// </summary>
        public void Attach()
        {
            _owner._chartControl.SetAveragePriceLineVisibility(true);
        }

        public void Detach()
        {
            _owner._chartControl.SetAveragePriceLineVisibility(false);
        }

        /// <summary>
        /// A rebuild always succeeds. It stores the new model and shows the line again.
        /// </summary>
        public bool TryRebuild(IndicatorModel model, out string errorMessage)
        {
            errorMessage = null;
            Model = model;
            _owner._chartControl.SetAveragePriceLineVisibility(true);
            return true;
        }

        /// <summary>
        /// The average line needs no external data, so this completes at once.
        /// </summary>
        public Task RefreshExternalDataAsync(IIndicatorDataFeedContext context, CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}

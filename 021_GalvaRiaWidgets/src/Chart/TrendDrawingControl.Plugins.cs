/*
 * Supports the intraday trend chart's plugin and indicator work: it finds the data point nearest
 * the cursor across several days, stores formula results, and draws plugins layer by layer. A flat
 * list of every multi-day item with its X position is built on first use and cached in
 * _cachedMultiDayFlat. Hover lookup and the day-context query both read from that list. Incoming
 * formula results are kept only when their engine still matches, and redraws mark geometry dirty
 * only when the latest values no longer fit the axes. TrendViewContext gives plugins access to the
 * chart through delegates and the data source, and it holds the crosshair state that
 * SyncPluginContexts writes before each render.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Interface.Chart;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Model.Models;
using INotifyPropertyChanged = System.ComponentModel.INotifyPropertyChanged;
using System.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Avalonia.Controls.Primitives;

namespace GalvaRia.Widgets.Chart;

/// <summary>
            /// 鹰眼模式绘图控件（日内分时图）
            /// </summary>
public partial class TrendDrawingControl : ChartDrawingControlBase
                {
        #region 共享上下文和数据源
        private static readonly Cursor HandCursor = new(StandardCursorType.Hand);
        private static readonly Cursor ArrowCursor = new(StandardCursorType.Arrow);
        private static readonly Cursor DrawingToolCursor = new(StandardCursorType.Cross);

        /// <summary>
        /// 获取（或缓存构建）多日所有 TrendItem 及其 X 坐标的扁平列表，按 X 升序排列
        /// </summary>
        private List<(TrendItem Item, double X)> GetOrBuildMultiDayFlat()
        {
            // Once built, the list is returned as it is; it is rebuilt only after
            // _cachedMultiDayFlat is set back to null.
            if (_cachedMultiDayFlat != null)
                return _cachedMultiDayFlat;

            var flat = new List<(TrendItem Item, double X)>();
            // When the trade timeline cannot be resolved, an empty list is cached, so later calls
            // also return empty without trying again until the cache is cleared.
            if (!TryGetTradeTimeline(out var tradeSpans, out var totalTradeMinutes))
            {
                _cachedMultiDayFlat = flat;
                return flat;
            }

            // The position of each date in this list is its day slot (dayIdx). GetMultiDayPointX
            // uses that slot, together with the day count and plot width, to place the day's
            // points horizontally.
            var sortedDates = _dataSource.GetMultipleTrendDates();
            int daysCount = sortedDates.Count;
            double plotWidth = GetMainPlotWidth();

            var multipleTrendDays = _dataSource.MultipleTrendDays;
            for (int dayIdx = 0; dayIdx < daysCount; dayIdx++)
            {
                // A date with no entry in MultipleTrendDays adds no points but still takes up its
                // slot, so the days after it keep their positions.
                if (multipleTrendDays.TryGetValue(sortedDates[dayIdx], out var dayItems))
                {
                    foreach (var item in dayItems)
                    {
                        double x = GetMultiDayPointX(dayIdx, daysCount, plotWidth, item.Time, tradeSpans, totalTradeMinutes);
                        flat.Add((item, x));
                    }
                }
            }

            // The binary search in FindNearestMultiDayEntry depends on this ascending order.
            // List.Sort is unstable, so points with equal X may end up in any order.
            flat.Sort((a, b) => a.X.CompareTo(b.X));
            _cachedMultiDayFlat = flat;
            return flat;
        }

        /// <summary>
        /// 在已排序的 _cachedMultiDayFlat 中二分查找 X 最接近（绝对值最小）的数据点
        /// </summary>
        private (TrendItem Item, double X)? FindNearestMultiDayEntry(double localX)
        {
            var flat = GetOrBuildMultiDayFlat();
            if (flat.Count == 0) return null;
            if (flat.Count == 1) return flat[0];

            // This is a lower-bound search: lo stops at the first entry whose X is at least
            // localX, or at Count if every X is smaller. For X values 10, 20, 30 and localX 24, lo
            // ends at 2.
            int lo = 0, hi = flat.Count - 1;
            while (lo <= hi)
            {
                int mid = lo + (hi - lo) / 2;
                if (flat[mid].X < localX) lo = mid + 1;
                else hi = mid - 1;
            }

            // The clamps cover a cursor past either end: lo equal to Count gives right = last, and
            // lo equal to 0 gives left = 0. Continuing the example, left is 1 (X 20, distance 4)
            // and right is 2 (X 30, distance 6).
            int right = Math.Clamp(lo, 0, flat.Count - 1);
            int left = Math.Clamp(lo - 1, 0, flat.Count - 1);
            double rDist = Math.Abs(flat[right].X - localX);
            double lDist = Math.Abs(flat[left].X - localX);
            // On a tie the left (earlier) point wins, so in the example X 20 is returned.
            return lDist <= rDist ? flat[left] : flat[right];
        }

        /// <summary>
        /// 获取多日模式当前悬停项的日期上下文，用于天数提示框。
        /// </summary>
        public (DateTime Date, int ItemIdxInDay, int GlobalIdx)? GetMultiDayHoverContext()
        {
            // Returns null when nothing is hovered or the chart is not in multi-day mode.
            if (_multiDayHoveredItem == null || !_dataSource.IsMultipleTrendMode)
                return null;

            foreach (var date in _dataSource.GetMultipleTrendDates())
            {
                if (_dataSource.MultipleTrendDays.TryGetValue(date, out var dayItems))
                {
                    for (int i = 0; i < dayItems.Count; i++)
                    {
                        var item = dayItems[i];
                        // Dates are searched in the data source's order, and the first item that
                        // is the same instance or has an equal Time is taken.
                        if (ReferenceEquals(item, _multiDayHoveredItem) || item.Time == _multiDayHoveredItem.Time)
                        {
                            // GlobalIdx is the item's position in the sorted flat list, matched by
                            // the same rule. It is -1 when the item is absent, for example when
                            // the flat list is empty because no trade timeline was available.
                            int globalIdx = GetOrBuildMultiDayFlat()
                                .FindIndex(e => ReferenceEquals(e.Item, _multiDayHoveredItem) || e.Item.Time == _multiDayHoveredItem.Time);
                            return (date, i, globalIdx);
                        }
                    }
                }
            }
            return null;
        }
        #endregion

        #region 初始化数据与指标计算

        /// <summary>
        /// Main indicators and every sub-chart are recalculated from index 0. Geometry is marked
        /// dirty because the new values can change the axis ranges.
        /// </summary>
        public void RecalculateAllIndicators()
        {
            RecalculateMainIndicators(0);
            _subChartManager.RecalculateAll(_dataSource.Items, 0);
            InvalidateAllLayers(markGeometryDirty: true);
        }

        public void ApplyCalculatedFormulaResults(
            IReadOnlyList<(string Key, FormulaEngine Engine, FormulaResult Result)> mainResults,
            IReadOnlyList<(string Key, FormulaEngine Engine, FormulaResult Result)> subResults,
            bool markGeometryDirty = true)
        {
            // Unlike the realtime path, this always invalidates, and the caller decides whether
            // geometry is rebuilt.
            ApplyFormulaResults(mainResults, subResults);
            InvalidateAllLayers(markGeometryDirty);
        }

        public void ApplyRealtimeFormulaResults(
            IReadOnlyList<(string Key, FormulaEngine Engine, FormulaResult Result)> mainResults,
            IReadOnlyList<(string Key, FormulaEngine Engine, FormulaResult Result)> subResults,
            bool hasNewPoint,
            bool invalidateImmediately = true)
        {
            // Results are stored in every case. When invalidateImmediately is false, nothing is
            // invalidated and the caller must trigger the redraw. Otherwise geometry is rebuilt
            // only for a new point or when the latest values fall outside the current axes.
            ApplyFormulaResults(mainResults, subResults);
            if (invalidateImmediately)
                InvalidateAllLayers(markGeometryDirty: hasNewPoint || LatestTrendOverflowAxes());
        }

        private bool LatestTrendOverflowAxes()
        {
            // With no data there is nothing to overflow, so the method returns false.
            var latest = _dataSource.Count > 0 ? _dataSource[_dataSource.Count - 1] : null;
            if (latest == null) return false;

            // The latest item's price range is checked first, then the main indicators and
            // sub-charts at the last index. Checking stops at the first overflow.
            GetTrendItemPriceRange(latest, out double low, out double high);
            return !_yPriceAxis.IsPriceWithinCurrentRange(low, high)
                || LatestMainIndicatorOverflowAxes(_dataSource.Count - 1)
                || LatestSubChartOverflowAxes(_dataSource.Count - 1);
        }

        private bool LatestMainIndicatorOverflowAxes(int index)
        {
            foreach (var indicator in _mainIndicators)
            {
                var result = indicator.Value.Result;
                // Results that are null or invalid are skipped, as are indicators excluded from
                // price-axis scaling, because they do not affect the price axis.
                if (result == null || !result.IsValid || !ShouldIncludeMainIndicatorInPriceAxis(indicator.Key))
                    continue;

                // The range covers one value starting at index, which is only the latest point.
                if (TryGetMainIndicatorPriceAxisRange(result, index, 1, out var minValue, out var maxValue)
                    && !_yPriceAxis.IsPriceWithinCurrentRange(maxValue, minValue))
                {
                    return true;
                }
            }

            return false;
        }

        private bool LatestSubChartOverflowAxes(int index)
        {
            for (int i = 0; i < _subChartManager.Count; i++)
            {
                var yAxis = _subChartManager.GetYAxisForSubIndex(i);
                var result = _subChartManager.GetFormulaResultForSubIndex(i);
                // Sub-charts with no Y axis or no valid result are skipped, as are single values
                // whose range is not valid.
                if (yAxis == null || result == null || !result.IsValid)
                    continue;

                var (minValue, maxValue) = result.GetValueRange(index, 1);
                if (!FormulaResult.IsValidValueRange(minValue, maxValue))
                    continue;

                if (!yAxis.IsPriceWithinCurrentRange(maxValue, minValue))
                    return true;
            }

            return false;
        }

        private void RenderRegularPlugins(DrawingContext dc, ChartRenderLayer layer)
        {
            RenderPlugins(dc, layer);
        }

        private void ApplyFormulaResults(
            IReadOnlyList<(string Key, FormulaEngine Engine, FormulaResult Result)> mainResults,
            IReadOnlyList<(string Key, FormulaEngine Engine, FormulaResult Result)> subResults)
        {
            foreach (var (key, engine, result) in mainResults)
            {
                // A main result is accepted only if the stored engine is the same instance that
                // produced it. Results from a replaced engine, or for keys no longer present, are
                // dropped so that stale calculations cannot overwrite current ones.
                if (_mainIndicators.TryGetValue(key, out var current) && ReferenceEquals(current.Engine, engine))
                {
                    // The render state is committed only for accepted results, before the result
                    // is stored.
                    result.CommitRenderIrState();
                    _mainIndicators[key] = (engine, result);
                }
            }

            foreach (var (name, engine, result) in subResults)
            {
                // Sub-chart results follow the same rule: the engine registered under that name
                // must be the producing instance.
                if (ReferenceEquals(_subChartManager.GetEngine(name), engine))
                    _subChartManager.UpdateResult(name, result);
            }
        }
        #endregion

        #region 核心渲染方法
        private void RenderInteractionPlugins(DrawingContext dc)
        {
            const ChartRenderLayer layer = ChartRenderLayer.Interaction;
            RenderPlugins(dc, layer);
        }

        private void RenderPlugins(DrawingContext dc, ChartRenderLayer layer)
        {
            // When the host reports no plugins of this pass type in the layer, the method returns
            // before building any context.
            bool interactionPass = layer == ChartRenderLayer.Interaction;
            if (!(
                interactionPass
                    ? _pluginHost.HasInteractionRenderPluginsIn(layer)
                    : _pluginHost.HasRegularRenderPluginsIn(layer)))
            {
                return;
            }

            // SubChartIndex -1 marks the main-chart context, and the price axis converts its Y
            // values.
            var mainContext = new ChartRenderContext
            {
                PlotArea = _plotArea.MainPlotArea,
                IsMainChart = true,
                SubChartIndex = -1,
                DrawingIndicatorKey = string.Empty,
                YAxisConverter = _yPriceAxis
            };

            var mainPlugins = interactionPass
                ? _pluginHost.GetMainInteractionPlugins(layer)
                : _pluginHost.GetMainRenderPlugins(layer);
            List<IChartPlugin>? deferredMainPlugins = null;
            // Ordinary main plugins draw inside the main plot clip. Plugins that provide their own
            // clip are set aside and drawn after the clip is popped, so they paint on top of every
            // ordinary main plugin.
            using (dc.PushClip(_plotArea.MainPlotArea))
            {
                foreach (var plugin in mainPlugins)
                {
                    if (plugin is IChartCustomClipProvider)
                    {
                        deferredMainPlugins ??= new List<IChartPlugin>();
                        deferredMainPlugins.Add(plugin);
                        continue;
                    }

                    plugin.Render(dc, mainContext);
                }
            }

            if (deferredMainPlugins != null)
            {
                foreach (var plugin in deferredMainPlugins)
                {
                    // Each deferred plugin is clipped to the region that ChartPluginClipResolver
                    // returns for it, not to the plot area.
                    var pluginClip = ChartPluginClipResolver.Resolve(plugin, mainContext);
                    using (dc.PushClip(pluginClip))
                    {
                        plugin.Render(dc, mainContext);
                    }
                }
            }

            // The index i selects the plot area, the axes, the indicator and the plugins, so sub
            // plot areas and sub-chart manager indices must line up.
            for (int i = 0; i < _plotArea.SubPlotAreas.Count; i++)
            {
                var subArea = _plotArea.SubPlotAreas[i];
                var subYAxis = _subChartManager.GetYAxisForSubIndex(i);
                var subSecondaryYAxis = _subChartManager.GetSecondaryYAxisForSubIndex(i);
                var subContext = new ChartRenderContext
                {
                    PlotArea = subArea,
                    IsMainChart = false,
                    SubChartIndex = i,
                    DrawingIndicatorId = _subChartManager.GetIndicatorId(i) ?? string.Empty,
                    DrawingIndicatorKey = _subChartManager.GetIndicatorName(i) ?? _subChartManager.GetIndicatorId(i) ?? string.Empty,
                    YAxisConverter = subYAxis,
                    SecondaryYAxisConverter = subSecondaryYAxis
                };

                var subPlugins = interactionPass
                    ? _pluginHost.GetSubInteractionPlugins(layer, i)
                    : _pluginHost.GetSubRenderPlugins(layer, i);
                List<IChartPlugin>? deferredSubPlugins = null;
                using (dc.PushClip(subArea))
                {
                    foreach (var plugin in subPlugins)
                    {
                        // In multi-day mode the sub-chart volume special plugins are skipped
                        // before they are sorted into ordinary or deferred.
                        if (ShouldSkipMultiDaySpecialSubPlugin(plugin))
                            continue;

                        if (plugin is IChartCustomClipProvider)
                        {
                            deferredSubPlugins ??= new List<IChartPlugin>();
                            deferredSubPlugins.Add(plugin);
                            continue;
                        }

                        plugin.Render(dc, subContext);
                    }
                }

                if (deferredSubPlugins != null)
                {
                    foreach (var plugin in deferredSubPlugins)
                    {
                        var pluginClip = ChartPluginClipResolver.Resolve(plugin, subContext);
                        using (dc.PushClip(pluginClip))
                        {
                            plugin.Render(dc, subContext);
                        }
                    }
                }
            }
        }

        private bool ShouldSkipMultiDaySpecialSubPlugin(IChartPlugin plugin)
        {
            // This is true only in multi-day mode, for a special indicator plugin that is not on
            // the main chart and whose id is the trend volume or big-volume indicator.
            return _dataSource.IsMultipleTrendMode &&
                   plugin is ISpecialIndicatorPlugin {IsMainIndicator: false} specialPlugin &&
                   (specialPlugin.IndicatorId == IndicatorIds.TrendVolumeIndicatorId ||
                    specialPlugin.IndicatorId == IndicatorIds.TrendBigVolumeIndicatorId);
        }
        #endregion

        #region 辅助方法
        private bool PrepareRenderState(out Rect bounds)
        {
            bounds = Bounds;
            // A zero or negative size returns false with no state changed, so the caller skips
            // rendering.
            if (bounds.Width <= 0 || bounds.Height <= 0) return false;

            // Geometry is marked dirty once per size change. The layout, theme and plugin contexts
            // below are refreshed on every render.
            if (bounds.Size != _lastRenderSize)
            {
                _lastRenderSize = bounds.Size;
                MarkGeometryDirty();
            }

            _plotArea.Calculate(bounds.Size);
            _formulaRenderer.SetTheme(_theme.RiseFill, _theme.FallFill, _theme.RisePen, _theme.FallPen);
            SyncPluginContexts();
            return true;
        }

        private void SyncPluginContexts()
        {
            // With no renderable crosshair, every crosshair and hover field is cleared.
            _viewContext.IsCrosshairVisible = HasRenderableCrosshair;
            _viewContext.CrosshairPosition = HasRenderableCrosshair ? _crosshairPos : null;

            bool isMultiDay = _dataSource.IsMultipleTrendMode;
            // Single-day mode publishes the hovered index, and multi-day mode publishes the
            // hovered item instead. The hovered time is published in both modes.
            _dataContext.HoveredIndex = HasRenderableCrosshair && !isMultiDay ? _hoveredIndex : null;
            _dataContext.HoveredTime = HasRenderableCrosshair ? _currentCrosshairTime : null;
            _dataContext.MultiDayHoveredItem = HasRenderableCrosshair && isMultiDay ? _multiDayHoveredItem : null;
        }
        private void NotifyCrosshairStateChanged()
        {
            CrosshairStateChanged?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        /// <summary>
        /// 实时更新结果信息
        /// </summary>
        public readonly record struct TrendRealtimeUpdateInfo(bool HasChanges, bool HasNewPoint, int ChangedStartIndex);

        /// <summary>
        /// 分时时间轴（时间点及其索引映射）
        /// </summary>
        private sealed class TrendTimelineAxis
        {
            /// <summary>
            /// ExactIndex maps each timestamp to its index, and a repeated timestamp keeps the last
            /// index. TimeOfDayIndex uses TryAdd, so when points from several days share a time of
            /// day, the first point wins. A null trade timeline becomes an empty array.
            /// </summary>
            public TrendTimelineAxis(IReadOnlyList<DateTime> points, IReadOnlyList<TradeDateSpan>? tradeTimeline = null)
            {
                Points = points;
                TradeTimeline = tradeTimeline ?? Array.Empty<TradeDateSpan>();
                ExactIndex = new Dictionary<DateTime, int>(points.Count);
                TimeOfDayIndex = new Dictionary<TimeSpan, int>(points.Count);
                for (int i = 0; i < points.Count; i++)
                {
                    var point = points[i];
                    ExactIndex[point] = i;
                    TimeOfDayIndex.TryAdd(point.TimeOfDay, i);
                }
            }

            public IReadOnlyList<DateTime> Points { get; }
            public IReadOnlyList<TradeDateSpan> TradeTimeline { get; }
            public Dictionary<DateTime, int> ExactIndex { get; }
            public Dictionary<TimeSpan, int> TimeOfDayIndex { get; }
        }
    }
/// <summary>
/// 鹰眼（分时）模式视图上下文
/// </summary>
public class TrendViewContext : IChartViewContext, ITrendProtocolTimelineContext
    {
        private readonly TrendDataSource _dataSource;
        private readonly YAxis _yAxis;
        private readonly PlotArea _layout;
        private readonly Func<int, double> _indexToX;
        private readonly Func<double, int> _xToIndex;
        private readonly Func<double> _getStepWidth;

        private readonly Func<DateTime, double> _timeToX;
        private readonly Func<double, DateTime> _xToTime;
        private readonly Func<DateTime, int?> _getProtocolTimelineIndex;
        private readonly Func<int, DateTime?> _getProtocolTimelineTime;

        /// <summary>
        /// Coordinate mapping and timeline lookups go through the supplied delegates, so each call
        /// reflects the owner's state at that moment rather than a snapshot.
        /// </summary>
        public TrendViewContext(
            TrendDataSource dataSource, YAxis yAxis, PlotArea layout,
            Func<int, double> indexToX, Func<double, int> xToIndex, Func<double> getStepWidth,
            Func<DateTime, double> timeToX, Func<double, DateTime> xToTime,
            Func<DateTime, int?> getProtocolTimelineIndex, Func<int, DateTime?> getProtocolTimelineTime)
        {
            _dataSource = dataSource;
            _yAxis = yAxis;
            _layout = layout;
            _indexToX = indexToX;
            _xToIndex = xToIndex;
            _getStepWidth = getStepWidth;

            _timeToX = timeToX;
            _xToTime = xToTime;
            _getProtocolTimelineIndex = getProtocolTimelineIndex;
            _getProtocolTimelineTime = getProtocolTimelineTime;
        }

        /// <summary>
        /// The whole data source is always treated as visible: the start is 0 and both the end and
        /// the count equal the item count.
        /// </summary>
        public int VisibleStartIndex => 0;
        public int VisibleEndIndex => _dataSource.Count;
        public int VisibleCount => _dataSource.Count;

        /// <summary>
        /// A candle takes 60% of the step, with at least 1 unit, and the spacing is the rest, never
        /// negative. A step of 5 gives width 3 and spacing 2. A step of 1 gives width 1 and spacing
        /// 0.
        /// </summary>
        public double CandleWidth => Math.Max(1, _getStepWidth() * 0.6);
        public double CandleSpacing => Math.Max(0, _getStepWidth() - CandleWidth);
        public double CandleUnitWidth => _getStepWidth();
        public int TotalCandleCount => _dataSource.Count;

        public double PriceToY(double price) => _yAxis.PriceToY(price);
        public double YToPrice(double y) => _yAxis.YToPrice(y);

        public double IndexToX(int candleIndex) => _indexToX(candleIndex);
        public int XToIndex(double x) => _xToIndex(x);

        public double TimeToX(DateTime time) => _timeToX(time);
        public DateTime XToTime(double x) => _xToTime(x);

        public bool TryGetProtocolTimelineIndex(DateTime time, out int index)
        {
            var value = _getProtocolTimelineIndex(time);
            // When there is no index, index is set to -1 and the method returns false.
            index = value ?? -1;
            return value.HasValue;
        }

        public bool TryGetProtocolTimelineTime(int index, out DateTime time)
        {
            var value = _getProtocolTimelineTime(index);
            // When there is no time, time is set to DateTime.MinValue and the method returns
            // false.
            time = value ?? DateTime.MinValue;
            return value.HasValue;
        }

        public bool ContainsDisplayTime(DateTime time)
        {
            // DateTime.MinValue counts as displayed in every mode.
            if (time == DateTime.MinValue)
                return true;

            // In multi-day mode a time is displayed if its date matches any loaded day.
            if (_dataSource.IsMultipleTrendMode)
            {
                foreach (var date in _dataSource.GetMultipleTrendDates())
                {
                    if (date.Date == time.Date)
                        return true;
                }

                return false;
            }

            // In single-day mode the current trend date decides first, then the first item's date.
            // An empty source accepts any time.
            var currentDate = _dataSource.CurrentTrendDate?.Date;
            if (currentDate.HasValue)
                return currentDate.Value == time.Date;

            var first = _dataSource.Count > 0 ? _dataSource[0] : null;
            return first == null || first.Time.Date == time.Date;
        }

        public Rect MainPlotArea => _layout.MainPlotArea;
        public IReadOnlyList<Rect> SubPlotAreas => _layout.SubPlotAreas;
        public Rect RightAxisArea => _layout.RightAxisArea;
        public IReadOnlyList<Rect> SubRightAxisAreas => _layout.SubRightAxisAreas;
        public Rect BottomAxisArea => _layout.BottomAxisArea;
        public double TotalChartHeight => _layout.TotalChartHeight;
        /// <summary>
        /// These two properties are writable so the owning control can push crosshair state into
        /// the context before each render.
        /// </summary>
        public bool IsCrosshairVisible { get; set; }
        public Point? CrosshairPosition { get; set; }
        public YAxisCoordinateType CoordinateType => _yAxis.CoordinateType;
    }

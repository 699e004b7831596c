/*
 * Draws the intraday trend chart's layers in a fixed order: the cached background, the plugin
 * background layer, the clipped main plot, the sub-plots, the upper plugin layers, the cached
 * overlay layer and finally the plugin annotation layer. In single-day mode the main plot is drawn
 * by item index through GetPointX. In multi-day mode the plot width is split evenly among the
 * sorted days, and x comes from a multi-day timeline axis when one can be built. Sub-charts in
 * multi-day mode are drawn day by day, using stored per-day formula results or results built here
 * for the volume, position and big-volume indicators. AutoScaleMultiDaySpecialSubCharts stores
 * those built results and rescales the sub-plot Y axes. Axis labels and horizontal grid lines
 * share one GridLineInfo list, so labels and lines land on the same prices.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using Avalonia.Threading;
using System.Globalization;
using System.Linq;
using System.Runtime;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Interface.Chart;
using GalvaRia.Model.Models;
using GalvaRia.Widgets;

namespace GalvaRia.Widgets.Chart
{
    /// <summary>
    /// 分时图渲染器
    /// </summary>
    public partial class TrendDrawingControl : ChartDrawingControlBase
    {
        #region 渲染方法

        /// <summary>
        /// 渲染完整的分时图
        /// </summary>
        private void DrawFullChart(DrawingContext dc)
        {
            // Every main-plot renderer call below receives this rectangle, and it is also the clip
            // region, so nothing from this layer spills into the axes or sub-plots.
            Rect mainPlot = _plotArea.MainPlotArea;

            // Only the single-day path uses this list. The multi-day path reads per-day lists from
            // MultipleTrendDays instead.
            IReadOnlyList<TrendItem> items = _dataSource.Items;

            // 渲染背景层（缓存）
            _backgroundLayerCache?.Draw(dc);

            // 先渲染常规插件背景层（0 层）
            RenderRegularPlugins(dc, ChartRenderLayer.Background);

            // 裁剪绘图区
            using (DrawingContext.PushedState mainClip = dc.PushClip(mainPlot))
            {
                // 画笔缓存
                Pen trendPen = _customTrendLinePen ?? _theme.TrendPen;
                // Pens and brushes are resolved once per frame and shared by every renderer call.
                // The trend pen prefers _customTrendLinePen and falls back to the theme pen.
                Pen avgPen = _theme.TrendAveragePen;
                Pen riseAxisPen = _theme.RisePen;
                Pen fallAxisPen = _theme.FallPen;
                // Computed once so that every line-drawing call in both modes agrees on whether
                // the average-price line appears.
                bool canDrawAvgLine = CanDrawAveragePriceLine();
                // The fill brush is built from mainPlot, so it is rebuilt each frame to follow the
                // current plot size.
                IBrush timeSharingFillBrush = GetTimeSharingAreaBrush(mainPlot);

                // Single-day path. It relies on _cachedTotalCount, _cachedCacheEnd and
                // _cachedLastIndex having been prepared for the current items before drawing.
                if (!_dataSource.IsMultipleTrendMode)
                {
                    // 分段绘制优化：预计算区间结束索引
                    if (_dataSource.HasLeadBarData && _cachedTotalCount > 0)
                    {
                        // Lead bars span the whole cached item count. PreClose and
                        // MaxAbsLeadBarValue are passed through so the renderer can size the bars.
                        _trendLineRenderer.DrawLeadBars(dc, items, 0, _cachedTotalCount, mainPlot, _yPriceAxis, GetPointX, _dataSource.PreClose, _dataSource.MaxAbsLeadBarValue, riseAxisPen, fallAxisPen);
                    }

                    // The bulk of the line is drawn from index 0 up to _cachedCacheEnd. Nothing is
                    // drawn here when that end is 0.
                    if (_cachedCacheEnd > 0)
                    {
                        _trendLineRenderer.DrawRange(dc, items, 0, _cachedCacheEnd, mainPlot, _yPriceAxis, GetPointX, trendPen, avgPen, timeSharingFillBrush, canDrawAvgLine);
                    }

                    // The last segment is drawn separately from _cachedLastIndex. It is skipped
                    // when the single-day timeline has an order break, when there are fewer than
                    // two items, or when no last index has been set.
                    if (!_hasSingleDayTimelineOrderBreak && _cachedTotalCount > 1 && _cachedLastIndex >= 0)
                    {
                        _trendLineRenderer.DrawLastSegment(dc, items, _cachedLastIndex, mainPlot, _yPriceAxis, GetPointX, trendPen, avgPen, timeSharingFillBrush, canDrawAvgLine);
                    }
                }

                // 多日模式：按天绘制
                if (_dataSource.IsMultipleTrendMode)
                {
                    // Days come in sorted order, and each date is expected to have an entry in
                    // MultipleTrendDays, because the indexer below is used without a check.
                    IReadOnlyList<DateTime> sortedDates = _dataSource.GetMultipleTrendDates();
                    IReadOnlyDictionary<DateTime, IReadOnlyList<TrendItem>> days = _dataSource.MultipleTrendDays;
                    int trendTotalDays = sortedDates.Count;
                    if (trendTotalDays > 0 && mainPlot.Width > 0)
                    {
                        // Each day gets an equal horizontal slot. For example, a plot 600 wide
                        // showing 3 days gives slots 200 wide, starting at x = 0, 200 and 400.
                        double dayWidth = mainPlot.Width / trendTotalDays;

                        // When a multi-day timeline axis can be built, x positions follow real
                        // trading time instead of the even per-day split.
                        bool hasMultiDayAxis = TryBuildMultiDayTimelineAxis(out var multiDayAxis);
                        // Maps a day index, an item index and a time to an x offset. It first
                        // tries the timeline axis. Otherwise it spreads the day's items evenly
                        // across the day's slot. For example, item 120 of 241 items on day 1 gives
                        // relativeX = 0.5 and x = 200 + 100 = 300 with 200-wide slots.
                        Func<int, int, DateTime, double> getPointX = (dayIndex, itemIndex, time) =>
                        {
                            if (hasMultiDayAxis && multiDayAxis != null &&
                                TryGetMultiDayTimelineIndex(time, multiDayAxis, out int timelineIndex))
                            {
                                return GetPointXByTimelineIndex(timelineIndex, mainPlot.Width, multiDayAxis.Points.Count);
                            }

                            IReadOnlyList<TrendItem> dayItems = days[sortedDates[dayIndex]];
                            // A day with a single item has no spread, so it is centered in its
                            // slot at 0.5 to avoid dividing by zero.
                            double relativeX = dayItems.Count > 1 ? (double)itemIndex / (dayItems.Count - 1) : 0.5;
                            return dayIndex * dayWidth + relativeX * dayWidth;
                        };

                        // The sorted (date, items) pairs are built once and shared by the
                        // lead-bar, trend-line and overlay calls so all three see the same day
                        // order.
                        var daysOrdered = sortedDates.Select(d => new KeyValuePair<DateTime, IReadOnlyList<TrendItem>>(d, days[d])).ToList();

                        // 多日领先柱
                        if (_dataSource.HasLeadBarData)
                        {
                            _trendLineRenderer.DrawMultipleLeadBars(dc, daysOrdered, mainPlot, _yPriceAxis,
                                getPointX, _dataSource.PreClose, _dataSource.MaxAbsLeadBarValue, riseAxisPen, fallAxisPen);
                        }

                        // 多日分时线
                        _trendLineRenderer.DrawMultipleTrendDays(dc, daysOrdered, mainPlot, _yPriceAxis, getPointX, trendPen, avgPen, timeSharingFillBrush, canDrawAvgLine);

                        // 叠加指数多日支持
                        if (_dataSource.Overlays.Count > 0)
                        {
                            // One scale per overlay is computed and passed along with getPointX,
                            // so overlay points share the main series' x mapping.
                            double[] scales = ComputeOverlayScales(_dataSource.Overlays);
                            _trendLineRenderer.DrawOverlayInMultipleDays(dc, _dataSource.Overlays, daysOrdered, mainPlot, _yPriceAxis, scales, getPointX);
                        }
                    }
                }
                else if (_dataSource.Overlays.Count > 0)
                {
                    // In single-day mode the overlays also receive their own trade time spans and
                    // the current trend date, which the renderer uses together with the time-based
                    // GetPointX.
                    double[] scales = ComputeOverlayScales(_dataSource.Overlays);
                    IReadOnlyList<IReadOnlyList<TradeDateSpan>> overlayTimeSpans = GetOverlayTradeTimeSpans(_dataSource.Overlays);
                    _trendLineRenderer.DrawOverlay(
                        dc,
                        _dataSource.Overlays,
                        _dataSource.Items,
                        mainPlot,
                        _yPriceAxis,
                        time => GetPointX(time),
                        scales,
                        overlayTimeSpans,
                        _dataSource.CurrentTrendDate?.Date);
                }

                // 主图指标（覆盖在分时线之上）
                foreach (KeyValuePair<string, (FormulaEngine engine, FormulaResult? result)> mainKv in _mainIndicators)
                {
                    // Main indicators are drawn last inside the main clip, so they sit above the
                    // trend line. Results that are null or invalid are skipped.
                    FormulaResult? mainResult = mainKv.Value.result;
                    if (mainResult == null || !mainResult.IsValid) continue;
                    // The indicator is drawn over the whole data range, 0 to _dataSource.Count,
                    // and bar centers come from the index-based GetPointX.
                    _formulaRenderer.Render(
                        dc, mainResult,
                        visibleStart: 0,
                        visibleEnd: _dataSource.Count,
                        viewPort: null!,
                        yAxis: _yPriceAxis,
                        plotArea: mainPlot,
                        indexToCenterX: (int index) => GetPointX(index),
                        null,
                        GetFormulaBarWidth,
                        null,
                        null,
                        null);
                }
            }

            // 副图指标：在裁剪区域内分别渲染每个副图
            if (_dataSource.IsMultipleTrendMode)
            {
                // 多日模式下，按天分别渲染每个副图的数据
                IReadOnlyList<DateTime> sortedDates = _dataSource.GetMultipleTrendDates();
                // Sub-plots in multi-day mode need both at least one day and a trade timeline.
                // Without them no sub-plot indicator is drawn in this mode.
                IReadOnlyDictionary<DateTime, IReadOnlyList<TrendItem>> days = _dataSource.MultipleTrendDays;
                int daysCount = sortedDates.Count;
                if (daysCount > 0 && TryGetTradeTimeline(out TradeTimeSpanCollection tradeTimeSpans, out double totalTradeMinutes))
                {
                    // The main plot width is used for sub-plot x positions so that sub-plot bars
                    // line up under the main-plot points.
                    double plotWidth = GetMainPlotWidth();
                    for (int subIdx = 0; subIdx < _plotArea.SubPlotAreas.Count; subIdx++)
                    {
                        // Each sub-plot gets its own clip. The using declaration pops it at the
                        // end of every iteration, including the ones left through continue.
                        Rect subPlotRect = _plotArea.SubPlotAreas[subIdx];

                        using DrawingContext.PushedState subClip = dc.PushClip(subPlotRect);

                        YAxis? subYAxis = _subChartManager.GetYAxisForSubIndex(subIdx);
                        string? indicatorId = _subChartManager.GetIndicatorId(subIdx);
                        // A sub-plot without a Y axis or indicator id is skipped. The position
                        // indicator is never drawn by this loop.
                        if (subYAxis == null || indicatorId == null) continue;

                        if (indicatorId == IndicatorIds.TrendPositionIndicatorId) continue;

                        // For formula-based sub-plots (those without a special plugin), nothing is
                        // drawn unless every day has a valid stored result, so a partly computed
                        // set of days is not drawn. Plugin sub-plots go on to the per-day loop.
                        if (_subChartManager.GetSpecialPlugin(subIdx) == null && !HasCompleteMultiDayFormulaResults(subIdx, sortedDates))
                        {
                            continue;
                        }

                        for (int dayIdx = 0; dayIdx < daysCount; dayIdx++)
                        {
                            DateTime date = sortedDates[dayIdx];
                            IReadOnlyList<TrendItem> dayItems = days[date];
                            // The stored per-day result is preferred. Otherwise a special result
                            // is built on the spot from the day's items, offset by the number of
                            // items in all earlier days.
                            FormulaResult? dayResult = _subChartManager.GetMultipleDayResultForSubIndex(subIdx, date)
                                ?? BuildMultiDaySpecialSubResult(subIdx, dayItems, GetMultiDayGlobalStartIndex(sortedDates, dayIdx));
                            if (dayResult == null || !dayResult.IsValid || dayItems.Count == 0) continue;

                            // A per-iteration copy of the day index is taken so that each day's
                            // x-mapping lambda keeps its own day.
                            int capturedDayIdx = dayIdx;
                            // X positions come from each item's time on the shared trade timeline.
                            // Bar colors come from IsTrendBarRise. The date, formatted as yyyyMMdd
                            // with the invariant culture, is passed to the renderer together with
                            // the day's result.
                            _formulaRenderer.Render(
                                dc, dayResult,
                                visibleStart: 0,
                                visibleEnd: dayItems.Count,
                                viewPort: null!,
                                yAxis: subYAxis,
                                plotArea: subPlotRect,
                                indexToCenterX: (int localIdx) => GetMultiDayPointX(capturedDayIdx, daysCount, plotWidth, dayItems[localIdx].Time, tradeTimeSpans, totalTradeMinutes),
                                null,
                                GetFormulaBarWidth,
                                (int localIdx) => IsTrendBarRise(dayItems, localIdx),
                                date.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
                                null);
                        }
                    }
                }
            }
            else
            {
                // 非多日模式下，按副图索引匹配，每个副图自己的数据和Y轴
                for (int subIdx = 0; subIdx < _plotArea.SubPlotAreas.Count; subIdx++)
                {
                    // Single-day mode: each sub-plot is clipped and drawn with its own result and
                    // Y axis, using the same index-based x mapping as the main plot.
                    Rect subPlotRect = _plotArea.SubPlotAreas[subIdx];

                    using DrawingContext.PushedState subClip = dc.PushClip(subPlotRect);

                    YAxis? subYAxis = _subChartManager.GetYAxisForSubIndex(subIdx);
                    // Sub-plots owned by a special plugin are skipped by this loop.
                    if (_subChartManager.GetSpecialPlugin(subIdx) != null)
                    {
                        continue;
                    }

                    FormulaResult? subResult = _subChartManager.GetFormulaResultForSubIndex(subIdx);

                    // Without both a Y axis and a result there is nothing to draw for this
                    // sub-plot.
                    if (subYAxis == null || subResult == null) continue;

                    _formulaRenderer.Render(
                        dc, subResult,
                        visibleStart: 0,
                        visibleEnd: _dataSource.Count,
                        viewPort: null!,
                        yAxis: subYAxis,
                        plotArea: subPlotRect,
                        indexToCenterX: (int index) => GetPointX(index),
                        null,
                        GetFormulaBarWidth,
                        null,
                        null,
                        null
                    );
                }
            }

            // 渲染常规插件图形层（100 层）
            RenderRegularPlugins(dc, ChartRenderLayer.Indicator);

            // 渲染常规插件上层（200 层）
            RenderRegularPlugins(dc, ChartRenderLayer.Drawing);

            // 渲染覆盖层缓存
            _overlayLayerCache?.Draw(dc);

            // 渲染常规插件工具层（300 层，最顶层）
            RenderRegularPlugins(dc, ChartRenderLayer.Annotation);
        }

        /// <summary>
        /// Returns true only when every sorted date has a valid stored result for this sub-plot. An
        /// empty date list returns false, so an empty multi-day set never counts as complete.
        /// </summary>
        private bool HasCompleteMultiDayFormulaResults(int subIdx, IReadOnlyList<DateTime> sortedDates)
        {
            foreach (DateTime date in sortedDates)
            {
                FormulaResult? dayResult = _subChartManager.GetMultipleDayResultForSubIndex(subIdx, date);
                if (dayResult == null || !dayResult.IsValid)
                {
                    return false;
                }
            }

            return sortedDates.Count > 0;
        }

        /// <summary>
        /// In multi-day mode, rebuilds per-day results for the volume, position and big-volume
        /// sub-charts, stores them, and then fits each sub-plot's Y axis to the plugin's range over
        /// all combined items. It does nothing outside multi-day mode or when there are no
        /// sub-plots.
        /// </summary>
        private void AutoScaleMultiDaySpecialSubCharts()
        {
            if (!_dataSource.IsMultipleTrendMode || _plotArea.SubPlotAreas.Count == 0)
            {
                return;
            }

            // The loop stops at the smaller of the manager's sub-chart count and the number of
            // sub-plot areas, so the area indexes used below stay in range.
            for (int subIdx = 0; subIdx < _subChartManager.Count && subIdx < _plotArea.SubPlotAreas.Count; subIdx++)
            {
                string? indicatorId = _subChartManager.GetIndicatorId(subIdx);
                YAxis? yAxis = _subChartManager.GetYAxisForSubIndex(subIdx);
                ISpecialIndicatorPlugin? plugin = _subChartManager.GetSpecialPlugin(subIdx);
                // Only sub-charts backed by a special plugin with one of the three multi-day
                // special ids are handled. All others keep their current axis.
                if (indicatorId == null || yAxis == null || plugin == null || !IsMultiDaySpecialSubIndicator(indicatorId))
                {
                    continue;
                }

                IReadOnlyList<DateTime> sortedDates = _dataSource.GetMultipleTrendDates();
                IReadOnlyDictionary<DateTime, IReadOnlyList<TrendItem>> days = _dataSource.MultipleTrendDays;
                for (int dayIdx = 0; dayIdx < sortedDates.Count; dayIdx++)
                {
                    DateTime date = sortedDates[dayIdx];
                    IReadOnlyList<TrendItem> dayItems = days[date];
                    // Each day's result is built with a global start offset so that big-volume
                    // values line up with the plugin's combined series. The results are stored by
                    // indicator id and date, and DrawFullChart then reads them back.
                    FormulaResult? dayResult = BuildMultiDaySpecialSubResult(subIdx, dayItems, GetMultiDayGlobalStartIndex(sortedDates, dayIdx));
                    if (dayResult != null)
                    {
                        _subChartManager.SetMultipleDayResult(indicatorId, date, dayResult);
                    }
                }

                // The Y range is asked for over the combined items of all days. With zero items
                // the axis is left as it is.
                int totalCount = _dataSource.GetCombinedMultiDayItems().Count;
                if (totalCount == 0)
                {
                    continue;
                }

                // A plugin with two Y axes sets the primary range with a last argument of 0, and
                // sets the secondary axis, when present, as a zero-based range up to the secondary
                // maximum with 0.08.
                if (plugin is IDualYAxisProvider dualProvider)
                {
                    dualProvider.GetDualYAxisRanges(0, totalCount, out double primaryMinValue, out double primaryMaxValue, out double secondaryMinValue, out double secondaryMaxValue);
                    yAxis.SetRange(primaryMinValue, primaryMaxValue, _plotArea.SubPlotAreas[subIdx].Height, 0);
                    YAxis? secondaryAxis = _subChartManager.GetSecondaryYAxisForSubIndex(subIdx);
                    secondaryAxis?.SetZeroBasedRange(secondaryMaxValue, _plotArea.SubPlotAreas[subIdx].Height, 0.08);
                    continue;
                }

                plugin.GetYAxisRange(0, totalCount, out double minValue, out double maxValue);
                // The range is applied only when min is below max. Flat or empty data, where min
                // equals max, leaves the axis unchanged.
                if (minValue < maxValue)
                {
                    yAxis.SetRange(minValue, maxValue, _plotArea.SubPlotAreas[subIdx].Height, 0.08);
                }
            }
        }

        /// <summary>
        /// Builds one day's result for a special sub-chart, chosen by indicator id. It returns null
        /// for any other id, for a missing id, or for a day with no items.
        /// </summary>
        private FormulaResult? BuildMultiDaySpecialSubResult(int subIdx, IReadOnlyList<TrendItem> dayItems, int globalStartIndex)
        {
            string? indicatorId = _subChartManager.GetIndicatorId(subIdx);
            if (indicatorId == null || dayItems.Count == 0)
            {
                return null;
            }

            if (indicatorId == IndicatorIds.TrendVolumeIndicatorId)
            {
                return BuildTrendVolumeResult(dayItems);
            }

            if (indicatorId == IndicatorIds.TrendPositionIndicatorId)
            {
                return BuildTrendPositionResult(dayItems);
            }

            if (indicatorId == IndicatorIds.TrendBigVolumeIndicatorId)
            {
                return BuildTrendBigVolumeResult(subIdx, dayItems.Count, globalStartIndex);
            }

            return null;
        }

        private static FormulaResult? BuildTrendVolumeResult(IReadOnlyList<TrendItem> dayItems)
        {
            double[] values = new double[dayItems.Count];
            for (int i = 0; i < dayItems.Count; i++)
            {
                // Negative volumes are clamped to 0, so no stick is drawn below the baseline.
                values[i] = Math.Max(0, dayItems[i].Volume);
            }

            return BuildSingleLineSpecialResult(IndicatorIds.TrendVolumeIndicatorId, "成交量", "成交量", IndicatorDrawType.VolStick, values, "Brush.CandleRise");
        }

        private static FormulaResult? BuildTrendPositionResult(IReadOnlyList<TrendItem> dayItems)
        {
            double[] positionValues = new double[dayItems.Count];
            double[] volumeValues = new double[dayItems.Count];
            for (int i = 0; i < dayItems.Count; i++)
            {
                double position = dayItems[i].Position;
                // A position of zero or below becomes NaN, which leaves a gap in the curve instead
                // of a drop to zero. Volume is clamped the same way as in the volume result.
                positionValues[i] = position > 0 ? position : double.NaN;
                volumeValues[i] = Math.Max(0, dayItems[i].Volume);
            }

            List<IndicatorLine> lines = new List<IndicatorLine>
            {
                new IndicatorLine { Name = "持仓量", ColorKey = "Brush.PositionLine", DrawType = IndicatorDrawType.Curve, Values = positionValues },
                new IndicatorLine { Name = "成交量", ColorKey = "Brush.TextSecondary", DrawType = IndicatorDrawType.VolStick, Values = volumeValues },
            };

            // The flag, color and draw-type arrays follow the order of Lines: first the position
            // curve, then the volume sticks.
            var specialResult = new FormulaResult
            {
                IndicatorId = IndicatorIds.TrendPositionIndicatorId,
                IndicatorName = "持仓量",
                IsValid = true,
                Lines = lines,
                LineFieldIsVisibleFlags = new[] { true, true },
                LineColorKeys = new[] { "Brush.PositionLine", "Brush.TextSecondary" },
                LineFieldDrawTypes = new[] { IndicatorDrawType.Curve, IndicatorDrawType.VolStick },
            };
            return specialResult;
        }

        /// <summary>
        /// Cuts one day's share out of the plugin's first title-line series, which covers all days
        /// back to back. For example, with two days of 241 items and 400 values, day 2 reads
        /// indices 241 to 399, and its last 82 slots become NaN.
        /// </summary>
        private FormulaResult? BuildTrendBigVolumeResult(int subIdx, int dayItemCount, int globalStartIndex)
        {
            IReadOnlyList<SpecialIndicatorTitleLine>? titleLines = _subChartManager.GetSpecialPlugin(subIdx)?.GetTitleLines();
            if (titleLines == null || titleLines.Count == 0)
            {
                return null;
            }

            double[] bigVolumeValues = titleLines[0].Values;
            // When the series does not even reach this day's first index, no result is returned,
            // rather than a result made entirely of NaN.
            if (bigVolumeValues.Length <= globalStartIndex)
            {
                return null;
            }

            double[] values = new double[dayItemCount];
            for (int i = 0; i < dayItemCount; i++)
            {
                int globalIndex = globalStartIndex + i;
                values[i] = globalIndex < bigVolumeValues.Length ? bigVolumeValues[globalIndex] : double.NaN;
            }

            return BuildSingleLineSpecialResult(IndicatorIds.TrendBigVolumeIndicatorId, "大单成交量", "总量", IndicatorDrawType.VolStick, values, "Brush.TextPrimary");
        }

        /// <summary>
        /// Wraps one array of values as a valid single-line result. DataCount equals the array
        /// length, and the line is visible unless its draw type is NotDraw.
        /// </summary>
        private static FormulaResult BuildSingleLineSpecialResult(string indicatorId, string indicatorName, string lineName, IndicatorDrawType drawType, double[] values, string colorKey)
        {
            return new FormulaResult
            {
                IndicatorId = indicatorId,
                IndicatorName = indicatorName,
                IsValid = true,
                DataCount = values.Length,
                LineFieldIsVisibleFlags = new[] { drawType != IndicatorDrawType.NotDraw },
                LineColorKeys = new[] { colorKey },
                LineFieldDrawTypes = new[] { drawType },
                Lines = new List<IndicatorLine>
                {
                    new IndicatorLine { Name = lineName, DrawType = drawType, ColorKey = colorKey, Values = values }
                }
            };
        }

        /// <summary>
        /// Decides the bar color. An index out of range counts as rising. The first item compares
        /// its price with its average price, and later items compare with the previous price. For
        /// example, prices 10.0 then 9.9 make bar 1 falling, and equal prices count as rising.
        /// </summary>
        private static bool IsTrendBarRise(IReadOnlyList<TrendItem> dayItems, int index)
        {
            if (index < 0 || index >= dayItems.Count)
            {
                return true;
            }

            return index == 0
                ? dayItems[index].Price >= dayItems[index].AveragePrice
                : dayItems[index].Price >= dayItems[index - 1].Price;
        }

        /// <summary>
        /// These three ids are exactly the ones BuildMultiDaySpecialSubResult can build, and so the
        /// ones AutoScaleMultiDaySpecialSubCharts rescales.
        /// </summary>
        private static bool IsMultiDaySpecialSubIndicator(string indicatorId)
        {
            return indicatorId == IndicatorIds.TrendVolumeIndicatorId ||
                   indicatorId == IndicatorIds.TrendPositionIndicatorId ||
                   indicatorId == IndicatorIds.TrendBigVolumeIndicatorId;
        }

        /// <summary>
        /// Sums the item counts of the days before dayIndex. For example, days of 241, 241 and 120
        /// items give start indexes 0, 241 and 482. A dayIndex past the end sums all days.
        /// </summary>
        private static int GetMultiDayGlobalStartIndex(IReadOnlyList<KeyValuePair<DateTime, IReadOnlyList<TrendItem>>> sortedDays, int dayIndex)
        {
            int globalStartIndex = 0;
            for (int i = 0; i < dayIndex && i < sortedDays.Count; i++)
            {
                globalStartIndex += sortedDays[i].Value.Count;
            }
            return globalStartIndex;
        }

        /// <summary>
        /// Same sum, but looked up by date. A date missing from MultipleTrendDays adds 0 instead of
        /// throwing.
        /// </summary>
        private int GetMultiDayGlobalStartIndex(IReadOnlyList<DateTime> sortedDates, int dayIndex)
        {
            IReadOnlyDictionary<DateTime, IReadOnlyList<TrendItem>> days = _dataSource.MultipleTrendDays;
            int globalStartIndex = 0;
            for (int i = 0; i < dayIndex && i < sortedDates.Count; i++)
            {
                if (days.TryGetValue(sortedDates[i], out IReadOnlyList<TrendItem>? dayItems))
                {
                    globalStartIndex += dayItems.Count;
                }
            }
            return globalStartIndex;
        }

        /// <summary>
        /// 绘制坐标轴标签（左/右Y轴 + X轴）
        /// </summary>
        private void DrawAxesLabels(DrawingContext dc)
        {
            // ===== 主图Y轴 =====
            // 根据设置判断是否显示左Y轴和右Y轴
            AxisPosition yAxisPosition = _yPriceAxis.Position;
            // DoubleSide turns on both the left and the right axis.
            bool showLeftYAxis = yAxisPosition == AxisPosition.Left || yAxisPosition == AxisPosition.DoubleSide;
            bool showRightYAxis = yAxisPosition == AxisPosition.Right || yAxisPosition == AxisPosition.DoubleSide;

            // With a valid base price, both sides use one shared list of grid lines taken around
            // that price. Without one, the axis renderer draws plain labels.
            double basePrice = GetMainTrendAxisBasePrice();
            if (IsValidTrendReferencePrice(basePrice))
            {
                // The number of lines on each side of the base comes from the plot height, so
                // shorter plots get fewer labels.
                int adaptiveSideLineCount = GetAdaptiveMainYAxisSideLineCount();
                List<GridLineInfo> gridLineInfos = _yPriceAxis.GetGridLineInfos(
                    basePrice,
                    _theme.RiseFill,
                    _theme.FallFill,
                    _theme.AxisLabelBrush,
                    adaptiveSideLineCount,
                    MainYAxisMinimumLabelSpacing);

                if (showLeftYAxis)
                {
                    DrawLeftAxisPriceLabels(dc, gridLineInfos, _plotArea.LeftAxisArea, _theme.Typeface, _theme.FontSize, _dataSource.Security);
                }

                if (showRightYAxis)
                {
                    DrawRightAxisPercentLabels(dc, gridLineInfos, _plotArea.RightAxisArea, _theme.Typeface, _theme.FontSize, _dataSource.Security, basePrice);
                }
            }
            else
            {
                if (showLeftYAxis)
                {
                    // Fallback labels use the total label count from the same height rule and the
                    // same minimum spacing as the grid-line path.
                    _axisRenderer.DrawYAxisLeft(dc, _yPriceAxis, _plotArea.LeftAxisArea, _theme.AxisLabelBrush, _theme.Typeface, _theme.FontSize, _dataSource.Security, GetAdaptiveMainYAxisTotalLabelCount(), MainYAxisMinimumLabelSpacing);
                }

                if (showRightYAxis)
                {
                    _axisRenderer.DrawYAxisRight(dc, _yPriceAxis, _plotArea.RightAxisArea, _theme.AxisLabelBrush, _theme.Typeface, _theme.FontSize, _dataSource.Security, GetAdaptiveMainYAxisTotalLabelCount(), MainYAxisMinimumLabelSpacing);
                }
            }

            // ===== 副图Y轴 =====
            // 如果副图配置了双Y轴（percent等格式），右侧显示副Y轴刻度
            for (int subIdx = 0; subIdx < _plotArea.SubPlotAreas.Count; subIdx++)
            {
                YAxis? subYAxis = _subChartManager.GetYAxisForSubIndex(subIdx);
                if (subYAxis == null) continue;

                // A sub-plot with a secondary axis always shows labels on both sides, whatever the
                // main-axis setting is.
                bool hasSecondaryAxis = _subChartManager.GetSecondaryYAxisForSubIndex(subIdx) != null;

                // 副图左侧标签：如果主图显示左Y轴或副图有双Y轴
                bool drawSubLeftAxis = showLeftYAxis || hasSecondaryAxis;
                // The range check on SubLeftAxisAreas guards against having fewer axis areas than
                // sub-plots.
                if (drawSubLeftAxis && subIdx < _plotArea.SubLeftAxisAreas.Count)
                {
                    _axisRenderer.DrawYAxisIndicatorLeft(dc, subYAxis, _plotArea.SubLeftAxisAreas[subIdx],
                        _theme.AxisLabelBrush, _theme.Typeface, _theme.FontSize, maxLines: 3);
                }

                // 副图右侧标签：如果主图显示右Y轴或副图有双Y轴（双Y轴时使用副Y轴）
                bool drawSubRightAxis = showRightYAxis || hasSecondaryAxis;
                if (drawSubRightAxis && subIdx < _plotArea.SubRightAxisAreas.Count)
                {
                    // With a secondary axis, the right side shows the secondary scale and the left
                    // side keeps the primary one.
                    YAxis? rightYAxis = hasSecondaryAxis
                        ? _subChartManager.GetSecondaryYAxisForSubIndex(subIdx)
                        : subYAxis;
                    if (rightYAxis != null)
                    {
                        _axisRenderer.DrawYAxisIndicatorRight(dc, rightYAxis, _plotArea.SubRightAxisAreas[subIdx],
                            _theme.AxisLabelBrush, _theme.Typeface, _theme.FontSize, maxLines: 3);
                    }
                }
            }
        }

        /// <summary>
        /// Draws horizontal grid lines from the same GridLineInfo list the labels use, so each line
        /// meets its label. It does nothing when the base price is invalid or horizontal lines are
        /// turned off.
        /// </summary>
        private void DrawAlignedMainGridLines(DrawingContext dc, YAxis yAxis, Rect plotArea)
        {
            double basePrice = GetMainTrendAxisBasePrice();
            if (!IsValidTrendReferencePrice(basePrice) || !_gridRenderer.ShowHorizontalLines)
            {
                return;
            }

            List<GridLineInfo> gridLineInfos = yAxis.GetGridLineInfos(
                basePrice,
                _theme.RiseFill,
                _theme.FallFill,
                _theme.AxisLabelBrush,
                GetAdaptiveMainYAxisSideLineCount(),
                MainYAxisMinimumLabelSpacing);

            // The edges pass through the same fix_delta_value adjustment as each line's y, so the
            // near-edge test compares like with like.
            double top = ChartHelpers.fix_delta_value(plotArea.Top);
            double bottom = ChartHelpers.fix_delta_value(plotArea.Bottom);
            foreach (GridLineInfo gridLineInfo in gridLineInfos)
            {
                double y = ChartHelpers.fix_delta_value(yAxis.PriceToY(gridLineInfo.Price) + plotArea.Top);
                // Lines outside the plot, or within 0.1 of its top or bottom edge, are skipped.
                if (y < plotArea.Top || y > plotArea.Bottom || Math.Abs(y - top) < 0.1 || Math.Abs(y - bottom) < 0.1)
                {
                    continue;
                }

                dc.DrawLine(_theme.GridPen, new Point(plotArea.Left, y), new Point(plotArea.Right, y));
            }
        }

        /// <summary>
        /// The total label count grows with plot height and is kept between 3 and 9. A height of
        /// zero or less gives 3.
        /// </summary>
        private int GetAdaptiveMainYAxisTotalLabelCount()
        {
            double plotHeight = _plotArea.MainPlotArea.Height;
            if (plotHeight <= 0)
            {
                return 3;
            }

            // For example, a height of 300 with a spacing of 40 gives floor(7.5) + 1 = 8 labels.
            int rawCount = (int)Math.Floor(plotHeight / MainYAxisMinimumLabelSpacing) + 1;
            return Math.Clamp(rawCount, 3, 9);
        }

        private int GetAdaptiveMainYAxisSideLineCount()
        {
            // Integer division turns the total into lines per side, kept between 1 and 4. For
            // example, 8 labels give 3 per side, 3 labels give 1, and 9 labels give 4.
            return Math.Clamp((GetAdaptiveMainYAxisTotalLabelCount() - 1) / 2, 1, 4);
        }

        /// <summary>
        /// 右轴按基准价（最近交易日前收）把各刻度价格换算为涨跌百分比后绘制
        /// </summary>
        private void DrawRightAxisPercentLabels(
            DrawingContext dc,
            IReadOnlyList<GridLineInfo> gridLineInfos,
            Rect axisArea,
            Typeface typeface,
            double fontSize,
            Model.Security? security,
            double preClose)
        {
            // Without a valid reference price no percentage can be computed, so the colored price
            // labels are drawn instead.
            if (!IsValidTrendReferencePrice(preClose))
            {
                _axisRenderer.DrawYAxisRightColored(dc, _yPriceAxis, axisArea, gridLineInfos, typeface, fontSize, security);
                return;
            }

            double plotTop = axisArea.Top;
            foreach (GridLineInfo line in gridLineInfos)
            {
                // Grid lines without a label brush get a line but no text.
                if (line.LabelBrush == null)
                {
                    continue;
                }

                // PriceToY is treated as an offset from the top of the area, so the area's top is
                // added. Labels whose y is not finite or falls outside the axis area are dropped.
                double y = _yPriceAxis.PriceToY(line.Price) + plotTop;
                if (!double.IsFinite(y) || y < axisArea.Top || y > axisArea.Bottom)
                {
                    continue;
                }

                // Each price is shown as its change against preClose.
                string percentText = AxisRenderer.FormatPrice(line.Price, security, YAxisCoordinateType.Percent, preClose);
                FormattedText text = new FormattedText(
                    percentText,
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    fontSize,
                    line.LabelBrush);

                // Text with a width or height that is not finite is skipped so it cannot pass bad
                // coordinates to the drawing call.
                if (!double.IsFinite(text.Width) || !double.IsFinite(text.Height))
                {
                    continue;
                }

                double textY = GetAxisLabelTextY(y, text.Height, axisArea);
                // The label is right-aligned with 8 px of padding. If that puts it left of the
                // area, it moves to the left edge plus 8. If it then overflows the right edge, it
                // goes back to right alignment and may start left of the area.
                double x = axisArea.Right - text.Width - 8;
                if (x < axisArea.Left)
                {
                    x = axisArea.Left + 8;
                    if (x + text.Width > axisArea.Right)
                    {
                        x = axisArea.Right - text.Width - 8;
                    }
                }
                else if (x + text.Width > axisArea.Right)
                {
                    x = axisArea.Right - text.Width - 8;
                }

                if (!double.IsFinite(x) || !double.IsFinite(textY))
                {
                    continue;
                }

                dc.DrawText(text, new Point(x, textY));
            }
        }

        private void DrawLeftAxisPriceLabels(
            DrawingContext dc,
            IReadOnlyList<GridLineInfo> gridLineInfos,
            Rect axisArea,
            Typeface typeface,
            double fontSize,
            Model.Security? security)
        {
            double plotTop = axisArea.Top;
            foreach (GridLineInfo line in gridLineInfos)
            {
                if (line.LabelBrush == null)
                {
                    continue;
                }

                double y = _yPriceAxis.PriceToY(line.Price) + plotTop;
                if (!double.IsFinite(y) || y < axisArea.Top || y > axisArea.Bottom)
                {
                    continue;
                }

                // The left axis shows plain prices, using the Ordinary format.
                string priceText = AxisRenderer.FormatPrice(line.Price, security, YAxisCoordinateType.Ordinary, _yPriceAxis.PercentBasePrice);
                FormattedText text = new FormattedText(
                    priceText,
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    fontSize,
                    line.LabelBrush);

                if (!double.IsFinite(text.Width) || !double.IsFinite(text.Height))
                {
                    continue;
                }

                double textY = GetAxisLabelTextY(y, text.Height, axisArea);
                // The label is right-aligned with 4 px of padding and pushed to the left edge when
                // it is wider than the area.
                double x = axisArea.Right - text.Width - 4;
                if (x < axisArea.Left)
                {
                    x = axisArea.Left;
                }

                if (!double.IsFinite(x) || !double.IsFinite(textY))
                {
                    continue;
                }

                dc.DrawText(text, new Point(x, textY));
            }
        }

        /// <summary>
        /// Centers the label on the axis y and keeps it inside the area. For example, with the area
        /// spanning 0 to 200 and a text height of 14, y = 3 gives 0, and y = 198 gives 186.
        /// </summary>
        private static double GetAxisLabelTextY(double axisY, double textHeight, Rect axisArea)
        {
            double textY = axisY - textHeight / 2;
            if (textY < axisArea.Top)
            {
                return axisArea.Top;
            }

            double maxY = axisArea.Bottom - textHeight;
            return textY > maxY ? maxY : textY;
        }

        /// <summary>
        /// 将主图指标的数据范围纳入 Y 轴计算
        /// 同时更新 _yPriceAxis.MinPrice/MaxPrice，确保指标不被裁剪
        /// </summary>
        private void ExpandYAxisForMainIndicators(int startIndex, int count, double plotHeight)
        {
            // Only widens the price axis, never narrows it, and only for indicators that pass
            // ShouldIncludeMainIndicatorInPriceAxis and have a valid result. It does nothing
            // without indicators or when the count is zero or less.
            if (_mainIndicators.Count == 0 || count <= 0) return;

            double priceMin = _yPriceAxis.MinPrice;
            double priceMax = _yPriceAxis.MaxPrice;
            bool changed = false;

            foreach (KeyValuePair<string, (FormulaEngine engine, FormulaResult? result)> kv in _mainIndicators)
            {
                if (!ShouldIncludeMainIndicatorInPriceAxis(kv.Key)) continue;
                FormulaResult? result = kv.Value.result;
                if (result == null || !result.IsValid) continue;
                // Each indicator's range is taken over the same startIndex and count as the price
                // data. An indicator with no usable range adds nothing.
                if (!TryGetMainIndicatorPriceAxisRange(result, startIndex, count, out double vMin, out double vMax)) continue;

                if (vMin < priceMin) { priceMin = vMin; changed = true; }
                if (vMax > priceMax) { priceMax = vMax; changed = true; }
            }

            // The axis is reset, with 0.05 as the last argument, only when an indicator went past
            // the current minimum or maximum. Otherwise the existing range stays as it is.
            if (changed)
            {
                _yPriceAxis.SetRange(priceMin, priceMax, plotHeight, 0.05);
            }
        }

        #endregion
    }
}

/*
 * Converts between trade times, data indices and X positions in the main plot, builds the
 * time-axis labels, and sets the price Y axis for the three coordinate modes. To map a time or
 * index to X, the code tries a historical timeline axis first, then a trade timeline axis
 * (single-day, or per-day columns in multi-day mode), then proportional trade minutes, and finally
 * even spacing by index. Price-axis setup collects a min/max from main items, every multi-day item
 * and overlay prices scaled to the main price level, then passes them to _yPriceAxis. Multi-day
 * lookups share _dayIndexCache and _itemTimeToMultiDayIdx; the second is built only while it is
 * null.
 */
using Avalonia;
using GalvaRia.Business.TradeDayAndTimeManager;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.ServiceBase.MarketData;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.Widgets.Chart;

public partial class TrendDrawingControl
{
    /// <summary>
    /// Collects label times in a sorted set: the first span start, the last span stop, each span's
    /// stop unless the span is short, and regular ticks every stepMinutes inside each span. Returns
    /// false on a non-positive width or when no trade timeline is available.
    /// </summary>
    private bool TryBuildTimelineLabels(double plotWidth, Period period, out List<TimeLabel> labels)
    {
        labels = new List<TimeLabel>();
        if (plotWidth <= 0 || !TryGetTradeTimeline(out var timeSpans, out var timelineTradeMinutes))
            return false;

        // The sorted set keeps labels in time order and drops repeats, such as the last stop being
        // added again by the loop below.
        SortedSet<DateTime> timeSet = new SortedSet<DateTime>
        {
            timeSpans[0].start,
            timeSpans[timeSpans.Count - 1].stop,
        };

        if (timeSpans.Count == 1)
        {
            timeSet.Add(timeSpans[0].stop);
        }

        foreach (TradeDateSpan item in timeSpans)
        {
            // A span shorter than MinTrendAxisUnitMilliseconds gets no stop label when there are
            // more than two spans. If there are at least 3 pixels per trade minute, the second
            // span's start is labelled instead.
            if ((item.stop - item.start).TotalMilliseconds < MinTrendAxisUnitMilliseconds && timeSpans.Count > 2)
            {
                // 宽度过小且至少三小段交易时间
                // 它通常来自「考虑日线」场景下与上一段连续的盘前/开盘区间，继续标注首尾会和相邻刻度过近。
                if (plotWidth / timelineTradeMinutes >= 3 && timeSpans.Count > 1)
                {
                    timeSet.Add(timeSpans[1].start);
                }
                continue;
            }
            timeSet.Add(item.stop);
        }


        // Every span stop, including the stop of a short span that got no label, blocks regular
        // ticks that fall within half a step of it.
        List<DateTime> mustSeen = timeSpans.Select(item => item.stop).ToList();

        // Minutes per pixel are rounded and then doubled. For example, 240 trade minutes over 100
        // px gives 2.4, which rounds to 2 and doubles to 4, for a 120-minute step. With 480 px the
        // ratio is 0.5, which rounds to 0 (round-half-to-even), so the step falls back to 30
        // minutes below.
        double tryTime = Math.Round(timelineTradeMinutes / plotWidth) * 2;

        // Rejects a NaN or infinite step before it reaches the tick loop.
        if (double.IsNaN(tryTime) || double.IsInfinity(tryTime))
            return false;
        tryTime = tryTime == 0 ? 1 : tryTime;
        // The step is always a multiple of 30 minutes, and at least 30.
        double stepMinutes = tryTime * 30;
        

        foreach (TradeDateSpan item in timeSpans)
        {
            // The cursor starts at the whole hour of the span start. Trace for 9:30–11:30 with a
            // 30-minute step: 9:00 is 30 minutes early, which is more than 15, so it jumps to
            // 9:30. It then steps to 10:00, 10:30 and 11:00, adding each one. At 11:30 it is 0
            // minutes from a must-see stop, so the loop breaks.
            var cursor = new DateTime(item.start.Year, item.start.Month, item.start.Day, item.start.Hour, 0, 0);
            while (true)
            {
                if (cursor < item.start)
                {
                    // 偏移太多则直接跳到下一个tryTime时刻
                    if ((item.start - cursor).TotalMinutes > stepMinutes / 2)
                    {
                        cursor = cursor.AddMinutes(stepMinutes);
                        continue;
                    }
                }
                // Even when the cursor sits at or just before the span start, it advances one step
                // before any tick is added. So the span start is only labelled through the set's
                // initial entries.
                cursor = cursor.AddMinutes(stepMinutes);
                // The first cursor that falls outside the span, or too close to any span stop,
                // ends this span. No later ticks in the span are tried.
                if (item.start <= cursor && item.stop >= cursor && mustSeen.All(point => Math.Abs((point - cursor).TotalMinutes) > stepMinutes / 2))
                    timeSet.Add(cursor);
                else
                    break;

            }

        }
        // Each time is placed with GetPointX(DateTime), so label positions follow the same axis
        // fallbacks as the plotted data.
        labels = timeSet.Select(point => new TimeLabel(
                GetPointX(point),
                FormatTimeLabel(point, period),
                -1,
                false)
        ).ToList();
        return labels.Count > 0;
    }

    /// <summary>
    /// 根据当前数据和坐标模式配置左侧 Y 轴。
    /// <para>
    /// 历史价格线和分时价格线使用同一个价格范围和同一个图（Plot）区域，
    /// 因此这个方法决定的是主分图（Plot）区域内所有价格 Y 轴的统一价格到像素的映射关系。
    /// </para>
    /// </summary>
    private void ConfigurePriceAxis(IReadOnlyList<GalvaRia.Interface.Chart.TrendItem> items, double plotHeight, double preClose)
    {
        // Any coordinate type other than LimitUp or Full uses the ordinary axis. LimitUp reads
        // _dataSource.Items rather than the items argument.
        switch (_trendCoordType)
        {
            case GalvaRia.Interface.Chart.TrendCoordType.LimitUp:
                ConfigurePriceAxisLimitUp(plotHeight, preClose);
                break;
            case GalvaRia.Interface.Chart.TrendCoordType.Full:
                ConfigurePriceAxisFull(items, plotHeight);
                break;
            case GalvaRia.Interface.Chart.TrendCoordType.Ordinary:
            default:
                ConfigurePriceAxisOrdinary(items, plotHeight, preClose);
                break;
        }
    }

    /// <summary>
    /// In single-day mode the base price is PreClose. In multi-day mode it is the first date, in
    /// GetMultipleTrendDates order, whose stored pre-close is positive; if there is none, it falls
    /// back to PreClose.
    /// </summary>
    private double GetMainTrendAxisBasePrice()
    {
        if (!_dataSource.IsMultipleTrendMode)
        {
            return _dataSource.PreClose;
        }

        foreach (var day in _dataSource.GetMultipleTrendDates())
        {
            if (_dataSource.MultipleTrendPreCloses.TryGetValue(day, out var preClose) && preClose > 0)
            {
                return preClose;
            }
        }

        return _dataSource.PreClose;
    }

    /// <summary>
    /// 普通价格坐标：均价、价格及可见的叠加品价格统一压缩到同一个节点 Y 范围，
    /// 可见的叠加品价格先按对应比较基准转换到当前坐标的价格水平。
    /// </summary>
    private void ConfigurePriceAxisOrdinary(IReadOnlyList<GalvaRia.Interface.Chart.TrendItem> items, double plotHeight, double preClose)
    {
        // With no items, the axis spans ±2% of preClose (10 gives 9.8–10.2). If that band is below
        // 1e-10, ±1.0 is used instead. An invalid preClose gives a plain 0–1 range.
        if (items.Count == 0)
        {
            if (IsValidTrendReferencePrice(preClose))
            {
                var fallbackRange = Math.Abs(preClose) * 0.02;
                if (fallbackRange < 1e-10)
                    fallbackRange = 1.0;
                _yPriceAxis.SetTrendRange(preClose - fallbackRange, preClose + fallbackRange, plotHeight, GalvaRia.Interface.Chart.YAxisCoordinateType.Ordinary, basePrice: preClose);
            }
            else
                _yPriceAxis.SetRange(0, 1, plotHeight);
            return;
        }

        // The extreme seeds are replaced by the first price included.
        double min = double.MaxValue;
        double max = double.MinValue;
        // Average prices widen the range only when the average line can be drawn.
        bool includeAveragePrice = CanDrawAveragePriceLine();

        foreach (var item in items)
            IncludeTrendItemRange(item, ref min, ref max, includeAveragePrice);

        // In multi-day mode, every day's items widen the range in addition to items.
        if (_dataSource.IsMultipleTrendMode)
        {
            foreach (var kvp in _dataSource.MultipleTrendDays)
            {
                foreach (var item in kvp.Value)
                    IncludeTrendItemRange(item, ref min, ref max, includeAveragePrice);
            }
        }

        // Overlay prices are converted to the main price level before they widen the range.
        IncludeOverlayRangesForVisibleTrendDays(ref min, ref max, includeAveragePrice);

        _yPriceAxis.SetTrendRange(min, max, plotHeight, GalvaRia.Interface.Chart.YAxisCoordinateType.Ordinary, basePrice: preClose);
    }

    /// <summary>
    /// 涨跌停坐标：涨跌停价有效时，按价格、均价及可见叠加品价格的范围，
    /// 结合基准价和涨跌停价配置 Y 轴；涨跌停价无效时退回普通价格坐标。
    /// </summary>
    private void ConfigurePriceAxisLimitUp(double plotHeight, double basePrice)
    {
        double upperLimit = _dataSource.UpperLimit;
        double lowerLimit = _dataSource.LowerLimit;

        // The limit prices are passed to the axis together with the data range. They do not
        // replace it.
        if (IsValidLimitRange(upperLimit, lowerLimit))
        {
            double min = double.MaxValue;
            double max = double.MinValue;
            bool includeAveragePrice = CanDrawAveragePriceLine();

            foreach (var item in _dataSource.Items)
                IncludeTrendItemRange(item, ref min, ref max, includeAveragePrice);

            if (_dataSource.IsMultipleTrendMode)
            {
                foreach (var kvp in _dataSource.MultipleTrendDays)
                {
                    foreach (var item in kvp.Value)
                        IncludeTrendItemRange(item, ref min, ref max, includeAveragePrice);
                }
            }

            IncludeOverlayRangesForVisibleTrendDays(ref min, ref max, includeAveragePrice);

            _yPriceAxis.SetTrendRange(
                min,
                max,
                plotHeight,
                GalvaRia.Interface.Chart.YAxisCoordinateType.LimitUpDown,
                basePrice,
                upperLimit,
                lowerLimit);
            return;
        }

        // The fallback uses _dataSource.PreClose, not the basePrice argument.
        ConfigurePriceAxisOrdinary(_dataSource.Items, plotHeight, _dataSource.PreClose);
    }

    private static bool IsValidLimitRange(double upperLimit, double lowerLimit)
    {
        // NaN or infinite limits, and equal or inverted limits, all fail this check.
        return double.IsFinite(upperLimit) && double.IsFinite(lowerLimit) && upperLimit > lowerLimit;
    }

    /// <summary>
    /// 全屏坐标：以前一交易日收盘价为基准，将窗口内最低、最高价转换到当前坐标的涨跌幅比较区间。
    /// </summary>
    private void ConfigurePriceAxisFull(IReadOnlyList<GalvaRia.Interface.Chart.TrendItem> items, double plotHeight)
    {
        // An empty single-day chart gets a 0–1 range. In multi-day mode the method continues,
        // because the day lists may still hold data.
        if (items.Count == 0 && !_dataSource.IsMultipleTrendMode)
        {
            _yPriceAxis.SetTrendRange(0, 1, plotHeight, GalvaRia.Interface.Chart.YAxisCoordinateType.Full, _dataSource.PreClose);
            return;
        }

        double min = double.MaxValue;
        double max = double.MinValue;
        bool includeAveragePrice = CanDrawAveragePriceLine();

        foreach (var item in items)
            IncludeTrendItemRange(item, ref min, ref max, includeAveragePrice);

        if (_dataSource.IsMultipleTrendMode)
        {
            foreach (var kvp in _dataSource.MultipleTrendDays)
            {
                foreach (var item in kvp.Value)
                    IncludeTrendItemRange(item, ref min, ref max, includeAveragePrice);
            }
        }

        IncludeOverlayRangesForVisibleTrendDays(ref min, ref max, includeAveragePrice);

        // A flat range is widened to ±1% around max. For example, a constant 10 becomes 9.9–10.1.
        if (min >= max)
        {
            min = max * 0.99;
            max = max * 1.01;
        }

        _yPriceAxis.SetTrendRange(min, max, plotHeight, GalvaRia.Interface.Chart.YAxisCoordinateType.Full, _dataSource.PreClose);
    }

    /// <summary>
    /// Scales are computed once per call. They are looked up by overlay index, with 1.0 used when
    /// no scale exists at that index.
    /// </summary>
    private void IncludeOverlayRangesForVisibleTrendDays(ref double min, ref double max, bool includeAveragePrice)
    {
        if (_dataSource.Overlays.Count == 0)
            return;

        var scales = ComputeOverlayScales(_dataSource.Overlays);

        if (_dataSource.IsMultipleTrendMode)
        {
            var visibleDates = _dataSource.GetMultipleTrendDates();
            for (var overlayIndex = 0; overlayIndex < _dataSource.Overlays.Count; overlayIndex++)
            {
                var overlay = _dataSource.Overlays[overlayIndex];
                foreach (var date in visibleDates)
                {
                    // Overlay days are keyed by date part. Visible dates that the overlay has no
                    // data for add nothing.
                    if (!overlay.MultipleDays.TryGetValue(date.Date, out var overlayDayItems))
                        continue;

                    var scale = overlayIndex < scales.Length ? scales[overlayIndex] : 1.0;
                    // No main items are passed here, because in multi-day mode
                    // IncludeOverlayDayRange looks up the day's main items itself.
                    IncludeOverlayDayRange(overlayDayItems, date, scale, singleDayMainItems: null, ref min, ref max,
                        includeAveragePrice);
                }
            }

            return;
        }

        for (var overlayIndex = 0; overlayIndex < _dataSource.Overlays.Count; overlayIndex++)
        {
            var overlay = _dataSource.Overlays[overlayIndex];
            var scale = overlayIndex < scales.Length ? scales[overlayIndex] : 1.0;
            var overlayItems =
                TrendLineRenderer.SelectOverlayDayItems(overlay, _dataSource.CurrentTrendDate?.Date);
            // The date argument is only read in multi-day mode, so DateTime.MinValue here has no
            // effect.
            IncludeOverlayDayRange(overlayItems, _dataSource.CurrentTrendDate?.Date ?? DateTime.MinValue, scale,
                _dataSource.Items, ref min, ref max, includeAveragePrice);
        }
    }

    private void IncludeOverlayDayRange(
        IReadOnlyList<GalvaRia.Interface.Chart.TrendItem> overlayItems,
        DateTime date,
        double scale,
        IReadOnlyList<GalvaRia.Interface.Chart.TrendItem>? singleDayMainItems,
        ref double min,
        ref double max,
        bool includeAveragePrice)
    {
        var mainItemsForDay = singleDayMainItems;
        // In multi-day mode the passed list is replaced by the day's main items, or by null when
        // that day has none.
        if (_dataSource.IsMultipleTrendMode)
            _dataSource.MultipleTrendDays.TryGetValue(date.Date, out mainItemsForDay);

        // Without main items, every overlay item counts. Otherwise only points in segments aligned
        // to the main timeline count, so overlay prices at times the main line does not cover do
        // not stretch the axis.
        if (mainItemsForDay == null || mainItemsForDay.Count == 0)
        {
            foreach (var item in overlayItems)
                IncludeOverlayItemRange(item, scale, ref min, ref max, includeAveragePrice);
            return;
        }

        var segments =
            TrendLineRenderer.BuildOverlaySegmentsAlignedToMainTimeline(overlayItems, mainItemsForDay);
        foreach (var segment in segments)
        {
            foreach (var point in segment)
                IncludeOverlayItemRange(point.Item, scale, ref min, ref max, includeAveragePrice);
        }
    }

    private static void IncludeOverlayItemRange(
        GalvaRia.Interface.Chart.TrendItem item,
        double scale,
        ref double min,
        ref double max,
        bool includeAveragePrice)
    {
        // An invalid price also skips that item's average price.
        if (!IsValidPrice(item.Price))
            return;

        // The scale brings the overlay price to the main level. An overlay at 20 with scale 0.5
        // counts as 10.
        IncludePrice(item.Price * scale, ref min, ref max);
        if (includeAveragePrice && IsValidPrice(item.AveragePrice))
        {
            IncludePrice(item.AveragePrice * scale, ref min, ref max);
        }
    }

    /// <summary>
    /// 计算当前时间轴中相邻两个时间点之间的横向宽度。
    /// 为保证光标滚动时线、柱、标签仍沿用同一横向比例，光标分支也使用该方法。
    /// </summary>
    private double GetPointStepWidth()
    {
        double width = _plotArea.MainPlotArea.Width > 0
            ? _plotArea.MainPlotArea.Width
            : Math.Max(0, Bounds.Width - _plotArea.LeftAxisWidth - _plotArea.RightAxisWidth);

        // Each available axis divides the width by its gap count. For example, 241 points over 480
        // px gives 2 px.
        if (IsHistoricalMode && TryBuildHistoricalTimelineAxis(out var historicalTimeline) && historicalTimeline.Points.Count > 1)
            return width / (historicalTimeline.Points.Count - 1);

        if (TryGetTradeTimeline(out _, out var totalTradeMinutes))
        {
            if (TryBuildTradeTimelineAxis(out var timeAxis) && timeAxis.Points.Count > 1)
                return width / (timeAxis.Points.Count - 1);

            // When a timeline exists but no axis could be built, the step is pixels per trade
            // minute.
            return width / Math.Max(1, totalTradeMinutes);
        }

        // Without a timeline, a single item or none gets the whole width as its step.
        if (_dataSource.Count <= 1)
            return width;

        return width / (_dataSource.Count - 1);
    }

    private double GetFormulaBarWidth()
    {
        double stepWidth = GetPointStepWidth();
        // A bar is 60% of the step, clamped to 1–6 px. A step of 2 gives 1.2, a step of 20 gives
        // 6, and a step of 1 gives 1.
        return Math.Max(1, Math.Min(6, stepWidth * 0.6));
    }

    /// <summary>
    /// 返回一个索引点所在主 Plot 区域中的 X 坐标。
    /// <para>
    /// 分时折叠横坐标模式不改变右侧时间坐标和价格 Y 轴的轴宽。
    /// 因此该方法仍基于 `MainPlotArea.Width` 计算；如果主 Plot 区域尚未布局完成，
    /// 则回退到当前控件宽度减去固定左右轴宽度。
    /// </para>
    /// </summary>
    private double GetPointX(int index)
    {
        // Before any data arrives in single-day mode, the index is clamped onto the trade timeline
        // axis, so cursor and label positions already exist.
        if (_dataSource.Count == 0 && !_dataSource.IsMultipleTrendMode &&
            TryBuildTradeTimelineAxis(out var zeroTimeline) && zeroTimeline.Points.Count > 0)
            return GetPointXByTimelineIndex(
                Math.Clamp(index, 0, zeroTimeline.Points.Count - 1),
                GetMainPlotWidth(),
                zeroTimeline.Points.Count);

        var item = _dataSource[index];
        if (item != null)
        {
            // In historical mode, the item's time is looked up on the historical axis. If it is
            // not found there, the trade-timeline branches below apply.
            if (IsHistoricalMode && TryBuildHistoricalTimelineAxis(out var historicalTimeline)
                                 && TryGetHistoricalTimelineIndex(item.Time, historicalTimeline,
                                     out var historicalTimelineIndex))
                return GetPointXByTimelineIndex(
                    historicalTimelineIndex,
                    GetMainPlotWidth(),
                    historicalTimeline.Points.Count);

            // With a trade timeline, a single-day item is placed by its time. A multi-day item
            // goes through GetPointXByTime, which also picks the item's day column.
            if (TryGetTradeTimeline(out _, out _))
            {
                if (!_dataSource.IsMultipleTrendMode)
                    return GetPointX(item.Time);

                return GetPointXByTime(item.Time);
            }

            double width = GetMainPlotWidth();
            // Without a timeline, items are spaced evenly and a single item is centred.
            return _dataSource.Count <= 1 ? width / 2 : index * (width / (_dataSource.Count - 1));
        }

        // This centre uses MainPlotArea.Width directly, without the fallback to the control
        // bounds.
        if (_dataSource.Count <= 1)
            return _plotArea.MainPlotArea.Width / 2;

        // 光标模式下 index 可能超出数据范围，需要按线性延伸计算
        if (TryGetTradeTimeline(out _, out _))
        {
            bool isMulti = _dataSource.IsMultipleTrendMode;
            // Past the end, the position moves on from the last item by whole steps. With 100
            // items, index 105 and a 2 px step, the result is the last item's X + 10.
            if (index >= _dataSource.Count)
            {
                // 向右延伸：基于最后一个真实数据点
                var lastItem = _dataSource[_dataSource.Count - 1];
                if (lastItem != null)
                    return (isMulti ? GetPointXByTime(lastItem.Time) : GetPointX(lastItem.Time)) +
                           (index - (_dataSource.Count - 1)) * GetPointStepWidth();
            }
            else if (index < 0)
            {
                // 向左延伸：基于第一个真实数据点
                var firstItem = _dataSource[0];
                if (firstItem != null)
                    return (isMulti ? GetPointXByTime(firstItem.Time) : GetPointX(firstItem.Time)) +
                           index * GetPointStepWidth();
            }
        }

        // 兜底：简单线性延伸
        return index * GetPointStepWidth();
    }

    /// <summary>
    /// Returns one scale per overlay, in the same order as the overlays. Multi-day mode compares
    /// overlay pre-closes with main pre-closes across the visible dates. Single-day mode uses the
    /// main PreClose, the current trend date and that day's items.
    /// </summary>
    private double[] ComputeOverlayScales(IReadOnlyList<TrendDataSource.OverlayTrendData> overlays)
    {
        var scales = new double[overlays.Count];
        bool isMulti = _dataSource.IsMultipleTrendMode;
        for (int i = 0; i < overlays.Count; i++)
        {
            if (isMulti)
            {
                scales[i] = OverlayScaleCalculator.ComputeMultiDayScale(
                    overlays[i].PreCloses,
                    _dataSource.GetMultipleTrendDates(),
                    _dataSource.MultipleTrendPreCloses);
            }
            else
            {
                var overlay = overlays[i];
                var overlayDayItems = TrendLineRenderer.SelectOverlayDayItems(overlay,
                    _dataSource.CurrentTrendDate?.Date);
                scales[i] = OverlayScaleCalculator.ComputeSingleDayScale(
                    _dataSource.PreClose,
                    overlays[i].PreCloses,
                    _dataSource.CurrentTrendDate?.Date,
                    _dataSource.Items,
                    overlayDayItems);
            }
        }

        return scales;
    }

    /// <summary>
    /// 选取单日叠加 <c>PreClose</c> 之缩放因子（委托给 <see cref="OverlayScaleCalculator.ComputeSingleDayScale"/>）。
    /// </summary>
    internal static double ResolveSingleDayOverlayScale(
        double mainPreClose,
        IReadOnlyDictionary<DateTime, double> overlayPreCloses,
        DateTime? currentTrendDate,
        IReadOnlyList<GalvaRia.Interface.Chart.TrendItem> mainItems,
        IReadOnlyList<GalvaRia.Interface.Chart.TrendItem> overlayItems)
    {
        return OverlayScaleCalculator.ComputeSingleDayScale(
            mainPreClose,
            overlayPreCloses,
            currentTrendDate,
            mainItems,
            overlayItems);
    }

    /// <summary>
    /// Returns one span list per overlay, at the same index as the overlay. An overlay whose
    /// security yields no trade spans gets an empty array.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<TradeDateSpan>> GetOverlayTradeTimeSpans(
        IReadOnlyList<TrendDataSource.OverlayTrendData> overlays)
    {
        var spans = new IReadOnlyList<TradeDateSpan>[overlays.Count];
        for (var i = 0; i < overlays.Count; i++)
        {
            var timeline = SecurityTradeTimeManager.GetCurrentSecurityTradeTime(overlays[i].Security, 0);
            spans[i] = timeline.Count > 0 ? timeline : Array.Empty<TradeDateSpan>();
        }

        return spans;
    }

    /// <summary>
    /// The order is: historical axis index, then trade timeline axis index, then proportional trade
    /// minutes, then linear time between the first and last items.
    /// </summary>
    private double GetPointX(DateTime time)
    {
        double width = GetMainPlotWidth();

        if (IsHistoricalMode && TryBuildHistoricalTimelineAxis(out var historicalTimeline)
                             && TryGetHistoricalTimelineIndex(time, historicalTimeline, out var historicalIndex))
            return GetPointXByTimelineIndex(historicalIndex, width, historicalTimeline.Points.Count);

        if (TryGetTradeTimeline(out var tradeTimeSpans, out var totalTradeMinutes))
        {
            if (TryBuildTradeTimelineAxis(out var timeAxis) && TryGetTimelineIndex(time, timeAxis, out var timelineIndex))
                return GetPointXByTimelineIndex(timelineIndex, width, timeAxis.Points.Count);

            // A time that is not on the axis, or an axis that was not built, is placed by elapsed
            // trade minutes over total trade minutes.
            return GetPointXByTimeOfDay(time, width, tradeTimeSpans, totalTradeMinutes);
        }

        if (_dataSource.Count <= 1)
            return width / 2;

        // 取单日首尾成交价时间作为线性映射端点。
        var first = _dataSource[0];
        var last = _dataSource[_dataSource.Count - 1];
        // For example, with a first item at 9:30, a last item at 11:30, time 10:30 and width 400,
        // the result is 0.5 × 400 = 200. Times outside that range are clamped to the edges.
        if (first != null && last != null && last.Time > first.Time)
            return Math.Clamp((time - first.Time).TotalMilliseconds / (last.Time - first.Time).TotalMilliseconds * width, 0, width);

        return width / 2;
    }

    /// <summary>
    /// 计算某时间在分时横坐标上的 X 位置。
    /// 多日分时时按交易日命中对应的列宽，单日分时时退化为一条连续交易时间线。
    /// </summary>
    private double GetPointXByTime(DateTime time)
    {
        // The day is resolved in this order: exact item time, the trade date of the time, the
        // current trend date, and finally the nearest visible date. Single-day mode, or no
        // timeline, uses GetPointX(time).
        if (_dataSource.IsMultipleTrendMode
            && TryGetTradeTimeline(out var tradeTimeSpans, out var totalTradeMinutes))
        {
            var dates = _dataSource.GetMultipleTrendDates();
            int daysCount = dates.Count;
            if (daysCount > 0)
            {
                // 缓存日期索引，仅在集合变化时重建
                if (_dayIndexCache == null || _dayIndexCache.Count != daysCount)
                {
                    _dayIndexCache = new System.Collections.Generic.Dictionary<DateTime, int>(daysCount);
                    for (int j = 0; j < daysCount; j++)
                        _dayIndexCache[NormalizeKind(dates[j])] = j;
                }

                double width = GetMainPlotWidth();

                // 维护 trend time -> dayIdx 反向索引，避免每个点都重新扫描各交易日的子列表。
                int idx;
                // Maps each item time to its day position. For a repeated time, the first day
                // keeps it, and dates missing from MultipleTrendDays are skipped.
                if (_itemTimeToMultiDayIdx == null)
                {
                    var rev = new System.Collections.Generic.Dictionary<DateTime, int>();
                    for (int j = 0; j < daysCount; j++)
                    {
                        if (!_dataSource.MultipleTrendDays.TryGetValue(dates[j], out var dayItems)) continue;
                        foreach (var t in dayItems)
                            rev.TryAdd(t.Time, j);
                    }

                    _itemTimeToMultiDayIdx = rev;
                }

                if (_itemTimeToMultiDayIdx.TryGetValue(time, out var dayIdx))
                    return GetMultiDayPointX(dayIdx, daysCount, width, time, tradeTimeSpans, totalTradeMinutes);

                var normalized = ResolveTradeDate(time);

                if (_dayIndexCache.TryGetValue(normalized, out dayIdx))
                    return GetMultiDayPointX(dayIdx, daysCount, width, time, tradeTimeSpans, totalTradeMinutes);

                var currentDate = _dataSource.CurrentTrendDate.HasValue
                    ? NormalizeKind(_dataSource.CurrentTrendDate.Value)
                    : normalized;
                
                if (_dayIndexCache.TryGetValue(currentDate, out dayIdx))
                    return GetMultiDayPointX(dayIdx, daysCount, width, time, tradeTimeSpans, totalTradeMinutes);

                // Ties keep the earlier index because of the strict comparison. For dates on the
                // 3rd, 4th and 7th with a target of the 6th, the distances are 3, 2 and 1 days, so
                // index 2 is chosen.
                int fallbackIndex = 0;
                long minDiff = long.MaxValue;
                for (int j = 0; j < daysCount; j++)
                {
                    var diff = dates[j].Date - normalized;
                    var absDate = Math.Abs(diff.Ticks);
                    if (absDate < minDiff)
                    {
                        minDiff = absDate;
                        fallbackIndex = j;
                    }
                }

                return GetMultiDayPointX(
                    fallbackIndex,
                    daysCount,
                    width,
                    time,
                    tradeTimeSpans,
                    totalTradeMinutes);
            }
        }

        return GetPointX(time);
    }

    private DateTime ResolveTradeDate(DateTime time)
    {
        // Without a usable security, the calendar date is used. Otherwise the trade date for the
        // trend period is used.
        if (_dataSource.Security == null || Security.IsNullOrBad(_dataSource.Security))
            return NormalizeKind(time.Date);

        return NormalizeKind(TradeDayAndTimeManager.GetInstance()
            .GetTradeDate(_dataSource.Security, time, Periods.trend).Date);
    }

    private static DateTime NormalizeKind(DateTime dt)
    {
        // Only Utc or Local values are cut to their date and relabelled as Unspecified. An
        // Unspecified value comes back unchanged, including its time of day.
        if (dt.Kind == DateTimeKind.Unspecified)
            return dt;
        return new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0, DateTimeKind.Unspecified);
    }

    /// <summary>
    /// 返回指定交易日（多日分时）在主 Plot 横坐标上的开始 X 位置。
    /// 标签/水平线对齐不能再简单使用 <c>dayIndex / daysCount * width</c>，
    /// 必须落在该交易日实际占有的列开头。
    /// </summary>
    private double GetMultiDayDateStartX(int dayIndex, double plotWidth)
    {
        var dates = _dataSource.GetMultipleTrendDates();
        // An out-of-range day index starts at 0.
        if (dayIndex < 0 || dayIndex >= dates.Count)
            return 0;

        // The start is preferably the X of the day's first item on the multi-day axis.
        if (_dataSource.MultipleTrendDays.TryGetValue(dates[dayIndex], out var items) &&
            items.Count > 0 &&
            TryBuildMultiDayTimelineAxis(out var multiDayTimeline) &&
            TryGetMultiDayTimelineIndex(items[0].Time, multiDayTimeline, out var timelineIndex))
            return GetPointXByTimelineIndex(timelineIndex, plotWidth, multiDayTimeline.Points.Count);

        // Otherwise the columns are equal. With 4 days over 800 px, day 2 starts at 400. A single
        // date starts at 0.
        if (dates.Count > 1)
        {
            return plotWidth * dayIndex / dates.Count;
        }

        return 0;
    }

    private double GetMultiDayPointX(
        int dayIdx,
        int daysCount,
        double plotWidth,
        DateTime time,
        IReadOnlyList<TradeDateSpan> tradeTimeSpans,
        double totalTradeMinutes)
    {
        if (TryBuildMultiDayTimelineAxis(out var multiDayTimeline)
            && TryGetMultiDayTimelineIndex(time, multiDayTimeline, out var timelineIndex))
            return GetPointXByTimelineIndex(timelineIndex, plotWidth, multiDayTimeline.Points.Count);

        double dayWidth = plotWidth / Math.Max(1, daysCount);

        // Places the time inside an equal day column using the single-day axis. For example, 3
        // days over 900 px, day 1 and point 120 of 241 give 300 + 300 × 120/240 = 450.
        if (TryBuildTradeTimelineAxis(out var timeAxis) && TryGetTimelineIndex(time, timeAxis, out var fallbackTimelineIndex)
            && timeAxis.Points.Count > 1)
            return dayIdx * dayWidth + dayWidth * fallbackTimelineIndex / (timeAxis.Points.Count - 1);

        return ComputeMultiDayXFallback(dayIdx, daysCount, plotWidth, time, tradeTimeSpans, totalTradeMinutes);
    }

    private static double ComputeMultiDayXFallback(
        int dayIdx, int daysCount, double plotWidth,
        DateTime time, IReadOnlyList<TradeDateSpan> tradeTimeSpans,
        double totalTradeMinutes)
    {
        // Needs a non-zero daysCount and totalTradeMinutes. For example, day 2 of 4 over 800 px,
        // with 60 of 240 minutes elapsed, gives 400 + 0.25 × 200 = 450.
        double dayWidth = plotWidth / daysCount;
        double elapsed = GetElapsedTradeMinutesForTimeline(time, tradeTimeSpans, totalTradeMinutes);
        return dayIdx * dayWidth + (elapsed / totalTradeMinutes * dayWidth);
    }

    /// <summary>
    /// 鼠标在分图横坐标上的 X 位置反算为时间。
    /// 多日场景需要把 X 先折叠到对应交易日的时间列，再转换为该交易日内的时间点。
    /// </summary>
    private DateTime GetTimeFromLocalX(double localX)
    {
        double width = GetMainPlotWidth();
        // Clamping keeps a cursor outside the plot on the first or last time.
        localX = Math.Clamp(localX, 0, width);

        if (IsHistoricalMode && TryBuildHistoricalTimelineAxis(out var historicalTimeline) &&
            historicalTimeline.Points.Count > 0)
        {
            var index = GetTimelineIndexFromLocalX(localX, width, historicalTimeline.Points.Count);
            return historicalTimeline.Points[index];
        }

        if (!TryGetTradeTimeline(out var timeSpans, out var totalTradeMinutes))
        {
            var index = Math.Clamp(GetIndexFromLocalX(localX), 0, Math.Max(0, _dataSource.Count - 1));
            // Without a timeline, the X is converted to a data index. A missing item gives
            // DateTime.MinValue.
            return _dataSource[index]?.Time ?? DateTime.MinValue;
        }

        if (_dataSource.IsMultipleTrendMode)
        {
            var dates = _dataSource.GetMultipleTrendDates();
            int daysCount = dates.Count;
            if (daysCount <= 0)
                return DateTime.MinValue;

            if (TryBuildMultiDayTimelineAxis(out var multiDayTimeline) && multiDayTimeline.Points.Count > 0)
                return GetTimelineTimeFromLocalX(localX, width, multiDayTimeline.Points);

            // For example, width 800 with 4 days and localX 500 gives day 2 and 100/200 × 240 =
            // 120 trade minutes into that day.
            double dayWidth = width / daysCount;
            // The clamp keeps localX equal to the width in the last column (800/200 = 4 becomes
            // 3).
            int dayIdx = Math.Clamp((int)(localX / dayWidth), 0, daysCount - 1);
            double minutesInDay = Math.Clamp((localX - dayIdx * dayWidth) / dayWidth * totalTradeMinutes, 0,
                totalTradeMinutes);
            var baseDate = dates[dayIdx];
            return TimeFromElapsedTradeMinutes(minutesInDay, timeSpans, totalTradeMinutes, baseDate.Date,
                useTimeOfDayOnly: true);
        }

        if (TryBuildTradeTimelineAxis(out var timeAxis) && timeAxis.Points.Count > 0)
        {
            var index = GetTimelineIndexFromLocalX(localX, width, timeAxis.Points.Count);
            return timeAxis.Points[index];
        }

        // Minutes are counted across the continuous timeline from the first span's start, and each
        // span keeps its own date.
        double totalMinutes = localX * totalTradeMinutes / width;
        return TimeFromElapsedTradeMinutes(totalMinutes, timeSpans, totalTradeMinutes, timeSpans[0].start.Date,
            useTimeOfDayOnly: false);
    }

    private static DateTime TimeFromElapsedTradeMinutes(
        double elapsedMinutes,
        IReadOnlyList<TradeDateSpan> spans,
        double totalTradeMinutes,
        DateTime baseDate,
        bool useTimeOfDayOnly)
    {
        // Walks the spans while adding up their lengths; a span with a negative length counts as
        // 0. For spans 9:30–11:30 and 13:00–15:00, 150 minutes gives 13:30, and exactly 120 gives
        // 11:30 rather than 13:00. The span list must not be empty, because the final return reads
        // its last span.
        elapsedMinutes = Math.Clamp(elapsedMinutes, 0, totalTradeMinutes);
        double accumulated = 0;

        foreach (var span in spans)
        {
            double spanMinutes = Math.Max(0, (span.stop - span.start).TotalMinutes);
            if (elapsedMinutes <= accumulated + spanMinutes)
            {
                double minutesInSpan = elapsedMinutes - accumulated;
                // With useTimeOfDayOnly, the span's time of day is moved onto baseDate. Otherwise
                // the span's own date is kept.
                return useTimeOfDayOnly
                    ? baseDate.Date + span.start.TimeOfDay + TimeSpan.FromMinutes(minutesInSpan)
                    : span.start + TimeSpan.FromMinutes(minutesInSpan);
            }

            accumulated += spanMinutes;
        }

        return useTimeOfDayOnly
            ? baseDate.Date + spans[spans.Count - 1].stop.TimeOfDay
            : spans[spans.Count - 1].stop;
    }

    /// <summary>
    /// 当前分时图中真正用于绘制数据的横坐标宽度。
    /// 在分时坐标轴折叠模式下它等于主 Plot 区域宽度。
    /// </summary>
    private double GetMainPlotWidth()
    {
        // Same width rule as GetPointStepWidth. Before layout, it is the control bounds minus both
        // axis widths, and never below 0.
        return _plotArea.MainPlotArea.Width > 0
            ? _plotArea.MainPlotArea.Width
            : Math.Max(0, Bounds.Width - _plotArea.LeftAxisWidth - _plotArea.RightAxisWidth);
    }
}

/*
 * Converts between x positions on the trend chart's main plot, indexes into the trend data and
 * minute-level timeline times, and adds a few price-range and average-price-line helpers. It
 * builds three kinds of time axis. The single-day axis lists every minute of the security's
 * current trade spans. The historical axis uses the data's own times trimmed to the minute, paired
 * with session spans rewritten onto the history date. The multi-day axis merges all days' data
 * minutes with the current day's trade minutes. Each axis is stored in a cache field on first
 * success and returned from there afterwards. Clicks resolve to data indexes through
 * GetIndexFromLocalX, while hover snaps to axis points through TryResolveMouseTimelinePoint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using GalvaRia.Business.TradeDayAndTimeManager;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Widgets.Chart;

public partial class TrendDrawingControl : ChartDrawingControlBase
{
    /// <summary>
    /// 将左键点击的 X 坐标转换为最近的趋势数据索引。
    /// 单日分时使用真实交易时间轴，历史查询使用数据点时间映射，避免点击跳点。
    /// </summary>
    private int GetIndexFromLocalX(double localX)
    {
        // The cases are tried in order: an empty single-day series, one or no points, the
        // historical axis, the trade-span timeline and finally an even point step.
        var plotWidth = GetMainPlotWidth();

        // With no data yet, a click still maps onto the full single-day trade axis, so the index
        // can point at a minute that has no data.
        if (_dataSource.Count == 0 && !_dataSource.IsMultipleTrendMode && TryBuildTradeTimelineAxis(out var emptyTimelineAxis) && emptyTimelineAxis.Points.Count > 0)
        {
            localX = Math.Clamp(localX, 0, plotWidth);
            return GetTimelineIndexFromLocalX(localX, plotWidth, emptyTimelineAxis.Points.Count);
        }

        if (_dataSource.Count <= 1)
        {
            return 0;
        }

        localX = Math.Clamp(localX, 0, plotWidth);

        // In historical mode the search always measures against data-point x positions; building
        // the axis only confirms there are usable times.
        if (IsHistoricalMode && TryBuildHistoricalTimelineAxis(out var timelineAxis) && timelineAxis.Points.Count > 0)
        {
            return FindNearestIndexByHistoricalTimelineX(localX, plotWidth);
        }

        // Reached only outside historical mode, because TryGetTradeTimeline fails in historical
        // mode; on success the total is positive, which the divisions further down rely on.
        if (TryGetTradeTimeline(out var tradeTimeSpans, out var totalTradeMinutes))
        {
            return FindNearestIndexByTimelineX(localX, plotWidth, tradeTimeSpans, totalTradeMinutes);
        }

        var pointStepWidth = GetPointStepWidth();
        if (pointStepWidth <= 0)
        {
            return 0;
        }

        // Fallback for even spacing: with a step of 10 and localX 25, 2.5 rounds away from zero to
        // index 3.
        return (int)Math.Round(localX / pointStepWidth, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Binary search over data x positions, which assumes the x values do not decrease as the index
    /// rises; clicks past either end are extrapolated to indexes outside the data range.
    /// </summary>
    private int FindNearestIndexByTimelineX(double localX, double plotWidth, TradeTimeSpanCollection tradeTimeSpans, double totalTradeMinutes)
    {
        var dataPointCount = _dataSource.Count;
        if (dataPointCount <= 1)
        {
            return 0;
        }

        // Multi-day mode places points with GetPointXByTime, and the other modes place them by
        // elapsed trade minutes.
        Func<DateTime, double> getTimelineX = _dataSource.IsMultipleTrendMode
            ? time => GetPointXByTime(time)
            : time => GetPointX(time, plotWidth, tradeTimeSpans, totalTradeMinutes);

        // Whenever the single-day axis builds, the linear scan is used instead, so the binary
        // search only runs in multi-day mode or when no single-day axis is available.
        if (!_dataSource.IsMultipleTrendMode && TryBuildTradeTimelineAxis(out _))
        {
            return FindNearestIndexByTimelineXLinear(localX, plotWidth, tradeTimeSpans, totalTradeMinutes);
        }

        var low = 0;
        var high = dataPointCount - 1;

        while (low <= high)
        {
            var mid = low + ((high - low) / 2);
            var midItem = _dataSource[mid];
            if (midItem == null)
            {
                // A null item breaks the ordering the search depends on, so the linear scan is
                // used instead, since it skips nulls.
                return FindNearestIndexByTimelineXLinear(localX, plotWidth, tradeTimeSpans, totalTradeMinutes);
            }

            var midTimelineX = getTimelineX(midItem.Time);
            if (midTimelineX < localX)
            {
                low = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }

        if (low >= dataPointCount)
        {
            var lastItem = _dataSource[dataPointCount - 1];
            if (lastItem != null)
            {
                var lastTimelineX = getTimelineX(lastItem.Time);
                // averageStepX is pixels per trade minute; a 240-wide plot with 240 trade minutes
                // gives 1, so a click 10 px right of the last point returns count - 1 + 10.
                var averageStepX = plotWidth / Math.Max(1, totalTradeMinutes);
                var extraSteps = (int)Math.Round((localX - lastTimelineX) / averageStepX, MidpointRounding.AwayFromZero);
                // Past the last point the result is always at least one beyond the final data
                // index.
                return dataPointCount - 1 + Math.Max(1, extraSteps);
            }

            return dataPointCount - 1;
        }

        if (high < 0)
        {
            var firstItem = _dataSource[0];
            if (firstItem != null)
            {
                var firstTimelineX = getTimelineX(firstItem.Time);
                var averageStepX = plotWidth / Math.Max(1, totalTradeMinutes);
                var extraSteps = (int)Math.Round((firstTimelineX - localX) / averageStepX, MidpointRounding.AwayFromZero);
                // The mirror case before the first point returns a negative index of at least -1.
                return -Math.Max(1, extraSteps);
            }

            return 0;
        }

        // After the loop low is high + 1: the point at high lies left of localX and the one at low
        // lies at or right of it.
        var leftIndex = Math.Clamp(low, 0, dataPointCount - 1);
        var rightIndex = Math.Clamp(high, 0, dataPointCount - 1);
        // The item named leftItem comes from high, the earlier neighbour, and rightItem comes from
        // low.
        var leftItem = _dataSource[rightIndex];
        var rightItem = _dataSource[leftIndex];
        if (leftItem == null)
        {
            return leftIndex;
        }

        if (rightItem == null)
        {
            return rightIndex;
        }

        var leftDistance = Math.Abs(getTimelineX(leftItem.Time) - localX);
        var rightDistance = Math.Abs(getTimelineX(rightItem.Time) - localX);
        // The nearer neighbour wins, and a tie goes to the earlier point at high.
        return leftDistance <= rightDistance ? rightIndex : leftIndex;
    }

    /// <summary>
    /// Scans every item and keeps the first one with the smallest distance, since the comparison is
    /// strict; if every item is null the result is 0.
    /// </summary>
    private int FindNearestIndexByTimelineXLinear(double localX, double plotWidth, TradeTimeSpanCollection tradeTimeSpans, double totalTradeMinutes)
    {
        var bestIndex = 0;
        var bestDistance = double.MaxValue;
        var isMultipleTrendMode = _dataSource.IsMultipleTrendMode;

        for (var index = 0; index < _dataSource.Count; index++)
        {
            var trendItem = _dataSource[index];
            if (trendItem == null)
            {
                continue;
            }

            var timelineX = isMultipleTrendMode
                ? GetPointXByTime(trendItem.Time)
                : GetPointX(trendItem.Time, plotWidth, tradeTimeSpans, totalTradeMinutes);
            var distance = Math.Abs(timelineX - localX);
            if (distance >= bestDistance)
            {
                continue;
            }

            bestDistance = distance;
            bestIndex = index;
        }

        return bestIndex;
    }

    /// <summary>
    /// Like the trade-timeline search, but a click outside the data clamps to the first or last
    /// index instead of extrapolating.
    /// </summary>
    private int FindNearestIndexByHistoricalTimelineX(double localX, double plotWidth)
    {
        var dataPointCount = _dataSource.Count;
        if (dataPointCount <= 1)
        {
            return 0;
        }

        var low = 0;
        var high = dataPointCount - 1;

        while (low <= high)
        {
            var mid = low + ((high - low) / 2);
            var midItem = _dataSource[mid];
            if (midItem == null)
            {
                // A null midpoint ends the search with low and high where they stood, and the
                // nearest-neighbour check below runs from those bounds.
                break;
            }

            // Uses the single-argument GetPointX for historical x positions.
            var midTimelineX = GetPointX(midItem.Time);
            if (midTimelineX < localX)
            {
                low = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }

        if (low >= dataPointCount)
        {
            return dataPointCount - 1;
        }

        if (high < 0)
        {
            return 0;
        }

        var leftIndex = Math.Clamp(low, 0, dataPointCount - 1);
        var rightIndex = Math.Clamp(high, 0, dataPointCount - 1);
        var leftItem = _dataSource[rightIndex];
        var rightItem = _dataSource[leftIndex];
        if (leftItem == null)
        {
            return leftIndex;
        }

        if (rightItem == null)
        {
            return rightIndex;
        }

        var leftDistance = Math.Abs(GetPointX(leftItem.Time) - localX);
        var rightDistance = Math.Abs(GetPointX(rightItem.Time) - localX);
        return leftDistance <= rightDistance ? rightIndex : leftIndex;
    }

    /// <summary>
    /// 将全局鼠标坐标吸附到最近的同一时间轴刻度，避免工具提示主日期和副日期错位。
    /// </summary>
    private bool TryResolveMouseTimelinePoint(double localX, out DateTime timelineTime, out double snappedLocalX)
    {
        timelineTime = DateTime.MinValue;
        // snappedLocalX keeps the raw x when no axis point can be resolved.
        snappedLocalX = localX;

        if (!TryBuildInteractionTimelineAxis(out var timelineAxis) || timelineAxis.Points.Count == 0)
        {
            return false;
        }

        var plotWidth = GetMainPlotWidth();
        // The mouse uses equal-width buckets per axis point, while the snapped x uses endpoint
        // spacing. With width 100 and 5 points, x 30 falls in bucket 1 and snaps to x 25.
        var timelineIndex = GetTimelineIndexFromMouseX(localX, plotWidth, timelineAxis.Points.Count);
        if (timelineIndex < 0)
        {
            return false;
        }

        timelineTime = timelineAxis.Points[timelineIndex];
        snappedLocalX = GetPointXByTimelineIndex(timelineIndex, plotWidth, timelineAxis.Points.Count);
        return true;
    }

    private bool TryBuildInteractionTimelineAxis(out TrendTimelineAxis timelineAxis)
    {
        // Multi-day mode is not checked here, so hover resolves against the historical axis in
        // historical mode and against the trade axis otherwise.
        return !IsHistoricalMode ? TryBuildTradeTimelineAxis(out timelineAxis) : TryBuildHistoricalTimelineAxis(out timelineAxis);
    }

    private bool TryGetTradeTimeline(out TradeTimeSpanCollection tradeTimeSpans, out double totalTradeMinutes)
    {
        // The outputs are preset to an empty collection and zero, so callers get defined values
        // even when the method fails.
        tradeTimeSpans = new TradeTimeSpanCollection(Array.Empty<string>());
        totalTradeMinutes = 0;

        if (IsHistoricalMode)
        {
            return false;
        }

        if (_dataSource.Security == null || Security.IsNullOrBad(_dataSource.Security))
        {
            return false;
        }

        // The trade spans come from the current-session lookup with 0 as its second argument.
        tradeTimeSpans = SecurityTradeTimeManager.GetCurrentSecurityTradeTime(_dataSource.Security, 0);
        if (tradeTimeSpans.Count == 0)
        {
            return false;
        }

        foreach (var span in tradeTimeSpans)
        {
            // Span lengths are summed and any negative length counts as zero; spans of 09:30–11:30
            // and 13:00–15:00 give 240.
            totalTradeMinutes += Math.Max(0, (span.stop - span.start).TotalMinutes);
        }

        // Failure on a zero total keeps later divisions by totalTradeMinutes from dividing by
        // zero.
        return totalTradeMinutes > 0;
    }

    private bool TryBuildTradeTimelineAxis(out TrendTimelineAxis timelineAxis)
    {
        // A cached axis is reused as is, and a cached axis with no points still reports failure.
        if (_singleDayTimelineAxisCache != null)
        {
            timelineAxis = _singleDayTimelineAxisCache;
            return timelineAxis.Points.Count > 0;
        }

        timelineAxis = new TrendTimelineAxis(Array.Empty<DateTime>(), null);

        // Builds only when TryGetTradeTimeline succeeds, so this axis never exists in historical
        // mode or without a valid security.
        if (!TryGetTradeTimeline(out var tradeTimeSpans, out _))
        {
            return false;
        }

        var timelinePoints = BuildTradeTimelinePoints(tradeTimeSpans);
        if (timelinePoints.Count == 0)
        {
            return false;
        }

        timelineAxis = new TrendTimelineAxis(timelinePoints, null);
        _singleDayTimelineAxisCache = timelineAxis;
        return true;
    }

    /// <summary>
    /// 历史查询使用数据点的真实时间（精确到分钟）构建时间轴，并附带当日的交易时间段。
    /// </summary>
    private bool TryBuildHistoricalTimelineAxis(out TrendTimelineAxis timelineAxis)
    {
        if (_historicalTimelineAxisCache != null)
        {
            timelineAxis = _historicalTimelineAxisCache;
            return timelineAxis.Points.Count > 0;
        }

        timelineAxis = new TrendTimelineAxis(Array.Empty<DateTime>(), null);

        if (_dataSource.Count == 0)
        {
            return false;
        }

        // Items with a default time are left out because they cannot be placed on the axis.
        var dataTimes = _dataSource.Items
            .Where(item => item.Time != default)
            .Select(item => item.Time)
            .ToList();

        if (dataTimes.Count == 0)
        {
            return false;
        }

        // The session spans are attached to the axis even when empty; an empty span list does not
        // stop the axis from being built.
        var tradeTimeSpans = GetHistoricalTradeTimeSpans();

        var timelinePoints = BuildHistoricalTimelinePoints(dataTimes);
        if (timelinePoints.Count == 0)
        {
            return false;
        }

        timelineAxis = new TrendTimelineAxis(timelinePoints, tradeTimeSpans);
        _historicalTimelineAxisCache = timelineAxis;
        return true;
    }

    private TradeTimeSpanCollection GetHistoricalTradeTimeSpans()
    {
        // This collection doubles as the result, so spans added before an exception are still
        // returned.
        var empty = new TradeTimeSpanCollection(Array.Empty<string>());
        if (_dataSource.Security == null ||
            Security.IsNullOrBad(_dataSource.Security) ||
            _dataSource.CurrentTrendDate == null)
        {
            return empty;
        }

        var historyDate = _dataSource.CurrentTrendDate.Value.Date;
        var tradeDate = historyDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

        try
        {
            var session = TimeZoneMarketInfoService.instance.GetSession(_dataSource.Security, 0);
            if (string.IsNullOrWhiteSpace(session))
            {
                return empty;
            }

            // Falls back to the calendar day before the history date when no previous trade date
            // is stored.
            var previousTradeDate = (_historicalPreviousTradeDate ?? historyDate.AddDays(-1)).Date;
            var rewrittenSession = RewriteHistoricalSessionDates(session, historyDate, previousTradeDate);

            if (string.IsNullOrEmpty(rewrittenSession))
            {
                return empty;
            }

            // The rewritten session text is parsed into spans for the security's market, and spans
            // whose start is not before their stop are dropped.
            var timeConvertArg = TradeTimeConvertArgFactory.GetTimeConvertArg(_dataSource.Security, false, _dataSource.Security);
            var timeSpans = TradeTimeSpanCollectionHelper.GetTradeTime(_dataSource.Security.Market, rewrittenSession, timeConvertArg);

            foreach (var span in timeSpans)
            {
                if (span.start >= span.stop)
                {
                    continue;
                }

                empty.Add(span);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IndexOutOfRangeException)
        {
            LogHelper.Quote.LogError(
                $"[TrendChart] GetHistoricalTradeTimeSpans failed, source=timeindex, " +
                $"security={_dataSource.Security}, tradeDate={tradeDate}, error={ex}");
        }

        return empty;
    }

    /// <summary>
    /// Each comma-separated segment is an 8-character date followed by a time part. Segments dated
    /// like the last segment move to historyDate, and all others move to previousTradeDate. Any
    /// segment shorter than 8 characters, a blank session or a MinValue date produces an empty
    /// result.
    /// </summary>
    internal static string RewriteHistoricalSessionDates(string session, DateTime historyDate, DateTime previousTradeDate)
    {
        if (string.IsNullOrWhiteSpace(session) ||
            historyDate == DateTime.MinValue ||
            previousTradeDate == DateTime.MinValue)
        {
            return string.Empty;
        }

        var segments = session.Split(',', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0)
        {
            return string.Empty;
        }

        var historyToken = historyDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        var previousToken = previousTradeDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        // The last segment without its final four characters gives the session's own date token; a
        // 12-character date-and-time segment leaves its 8-character date. A segment of three
        // characters or fewer falls back to historyToken.
        var historyTokenSuffix = segments[^1].Length <= 3
            ? historyToken
            : segments[^1][..^4];

        var rewrittenSegments = new List<string>(segments.Length);

        foreach (var segment in segments)
        {
            if (segment.Length < 8)
            {
                return string.Empty;
            }

            var datePart = segment[..8];
            var timePart = segment[8..];
            var replacementDate = string.Equals(datePart, historyTokenSuffix, StringComparison.Ordinal)
                ? historyToken
                : previousToken;
            rewrittenSegments.Add(replacementDate + timePart);
        }

        // The result always ends with a trailing comma after the last segment.
        return string.Join(',', rewrittenSegments) + ",";
    }

    /// <summary>
    /// Times are trimmed to the minute and deduplicated, so 10:00:15 and 10:00:45 give one 10:00
    /// point. The list is then sorted ascending, as the binary searches over axis points require.
    /// </summary>
    internal static List<DateTime> BuildHistoricalTimelinePoints(IEnumerable<DateTime> dataTimes)
    {
        var distinct = new HashSet<DateTime>();
        var points = new List<DateTime>();

        foreach (var value in dataTimes)
        {
            if (value == default)
            {
                continue;
            }

            var trimmed = TrimToMinute(value);
            if (distinct.Add(trimmed))
            {
                points.Add(trimmed);
            }
        }

        points.Sort();
        return points;
    }

    /// <summary>
    /// 统一构建5日/近5日等多日趋势的横轴。
    /// 更新时点集：历天数据时间点 + 当日交易时间，重合去重。
    /// </summary>
    private bool TryBuildMultiDayTimelineAxis(out TrendTimelineAxis timelineAxis)
    {
        if (_multiDayTimelineAxisCache != null)
        {
            timelineAxis = _multiDayTimelineAxisCache;
            return timelineAxis.Points.Count > 0;
        }

        timelineAxis = new TrendTimelineAxis(Array.Empty<DateTime>(), null);
        if (!_dataSource.IsMultipleTrendMode)
        {
            return false;
        }

        var dataTimes = new List<DateTime>();
        // Collects the data times of every loaded day with non-default times, whatever their
        // order.
        foreach (var dayItems in _dataSource.MultipleTrendDays)
        {
            foreach (var item in dayItems.Value)
            {
                if (item.Time != default)
                {
                    dataTimes.Add(item.Time);
                }
            }
        }

        IReadOnlyList<TradeDateSpan> tradeTimeSpans = Array.Empty<TradeDateSpan>();
        // The current day's full trade minutes are added only when that day is one of the loaded
        // days and the security is valid, so the axis can reach ahead of the latest data.
        if (ShouldAppendCurrentDayTimeline())
        {
            tradeTimeSpans = SecurityTradeTimeManager.GetCurrentSecurityTradeTime(_dataSource.Security, 0);
        }

        var timelinePoints = BuildUnifiedMultiDayTimelinePoints(dataTimes, tradeTimeSpans);
        if (timelinePoints.Count == 0)
        {
            return false;
        }

        timelineAxis = new TrendTimelineAxis(timelinePoints, null);
        _multiDayTimelineAxisCache = timelineAxis;
        return true;
    }

    private bool ShouldAppendCurrentDayTimeline()
    {
        DateTime? currentTrendDate = _dataSource.CurrentTrendDate?.Date;
        return currentTrendDate.HasValue &&
            _dataSource.MultipleTrendDays.ContainsKey(currentTrendDate.Value) &&
            _dataSource.Security != null &&
            !Security.IsNullOrBad(_dataSource.Security);
    }

    /// <summary>
    /// 构造多日统一时间轴：历史日数据时间点 + 当日交易时间段，重合分钟去重。
    /// </summary>
    internal static List<DateTime> BuildUnifiedMultiDayTimelinePoints(IEnumerable<DateTime> dataTimes, IReadOnlyList<TradeDateSpan> tradeTimeSpans)
    {
        // The sorted set both deduplicates minutes shared by data and trade spans and keeps the
        // axis in ascending order.
        var sorted = new SortedSet<DateTime>();

        foreach (var value in dataTimes)
        {
            if (value == default)
            {
                continue;
            }

            sorted.Add(TrimToMinute(value));
        }

        foreach (var value in BuildTradeTimelinePoints(tradeTimeSpans))
        {
            sorted.Add(TrimToMinute(value));
        }

        return sorted.ToList();
    }

    /// <summary>
    /// Adds each minute from start to stop inclusive, so 09:30–11:30 gives 121 points. A minute
    /// equal to the previous one, such as a span starting where the last ended, is added only once.
    /// </summary>
    internal static List<DateTime> BuildTradeTimelinePoints(IReadOnlyList<TradeDateSpan> tradeTimeSpans)
    {
        var points = new List<DateTime>();
        foreach (var span in tradeTimeSpans)
        {
            for (var time = span.start; time <= span.stop; time = time.AddMinutes(1))
            {
                if (points.Count == 0 || points[^1] != time)
                {
                    points.Add(time);
                }
            }
        }

        return points;
    }

    /// <summary>
    /// Lookup order is exact time, then the minute-trimmed time, then the time of day alone. The
    /// last step ignores the date, so a time from another day maps to the same minute.
    /// </summary>
    private static bool TryGetTimelineIndex(DateTime time, TrendTimelineAxis timelineAxis, out int index)
    {
        if (timelineAxis.ExactIndex.TryGetValue(time, out index))
        {
            return true;
        }

        var trimmedTime = time.AddSeconds(-time.Second).AddMilliseconds(-time.Millisecond);
        if (timelineAxis.ExactIndex.TryGetValue(trimmedTime, out index))
        {
            return true;
        }

        var timeOfDay = trimmedTime.TimeOfDay;
        if (timelineAxis.TimeOfDayIndex.TryGetValue(timeOfDay, out index))
        {
            return true;
        }

        index = -1;
        return false;
    }

    /// <summary>
    /// Falls back to the nearest axis point and clamps to the ends, so every time on a non-empty
    /// axis resolves. With points 10:00 and 10:05, a target of 10:02 is 2 minutes after and 3
    /// before, so it resolves to 10:00; ties go to the earlier point.
    /// </summary>
    private static bool TryGetMultiDayTimelineIndex(DateTime time, TrendTimelineAxis timelineAxis, out int index)
    {
        var targetTime = TrimToMinute(time);
        if (timelineAxis.ExactIndex.TryGetValue(targetTime, out index))
        {
            return true;
        }

        if (timelineAxis.Points.Count == 0)
        {
            index = -1;
            return false;
        }

        var left = 0;
        var right = timelineAxis.Points.Count - 1;

        while (left <= right)
        {
            var mid = left + ((right - left) / 2);
            var comparison = timelineAxis.Points[mid].CompareTo(targetTime);
            if (comparison == 0)
            {
                index = mid;
                return true;
            }

            if (comparison < 0)
            {
                left = mid + 1;
            }
            else
            {
                right = mid - 1;
            }
        }

        var insertionPoint = left;
        if (insertionPoint <= 0)
        {
            index = 0;
            return true;
        }

        if (insertionPoint >= timelineAxis.Points.Count)
        {
            index = timelineAxis.Points.Count - 1;
            return true;
        }

        var previousTime = timelineAxis.Points[insertionPoint - 1];
        var nextTime = timelineAxis.Points[insertionPoint];
        index = (targetTime - previousTime) <= (nextTime - targetTime) ? insertionPoint - 1 : insertionPoint;
        return true;
    }

    /// <summary>
    /// Unlike the hover lookups, this returns null instead of the nearest point when the minute is
    /// not on the axis.
    /// </summary>
    private int? GetDrawingProtocolTimelineIndex(DateTime time)
    {
        if (!TryBuildDrawingProtocolTimelineAxis(out var timelineAxis))
        {
            return null;
        }

        var targetTime = TrimToMinute(time);
        if (timelineAxis.ExactIndex.TryGetValue(targetTime, out var index))
        {
            return index;
        }

        // A time-of-day match is allowed only for single-day and historical axes, because on a
        // multi-day axis the same minute appears once per day.
        if (!_dataSource.IsMultipleTrendMode && timelineAxis.TimeOfDayIndex.TryGetValue(targetTime.TimeOfDay, out index))
        {
            return index;
        }

        return null;
    }

    private DateTime? GetDrawingProtocolTimelineTime(int index)
    {
        if (!TryBuildDrawingProtocolTimelineAxis(out var timelineAxis) || index < 0 || index >= timelineAxis.Points.Count)
        {
            return null;
        }

        return timelineAxis.Points[index];
    }

    /// <summary>
    /// Multi-day mode takes precedence over historical mode when choosing the axis.
    /// </summary>
    private bool TryBuildDrawingProtocolTimelineAxis(out TrendTimelineAxis timelineAxis)
    {
        if (_dataSource.IsMultipleTrendMode)
        {
            return TryBuildMultiDayTimelineAxis(out timelineAxis);
        }

        return IsHistoricalMode
            ? TryBuildHistoricalTimelineAxis(out timelineAxis)
            : TryBuildTradeTimelineAxis(out timelineAxis);
    }

    private static bool TryGetHistoricalTimelineIndex(DateTime time, TrendTimelineAxis timelineAxis, out int index)
    {
        return TryGetMultiDayTimelineIndex(time, timelineAxis, out index);
    }

    /// <summary>
    /// Removes the seconds and milliseconds components, so times within one minute map to the same
    /// key.
    /// </summary>
    private static DateTime TrimToMinute(DateTime time)
    {
        var trimmed = time.AddSeconds(-time.Second);
        return trimmed.AddMilliseconds(-trimmed.Millisecond);
    }

    /// <summary>
    /// Linear scan that returns the first point with the same minute of day, whatever its date.
    /// </summary>
    internal static bool TryGetTimelineIndexByTimeOfDay(DateTime time, IReadOnlyList<DateTime> timelinePoints, out int index)
    {
        var targetTime = time
            .AddSeconds(-time.Second)
            .AddMilliseconds(-time.Millisecond)
            .TimeOfDay;

        for (var i = 0; i < timelinePoints.Count; i++)
        {
            var timelineValue = timelinePoints[i];
            if (timelineValue.TimeOfDay == targetTime)
            {
                index = i;
                return true;
            }
        }

        index = -1;
        return false;
    }

    /// <summary>
    /// Endpoint mapping: the first point sits at x 0 and the last at plotWidth. With width 100 and
    /// 5 points, x 30 gives 0.3 * 4 = 1.2, which rounds to index 1.
    /// </summary>
    private static int GetTimelineIndexFromLocalX(double localX, double plotWidth, int timelineCount)
    {
        if (timelineCount <= 1 || plotWidth <= 0)
        {
            return 0;
        }

        var ratio = Math.Clamp(localX / plotWidth, 0, 1);
        return Math.Clamp((int)Math.Round(ratio * (timelineCount - 1), MidpointRounding.AwayFromZero), 0, timelineCount - 1);
    }

    internal static DateTime GetTimelineTimeFromLocalX(double localX, double plotWidth, IReadOnlyList<DateTime> timelinePoints)
    {
        if (timelinePoints.Count == 0)
        {
            return DateTime.MinValue;
        }

        var index = GetTimelineIndexFromLocalX(localX, plotWidth, timelinePoints.Count);
        return timelinePoints[index];
    }

    internal static DateTime GetTimelineTimeFromMouseX(double localX, double plotWidth, IReadOnlyList<DateTime> timelinePoints)
    {
        if (timelinePoints.Count == 0)
        {
            return DateTime.MinValue;
        }

        var index = GetTimelineIndexFromMouseX(localX, plotWidth, timelinePoints.Count);
        return index < 0 ? DateTime.MinValue : timelinePoints[index];
    }

    /// <summary>
    /// Bucket mapping: the width is split into timelineCount equal slots. With width 100 and 5
    /// points, x 40 gives 2.0, so index 2, and x 100 gives 5, which is pulled back to 4.
    /// </summary>
    internal static int GetTimelineIndexFromMouseX(double localX, double plotWidth, int timelineCount)
    {
        if (timelineCount <= 0 || plotWidth <= 0)
        {
            return -1;
        }

        // The cast truncates toward zero, so an x slightly left of 0 still yields index 0 instead
        // of -1.
        var index = (int)(localX * timelineCount / plotWidth);
        if (index == timelineCount)
        {
            index -= 1;
        }

        return index < 0 || index >= timelineCount ? -1 : index;
    }

    private static double GetPointXByTimelineIndex(int timelineIndex, double plotWidth, int timelineCount)
    {
        if (timelineCount <= 1)
        {
            return plotWidth / 2;
        }

        // Inverse of the endpoint mapping: index 2 of 5 points on a width of 100 sits at x 50.
        return plotWidth * timelineIndex / (timelineCount - 1);
    }

    /// <summary>
    /// Items whose time is not on the axis are skipped. The result is true as soon as a resolved
    /// index is lower than the previous resolved one.
    /// </summary>
    private static bool HasTimelineIndexOrderBreak(IReadOnlyList<TrendItem> items, TrendTimelineAxis timelineAxis)
    {
        var previousIndex = -1;

        foreach (var item in items)
        {
            if (!TryGetTimelineIndex(item.Time, timelineAxis, out var currentIndex))
            {
                continue;
            }

            if (previousIndex >= 0 && currentIndex < previousIndex)
            {
                return true;
            }

            previousIndex = currentIndex;
        }

        return false;
    }

    /// <summary>
    /// Returns the exact point or the next later one; a time after the last point returns the last.
    /// With points 10:00 and 10:05, a time of 10:02 aligns to 10:05, and a time before 10:00 aligns
    /// to 10:00.
    /// </summary>
    private static DateTime AlignToTimeline(DateTime time, IReadOnlyList<DateTime> timelinePoints)
    {
        if (timelinePoints.Count == 0)
        {
            return time;
        }

        var left = 0;
        var right = timelinePoints.Count - 1;

        while (left <= right)
        {
            var mid = left + ((right - left) / 2);
            var midTime = timelinePoints[mid];
            var comparison = midTime.CompareTo(time);
            if (comparison < 0)
            {
                left = mid + 1;
                continue;
            }

            if (comparison > 0)
            {
                right = mid - 1;
                continue;
            }

            return midTime;
        }

        if (left >= timelinePoints.Count)
        {
            return timelinePoints[^1];
        }

        return timelinePoints[left];
    }

    /// <summary>
    /// Assumes spans in ascending order; a time in the gap between spans counts only the earlier
    /// spans. With 09:30–11:30 and 13:00–15:00, 12:00 gives 120 and 13:30 gives 150; the result is
    /// capped at totalTradeMinutes.
    /// </summary>
    private static double GetElapsedTradeMinutes(DateTime time, IReadOnlyList<TradeDateSpan> tradeTimeSpans, double totalTradeMinutes)
    {
        double elapsedMinutes = 0;
        foreach (var span in tradeTimeSpans)
        {
            if (time <= span.start)
            {
                return elapsedMinutes;
            }

            if (time < span.stop)
            {
                return elapsedMinutes + (time - span.start).TotalMinutes;
            }

            elapsedMinutes += (span.stop - span.start).TotalMinutes;
        }

        return Math.Min(elapsedMinutes, totalTradeMinutes);
    }

    internal static double GetElapsedTradeMinutesForTimeline(DateTime time, IReadOnlyList<TradeDateSpan> tradeTimeSpans, double totalTradeMinutes)
        => TrendTimelineHelper.GetElapsedTradeMinutes(time, tradeTimeSpans, totalTradeMinutes);

    internal static List<TrendItem> OrderTrendItemsByTimeline(IEnumerable<TrendItem> items, IReadOnlyList<TradeDateSpan> tradeTimeSpans)
        => TrendTimelineHelper.Order(items, tradeTimeSpans);

    /// <summary>
    /// A non-positive total places the point at the plot centre instead of dividing by zero.
    /// </summary>
    private static double GetPointXByTimeOfDay(DateTime time, double plotWidth, IReadOnlyList<TradeDateSpan> tradeTimeSpans, double totalTradeMinutes)
    {
        if (totalTradeMinutes <= 0)
        {
            return plotWidth / 2;
        }

        var elapsedMinutes = GetElapsedTradeMinutesForTimeline(time, tradeTimeSpans, totalTradeMinutes);
        return plotWidth * elapsedMinutes / totalTradeMinutes;
    }

    /// <summary>
    /// NaN, the infinities and double.MinValue are all treated as having no price.
    /// </summary>
    private static bool IsValidPrice(double price)
        => !double.IsNaN(price) && !double.IsInfinity(price) && price != double.MinValue;

    private bool CanDrawAveragePriceLine()
    {
        return ShouldDrawAveragePriceLine(
            _isAveragePriceIndicatorActive,
            _isAveragePriceLineEnabledBySettings,
            _dataSource.Security,
            _dataSource.HasAveragePriceData);
    }

    /// <summary>
    /// All five conditions must hold; average-price data alone is not enough when the indicator or
    /// setting is off.
    /// </summary>
    internal static bool ShouldDrawAveragePriceLine(bool isIndicatorActive, bool isEnabledBySettings, Security security, bool hasAveragePriceData)
    {
        return isIndicatorActive &&
            isEnabledBySettings &&
            security != null &&
            TrendChartWidget.IsTrendAveragePriceSupported(security) &&
            hasAveragePriceData;
    }

    private static void IncludeTrendItemRange(TrendItem item, ref double min, ref double max, bool includeAveragePrice = true)
    {
        IncludePrice(item.Price, ref min, ref max);
        if (includeAveragePrice)
        {
            IncludePrice(item.AveragePrice, ref min, ref max);
        }
    }

    /// <summary>
    /// min and max must be seeded by the caller, and invalid prices leave them unchanged.
    /// </summary>
    private static void IncludePrice(double price, ref double min, ref double max)
    {
        if (!IsValidPrice(price))
        {
            return;
        }

        min = Math.Min(min, price);
        max = Math.Max(max, price);
    }

    /// <summary>
    /// A null item yields 0 for both bounds. Price is used without validation, while the average
    /// price widens the range only when valid.
    /// </summary>
    private static void GetTrendItemPriceRange(TrendItem item, out double high, out double low)
    {
        high = 0;
        low = 0;
        if (item == null)
        {
            return;
        }

        high = item.Price;
        low = item.Price;
        if (IsValidPrice(item.AveragePrice))
        {
            high = Math.Max(high, item.AveragePrice);
            low = Math.Min(low, item.AveragePrice);
        }
    }

    /// <summary>
    /// No zero guard on the total; the callers in this file pass a total from TryGetTradeTimeline,
    /// which only succeeds when it is positive.
    /// </summary>
    private static double GetPointX(DateTime time, double plotWidth, IReadOnlyList<TradeDateSpan> tradeTimeSpans, double totalTradeMinutes)
    {
        var elapsedMinutes = GetElapsedTradeMinutes(time, tradeTimeSpans, totalTradeMinutes);
        return plotWidth * elapsedMinutes / totalTradeMinutes;
    }

    /// <summary>
    /// 将时间格式化为 HH:mm 标签。
    /// </summary>
    private static string FormatTimeLabel(DateTime time, Period period)
    {
        return period != null && (period.IsMinute || period.IsSecond)
            ? time.ToString("HH:mm")
            : time.ToString("HH:mm");
    }
}

/*
 * Turns quote-server trend replies into time-stamped points and resamples them into the
 * fixed-length value arrays a sparkline draws. It also sizes the sample count from the plot width
 * and measures how far a time lies through the trading day. BuildSparklineValues lays the points
 * on a one-minute timeline built from the trade spans and holds each value forward from one sample
 * slot to the next. When no usable timeline can be built, it falls back to even index sampling in
 * SampleValues. ResolveCurrentTradingPeriodSpans picks the group of spans that can be passed as
 * periodSpans to BuildSparklineValues and ComputeProgress; the class keeps no mutable state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvaRia.Business.TradeDayAndTimeManager;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.Util;
using GalvaRia.Widgets.Chart;

namespace GalvaRia.Widgets.MiniTrend;

internal static class MiniTrendSampling
{
    public const int DefaultTargetPointCount = 48;
    private const int MinTargetPointCount = 16;
    private const int MaxTargetPointCount = 128;
    private const double PixelsPerPoint = 1d;
    private const int PointBucketSize = 4;
    /// <summary>
    /// Caps the one-minute timeline; 2880 slots is 48 hours of minutes, and a larger timeline makes
    /// TryBuildTimeline give up.
    /// </summary>
    private const int MaxTimelinePointCount = 2880;
    /// <summary>
    /// Adjacent spans further apart than this are treated as separate trading periods by
    /// ResolveCurrentTradingPeriodSpans.
    /// </summary>
    private static readonly TimeSpan TradingPeriodSeparationGap = TimeSpan.FromHours(3);

    /// <summary>
    /// Keeps reply items in the order returned and drops those whose price fails the trend
    /// reference-price check.
    /// </summary>
    public static MiniTrendPoint[] ConvertReply(Security security, ITrendReplyData trendReply)
    {
        var trendItems = TrendChartWidget.ConvertReplyToTrendItems(security, trendReply, out _);
        var points = new List<MiniTrendPoint>(trendItems.Count);

        foreach (var item in trendItems)
        {
            if (TrendChartWidget.IsValidTrendReferencePrice(item.Price))
                points.Add(new MiniTrendPoint(item.Time, item.Price));
        }

        return points.ToArray();
    }

    /// <summary>
    /// Accepts either a DateTime or a value read as seconds, rejecting null and non-positive
    /// seconds. The time is cut to the whole minute and keeps its Kind, so 09:30:45 becomes 09:30,
    /// or 09:31 when IsNewTime holds for the security.
    /// </summary>
    public static bool TryParseQuoteTime(Security security, object? rawTime, out DateTime trendTime)
    {
        trendTime = DateTime.MinValue;
        if (rawTime == null)
            return false;

        DateTime parsedTime;
        if (rawTime is DateTime dateTime)
        {
            parsedTime = dateTime;
        }
        else
        {
            var rawSeconds = rawTime.ValueAsInt64New();
            if (rawSeconds <= 0)
                return false;

            parsedTime = TimeHelper.FromLegacyUnixSeconds(rawSeconds);
        }

        var normalizedTime = new DateTime(parsedTime.Year,
                                          parsedTime.Month,
                                          parsedTime.Day,
                                          parsedTime.Hour,
                                          parsedTime.Minute,
                                          0,
                                          parsedTime.Kind);

        if (TimeZoneMarketInfoService.instance.IsNewTime(security))
            normalizedTime = normalizedTime.AddMinutes(1);

        trendTime = normalizedTime;
        return trendTime != DateTime.MinValue;
    }

    /// <summary>
    /// Rounds the width up to whole points, then up to a multiple of four, then clamps it to
    /// 16..128. For example, width 101 gives 101, then 26 buckets and 104 points; width 10 gives 12
    /// and is raised to 16; a non-finite, zero or negative width gives 48.
    /// </summary>
    public static int ResolveTargetPointCount(double plotWidth)
    {
        if (!double.IsFinite(plotWidth) || plotWidth <= 0)
            return DefaultTargetPointCount;

        var target = (int)(Math.Ceiling((int)Math.Ceiling(plotWidth / PixelsPerPoint) / (double)PointBucketSize) * PointBucketSize);
        return NormalizeTargetPointCount(target);
    }

    public static int NormalizeTargetPointCount(int targetPointCount)
        => Math.Clamp(targetPointCount, MinTargetPointCount, MaxTargetPointCount);

    /// <summary>
    /// Two NaNs count as equal, while one NaN against a number fails the tolerance test; otherwise
    /// values within 0.0001 of each other match.
    /// </summary>
    public static bool SameReferenceValue(double left, double right)
    {
        if (double.IsNaN(left) && double.IsNaN(right))
            return true;

        return Math.Abs(left - right) <= 0.0001d;
    }

    public static double[] BuildSparklineValues(Security security,
                                                IReadOnlyList<MiniTrendPoint> trendPoints,
                                                double referenceValue,
                                                int targetPointCount,
                                                IReadOnlyList<TradeDateSpan>? periodSpans = null)
    {
        // Clamped to 1..128 here, not to the 16 minimum of NormalizeTargetPointCount, so small
        // explicit counts still work.
        var sampleCount = ClampSampleCount(targetPointCount);
        var validPoints = trendPoints.Where(point => point.IsValid);
        if (periodSpans is { Count: > 0 })
            validPoints = validPoints.Where(point => periodSpans.Any(span => point.Time >= span.start && point.Time <= span.stop));

        var ordered = validPoints.OrderBy(point => point.Time).ToList();
        if (ordered.Count == 0)
            return [];

        if (sampleCount == 1 || ordered.Count == 1)
            return [ordered[^1].Value];

        // The timeline follows the fixed intraday trade spans, so each business
        // minute keeps the same x-coordinate across securities. The last sample
        // always takes the latest point.
        var tradeTimeSpans = periodSpans is { Count: > 0 }
            ? periodSpans
            : SecurityTradeTimeManager.GetCurrentSecurityTradeTime(security, 0);
        if (!TryBuildTimeline(tradeTimeSpans, ordered, out var timeline))
            return SampleValues(ordered.Select(point => point.Value).ToArray(), sampleCount);

        // Prepends the reference value at the first timeline minute so the line starts from the
        // reference level when data begins later; this shifts all later point indices by one.
        if (TrendChartWidget.IsValidTrendReferencePrice(referenceValue) && ordered[0].Time > timeline[0].AddSeconds(1))
            ordered.Insert(0, new MiniTrendPoint(timeline[0], referenceValue));

        // Only the part of the timeline up to the latest point is sampled, so a half-finished day
        // fills part of the width. For example, with a target of 48, 241 timeline minutes and 121
        // elapsed gives ceil(48*121/241)=25 samples.
        var elapsedTimelineCount = ResolveElapsedTimelineCount(timeline, ordered[^1].Time);
        var sampledCount = ResolveElapsedSampleCount(sampleCount, elapsedTimelineCount, timeline.Count);

        if (sampledCount == 1)
            return [ordered[^1].Value];

        var values = new double[sampledCount];
        var pointIndex = 0;
        var currentValue = ordered[0].Value;

        for (var sample = 0; sample < values.Length; sample++)
        {
            var timelineIndex = ResolveNthSampleIndex(sample, values.Length, elapsedTimelineCount);
            var bucketEndTime = timeline[timelineIndex];

            // Both timelineIndex and pointIndex only move forward, so each point is consumed once,
            // and a slot with no new point repeats the previous value.
            while (pointIndex < ordered.Count && ordered[pointIndex].Time <= bucketEndTime)
            {
                currentValue = ordered[pointIndex].Value;
                pointIndex++;
            }

            values[sample] = currentValue;
        }

        values[^1] = ordered[^1].Value;

        return values;
    }

    /// <summary>
    /// Walks the spans in start order and adds whole spans that end before lastTime plus the
    /// partial span containing it, stopping at the first span that has not started. For example,
    /// 09:30–11:30 and 13:00–15:00 total 240 minutes, so 14:00 gives (120+60)/240 = 0.75. A zero
    /// total gives 1.
    /// </summary>
    public static double ComputeProgress(Security security,
                                         DateTime lastTime,
                                         IReadOnlyList<TradeDateSpan>? periodSpans = null)
    {
        var tradeTimeSpans = periodSpans is { Count: > 0 }
            ? periodSpans
            : SecurityTradeTimeManager.GetCurrentSecurityTradeTime(security, 0);
        var totalMinutes = tradeTimeSpans.Sum(span => Math.Max(0, (span.stop - span.start).TotalMinutes));

        if (totalMinutes <= 0)
            return 1d;

        var elapsedMinutes = 0d;
        foreach (var span in tradeTimeSpans.OrderBy(span => span.start))
        {
            if (lastTime <= span.start)
                break;

            if (lastTime < span.stop)
            {
                elapsedMinutes += (lastTime - span.start).TotalMinutes;
                break;
            }

            elapsedMinutes += (span.stop - span.start).TotalMinutes;
        }

        return Math.Clamp(elapsedMinutes / totalMinutes, 0d, 1d);
    }

    public static IReadOnlyList<TradeDateSpan> ResolveCurrentTradingPeriodSpans(IReadOnlyList<TradeDateSpan> tradeTimeSpans,
                                                                               DateTime currentTime)
    {
        // Null and inverted spans are discarded; with one span or none left, the filtered list is
        // returned unchanged.
        var ordered = tradeTimeSpans.Where(span => span is not null && span.stop >= span.start)
                                    .OrderBy(span => span.start)
                                    .ToList();

        if (ordered.Count <= 1)
            return ordered;

        var periods = new List<List<TradeDateSpan>>();
        var current = new List<TradeDateSpan> { ordered[0] };
        periods.Add(current);

        for (var i = 1; i < ordered.Count; i++)
        {
            var previous = ordered[i - 1];
            var next = ordered[i];

            // A gap of exactly three hours still joins the spans into one period, and only a
            // longer gap starts a new one.
            if (next.start - previous.stop > TradingPeriodSeparationGap)
            {
                current = [];
                periods.Add(current);
            }

            current.Add(next);
        }

        List<TradeDateSpan>? selected = null;
        var selectedDistance = TimeSpan.MaxValue;

        foreach (var period in periods)
        {
            foreach (var span in period)
            {
                // The distance is zero when currentTime falls inside a span, otherwise the gap to
                // its nearer edge. Because the test uses a strict <, a tie keeps the earlier
                // period.
                var distance = currentTime < span.start
                    ? span.start - currentTime
                    : currentTime > span.stop
                        ? currentTime - span.stop
                        : TimeSpan.Zero;

                if (distance < selectedDistance)
                {
                    selectedDistance = distance;
                    selected = period;
                }
            }
        }

        return selected ?? ordered;
    }

    /// <summary>
    /// Emits one entry per minute from each span's start to its stop inclusive, so 09:30–11:30
    /// yields 121 entries. Distinct removes a boundary minute shared by adjacent spans, and the
    /// method fails on no spans, an over-cap timeline, or fewer than two entries.
    /// </summary>
    private static bool TryBuildTimeline(IReadOnlyList<TradeDateSpan> tradeTimeSpans,
                                         IReadOnlyList<MiniTrendPoint> orderedPoints,
                                         out List<DateTime> timeline)
    {
        timeline = [];
        if (tradeTimeSpans.Count == 0)
            return false;

        foreach (var span in tradeTimeSpans.OrderBy(span => span.start))
        {
            if (span.stop < span.start)
                continue;

            for (var current = span.start; current <= span.stop; current = current.AddMinutes(1))
            {
                timeline.Add(current);
                if (timeline.Count > MaxTimelinePointCount)
                {
                    timeline.Clear();
                    return false;
                }
            }
        }

        if (timeline.Count == 0)
            return false;

        // Points outside the trading-hour range are added to the timeline
        // so they keep a minute of their own.
        var firstBusinessMinute = timeline[0];
        var lastBusinessMinute = timeline[^1];
        foreach (var point in orderedPoints)
        {
            if (point.Time < firstBusinessMinute || point.Time > lastBusinessMinute)
                timeline.Add(point.Time);
        }

        timeline = timeline.Distinct()
                           .OrderBy(time => time)
                           .ToList();
        return timeline.Count > 1;
    }

    /// <summary>
    /// Drops NaN and infinite values and returns the rest unchanged when they already fit.
    /// Otherwise it keeps the first and last values and picks the interior ones at evenly spaced
    /// source indices.
    /// </summary>
    private static double[] SampleValues(IReadOnlyList<double> trendValues, int targetPointCount)
    {
        var values = trendValues.Where(value => !double.IsNaN(value) && !double.IsInfinity(value)).ToArray();
        if (values.Length == 0)
            return [];

        var sampleCount = ClampSampleCount(targetPointCount);
        if (values.Length <= sampleCount)
            return values;

        if (sampleCount == 1)
            return [values[^1]];

        var sampled = new double[sampleCount];
        sampled[0] = values[0];
        sampled[^1] = values[^1];

        for (var i = 1; i < sampled.Length - 1; i++)
            sampled[i] = values[ResolveNthSampleIndex(i, sampled.Length, values.Length)];

        return sampled;
    }

    /// <summary>
    /// Counts the timeline entries at or before the last data time, never fewer than one, even when
    /// the data precedes the whole timeline.
    /// </summary>
    private static int ResolveElapsedTimelineCount(IReadOnlyList<DateTime> timeline, DateTime lastDataTime)
    {
        var count = timeline.Count;
        while (count > 1 && timeline[count - 1] > lastDataTime)
            count--;

        return Math.Clamp(count, 1, timeline.Count);
    }

    /// <summary>
    /// Scales the target by the elapsed fraction and rounds up, with at least two samples and at
    /// most the target or the elapsed entry count. It returns 1 whenever any input is 1 or less.
    /// </summary>
    private static int ResolveElapsedSampleCount(int targetPointCount,
                                                 int elapsedTimelineCount,
                                                 int fullTimelineCount)
    {
        if (targetPointCount <= 1 || fullTimelineCount <= 1 || elapsedTimelineCount <= 1)
            return 1;

        var elapsedCount = (int)Math.Ceiling(targetPointCount * ((double)elapsedTimelineCount / fullTimelineCount));
        return Math.Clamp(elapsedCount, 2, Math.Min(targetPointCount, elapsedTimelineCount));
    }

    private static int ClampSampleCount(int targetPointCount)
        => Math.Clamp(targetPointCount, 1, MaxTargetPointCount);

    /// <summary>
    /// Maps ordinals evenly onto 0..sourceCount-1 and pins the first and last ordinals to the ends.
    /// For example, 5 samples over 11 sources step by 2.5 and give indices 0, 3 (2.5 rounded away
    /// from zero), 5, 8 and 10.
    /// </summary>
    private static int ResolveNthSampleIndex(int sampleOrdinal, int sampleCount, int sourceCount)
    {
        if (sampleOrdinal <= 0)
            return 0;

        if (sampleOrdinal >= sampleCount - 1)
            return sourceCount - 1;

        var sourceStep = (sourceCount - 1d) / (sampleCount - 1d);
        return Math.Clamp((int)Math.Round(sampleOrdinal * sourceStep, MidpointRounding.AwayFromZero),
                          0,
                          sourceCount - 1);
    }
}

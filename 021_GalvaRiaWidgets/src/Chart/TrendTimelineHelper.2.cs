/*
 * Orders trend items along a trading-session timeline instead of by raw timestamp. Order drops
 * items with a default time. When there are several items and the spans add up to a positive
 * number of minutes, it sorts by elapsed trade minutes and uses the timestamp as a tie-breaker.
 * GetElapsedTradeMinutes first looks for a span that contains the full date-time. Failing that, it
 * maps the time of day onto a timeline that starts at the first span's start and wraps past
 * midnight.
 */
using GalvaRia.Interface.Chart;
using GalvaRia.Model.Models;

namespace GalvaRia.Widgets.Chart;

internal static class TrendTimelineHelper
{
    public static List<TrendItem> Order(IEnumerable<TrendItem> items, IReadOnlyList<TradeDateSpan> tradeTimeSpans)
    {
        var validItems = new List<TrendItem>();
        foreach (var item in items)
        {
            if (item.Time != default)
            {
                validItems.Add(item);
            }
        }

        // With zero or one item or no spans there is no session timeline to measure against, so
        // plain chronological order is used.
        if (validItems.Count <= 1 || tradeTimeSpans.Count == 0)
        {
            validItems.Sort((left, right) => left.Time.CompareTo(right.Time));
            return validItems;
        }

        var totalTradeMinutes = 0.0;
        foreach (var span in tradeTimeSpans)
        {
            // Reversed spans count as zero so they cannot shrink the total.
            totalTradeMinutes += Math.Max(0, (span.stop - span.start).TotalMinutes);
        }

        if (totalTradeMinutes <= 0)
        {
            validItems.Sort((left, right) => left.Time.CompareTo(right.Time));
            return validItems;
        }

        validItems.Sort((left, right) =>
        {
            var leftElapsed = GetElapsedTradeMinutes(left.Time, tradeTimeSpans, totalTradeMinutes);
            var rightElapsed = GetElapsedTradeMinutes(right.Time, tradeTimeSpans, totalTradeMinutes);
            var compareResult = leftElapsed.CompareTo(rightElapsed);
            // Equal elapsed positions fall back to timestamp order, so ties stay chronological.
            return compareResult == 0 ? left.Time.CompareTo(right.Time) : compareResult;
        });

        return validItems;
    }

    public static double GetElapsedTradeMinutes(DateTime time, IReadOnlyList<TradeDateSpan> tradeTimeSpans, double totalTradeMinutes)
    {
        if (TryGetElapsedByAbsoluteTime(time, tradeTimeSpans, totalTradeMinutes, out var elapsedTradeMinutes))
        {
            return elapsedTradeMinutes;
        }

        return GetElapsedByTimeOfDay(time, tradeTimeSpans, totalTradeMinutes);
    }

    private static bool TryGetElapsedByAbsoluteTime(
        DateTime time,
        IReadOnlyList<TradeDateSpan> tradeTimeSpans,
        double totalTradeMinutes,
        out double elapsedTradeMinutes)
    {
        elapsedTradeMinutes = 0;
        if (tradeTimeSpans.Count == 0 || totalTradeMinutes <= 0)
        {
            return false;
        }

        // Adds up the full minutes of spans before the one that holds the time, in list order. For
        // example, spans 09:00–11:30 and 13:00–15:00 with a time of 13:30 on the same date give
        // 150 + 30 = 180.
        foreach (var span in tradeTimeSpans)
        {
            var spanMinutes = Math.Max(0, (span.stop - span.start).TotalMinutes);
            if (spanMinutes <= 0)
            {
                continue;
            }

            if (time >= span.start && time <= span.stop)
            {
                elapsedTradeMinutes += (time - span.start).TotalMinutes;
                elapsedTradeMinutes = Math.Clamp(elapsedTradeMinutes, 0, totalTradeMinutes);
                return true;
            }

            elapsedTradeMinutes += spanMinutes;
        }

        // Resets the sum on a miss so the out value carries no partial total.
        elapsedTradeMinutes = 0;
        return false;
    }

    private static double GetElapsedByTimeOfDay(DateTime time, IReadOnlyList<TradeDateSpan> tradeTimeSpans, double totalTradeMinutes)
    {
        if (tradeTimeSpans.Count == 0 || totalTradeMinutes <= 0)
        {
            return 0;
        }

        var timeOfDay = time.TimeOfDay;
        var firstStart = tradeTimeSpans[0].start.TimeOfDay;
        var timelineMinutes = GetTimelineOffsetMinutes(timeOfDay, firstStart);
        var elapsedTradeMinutes = 0.0;

        foreach (var span in tradeTimeSpans)
        {
            var spanMinutes = Math.Max(0, (span.stop - span.start).TotalMinutes);
            var timelineStart = GetTimelineOffsetMinutes(span.start.TimeOfDay, firstStart);
            var timelineEnd = timelineStart + spanMinutes;

            // A time in the gap before this span snaps to the minutes accumulated so far, which is
            // the end of the previous span.
            if (timelineMinutes < timelineStart)
            {
                return Math.Clamp(elapsedTradeMinutes, 0, totalTradeMinutes);
            }

            if (timelineMinutes <= timelineEnd)
            {
                return Math.Clamp(elapsedTradeMinutes + (timelineMinutes - timelineStart), 0, totalTradeMinutes);
            }

            elapsedTradeMinutes += spanMinutes;
        }

        // Times after the last span map to the full total.
        return Math.Clamp(elapsedTradeMinutes, 0, totalTradeMinutes);
    }

    private static double GetTimelineOffsetMinutes(TimeSpan timeOfDay, TimeSpan firstStart)
    {
        if (timeOfDay >= firstStart)
        {
            return (timeOfDay - firstStart).TotalMinutes;
        }

        // Times earlier in the day than the first start are placed after it by adding a day. For
        // example, a first start of 21:00 and a time of 01:00 give 24h − 21h + 1h = 240 minutes.
        return (TimeSpan.FromDays(1) - firstStart + timeOfDay).TotalMinutes;
    }
}

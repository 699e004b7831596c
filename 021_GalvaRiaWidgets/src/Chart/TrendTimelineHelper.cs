/*
 * Orders trend items along a trading-session timeline instead of by raw clock time. Order drops
 * items with a default Time, then sorts by elapsed trading minutes from GetElapsedTradeMinutes. It
 * falls back to plain time order when there is at most one item, no spans, or zero total trading
 * minutes. GetElapsedTradeMinutes first looks for a span that contains the full date-time; if none
 * does, it maps only the time of day onto the span sequence, wrapping past midnight from the first
 * span's start. Spans are walked in list order, and their summed non-negative lengths cap every
 * result.
 */
using GalvaRia.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.Widgets.Chart
{
    internal static class TrendTimelineHelper
    {
        public static List<GalvaRia.Interface.Chart.TrendItem> Order(IEnumerable<GalvaRia.Interface.Chart.TrendItem> items, IReadOnlyList<TradeDateSpan> tradeTimeSpans)
        {
            List<GalvaRia.Interface.Chart.TrendItem> validItems = new List<GalvaRia.Interface.Chart.TrendItem>();
            foreach (GalvaRia.Interface.Chart.TrendItem item in items)
            {
                // Items with a default Time have no place on the timeline and are left out of the
                // result.
                if (item.Time != default)
                {
                    validItems.Add(item);
                }
            }

            if (validItems.Count <= 1 || tradeTimeSpans.Count == 0)
            {
                validItems.Sort((left, right) => left.Time.CompareTo(right.Time));
                return validItems;
            }

            double totalTradeMinutes = 0;
            foreach (TradeDateSpan span in tradeTimeSpans)
            {
                // A reversed or empty span counts as zero minutes, so it can never reduce the
                // total.
                totalTradeMinutes += Math.Max(0, (span.stop - span.start).TotalMinutes);
            }

            if (totalTradeMinutes <= 0)
            {
                validItems.Sort((left, right) => left.Time.CompareTo(right.Time));
                return validItems;
            }

            validItems.Sort((left, right) =>
            {
                double leftElapsed = GetElapsedTradeMinutes(left.Time, tradeTimeSpans, totalTradeMinutes);
                double rightElapsed = GetElapsedTradeMinutes(right.Time, tradeTimeSpans, totalTradeMinutes);
                int result = leftElapsed.CompareTo(rightElapsed);
                // Times that map to the same elapsed minute, such as the same time of day on
                // different dates, fall back to absolute time so the order is deterministic.
                return result == 0 ? left.Time.CompareTo(right.Time) : result;
            });
            return validItems;
        }

        public static double GetElapsedTradeMinutes(DateTime time, IReadOnlyList<TradeDateSpan> tradeTimeSpans, double totalTradeMinutes)
        {
            if (TryGetElapsedByAbsoluteTime(time, tradeTimeSpans, totalTradeMinutes, out double absoluteElapsed))
            {
                return absoluteElapsed;
            }

            return GetElapsedByTimeOfDay(time, tradeTimeSpans, totalTradeMinutes);
        }

        private static bool TryGetElapsedByAbsoluteTime(DateTime time, IReadOnlyList<TradeDateSpan> tradeTimeSpans, double totalTradeMinutes, out double elapsedTradeMinutes)
        {
            elapsedTradeMinutes = 0;
            if (tradeTimeSpans.Count == 0 || totalTradeMinutes <= 0) return false;

            foreach (TradeDateSpan span in tradeTimeSpans)
            {
                double spanMinutes = Math.Max(0, (span.stop - span.start).TotalMinutes);
                if (spanMinutes <= 0) continue;

                if (time >= span.start && time <= span.stop)
                {
                    // Example: spans 09:30–11:30 and 13:00–15:00 on the same date with time 13:20
                    // give 120 + 20 = 140 minutes.
                    elapsedTradeMinutes += (time - span.start).TotalMinutes;
                    elapsedTradeMinutes = Math.Clamp(elapsedTradeMinutes, 0, totalTradeMinutes);
                    return true;
                }

                elapsedTradeMinutes += spanMinutes;
            }

            // Reset so the minutes summed from spans that did not contain the time do not leak
            // into the out value.
            elapsedTradeMinutes = 0;
            return false;
        }

        private static double GetElapsedByTimeOfDay(DateTime time, IReadOnlyList<TradeDateSpan> tradeTimeSpans, double totalTradeMinutes)
        {
            if (tradeTimeSpans.Count == 0 || totalTradeMinutes <= 0) return 0;

            TimeSpan timeOfDay = time.TimeOfDay;
            TimeSpan firstStart = tradeTimeSpans[0].start.TimeOfDay;
            // Offsets are measured from the first span's start, so a session that crosses
            // midnight, such as 21:00 to 02:30, still increases steadily.
            double timelineOffset = GetTimelineOffsetMinutes(timeOfDay, firstStart);
            double elapsedBeforeSpan = 0;

            foreach (TradeDateSpan span in tradeTimeSpans)
            {
                double spanMinutes = Math.Max(0, (span.stop - span.start).TotalMinutes);
                double spanStartOffset = GetTimelineOffsetMinutes(span.start.TimeOfDay, firstStart);
                double spanEndOffset = spanStartOffset + spanMinutes;

                // A time in the gap before this span gets the minutes summed so far, which places
                // it at the end of the previous span.
                if (timelineOffset < spanStartOffset)
                {
                    return Math.Clamp(elapsedBeforeSpan, 0, totalTradeMinutes);
                }

                if (timelineOffset <= spanEndOffset)
                {
                    return Math.Clamp(elapsedBeforeSpan + timelineOffset - spanStartOffset, 0, totalTradeMinutes);
                }

                elapsedBeforeSpan += spanMinutes;
            }

            // A time after the last span maps to the full total.
            return Math.Clamp(elapsedBeforeSpan, 0, totalTradeMinutes);
        }

        private static double GetTimelineOffsetMinutes(TimeSpan timeOfDay, TimeSpan firstStart)
        {
            if (timeOfDay >= firstStart)
            {
                return (timeOfDay - firstStart).TotalMinutes;
            }

            // Example: first start 21:00 and time 01:00 give 24h − 21h + 1h = 4h, or 240 minutes.
            return (TimeSpan.FromDays(1) - firstStart + timeOfDay).TotalMinutes;
        }
    }
}

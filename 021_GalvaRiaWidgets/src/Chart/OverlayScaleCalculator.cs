/*
 * Finds a multiplier that maps an overlay instrument's prices onto the main instrument's price
 * scale, computed as main price divided by overlay price, and returns 1.0 when no usable pair
 * exists. The multi-day path compares previous closes on shared dates. The single-day path prefers
 * previous closes and then falls back to the first pair of trend prices. Both paths use the same
 * validity test, and ratios from previous closes must lie strictly between 0 and 100.
 */
using System.Collections.Generic;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart
{
internal static class OverlayScaleCalculator
{
    public static double ComputeMultiDayScale(
        System.Collections.Generic.IReadOnlyDictionary<System.DateTime, double> overlayPreCloses,
        System.Collections.Generic.IReadOnlyList<System.DateTime> mainDates,
        System.Collections.Generic.IReadOnlyDictionary<System.DateTime, double> mainPreCloses)
    {
        // Dates are tried in mainDates order and looked up as given, so keys must match exactly;
        // the first valid pair wins, e.g. main 50 and overlay 10 give 5.
        foreach (var midnight in mainDates)
        {
            if (overlayPreCloses.TryGetValue(midnight, out var oPrev) && IsValidPrice(oPrev) &&
                mainPreCloses.TryGetValue(midnight, out var mPrev) && IsValidPrice(mPrev))
            {
                var raw = mPrev / oPrev;
                // A ratio of 100 or more is skipped and the next date is tried.
                if (raw > 0.0 && raw < 100.0)
                {
                    return raw;
                }
            }
        }
        return 1.0;
    }

    public static double ComputeSingleDayScale(
        double mainPreClose,
        System.Collections.Generic.IReadOnlyDictionary<System.DateTime, double> overlayPreCloses,
        System.DateTime? currentTrendDate,
        System.Collections.Generic.IReadOnlyList<GalvaRia.Interface.Chart.TrendItem> mainItems,
        System.Collections.Generic.IReadOnlyList<GalvaRia.Interface.Chart.TrendItem> overlayItems)
    {
        // Only the calendar date is used, so a time of day on currentTrendDate does not affect the
        // lookup.
        var todayDate = currentTrendDate?.Date;

        if (IsValidPrice(mainPreClose) && TryGetOverlayPreClose(overlayPreCloses, todayDate, out var oPrev2))
        {
            var raw = mainPreClose / oPrev2;
            if (raw > 0.0 && raw < 100.0)
            {
                return raw;
            }
        }

        // Trend items are paired by position, not by time, and this ratio has no range limit.
        var minCount = System.Math.Min(mainItems.Count, overlayItems.Count);
        for (var i = 0; i < minCount; i++)
        {
            var mp = mainItems[i].Price;
            var op = overlayItems[i].Price;
            if (IsValidPrice(mp) && IsValidPrice(op))
            {
                return mp / op;
            }
        }

        return 1.0;
    }

    private static bool TryGetOverlayPreClose(
        System.Collections.Generic.IReadOnlyDictionary<System.DateTime, double> overlayPreCloses,
        System.DateTime? currentTrendDate,
        out double preClose)
    {
        if (currentTrendDate.HasValue &&
            overlayPreCloses.TryGetValue(currentTrendDate.Value.Date, out preClose) &&
            IsValidPrice(preClose))
        {
            return true;
        }

        // Without a valid entry for the trend date, the valid previous close with the earliest
        // date is used instead.
        System.DateTime? earliest = null;
        foreach (var kvp in overlayPreCloses)
        {
            if (!IsValidPrice(kvp.Value))
            {
                continue;
            }

            if (!earliest.HasValue || kvp.Key < earliest.Value)
            {
                earliest = kvp.Key;
            }
        }

        if (earliest.HasValue)
        {
            preClose = overlayPreCloses[earliest.Value];
            return true;
        }

        preClose = 0.0;
        return false;
    }

    private static bool IsValidPrice(double price)
    {
        // A price counts as valid only when it is finite and greater than zero.
        return !double.IsNaN(price) && !double.IsInfinity(price) && price > 0.0 && price != double.MinValue;
    }
}
}

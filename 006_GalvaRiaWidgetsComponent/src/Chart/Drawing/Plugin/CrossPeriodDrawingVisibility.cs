/*
 * Decides whether a drawing shown across periods should be painted on the chart's current period.
 * ShouldRender lets non-cross-period items through. It then applies one of two rules: a custom
 * list of visible period keys, or a fixed range that compares a numeric size of the drawing's own
 * period with the size of the current one. TryResolvePeriodSize turns the item's stored period
 * text into such a size, and ResolvePeriodSize maps a real period id onto one comparable scale.
 */
using GalvaRia.Model;
using GalvaRia.CompositeControl.Settings.Chart;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;
using System.Globalization;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Plugin;

internal static class CrossPeriodDrawingVisibility
{
    public static bool ShouldRender(DrawingItem item, Period currentPeriod, ChartDisplaySettings settings)
    {
        // Items that are not cross-period always render, as do all items when the current period
        // is missing or bad.
        if (!item.IsCrossPeriod || currentPeriod == null || currentPeriod.IsBad)
        {
            return true;
        }

        if (settings.CrossPeriodDrawingRangeMode == DrawingCrossPeriodRangeMode.Custom)
        {
            // In custom mode the trend period is shown whatever the key list holds. Other keys
            // match case-insensitively, and an empty list hides the item on every other period.
            if (string.Equals(currentPeriod.Key, Periods.trend.Key, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            foreach (var visibleKey in settings.CrossPeriodDrawingVisiblePeriodKeys)
            {
                if (string.Equals(visibleKey, currentPeriod.Key, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        if (settings.CrossPeriodDrawingFixedRange == DrawingCrossPeriodFixedRange.All)
        {
            return true;
        }

        // SourcePeriod is tried first and Period only if it fails; when neither resolves, the item
        // stays visible rather than being hidden.
        if (!TryResolvePeriodSize(item.SourcePeriod, out var sourceSize)
            && !TryResolvePeriodSize(item.Period, out sourceSize))
        {
            return true;
        }

        var currentSize = ResolvePeriodSize(currentPeriod.GetRealId());
        // Example: a source size of 300 with SmallerPeriods shows the item on periods of size 300
        // or less and hides it on larger ones; an unknown range value renders.
        return settings.CrossPeriodDrawingFixedRange switch
        {
            DrawingCrossPeriodFixedRange.SmallerPeriods => currentSize <= sourceSize,
            DrawingCrossPeriodFixedRange.LargerPeriods => currentSize >= sourceSize,
            _ => true
        };
    }

    private static bool TryResolvePeriodSize(string? sourcePeriod, out double size)
    {
        var normalized = sourcePeriod?.Trim() ?? string.Empty;
        // A plain integer is taken as a period id and sized directly, without GetRealId.
        if (int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out var protocolId))
        {
            size = ResolvePeriodSize(protocolId);
            return true;
        }

        var standard = normalized.ToUpperInvariant() switch
        {
            "TREND" => Periods.trend,
            "TICK" => Periods.tick,
            "S5" => Periods.five_sec,
            "S10" => Periods.ten_sec,
            "S15" => Periods.fifteen_sec,
            "S30" => Periods.thirty_sec,
            "DAY" => Periods.day,
            "WEEK" => Periods.week,
            "MONTH" => Periods.month,
            "SEAS" => Periods.season,
            "YEAR" => Periods.year,
            _ => null
        };
        if (standard != null)
        {
            size = ResolvePeriodSize(standard.GetRealId());
            return true;
        }

        // Null or blank input reaches this step as an empty string; if no form matches, size is 0
        // and false is returned.
        if (PeriodCodec.TryCreateCustomPeriod(normalized, out var custom))
        {
            size = ResolvePeriodSize(custom.GetRealId());
            return true;
        }

        size = 0d;
        return false;
    }

    private static double ResolvePeriodSize(int realPeriodId)
    {
        // Ids 0 and 8192 both size as 0.
        if (realPeriodId is 8192 or 0)
        {
            return 0d;
        }

        // Each band turns its offset from the band start into a size by a fixed factor, with
        // Math.Max raising an offset of 0 to 1. For example, 16389 gives 5 × 86400 = 432000 and
        // 20481 gives 1 × 7 × 86400 = 604800; an id matching no band sizes as the id itself.
        return realPeriodId switch
        {
            > 12544 and < 16384 => realPeriodId - 12544,
            >= 12288 and < 12544 => Math.Max(1, realPeriodId - 12288) * 60d,
            >= 16384 and < 20480 => Math.Max(1, realPeriodId - 16384) * 86400d,
            >= 20480 and < 24576 => Math.Max(1, realPeriodId - 20480) * 7d * 86400d,
            >= 24576 and < 28672 => Math.Max(1, realPeriodId - 24576) * 30d * 86400d,
            >= 28672 => Math.Max(1, realPeriodId - 28672) * 365d * 86400d,
            _ => realPeriodId
        };
    }
}

/*
 * Marks trend and tick indicator ids as non-candle, using a case-insensitive set that also holds a
 * few literal ids next to the named constants.
 */
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart;

internal static class IndicatorCatalogScope
{
    private static readonly HashSet<string> NonCandleIndicatorIds =
        new(StringComparer.OrdinalIgnoreCase)
        {
            IndicatorIds.TrendVolumeIndicatorId,
            IndicatorIds.TrendIndicatorId,
            IndicatorIds.TrendPositionIndicatorId,
            IndicatorIds.TrendYesterdayVolumeIndicatorId,
            IndicatorIds.TrendBeatIndicatorId,
            "98c0f",
            "98c10",
            "98c11",
            IndicatorIds.TrendFutureQZXVolumeIndicatorId,
            IndicatorIds.Trend9ZhuanIndicatorId,
            IndicatorIds.TrendAverageIndicatorId,
            IndicatorIds.TrendBigVolumeIndicatorId,
            "73661961245675781",
            IndicatorIds.TickIndicatorId,
            IndicatorIds.TickVolumeIndicatorId
        };

    /// <summary>
    /// Null or blank ids return false, and other ids are trimmed before lookup, so " x " matches
    /// "x".
    /// </summary>
    internal static bool IsNonCandleIndicator(string? indicatorId) =>
        !string.IsNullOrWhiteSpace(indicatorId) &&
        NonCandleIndicatorIds.Contains(indicatorId.Trim());
}

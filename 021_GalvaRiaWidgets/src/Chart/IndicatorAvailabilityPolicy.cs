/*
 * Tells whether an indicator id belongs to a fixed set of built-in trend, tick and candle
 * indicators, compared case-insensitively.
 */
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart;

internal static class IndicatorAvailabilityPolicy
{
    private static readonly HashSet<string> IndependentBuiltInIds =
        new(StringComparer.OrdinalIgnoreCase)
        {
            IndicatorIds.TrendIndicatorId,
            IndicatorIds.TrendVolumeIndicatorId,
            IndicatorIds.TrendPositionIndicatorId,
            IndicatorIds.TrendYesterdayVolumeIndicatorId,
            IndicatorIds.TrendBeatIndicatorId,
            IndicatorIds.TrendFutureQZXVolumeIndicatorId,
            IndicatorIds.Trend9ZhuanIndicatorId,
            IndicatorIds.TrendAverageIndicatorId,
            IndicatorIds.TrendBigVolumeIndicatorId,
            IndicatorIds.TickIndicatorId,
            IndicatorIds.TickVolumeIndicatorId,
            IndicatorIds.CandleIndicatorId,
            IndicatorIds.CandleBasisIndicatorId,
            IndicatorIds.Candle9ZhuanIndicatorId,
            IndicatorIds.CandleWuXianPuIndicatorId,
            IndicatorIds.CandleFutureQZXIndicatorId
        };

    /// <summary>
    /// The id is not trimmed here, so an id with surrounding whitespace does not match.
    /// </summary>
    internal static bool IsIndependentBuiltIn(string? indicatorId) =>
        IndependentBuiltInIds.Contains(indicatorId!);
}

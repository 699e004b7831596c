/*
 * Immutable aggregate of one window's big-order statistics, with a derived big-order percentage
 * and a zeroed starting value.
 */
using System.Collections.Generic;

namespace GalvaRia.Widgets;

/// <summary>窗口聚合结果（不可变）。</summary>
internal sealed record BigOrderWindowSnapshot(
    IReadOnlyList<BigOrderBucket> Buckets,
    int TotalCount,
    int BigCount,
    double BigVolume,
    double TotalVolume,
    double Threshold)
{
    /// <summary>
    /// For example, 3 big of 12 total gives 25; with no trades it returns 0 rather than NaN or
    /// infinity.
    /// </summary>
    public double BigOrderPercent => TotalCount > 0
        ? BigCount * 100.0 / TotalCount
        : 0;

    /// <summary>
    /// Builds four zeroed buckets in a fixed order (big buy, big sell, small sell, small buy), each
    /// with a brush key.
    /// </summary>
    public static BigOrderWindowSnapshot Empty(double threshold) =>
        new([
                BigOrderBucket.Empty("大单主买", "Brush.DataRise"),
            BigOrderBucket.Empty("大单主卖", "Brush.DataFall"),
            BigOrderBucket.Empty("散单主卖", "Brush.DataFall40"),
            BigOrderBucket.Empty("散单主买", "Brush.DataRise40")
        ], 0, 0, 0, 0, threshold);
}

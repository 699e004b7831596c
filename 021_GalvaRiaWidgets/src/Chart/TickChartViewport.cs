/*
 * Describes a visible window of chart points as the index range StartIndex to EndExclusive out of
 * TotalPointCount.
 */
using System.Collections.Generic;

namespace GalvaRia.Widgets.Chart;

internal sealed record TickChartViewport(
    IReadOnlyList<TickChartPoint> Points,
    int StartIndex,
    int EndExclusive,
    int TotalPointCount,
    int CoveredMinuteCount)
{
    public static TickChartViewport Empty { get; } = new(
        System.Array.Empty<TickChartPoint>(),
        0,
        0,
        0,
        0);

    /// <summary>
    /// True when the window reaches the newest point, e.g. EndExclusive 100 of 100; Empty also
    /// counts (0 &gt;= 0).
    /// </summary>
    public bool IsFollowingLatest => EndExclusive >= TotalPointCount;
}

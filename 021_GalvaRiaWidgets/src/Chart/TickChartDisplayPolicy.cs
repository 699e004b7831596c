/*
 * Maps a zoom level to the horizontal width of one tick, and from that width to how many ticks fit
 * the plot. Index 0 is the widest unit and MaxZoomIndex the narrowest, so ZoomIn lowers the index
 * and ZoomOut raises it, both clamped to the table.
 */
using System;

namespace GalvaRia.Widgets.Chart;

internal static class TickChartDisplayPolicy
{
    private const double VisiblePointCountTolerance = 1e-09;
    internal const double FallbackMainPlotWidth = 960d;
    public const int DefaultZoomIndex = 6;
    public const double MinimumPointUnitWidth = 0.5;

    private static readonly double[] PointUnitWidths = new[]
    {
        32d,
        24d,
        16d,
        12d,
        8d,
        6d,
        4d,
        3d,
        2d,
        1.5d,
        1d,
        0.75d,
        MinimumPointUnitWidth
    };

    public static int MaxZoomIndex => PointUnitWidths.Length - 1;

    public static double GetPointUnitWidth(int zoomIndex)
    {
        return GetPointUnitWidth((double)zoomIndex);
    }

    /// <summary>
    /// Fractional levels interpolate between neighbouring entries, so 6.5 gives 4 + (3 - 4) * 0.5 =
    /// 3.5; levels outside the table are clamped.
    /// </summary>
    public static double GetPointUnitWidth(double zoomLevel)
    {
        var normalizedZoomLevel = Math.Clamp(zoomLevel, 0d, MaxZoomIndex);
        var lowerIndex = (int)Math.Floor(normalizedZoomLevel);
        var upperIndex = Math.Min(MaxZoomIndex, lowerIndex + 1);
        var fraction = normalizedZoomLevel - lowerIndex;
        return PointUnitWidths[lowerIndex] + ((PointUnitWidths[upperIndex] - PointUnitWidths[lowerIndex]) * fraction);
    }

    public static int ResolveVisiblePointCount(double plotWidth, double zoomLevel)
    {
        // A non-finite or non-positive width falls back to 960. The tolerance lets a capacity such
        // as 239.9999999999 floor to 240. Example: 960 at zoom 6 gives 960 / 4 = 240, then 241.
        var effectivePlotWidth = double.IsFinite(plotWidth) && plotWidth > 0d ? plotWidth : FallbackMainPlotWidth;
        var capacity = effectivePlotWidth / GetPointUnitWidth(zoomLevel);
        // 可见端点都落在绘图区内时至少需要两个相邻格槽位；
        // +1 把刻度所在的右边界端点计入数量，避免右侧数据端点被判定为隐藏。
        return Math.Max(1, (int)Math.Floor(capacity + VisiblePointCountTolerance) + 1);
    }

    public static double NormalizeWheelDelta(double wheelDelta)
    {
        // Keeps the sign but caps the magnitude at 1, so 3 becomes 1 and -0.4 stays -0.4; NaN,
        // infinity and zero give 0.
        if (!double.IsFinite(wheelDelta) || Math.Abs(wheelDelta) <= double.Epsilon)
        {
            return 0d;
        }

        return Math.Sign(wheelDelta) * Math.Min(Math.Abs(wheelDelta), 1d);
    }

    public static int ZoomIn(int currentZoomIndex)
    {
        return Math.Max(0, currentZoomIndex - 1);
    }

    public static int ZoomOut(int currentZoomIndex)
    {
        return Math.Min(MaxZoomIndex, currentZoomIndex + 1);
    }
}

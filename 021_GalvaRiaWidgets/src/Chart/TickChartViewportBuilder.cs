/*
 * Cuts a window of snapshot points for display and places it on screen. Build copies the window
 * while computing a running volume-weighted average and counting distinct minutes.
 * ResolveZoomEndExclusive picks the window end that keeps a zoom anchor in place. The
 * render-anchor methods decide which absolute index sits at which screen X, pinning to a plot edge
 * when the data does not fill the plot or reaches a data boundary.
 */
using Avalonia;
using System;
using System.Collections.Generic;

namespace GalvaRia.Widgets.Chart;

internal static class TickChartViewportBuilder
{
    public static TickChartViewport Build(TickChartSnapshot snapshot, int visibleCount)
    {
        return Build(snapshot, visibleCount, snapshot.Points.Count);
    }

    /// <summary>
    /// The end is clamped between the visible count and the total, and the start is the end minus
    /// visibleCount, floored at 0. Example with 100 points and 30 visible: end 200 gives 70 to 100
    /// and end 20 gives 0 to 30; asking for 150 visible returns all 100.
    /// </summary>
    public static TickChartViewport Build(TickChartSnapshot snapshot, int visibleCount, int requestedEndExclusive)
    {
        if (snapshot.Points.Count == 0 || visibleCount <= 0)
        {
            return TickChartViewport.Empty;
        }

        var effectiveVisibleCount = Math.Min(visibleCount, snapshot.Points.Count);
        var effectiveEndExclusive = Math.Clamp(requestedEndExclusive, effectiveVisibleCount, snapshot.Points.Count);
        var startIndex = Math.Max(0, effectiveEndExclusive - visibleCount);
        var pointCount = effectiveEndExclusive - startIndex;
        var points = new TickChartPoint[pointCount];
        var distinctMinutes = new HashSet<DateTime>();
        // 均价是成交量加权平均价；None、NaN 和非正成交量都不参与分母，保证曲线只来自真实成交。
        var weightedPriceSum = 0d;
        var totalWeight = 0d;
        for (var index = 0; index < pointCount; index++)
        {
            var sourcePoint = snapshot.Points[startIndex + index];
            if (double.IsFinite(sourcePoint.Volume) && sourcePoint.Volume > 0d)
            {
                weightedPriceSum += sourcePoint.Price * sourcePoint.Volume;
                totalWeight += sourcePoint.Volume;
            }

            // The average accumulates from the window start only and stays NaN until the first
            // point with positive volume. Example: price 10 with volume 1, then 12 with volume 3,
            // gives 10, then 46 / 4 = 11.5.
            var chartAveragePrice = totalWeight > 0d ? (weightedPriceSum / totalWeight) : double.NaN;
            points[index] = new TickChartPoint(
                sourcePoint.Time,
                sourcePoint.Price,
                chartAveragePrice,
                sourcePoint.Volume,
                sourcePoint.PositionIncrease,
                sourcePoint.Change,
                sourcePoint.DirectionBrushKey,
                sourcePoint.VolumeBrushKey,
                sourcePoint.OpenCloseText,
                sourcePoint.OpenCloseBrushKey);
            // Seconds and finer parts are dropped while Kind is kept, so the count is the number
            // of distinct calendar minutes in the window.
            distinctMinutes.Add(new DateTime(
                sourcePoint.Time.Year,
                sourcePoint.Time.Month,
                sourcePoint.Time.Day,
                sourcePoint.Time.Hour,
                sourcePoint.Time.Minute,
                0,
                sourcePoint.Time.Kind));
        }

        return new TickChartViewport(points, startIndex, effectiveEndExclusive, snapshot.Points.Count, distinctMinutes.Count);
    }

    /// <summary>
    /// Example: a window starting at 40 with 20 points, anchor 0.5 and target 10 rounds 9.5 to 10
    /// and 4.5 to 5, giving 40 + 10 - 5 + 10 = 55, so absolute index 50 keeps its relative place.
    /// The result is not clamped here; Build clamps it. An empty viewport returns the total count,
    /// the end of the data.
    /// </summary>
    public static int ResolveZoomEndExclusive(
        TickChartViewport currentViewport,
        int targetVisibleCount,
        double anchorRatio)
    {
        if (currentViewport.Points.Count == 0 || targetVisibleCount <= 0)
        {
            return currentViewport.TotalPointCount;
        }

        var normalizedAnchorRatio = Math.Clamp(anchorRatio, 0d, 1d);
        var currentAnchorRelative = (int)Math.Round(
            normalizedAnchorRatio * Math.Max(0, currentViewport.Points.Count - 1),
            MidpointRounding.AwayFromZero);
        var targetAnchorRelative = (int)Math.Round(
            normalizedAnchorRatio * Math.Max(0, targetVisibleCount - 1),
            MidpointRounding.AwayFromZero);
        // 缩放锚点使用绝对 EndExclusive，只修正左边界；不能复用旧窗口右边界，
        // 否则数据范围收缩或 hidden/live 替换后会把当前窗口整体推离参考线右端。
        return currentViewport.StartIndex + currentAnchorRelative - targetAnchorRelative + targetVisibleCount;
    }

    public static (double AbsoluteIndex, double ScreenX) ResolveRenderAnchor(
        TickChartViewport viewport,
        int visiblePointCount,
        double? preferredAbsoluteIndex,
        double? preferredScreenX,
        double plotLeft,
        double plotRight)
    {
        if (HasUnusedCapacity(viewport, visiblePointCount))
        {
            // 起点到终点未铺满绘图区时，把最早数据固定到左边框；
            // 继续沿用旧锚点会把数据整体右移并留下左侧空洞。
            return (viewport.StartIndex, plotLeft);
        }

        var lastAvailableAbsoluteIndex = Math.Max(viewport.StartIndex, viewport.EndExclusive - 1);
        return (preferredAbsoluteIndex ?? lastAvailableAbsoluteIndex, preferredScreenX ?? plotRight);
    }

    /// <summary>
    /// Moves only the anchor's screen X, never its index. Example with unit 4, anchor index 50 at X
    /// 300, start 40 and 20 points: the first point lands at 260 and the last at 336, so with
    /// plotLeft 280 the anchor shifts to 320. The right-edge check runs last, so a window wider
    /// than the plot keeps its last point inside and leaves the first left of plotLeft. Invalid
    /// inputs return the anchor unchanged.
    /// </summary>
    public static (double AbsoluteIndex, double ScreenX) ConstrainRenderAnchor(
        TickChartViewport viewport,
        double pointUnitWidth,
        double anchorAbsoluteIndex,
        double anchorScreenX,
        double plotLeft,
        double plotRight)
    {
        if (viewport.Points.Count == 0
            || !double.IsFinite(pointUnitWidth)
            || pointUnitWidth <= 0d
            || !double.IsFinite(anchorAbsoluteIndex)
            || !double.IsFinite(anchorScreenX)
            || plotRight <= plotLeft)
        {
            return (anchorAbsoluteIndex, anchorScreenX);
        }

        // 窗口起点一旦越过左边界，固定最早点而不是保留原锚点：
        // 这样中间缺口向左移动时不会产生空白，也绝不会反向移出范围。
        var firstPointX = anchorScreenX + ((viewport.StartIndex - anchorAbsoluteIndex) * pointUnitWidth);
        var lastPointX = firstPointX + ((viewport.Points.Count - 1) * pointUnitWidth);
        var constrainedAnchorX = anchorScreenX;
        if (firstPointX < plotLeft)
        {
            var shiftRight = plotLeft - firstPointX;
            constrainedAnchorX += shiftRight;
            lastPointX += shiftRight;
        }

        if (lastPointX > plotRight)
        {
            constrainedAnchorX -= lastPointX - plotRight;
        }

        return (anchorAbsoluteIndex, constrainedAnchorX);
    }

    /// <summary>
    /// True when the window has points but fewer than the plot can show, as when all the data fits.
    /// </summary>
    public static bool HasUnusedCapacity(TickChartViewport viewport, int visiblePointCount)
    {
        return viewport.Points.Count > 0 && viewport.Points.Count < visiblePointCount;
    }

    public static bool HasHiddenPoints(TickChartViewport viewport)
    {
        return viewport.Points.Count < viewport.TotalPointCount;
    }

    /// <summary>
    /// Follows the actual window when Build clamped the requested end. A window at the data start
    /// whose requested end was raised pins its first point to the left edge. A window at the data
    /// end whose requested end was lowered pins its last point to the right edge.
    /// </summary>
    public static (double AbsoluteIndex, double ScreenX) ResolveZoomRenderAnchor(
        TickChartViewport viewport,
        int requestedEndExclusive,
        double preferredAbsoluteIndex,
        double preferredScreenX,
        double plotLeft,
        double plotRight)
    {
        if (viewport.Points.Count == 0)
        {
            return (preferredAbsoluteIndex, preferredScreenX);
        }

        // 目标窗口被整体数据边界夹住时，缩放比例块必须按实际可见窗口定价，
        // 否则首屏缩小和重建到数据末尾会出现端点坐标与渲染比例不一致的错位。
        if (viewport.StartIndex == 0 && requestedEndExclusive < viewport.EndExclusive)
        {
            return (viewport.StartIndex, plotLeft);
        }

        if (viewport.EndExclusive == viewport.TotalPointCount && requestedEndExclusive > viewport.EndExclusive)
        {
            return (viewport.EndExclusive - 1, plotRight);
        }

        return (preferredAbsoluteIndex, preferredScreenX);
    }
}

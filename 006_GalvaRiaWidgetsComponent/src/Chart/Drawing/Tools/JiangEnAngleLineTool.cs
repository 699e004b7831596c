/*
 * Draws a Gann angle fan on a chart from two anchor points: configured ratios turn into rays from
 * the first anchor to the plot edge, with the bands between neighbouring rays filled. Render and
 * HitTest both rebuild the same screen-space geometry through CreateLegacyGeometry on each call,
 * so drawing and hit detection always agree and nothing is cached between calls. Each ratio gives
 * one ray toward the horizontal through the second anchor and one toward the vertical through it.
 * Rays are split into left and right sides, sorted, and filled pairwise before the lines and
 * labels are drawn over them.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using GalvaRia.CompositeControl;
using GalvaRia.Interface.Chart;
using GalvaRia.Widgets.Component.Chart;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;
using GalvaRia.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

/// <summary>江恩角度线 -- 按配置比例从起点发散多条射线，并填充相邻射线之间的区域</summary>
internal class JiangEnAngleLineTool : DrawingToolBase
{
    /// <summary>
    /// Ten ratios handed to ResolveMultiLines as the defaults. Values above 1 mirror those below 1
    /// through 1/ratio, so 2.0 gives the same normalized scale as 0.5.
    /// </summary>
    internal static IReadOnlyList<double> DefaultRatios { get; } =
    [
        0.125, 0.25, 0.333, 0.5, 1.0,
        1.125, 1.25, 1.333, 1.5, 2.0
    ];

    public override DrawingToolType ToolType => DrawingToolType.JiangEnAngleLine;
    public override int RequiredAnchorCount => 2;
    public override string DisplayName => "江恩角度线";
    public override string IconKey => FigmaIconKeys.DrawLineGannSquare16;
    public override DrawingToolCategory Category => DrawingToolCategory.TimeAndPrice;

    public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj)
    {
        // Both anchors are read by index later, so fewer than two would throw.
        if (item.KeyPoints.Count < 2) return;

        var geometry = CreateLegacyGeometry(item, proj);
        var showMarks = DrawingToolHelper.ShouldShowMark(item, true);

        // Bands are filled first so the rays and labels drawn afterwards stay on top of them.
        DrawLegacyBackgrounds(dc, item.Style, geometry);

        foreach (var line in geometry.Lines)
            dc.DrawLine(DrawingToolHelper.CreateSharedMultiLinePen(item.Style), geometry.Origin, line.End);

        // The angle text is also gated by this flag, so it disappears together with the ratio
        // labels.
        if (!showMarks) return;
        foreach (var label in geometry.Labels)
            DrawingToolHelper.DrawMarkText(dc, item, label.Text, label.Position, 10);

        DrawingToolHelper.DrawMarkText(dc, item, DrawingToolHelper.FormatAngleMark(geometry.AngleText),
            geometry.AnglePosition, 11);
    }

    /// <summary>
    /// A hit is any ray whose origin-to-edge segment lies within tolerance of the point; the filled
    /// bands do not count.
    /// </summary>
    public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2) return false;
        var geometry = CreateLegacyGeometry(item, proj);
        return geometry.Lines.Any(line => DrawingToolHelper.PointToSegmentDistance(
            pt, geometry.Origin, line.End) <= tolerance);
    }

    internal static IReadOnlyList<MultiLineItem> ResolveLegacyLines(DrawingItem item) =>
        DrawingToolHelper.ResolveMultiLines(item, DefaultRatios);

    /// <summary>
    /// Works in projected screen coordinates, so the differences and angles depend on the current
    /// zoom and plot size, not on raw price or time.
    /// </summary>
    private static GannAngleGeometry CreateLegacyGeometry(DrawingItem item, IDrawingProjection proj)
    {
        var start = proj.Project(item.KeyPoints[0]);
        var second = proj.Project(item.KeyPoints[1]);
        var bounds = proj.PlotArea;
        var diffX = second.X - start.X;
        var diffY = second.Y - start.Y;
        var lines = new List<GannAngleLine>();
        var labels = new List<GannAngleLabel>();

        foreach (var config in ResolveLegacyLines(item))
        {
            // A zero ratio would put the target on the origin's own axis and leave no direction to
            // extend, so it is skipped.
            if (Math.Abs(config.Value) < 1e-10) continue;
            foreach (var target in ResolveLegacyTargetPoints(start, second, diffX, diffY, config.Value))
            {
                var end = CalculateLegacyEndpoint(start, target.Point, bounds);
                lines.Add(new GannAngleLine(end, config, target.Side,
                    target.NormalizedScale));
            }
            foreach (var label in ResolveLegacyLabels(start, second, diffX, diffY, config.Value))
                labels.Add(label);
        }

        return new GannAngleGeometry(start, lines, labels, ResolveAngleText(start, second),
            ResolveAnglePosition(start, second), bounds);
    }

    /// <summary>
    /// Each side is filled on its own, so no band ever joins a left ray to a right ray.
    /// </summary>
    private static void DrawLegacyBackgrounds(
        DrawingContext dc,
        DrawingStyle style,
        GannAngleGeometry geometry)
    {
        var left = new List<GannAngleLine>();
        var right = new List<GannAngleLine>();
        foreach (var line in geometry.Lines)
        {
            if (line.Side == GannAngleSide.Left) left.Add(line);
            else right.Add(line);
        }

        left.Sort(CompareLegacyBandOrder);
        right.Sort(CompareLegacyBandOrder);
        DrawOrderedLegacyBackgrounds(dc, style, geometry.Origin, geometry.Bounds, left);
        DrawOrderedLegacyBackgrounds(dc, style, geometry.Origin, geometry.Bounds, right);
    }

    /// <summary>
    /// Orders by normalized scale from largest to smallest, and by configuration index when two
    /// scales are equal, so the band order stays stable for duplicate values.
    /// </summary>
    private static int CompareLegacyBandOrder(GannAngleLine left, GannAngleLine right)
    {
        var scaleOrder = right.NormalizedScale.CompareTo(left.NormalizedScale);
        return scaleOrder == 0 ? left.Config.Index.CompareTo(right.Config.Index) : scaleOrder;
    }

    private static void DrawOrderedLegacyBackgrounds(
        DrawingContext dc,
        DrawingStyle style,
        Point origin,
        Rect bounds,
        IReadOnlyList<GannAngleLine> ordered)
    {
        // Four slots are enough because a band can pass at most four corners of the plot
        // rectangle.
        Span<Point> corners = stackalloc Point[4];
        for (var index = 1; index < ordered.Count; index++)
        {
            var first = ordered[index - 1];
            var second = ordered[index];
            // Near-equal scales, such as 0.5 and the 2.0 ratio's 0.5, would make an empty or
            // misleading band, so no fill is drawn between them.
            if (Math.Abs(first.NormalizedScale - second.NormalizedScale) < 0.01)
                continue;
            // The band uses the colour and opacity of its outer ray, and a null or non-positive
            // opacity leaves it unfilled.
            if (second.Config.Opacity is not > 0) continue;

            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                // The figure goes origin, first end, any plot corners between the two ends, then
                // second end, and closes back to the origin, so the fill follows the plot edge
                // rather than cutting across it.
                context.BeginFigure(origin, isFilled: true);
                context.LineTo(first.End, isStroked: true);
                var cornerCount = DrawingToolHelper.ResolveShortestBoundaryCorners(
                    first.End, second.End, bounds, corners);
                for (var corner = 0; corner < cornerCount; corner++)
                    context.LineTo(corners[corner], isStroked: true);
                context.LineTo(second.End, isStroked: true);
                context.EndFigure(isClosed: true);
            }

            dc.DrawGeometry(DrawingToolHelper.CreateLegacyFillBrush(style, second.Config), null, geometry);
        }
    }

    /// <summary>
    /// Builds the same point sequence as the fill figure as a plain list; capacity 7 covers the
    /// origin, two ends and up to four corners.
    /// </summary>
    internal static IReadOnlyList<Point> BuildBoundaryBandPolygon(
        Point origin,
        Point firstEnd,
        Point secondEnd,
        Rect bounds)
    {
        var polygon = new List<Point>(7) { origin, firstEnd };
        Span<Point> corners = stackalloc Point[4];
        var cornerCount = DrawingToolHelper.ResolveShortestBoundaryCorners(
            firstEnd,
            secondEnd,
            bounds,
            corners);
        for (var corner = 0; corner < cornerCount; corner++)
            polygon.Add(corners[corner]);
        polygon.Add(secondEnd);
        return polygon;
    }

    /// <summary>
    /// For ratio s at most 1, the first target sits on the horizontal through the second anchor at
    /// s of the way in X, and the second on its vertical at s of the way in Y. Example: origin
    /// (0,0), second (100,-100), s 0.5 give (50,-100) on the left and (100,-50) on the right.
    /// </summary>
    private static IEnumerable<GannAngleTarget> ResolveLegacyTargetPoints(Point origin, Point second,
        double diffX, double diffY, double scale)
    {
        // Ratios above 1 use 1/s with the sides swapped, so 2.0 reuses the 0.5 points with the
        // side labels exchanged.
        if (scale > 1)
        {
            var normalizedScale = 1.0 / scale;
            yield return new GannAngleTarget(new Point(origin.X + diffX * normalizedScale, second.Y),
                GannAngleSide.Right, normalizedScale);
            yield return new GannAngleTarget(new Point(second.X, origin.Y + diffY * normalizedScale),
                GannAngleSide.Left, normalizedScale);
            yield break;
        }

        // At s equal to 1 both targets equal the second anchor, so the 1.0 ray appears once on
        // each side.
        yield return new GannAngleTarget(new Point(origin.X + diffX * scale, second.Y),
            GannAngleSide.Left, scale);
        yield return new GannAngleTarget(new Point(second.X, origin.Y + diffY * scale),
            GannAngleSide.Right, scale);
    }

    private static IEnumerable<GannAngleLabel> ResolveLegacyLabels(Point origin, Point second,
        double diffX, double diffY, double scale)
    {
        // The label shows the configured ratio, such as 2.000, not its normalized scale.
        var text = scale.ToString("F3", CultureInfo.InvariantCulture);
        if (scale > 1)
        {
            yield return new GannAngleLabel(text, new Point(origin.X + diffX / scale + 10, second.Y - 6));
            yield return new GannAngleLabel(text, new Point(second.X + 10, origin.Y + diffY / scale - 12));
            yield break;
        }

        yield return new GannAngleLabel(text, new Point(origin.X + diffX * scale + 10, second.Y - 6));
        // For a ratio of 1 both label points would fall on the second anchor, so only one label is
        // emitted.
        if (Math.Abs(scale - 1) > 1e-10)
            yield return new GannAngleLabel(text, new Point(second.X + 10, origin.Y + diffY * scale - 12));
    }

    private enum GannAngleSide
    {
        Left,
        Right
    }

    private sealed record GannAngleGeometry(
        Point Origin,
        IReadOnlyList<GannAngleLine> Lines,
        IReadOnlyList<GannAngleLabel> Labels,
        string AngleText,
        Point AnglePosition,
        Rect Bounds);

    private sealed record GannAngleLine(
        Point End,
        MultiLineItem Config,
        GannAngleSide Side,
        double NormalizedScale);

    private readonly record struct GannAngleTarget(
        Point Point,
        GannAngleSide Side,
        double NormalizedScale);

    private sealed record GannAngleLabel(string Text, Point Position);

    /// <summary>
    /// Only the far endpoint of the extended ray is kept; the ray always starts at the origin.
    /// </summary>
    private static Point CalculateLegacyEndpoint(Point origin, Point target, Rect bounds) =>
        DrawingToolHelper.ExtendRayToScreenBounds(origin, target, bounds).p2;

    /// <summary>
    /// Gives the absolute screen angle of the anchor line from horizontal in whole degrees, from 0
    /// to 90. Example: a difference of 100 in X and -100 in Y gives atan(1), printed as 45. A
    /// vertical line is caught first to avoid dividing by zero.
    /// </summary>
    private static string ResolveAngleText(Point origin, Point second)
    {
        if (Math.Abs(second.X - origin.X) < 1e-10) return "90";
        var degrees = Math.Atan(Math.Abs((second.Y - origin.Y) / (second.X - origin.X)))
            / Math.PI * 180;
        return degrees.ToString("F0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Places the angle text near the origin, to its left or further left depending on whether the
    /// line runs right or left, and above or below it opposite to the line's vertical direction.
    /// </summary>
    private static Point ResolveAnglePosition(Point origin, Point second)
    {
        if (Math.Abs(second.X - origin.X) < 1e-10)
            return second.Y < origin.Y
                ? new Point(origin.X - 30, origin.Y + 10)
                : new Point(origin.X - 30, origin.Y - 25);

        var offsetX = second.X > origin.X ? -8.0 : -52.0;
        var offsetY = second.Y <= origin.Y ? 10.0 : -25.0;
        return new Point(origin.X + offsetX, origin.Y + offsetY);
    }
}

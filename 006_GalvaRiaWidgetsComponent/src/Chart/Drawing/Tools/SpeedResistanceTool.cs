/*
 * Draws a speed-resistance fan from two anchors: a solid main ray from the first anchor through
 * the second, plus dotted rays from the same origin at fractional heights of that rise, all
 * clipped to the plot area. CreateLegacyGeometry projects the anchors once and builds the ray
 * ends, text labels, angle text and bounds into one record. Render and HitTest both rebuild that
 * record on each call, so drawing and hit testing use the same endpoints. Render also fills the
 * wedges between neighbouring rays.
 */
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

internal class SpeedResistanceTool : DrawingToolBase
{
    public override DrawingToolType ToolType => DrawingToolType.SpeedResistance;
    public override int RequiredAnchorCount => 2;
    public override string DisplayName => "速阻线";
    public override string IconKey => global::GalvaRia.UI.FigmaIconKeys.DrawLineSpeedResistance16;
    public override DrawingToolCategory Category => DrawingToolCategory.TimeAndPrice;

    /// <summary>
    /// Order matters: the solid main ray and dotted rays are drawn first, then the fills, then the
    /// labels, so text ends up on top of everything else.
    /// </summary>
    public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2)
            return;

        var geometry = CreateLegacyGeometry(item, proj);
        var mainPen = DrawingToolHelper.CreatePen(item.Style);
        dc.DrawLine(mainPen, geometry.Origin, geometry.MainEnd);
        var showMark = DrawingToolHelper.ShouldShowMark(item, true);

        foreach (var line in geometry.SpeedLines)
        {
            dc.DrawLine(CreateDottedPen(item.Style), geometry.Origin, line.End);
        }

        DrawLegacyBackground(dc, item, geometry);

        if (!showMark)
            return;

        foreach (var label in geometry.Labels)
        {
            DrawingToolHelper.DrawMarkText(dc, item, label.Text, label.Position);
        }

        DrawingToolHelper.DrawMarkText(dc, item, DrawingToolHelper.FormatAngleMark(geometry.AngleText), geometry.AnglePosition, 11);
    }

    /// <summary>
    /// Only the rays count as hits; a point inside a filled wedge but away from every ray returns
    /// false.
    /// </summary>
    public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2)
            return false;

        var geometry = CreateLegacyGeometry(item, proj);
        return DrawingToolHelper.PointToSegmentDistance(
                   pt,
                   geometry.Origin,
                   geometry.MainEnd) <=
               tolerance ||
               geometry.SpeedLines.Any(line =>
                   DrawingToolHelper.PointToSegmentDistance(
                       pt,
                       geometry.Origin,
                       line.End) <=
                   tolerance);
    }

    /// <summary>
    /// Passes the ratios 0.333 and 0.667 to the shared multi-line resolver, which returns the line
    /// configs the fan is built from.
    /// </summary>
    internal static IReadOnlyList<MultiLineItem> ResolveLegacyLines(DrawingItem item)
    {
        return DrawingToolHelper.ResolveMultiLines(item, [0.333, 0.667]);
    }

    private static SpeedResistanceGeometry CreateLegacyGeometry(DrawingItem item, IDrawingProjection proj)
    {
        var origin = proj.Project(item.KeyPoints[0]);
        var second = proj.Project(item.KeyPoints[1]);
        var bounds = proj.PlotArea;
        var mainEnd = ResolveLegacyEndpoint(origin, second, bounds);

        // The main ray is labelled 0.000 next to the second anchor, since the speed-line ratios
        // measure how far each ray drops below it.
        var labels = new List<SpeedResistanceLabel>
        {
            new("0.000", new Point(second.X + 10, second.Y - 6))
        };
        var lines = new List<SpeedResistanceLine>();

        foreach (var lineConfig in ResolveLegacyLines(item))
        {
            // Each speed line aims at the second anchor's X, lowered from it by the ratio of the
            // rise (the main line is 0.000), e.g. origin Y 300, second Y 100, ratio 0.333 gives
            // target Y about 166.6.
            var target = new Point(
                second.X,
                second.Y - (second.Y - origin.Y) * lineConfig.Value);
            var end = ResolveLegacyEndpoint(origin, target, bounds);
            lines.Add(new SpeedResistanceLine(end, lineConfig));

            // Each label sits where its ray crosses the circle around the origin that passes
            // through the second anchor, so all labels are the same distance from the origin.
            var labelPoint = ResolveCircleLineCrossPoint(
                origin,
                second,
                end);
            // Labels move 12 pixels down when the fan rises on screen and 12 up when it falls.
            var yOffset = second.Y < origin.Y ? 12 : -12;
            labels.Add(new SpeedResistanceLabel(
                lineConfig.Value.ToString("F3", CultureInfo.InvariantCulture),
                new Point(labelPoint.X + 10, labelPoint.Y + yOffset)));
        }

        // The labels were added in config order, but the rays are sorted by ratio so the wedge
        // fill pairs neighbours correctly.
        lines = lines.OrderBy(line => line.Config.Value).ToList();

        return new SpeedResistanceGeometry(
            origin,
            mainEnd,
            lines,
            labels,
            ResolveAngleText(origin, second),
            ResolveAnglePosition(origin, second),
            bounds);
    }

    /// <summary>
    /// Only the far end of the clipped ray is kept; the ray always starts at the origin.
    /// </summary>
    private static Point ResolveLegacyEndpoint(Point origin, Point target, Rect bounds)
    {
        var (_, end) = DrawingToolHelper.ExtendRayToScreenBounds(origin, target, bounds);
        return end;
    }

    /// <summary>
    /// Scales the unit vector from origin toward endpoint by the origin-to-second distance; for
    /// example, origin (0,0), second (3,4) and endpoint (6,8) give length 5 along (0.6,0.8), which
    /// is (3,4).
    /// </summary>
    internal static Point ResolveCircleLineCrossPoint(Point origin, Point second, Point endpoint)
    {
        var destinationLength = DrawingToolHelper.Distance(origin, endpoint);
        // A ray of zero length has no direction, so the origin itself is returned.
        if (destinationLength < 1e-10)
            return origin;

        var referenceLength = DrawingToolHelper.Distance(origin, second);
        var radius = new Point(
            (endpoint.X - origin.X) / destinationLength,
            (endpoint.Y - origin.Y) / destinationLength);
        return new Point(
            origin.X + radius.X * referenceLength,
            origin.Y + radius.Y * referenceLength);
    }

    /// <summary>
    /// Reports the unsigned slope angle in whole degrees; for example, dx 100 and dy -100 give
    /// atan(1), which prints as "45". A vertical rise is reported as "90" directly to avoid
    /// dividing by zero.
    /// </summary>
    private static string ResolveAngleText(Point origin, Point second)
    {
        if (Math.Abs(second.X - origin.X) < 1e-10)
            return "90";

        var radians = Math.Atan(Math.Abs((second.Y - origin.Y) /
                                         (second.X - origin.X)));
        return (radians / Math.PI * 180).ToString("F0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The angle text is placed next to the origin, 60 pixels to the left when the fan opens
    /// rightward, and above or below depending on whether it rises.
    /// </summary>
    private static Point ResolveAnglePosition(Point origin, Point second)
    {
        if (Math.Abs(second.X - origin.X) < 1e-10)
        {
            return second.Y < origin.Y
                ? new Point(origin.X - 30, origin.Y + 10)
                : new Point(origin.X - 30, origin.Y - 25);
        }

        var xOffset = second.X > origin.X ? -60 : 0;
        var yOffset = second.Y <= origin.Y ? -25 : 10;
        return new Point(origin.X + xOffset, origin.Y + yOffset);
    }

    private static Pen CreateDottedPen(DrawingStyle style)
    {
        return DrawingToolHelper.CreateSharedMultiLinePen(
            style,
            DrawingDashStyle.Dotted2);
    }

    private static void DrawLegacyBackground(
        DrawingContext dc,
        DrawingItem item,
        SpeedResistanceGeometry geometry)
    {
        // The main ray is given ratio -1 so it sorts ahead of every speed line and becomes the
        // first edge of the first wedge.
        var points = new List<SpeedResistanceLine>
        {
            new(
                geometry.MainEnd,
                new MultiLineItem { Value = -1 })
        };
        points.AddRange(geometry.SpeedLines);
        points = points.OrderBy(point => point.Config.Value).ToList();

        for (var index = 1; index < points.Count; index++)
        {
            // Neighbouring rays whose ratios differ by less than 0.01 enclose no visible wedge, so
            // they are skipped.
            if (Math.Abs(points[index - 1].Config.Value - points[index].Config.Value) < 0.01) continue;

            // The fill colour comes from the outer ray of each pair; a null or non-positive
            // opacity leaves that wedge unfilled.
            if (points[index].Config.Opacity is > 0)
            {
                var brush = DrawingToolHelper.CreateLegacyFillBrush(item.Style, points[index].Config);
                var geometryPath = new StreamGeometry();
                using (var ctx = geometryPath.Open())
                {
                // The wedge runs origin, previous ray end, any plot corners between the two ends,
                // current ray end, then closes back to the origin.
                ctx.BeginFigure(geometry.Origin, true);
                ctx.LineTo(points[index - 1].End, true);
                AddBoundaryCorners(
                    ctx,
                    points[index - 1].End,
                    points[index].End,
                    geometry.Bounds);
                ctx.LineTo(points[index].End, true);
                ctx.EndFigure(true);
                }
                dc.DrawGeometry(brush, null, geometryPath);
            }
        }
    }

    private static void AddBoundaryCorners(
        StreamGeometryContext ctx,
        Point previous,
        Point current,
        Rect bounds)
    {
        // Four slots hold every corner of the rectangle; the helper reports how many it wrote.
        Span<Point> corners = stackalloc Point[4];
        var cornerCount = DrawingToolHelper.ResolveShortestBoundaryCorners(
            previous,
            current,
            bounds,
            corners);

        for (var index = 0; index < cornerCount; index++)
            ctx.LineTo(corners[index], true);
    }

    /// <summary>
    /// Holds the screen-space result of one projection pass, shared between Render and HitTest.
    /// </summary>
    private sealed record SpeedResistanceGeometry(
        Point Origin,
        Point MainEnd,
        IReadOnlyList<SpeedResistanceLine> SpeedLines,
        IReadOnlyList<SpeedResistanceLabel> Labels,
        string AngleText,
        Point AnglePosition,
        Rect Bounds);

    private sealed record SpeedResistanceLine(Point End, MultiLineItem Config);

    private sealed record SpeedResistanceLabel(string Text, Point Position);
}

/*
 * Renders a two-anchor filled arrow marker with a label, and hit-tests it. Render first clips the
 * segment between the projected key points against the plot area and draws nothing if no part is
 * inside. It then builds the outline from the full points, from the tail at the first point to the
 * tip at the second. The head size scales with segment length, and four corners are rounded with
 * short arcs. The label sits at the first point, below it when the arrow points up and above it
 * otherwise.
 */
using System;
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

internal class ArrowMarkerTool : DrawingToolBase
{
    /// <summary>
    /// This theme key colours every label and underline this tool draws, placeholder or not.
    /// </summary>
    internal const string TextBrushKey = "Brush.Primary5";
    public override DrawingToolType ToolType => DrawingToolType.ArrowMarker;
    public override int RequiredAnchorCount => 2;
    public override string DisplayName => "标记箭头";
    public override string IconKey => FigmaIconKeys.DrawLineTrendArrow16;
    public override DrawingToolCategory Category => DrawingToolCategory.Annotations;

    public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2) return;

        var p1 = proj.Project(item.KeyPoints[0]);
        var p2 = proj.Project(item.KeyPoints[1]);
        // Only visibility is decided here. The clipped points are discarded, and the shape below
        // uses the unclipped p1 and p2.
        if (!TryClipSegmentToBounds(p1, p2, proj.PlotArea, out _, out _))
        {
            return;
        }

        var geometry = CreateLegacyArrowMarkerGeometry(p1, p2);
        var fill = item.Style.BackgroundEnabled ? DrawingToolHelper.GetBackgroundBrush(item.Style) : null;
        var pen = DrawingToolHelper.CreateBorderPen(item.Style);
        dc.DrawGeometry(fill, pen, geometry);

        if (!item.IsTextEditing && DrawingToolHelper.ShouldRenderTextContent(item))
        {
            var hasConfiguredText = !string.IsNullOrEmpty(item.LineName);
            var displayText = hasConfiguredText ? item.LineName ?? string.Empty : "双击输入文字";
            var text = CreateText(item, displayText);
            var textRect = ResolveTextRect(text, p1, p2);
            // Adding 8 and 5 undoes the padding ResolveTextRect puts around the text, so the text
            // lands inside its hit box.
            DrawText(dc, item, text, new Point(textRect.X + 8, textRect.Y + 5));
        }
    }

    private static StreamGeometry CreateLegacyArrowMarkerGeometry(Point firstPoint, Point secondPoint)
    {
        var radius = 2d;
        var length = DrawingToolHelper.Distance(firstPoint, secondPoint);
        // The head size grows with length along a fixed quadratic: a length of 300 gives about
        // 92.8. Past 900 long, or past a width of 130, it clamps to 130 with radius 3. Under 80
        // long it is 22 with radius 1, close to the curve's 22.9 at 80.
        var width = -0.0003323 * length * length + 0.444 * length - 10.5;
        if (length > 900 || width > 130)
        {
            width = 130;
            radius = 3;
        }
        else if (length < 80)
        {
            width = 22;
            radius = 1;
        }

        // w is the step from each head corner to its inner corner, one third of the head size
        // (92.8 gives about 30.9).
        var w = width / 3;
        // GetPoint1 writes angle and GetPoint2 reads it; GetPoint4 then overwrites it and
        // GetPoint3 reads it. These calls must stay in this order.
        var angle = 0d;
        var point1 = GetPoint1(firstPoint, secondPoint, width, ref angle);
        // Each call trims radius off both ends of one polygon edge. Only the ends bordering a
        // rounded corner are kept; the rest are discarded with _.
        GetAngleRoundPoints(secondPoint, point1, radius, out var round1, out var round2);
        var point2 = GetPoint2(firstPoint, secondPoint, point1, w, angle);
        GetAngleRoundPoints(point1, point2, radius, out var round3, out _);
        GetAngleRoundPoints(point2, firstPoint, radius, out _, out var round4);

        var point4 = GetPoint4(firstPoint, secondPoint, width, ref angle);
        var point3 = GetPoint3(firstPoint, secondPoint, point4, w, angle);
        GetAngleRoundPoints(firstPoint, point3, radius, out var round5, out _);
        GetAngleRoundPoints(point3, point4, radius, out _, out var round7);
        GetAngleRoundPoints(point4, secondPoint, radius, out var round8, out var round9);

        // The polygon runs tip, point1, point2, tail, point3, point4 and back to the tip. The tip,
        // point1, tail and point4 corners get clockwise arcs, while point2 and point3 stay sharp.
        var geometry = new StreamGeometry();
        using var context = geometry.Open();
        context.BeginFigure(round1, isFilled: true);
        context.LineTo(round2, isStroked: true);
        context.ArcTo(round3, new Size(radius, radius), 0d, false, SweepDirection.Clockwise);
        context.LineTo(point2, isStroked: true);
        context.LineTo(round4, isStroked: true);
        context.ArcTo(round5, new Size(radius, radius), 0d, false, SweepDirection.Clockwise);
        context.LineTo(point3, isStroked: true);
        context.LineTo(round7, isStroked: true);
        context.ArcTo(round8, new Size(radius, radius), 0d, false, SweepDirection.Clockwise);
        context.LineTo(round9, isStroked: true);
        context.ArcTo(round1, new Size(radius, radius), 0d, false, SweepDirection.Clockwise);
        context.EndFigure(isClosed: true);
        return geometry;
    }

    /// <summary>
    /// Returns one head corner: the point at distance r from the tip, along the line back toward
    /// the first point but turned 30 degrees. Each branch covers one quadrant of the direction from
    /// the first to the second point, so the slope ratio k is never negative. Example, second
    /// branch with a horizontal rightward shaft: k is 0, angle is -30, and the corner is the tip
    /// plus r·(-0.866, 0.5), behind and below the tip.
    /// </summary>
    private static Point GetPoint1(Point firstPoint, Point secondPoint, double r, ref double angle)
    {
        if (secondPoint.Y < firstPoint.Y && secondPoint.X > firstPoint.X)
        {
            var k = (secondPoint.X - firstPoint.X) / (firstPoint.Y - secondPoint.Y);
            angle = Math.Atan(k) / Math.PI * 180d - 30d;
            var radians = angle * Math.PI / 180d;
            return new Point(secondPoint.X - Math.Sin(radians) * r, secondPoint.Y + Math.Cos(radians) * r);
        }

        if (secondPoint.Y >= firstPoint.Y && secondPoint.X > firstPoint.X)
        {
            var k = (secondPoint.Y - firstPoint.Y) / (secondPoint.X - firstPoint.X);
            angle = Math.Atan(k) / Math.PI * 180d - 30d;
            var radians = angle * Math.PI / 180d;
            return new Point(secondPoint.X - Math.Cos(radians) * r, secondPoint.Y - Math.Sin(radians) * r);
        }

        if (secondPoint.Y > firstPoint.Y && secondPoint.X <= firstPoint.X)
        {
            var k = (firstPoint.X - secondPoint.X) / (secondPoint.Y - firstPoint.Y);
            angle = Math.Atan(k) / Math.PI * 180d - 30d;
            var radians = angle * Math.PI / 180d;
            return new Point(secondPoint.X + Math.Sin(radians) * r, secondPoint.Y - Math.Cos(radians) * r);
        }

        {
            // This is the fallback case: the second point is at or left of the first and not below
            // it. For a straight-up shaft, k is positive over zero, so Math.Atan gives 90 degrees
            // and angle becomes 60 rather than failing.
            var k = (firstPoint.Y - secondPoint.Y) / (firstPoint.X - secondPoint.X);
            angle = Math.Atan(k) / Math.PI * 180d - 30d;
            var radians = angle * Math.PI / 180d;
            return new Point(secondPoint.X + Math.Cos(radians) * r, secondPoint.Y + Math.Sin(radians) * r);
        }
    }

    /// <summary>
    /// Returns the inner corner next to point1 by stepping r from it at an angle offset from angle:
    /// 53 + angle in the first branch, 37 - angle elsewhere. It uses the same quadrant tests as
    /// GetPoint1, so the two stay paired.
    /// </summary>
    private static Point GetPoint2(Point firstPoint, Point secondPoint, Point point, double r, double angle)
    {
        if (secondPoint.Y < firstPoint.Y && secondPoint.X > firstPoint.X)
        {
            var radians = (53 + angle) * Math.PI / 180d;
            return new Point(point.X - Math.Cos(radians) * r, point.Y - Math.Sin(radians) * r);
        }

        if (secondPoint.Y >= firstPoint.Y && secondPoint.X > firstPoint.X)
        {
            var radians = (37 - angle) * Math.PI / 180d;
            return new Point(point.X + Math.Cos(radians) * r, point.Y - Math.Sin(radians) * r);
        }

        if (secondPoint.Y > firstPoint.Y && secondPoint.X <= firstPoint.X)
        {
            var radians = (37 - angle) * Math.PI / 180d;
            return new Point(point.X + Math.Sin(radians) * r, point.Y + Math.Cos(radians) * r);
        }

        {
            var radians = (37 - angle) * Math.PI / 180d;
            return new Point(point.X - Math.Cos(radians) * r, point.Y + Math.Sin(radians) * r);
        }
    }

    /// <summary>
    /// This mirrors GetPoint2 for the inner corner next to point4, using the angle GetPoint4
    /// produced.
    /// </summary>
    private static Point GetPoint3(Point firstPoint, Point secondPoint, Point point, double r, double angle)
    {
        if (secondPoint.Y < firstPoint.Y && secondPoint.X > firstPoint.X)
        {
            var radians = (53 + angle) * Math.PI / 180d;
            return new Point(point.X + Math.Sin(radians) * r, point.Y + Math.Cos(radians) * r);
        }

        if (secondPoint.Y >= firstPoint.Y && secondPoint.X > firstPoint.X)
        {
            var radians = (37 - angle) * Math.PI / 180d;
            return new Point(point.X - Math.Sin(radians) * r, point.Y + Math.Cos(radians) * r);
        }

        if (secondPoint.Y > firstPoint.Y && secondPoint.X <= firstPoint.X)
        {
            var radians = (37 - angle) * Math.PI / 180d;
            return new Point(point.X - Math.Cos(radians) * r, point.Y - Math.Sin(radians) * r);
        }

        {
            var radians = (37 - angle) * Math.PI / 180d;
            return new Point(point.X + Math.Sin(radians) * r, point.Y - Math.Cos(radians) * r);
        }
    }

    /// <summary>
    /// Returns the other head corner, r from the tip and turned 30 degrees to the side opposite
    /// point1. For a horizontal rightward shaft, the second branch gives angle 60 and a corner at
    /// the tip minus r·(0.866, 0.5), behind and above the tip.
    /// </summary>
    private static Point GetPoint4(Point firstPoint, Point secondPoint, double r, ref double angle)
    {
        if (secondPoint.Y < firstPoint.Y && secondPoint.X > firstPoint.X)
        {
            var k = (firstPoint.Y - secondPoint.Y) / (secondPoint.X - firstPoint.X);
            angle = Math.Atan(k) / Math.PI * 180d - 30d;
            var radians = angle * Math.PI / 180d;
            return new Point(secondPoint.X - Math.Cos(radians) * r, secondPoint.Y + Math.Sin(radians) * r);
        }

        if (secondPoint.Y >= firstPoint.Y && secondPoint.X > firstPoint.X)
        {
            var k = (secondPoint.Y - firstPoint.Y) / (secondPoint.X - firstPoint.X);
            angle = 90 - Math.Atan(k) / Math.PI * 180d - 30d;
            var radians = angle * Math.PI / 180d;
            return new Point(secondPoint.X - Math.Sin(radians) * r, secondPoint.Y - Math.Cos(radians) * r);
        }

        if (secondPoint.Y > firstPoint.Y && secondPoint.X <= firstPoint.X)
        {
            var k = (secondPoint.Y - firstPoint.Y) / (firstPoint.X - secondPoint.X);
            angle = Math.Atan(k) / Math.PI * 180d - 30d;
            var radians = angle * Math.PI / 180d;
            return new Point(secondPoint.X + Math.Cos(radians) * r, secondPoint.Y - Math.Sin(radians) * r);
        }

        {
            var k = (firstPoint.X - secondPoint.X) / (firstPoint.Y - secondPoint.Y);
            angle = Math.Atan(k) / Math.PI * 180d - 30d;
            var radians = angle * Math.PI / 180d;
            return new Point(secondPoint.X + Math.Sin(radians) * r, secondPoint.Y + Math.Cos(radians) * r);
        }
    }

    /// <summary>
    /// Moves each end of the segment radius units toward the other: round1 from point1 and round2
    /// from point2. The offsets are the absolute x and y parts of a radius-long step along the
    /// segment, with signs picked per branch. Example: (0,0) to (3,4) with radius 2 gives (1.2,1.6)
    /// and (1.8,2.4). Ends closer than 1e-5 apart are returned unchanged.
    /// </summary>
    private static void GetAngleRoundPoints(Point point1, Point point2, double radius, out Point round1, out Point round2)
    {
        var denom = (point1.X - point2.X) * (point1.X - point2.X) + (point1.Y - point2.Y) * (point1.Y - point2.Y);
        if (denom < 1e-10)
        {
            round1 = point1;
            round2 = point2;
            return;
        }

        if (point2.X > point1.X)
        {
            var xOffset = Math.Sqrt((point1.X - point2.X) * (point1.X - point2.X) * radius * radius / denom);
            var yOffset = Math.Sqrt((point1.Y - point2.Y) * (point1.Y - point2.Y) * radius * radius / denom);
            round1 = new Point(point1.X + xOffset, point2.Y > point1.Y ? point1.Y + yOffset : point1.Y - yOffset);
            round2 = new Point(point2.X - xOffset, point2.Y > point1.Y ? point2.Y - yOffset : point2.Y + yOffset);
            return;
        }

        if (Math.Abs(point2.X - point1.X) < 1e-10)
        {
            round1 = new Point(point1.X, point2.Y > point1.Y ? point1.Y + radius : point1.Y - radius);
            round2 = new Point(point2.X, point2.Y > point1.Y ? point2.Y - radius : point2.Y + radius);
            return;
        }

        var xOffset2 = Math.Sqrt((point1.X - point2.X) * (point1.X - point2.X) * radius * radius / denom);
        var yOffset2 = Math.Sqrt((point1.Y - point2.Y) * (point1.Y - point2.Y) * radius * radius / denom);
        round1 = new Point(point1.X - xOffset2, point2.Y > point1.Y ? point1.Y + yOffset2 : point1.Y - yOffset2);
        round2 = new Point(point2.X + xOffset2, point2.Y > point1.Y ? point2.Y - yOffset2 : point2.Y + yOffset2);
    }

    public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2) return false;
        var p1 = proj.Project(item.KeyPoints[0]);
        var p2 = proj.Project(item.KeyPoints[1]);
        // Distance is measured to the clipped part only, so the part of the segment outside the
        // plot area cannot be hit.
        if (TryClipSegmentToBounds(p1, p2, proj.PlotArea, out var clippedStart, out var clippedEnd)
            && DrawingToolHelper.PointToSegmentDistance(pt, clippedStart, clippedEnd) <= tolerance)
        {
            return true;
        }

        // A circle of radius twice the tolerance around each endpoint also counts, but only for
        // endpoints inside the plot area.
        if (proj.PlotArea.Contains(p1) && DrawingToolHelper.Distance(pt, p1) <= tolerance * 2)
        {
            return true;
        }

        if (proj.PlotArea.Contains(p2) && DrawingToolHelper.Distance(pt, p2) <= tolerance * 2)
        {
            return true;
        }

        var textRect = ResolveTextRect(item, p1, p2).Inflate(tolerance);
        return textRect.Contains(pt);
    }

    /// <summary>
    /// This hit-test overload measures the text from ResolveTextDisplayContent and lays it out with
    /// the private overload.
    /// </summary>
    internal static Rect ResolveTextRect(DrawingItem item, Point start, Point end)
    {
        var displayText = DrawingToolHelper.ResolveTextDisplayContent(item);
        return ResolveTextRect(CreateText(item, displayText), start, end);
    }

    private static FormattedText CreateText(DrawingItem item, string text)
        => DrawingToolHelper.CreateFormattedText(
            item,
            text,
            DrawingToolHelper.ResolveFontSize(item),
            ResolveTextBrush());

    internal static IBrush ResolveTextBrush()
    {
        return Themes.Brushes[TextBrushKey];
    }

    private static void DrawText(DrawingContext dc, DrawingItem item, FormattedText text, Point origin)
    {
        dc.DrawText(text, origin);
        if (!item.Style.TextUnderline)
        {
            return;
        }

        var y = origin.Y + text.Height - 1;
        var pen = new Pen(ResolveTextBrush(), Math.Max(1, item.Style.LineWidth));
        dc.DrawLine(pen, new Point(origin.X, y), new Point(origin.X + text.Width, y));
    }

    /// <summary>
    /// The box depends only on the first point's position. Example: text 40 by 14 with start
    /// (100,200) below end gives (72,203,56,25), so Render draws the text at (80,208). With end
    /// below start, the box top is 200-14-14 = 172.
    /// </summary>
    private static Rect ResolveTextRect(FormattedText text, Point start, Point end)
    {
        var origin = start.Y > end.Y
            ? new Point(start.X - text.Width / 2d - 8d, start.Y + 3d)
            : new Point(start.X - text.Width / 2d - 8d, start.Y - text.Height - 14d);
        return new Rect(origin, new Size(text.Width + 16d, text.Height + 11d));
    }

    /// <summary>
    /// Points on the segment are start + t·(dx,dy) for t in [0,1]. Each axis narrows [tMin,tMax],
    /// and an empty range means no part lies inside. Example: (-50,50) to (150,50) in bounds
    /// (0,0,100,100) gives t from 0.25 to 0.75 and clips to (0,50)–(100,50).
    /// </summary>
    private static bool TryClipSegmentToBounds(Point start, Point end, Rect bounds, out Point clippedStart, out Point clippedEnd)
    {
        clippedStart = start;
        clippedEnd = end;

        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        if (Math.Abs(dx) < 1e-10 && Math.Abs(dy) < 1e-10)
        {
            return bounds.Contains(start);
        }

        var tMin = 0d;
        var tMax = 1d;

        if (!ClipSegment(dx, start.X - bounds.Left, bounds.Width, ref tMin, ref tMax))
        {
            return false;
        }

        if (!ClipSegment(dy, start.Y - bounds.Top, bounds.Height, ref tMin, ref tMax))
        {
            return false;
        }

        if (tMin > tMax)
        {
            return false;
        }

        clippedStart = new Point(start.X + tMin * dx, start.Y + tMin * dy);
        clippedEnd = new Point(start.X + tMax * dx, start.Y + tMax * dy);
        return true;
    }

    /// <summary>
    /// t1 and t2 are where this coordinate reaches the near and far edges, swapped when delta is
    /// negative. A segment with no movement on this axis is kept only if its position already lies
    /// between the edges, and the range is left untouched.
    /// </summary>
    private static bool ClipSegment(double delta, double position, double size, ref double tMin, ref double tMax)
    {
        if (Math.Abs(delta) < 1e-10)
        {
            return position >= 0 && position <= size;
        }

        var t1 = -position / delta;
        var t2 = (size - position) / delta;
        if (t1 > t2)
        {
            var temp = t1;
            t1 = t2;
            t2 = temp;
        }

        if (t1 > tMin)
        {
            tMin = t1;
        }

        if (t2 < tMax)
        {
            tMax = t2;
        }

        return tMin <= tMax;
    }
}

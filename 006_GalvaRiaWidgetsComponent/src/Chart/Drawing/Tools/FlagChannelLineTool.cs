/*
 * Draws a four-click flag channel. The clicks are joined as a polyline that grows one segment per
 * click, and once all four exist a closed triangle is added. TryBuildLegacyFlag builds that
 * triangle with TryIntersectLines. It returns both the geometry that Render fills or outlines and
 * the edge list that HitTest measures, so the drawn shape and the clickable shape come from the
 * same points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

/// <summary>
/// 旗形通道线工具。
/// 需要 4 个点击点：依次连成折线，并由两条对角线的交点补出旗形。
/// </summary>
internal class FlagChannelLineTool : DrawingToolBase
{
    public override DrawingToolType ToolType => DrawingToolType.FlagChannelLine;
    public override int RequiredAnchorCount => 4;
    public override string DisplayName => "旗形通道";
    public override string IconKey => FigmaIconKeys.DrawLineFlagChannel16;
    public override DrawingToolCategory Category => DrawingToolCategory.TimeAndPrice;

    public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj)
    {
        // Two points are enough to draw, so a partial drawing shows segment by segment; HitTest
        // needs all four points.
        if (item.KeyPoints.Count < 2) return;

        var p1 = proj.Project(item.KeyPoints[0]);
        var p2 = proj.Project(item.KeyPoints[1]);

        Pen pen = DrawingToolHelper.CreatePen(item.Style);
        dc.DrawLine(pen, p1, p2);

        if (item.KeyPoints.Count < 3)
        {
            return;
        }

        var p3 = proj.Project(item.KeyPoints[2]);
        dc.DrawLine(pen, p2, p3);

        if (item.KeyPoints.Count < 4)
        {
            return;
        }

        var p4 = proj.Project(item.KeyPoints[3]);
        dc.DrawLine(pen, p3, p4);

        // If the flag cannot be built because a pair of lines is parallel, only the polyline and
        // the marks are drawn.
        if (TryBuildLegacyFlag(p1, p2, p3, p4, out StreamGeometry? geometry) && geometry != null)
        {
            if (item.Style.BackgroundEnabled)
            {
                dc.DrawGeometry(DrawingToolHelper.GetBackgroundBrush(item.Style), pen, geometry);
            }
            else
            {
                dc.DrawGeometry(null, pen, geometry);
            }
        }

        if (DrawingToolHelper.ShouldShowMark(item, defaultValue: true))
        {
            DrawingToolHelper.DrawLegacySegmentPriceMark(dc, item, proj, p1, p2);
            DrawingToolHelper.DrawLegacySegmentPriceMark(dc, item, proj, p2, p3);
            DrawingToolHelper.DrawLegacySegmentPriceMark(dc, item, proj, p3, p4);
            // The fourth mark call passes p4 then p3, which is the last segment in reverse order.
            DrawingToolHelper.DrawLegacySegmentPriceMark(dc, item, proj, p4, p3);
        }
    }

    public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 4) return false;
        var p1 = proj.Project(item.KeyPoints[0]);
        var p2 = proj.Project(item.KeyPoints[1]);
        var p3 = proj.Project(item.KeyPoints[2]);
        var p4 = proj.Project(item.KeyPoints[3]);

        if (DrawingToolHelper.PointToSegmentDistance(pt, p1, p2) <= tolerance ||
            DrawingToolHelper.PointToSegmentDistance(pt, p2, p3) <= tolerance ||
            DrawingToolHelper.PointToSegmentDistance(pt, p3, p4) <= tolerance)
        {
            return true;
        }

        // The triangle edges are checked only after the polyline misses; if building fails, only
        // the polyline can be hit.
        if (TryBuildLegacyFlag(p1, p2, p3, p4, out _, out List<(Point, Point)>? flagSegments) &&
            flagSegments != null && flagSegments.Count > 0)
        {
            return flagSegments.Any(edge =>
                DrawingToolHelper.PointToSegmentDistance(pt, edge.Item1, edge.Item2) <= tolerance);
        }

        return false;
    }

    /// <summary>
    /// 通过两条边求交点，再补出封闭 flag 形状。
    /// </summary>
    private static bool TryBuildLegacyFlag(Point p1, Point p2, Point p3, Point p4,
        out StreamGeometry? geometry)
    {
        return TryBuildLegacyFlag(p1, p2, p3, p4, out geometry, out _);
    }

    private static bool TryBuildLegacyFlag(Point p1, Point p2, Point p3, Point p4,
        out StreamGeometry? geometry, out List<(Point, Point)>? edges)
    {
        geometry = null;
        edges = null;
        // The apex is where the infinite lines p1–p3 and p2–p4 cross, which may lie outside the
        // segments.
        if (!TryIntersectLines(p1, p3, p2, p4, out Point apex))
        {
            return false;
        }

        // Finds the leftmost and rightmost clicks; the comparisons are strict, so on equal X the
        // earlier point is kept.
        Point first = p1;
        Point second = p1;
        foreach (Point point in new[] { p2, p3, p4 })
        {
            if (point.X < first.X)
            {
                first = point;
            }

            if (point.X > second.X)
            {
                second = point;
            }
        }

        // If the apex lies left of every click, the triangle's corner is the rightmost click;
        // otherwise it is the leftmost.
        Point anchor = apex.X < first.X ? second : first;
        // The base is the line the anchor is not on: p2–p4 when the anchor is p1 or p3, otherwise
        // p1–p3.
        Point base1 = anchor == p1 || anchor == p3 ? p2 : p1;
        Point base2 = anchor == p1 || anchor == p3 ? p4 : p3;
        // A vertical line through the anchor (second point 10 px below) meets the base line; this
        // fails only when the base line is itself vertical.
        if (!TryIntersectLines(anchor, new Point(anchor.X, anchor.Y + 10.0), base1, base2, out Point baseEdgePoint))
        {
            return false;
        }

        var graphics = new StreamGeometry();
        using (StreamGeometryContext ctx = graphics.Open())
        {
            ctx.BeginFigure(apex, true);
            ctx.LineTo(anchor, true);
            ctx.LineTo(baseEdgePoint, true);
            ctx.EndFigure(true);
        }

        geometry = graphics;
        edges = new List<(Point, Point)>
        {
            (apex, anchor),
            (anchor, baseEdgePoint),
            (baseEdgePoint, apex)
        };
        return true;
    }

    private static bool TryIntersectLines(Point a1, Point a2, Point b1, Point b2, out Point intersection)
    {
        double aDx = a2.X - a1.X;
        double aDy = a2.Y - a1.Y;
        double bDx = b2.X - b1.X;
        double bDy = b2.Y - b1.Y;
        // det is the 2D cross product of the two directions; a value near zero means parallel or
        // degenerate lines, and the out value is left as default.
        double det = aDx * bDy - aDy * bDx;
        if (Math.Abs(det) < 1e-8)
        {
            intersection = default;
            return false;
        }

        // u is the position along line a; e.g. a (0,0)→(10,10) and b (0,10)→(10,0) give det −200,
        // u 0.5, and the intersection (5,5).
        double u = ((b1.X - a1.X) * bDy - (b1.Y - a1.Y) * bDx) / det;
        intersection = new Point(a1.X + u * aDx, a1.Y + u * aDy);
        return true;
    }
}

/*
 * Draws a fence: the baseline through the first two anchors, extended across the plot area, plus
 * parallel copies on both sides at equal steps. The step is the signed distance of the third
 * anchor from that baseline. Render and HitTest follow the same steps: project the anchors, clip
 * the infinite baseline to PlotArea, work out the spacing, skip the copies when the spacing is
 * under three line widths, then walk outward on each side through DrawFenceSide or HitFenceSide.
 * TryClipInfiniteLine is the clipping routine that all of these paths share.
 */
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

/// <summary>
/// 围栏线（两控制点定基线，第三点定左右间距）。
/// </summary>
internal class FenceLineTool : DrawingToolBase
{
    /// <summary>
    /// Upper bound on parallel copies walked per side, counting from index 1.
    /// </summary>
    private const int MaxFenceLinesPerSide = 1000;

    public override DrawingToolType ToolType => DrawingToolType.FenceLine;
    public override int RequiredAnchorCount => 3;
    public override string DisplayName => "围栏线";
    public override string IconKey => FigmaIconKeys.DrawLineAnnulus16;
    public override DrawingToolCategory Category => DrawingToolCategory.AndrewsPitchfork;

    public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2) return;
        var a = proj.Project(item.KeyPoints[0]);
        var b = proj.Project(item.KeyPoints[1]);
        var pen = DrawingToolHelper.CreatePen(item.Style);
        var bounds = proj.PlotArea;

        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var lineLen = Math.Sqrt(dx * dx + dy * dy);
        // Anchors closer than 1e-3 pixels give no usable direction, so nothing is drawn, not even
        // the baseline.
        if (lineLen < 1e-3) return;

        DrawClippedInfiniteLine(dc, pen, a, b, bounds);
        // With only two anchors, for example while the third is still being placed, only the
        // baseline appears.
        if (item.KeyPoints.Count >= 3)
        {
            var c = proj.Project(item.KeyPoints[2]);
            var counterSpacing = ResolveSignedSpacing(a, b, c, dx, dy, lineLen);
            var lineWidth = Math.Max(1, item.Style.LineWidth);
            // Copies packed this tightly would blur together; for example, LineWidth 2 gives a
            // threshold of 6, so a spacing of 5 draws the baseline alone.
            if (Math.Abs(counterSpacing) < 3 * lineWidth) return;

            // Unit normal (-dy, dx)/len, which is the same direction whose sign
            // ResolveSignedSpacing measures, so a positive spacing moves copies toward the third
            // anchor.
            var normalX = -dy / lineLen;
            var normalY = dx / lineLen;
            DrawFenceSide(dc, pen, a, b, bounds, normalX, normalY, counterSpacing, startIndex: 1);
            // Negating the spacing mirrors the fence onto the other side of the baseline.
            DrawFenceSide(dc, pen, a, b, bounds, normalX, normalY, -counterSpacing, startIndex: 1);
        }
    }

    public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2) return false;
        var a = proj.Project(item.KeyPoints[0]);
        var b = proj.Project(item.KeyPoints[1]);
        var bounds = proj.PlotArea;

        // The baseline is checked first and works with two anchors; the copies need the third.
        if (HitClippedInfiniteLine(pt, a, b, bounds, tolerance))
        {
            return true;
        }

        if (item.KeyPoints.Count < 3) return false;
        var c = proj.Project(item.KeyPoints[2]);
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var lineLen = Math.Sqrt(dx * dx + dy * dy);
        if (lineLen < 1e-3) return false;

        var counterSpacing = ResolveSignedSpacing(a, b, c, dx, dy, lineLen);
        var lineWidth = Math.Max(1, item.Style.LineWidth);
        if (Math.Abs(counterSpacing) < 3 * lineWidth) return false;

        var normalX = -dy / lineLen;
        var normalY = dx / lineLen;
        if (HitFenceSide(pt, a, b, bounds, normalX, normalY, counterSpacing, tolerance, startIndex: 1)
            || HitFenceSide(pt, a, b, bounds, normalX, normalY, -counterSpacing, tolerance, startIndex: 1))
        {
            return true;
        }
        return false;
    }

    private static double ResolveSignedSpacing(Point a, Point b, Point c, double dx, double dy, double lineLen)
    {
        // Dot product of (c - a) with the unit normal, giving the signed perpendicular distance of
        // c. Example: a=(0,0), b=(10,0), c=(3,5) gives (5*10 - 3*0)/10 = 5, so copy 1 passes
        // through c at y=5.
        return ((c.Y - a.Y) * dx - (c.X - a.X) * dy) / lineLen;
    }

    private static void DrawFenceSide(DrawingContext dc, Pen pen, Point a, Point b, Rect bounds, double normalX, double normalY, double spacing, int startIndex)
    {
        // Copies move outward from index 1, since index 0 is the baseline. The loop stops at the
        // first copy that misses the plot area after a visible one, as every later one lies farther
        // out; the cap of 1000 bounds the work when spacing is tiny.
        var seenVisible = false;
        for (var i = startIndex; i <= MaxFenceLinesPerSide; i++)
        {
            var offset = spacing * i;
            var sa = new Point(a.X + normalX * offset, a.Y + normalY * offset);
            var sb = new Point(b.X + normalX * offset, b.Y + normalY * offset);
            if (!TryClipInfiniteLine(sa, sb, bounds, out var clippedA, out var clippedB))
            {
                if (seenVisible)
                {
                    break;
                }
                continue;
            }

            seenVisible = true;
            dc.DrawLine(pen, clippedA, clippedB);
        }
    }

    /// <summary>
    /// Walks copies with the same order and stop rule as DrawFenceSide, so the area that counts as
    /// a hit matches what was drawn; it returns at the first copy within tolerance.
    /// </summary>
    private static bool HitFenceSide(Point pt, Point a, Point b, Rect bounds, double normalX, double normalY, double spacing, double tolerance, int startIndex)
    {
        var seenVisible = false;
        for (var i = startIndex; i <= MaxFenceLinesPerSide; i++)
        {
            var offset = spacing * i;
            var sa = new Point(a.X + normalX * offset, a.Y + normalY * offset);
            var sb = new Point(b.X + normalX * offset, b.Y + normalY * offset);
            if (!TryClipInfiniteLine(sa, sb, bounds, out var clippedA, out var clippedB))
            {
                if (seenVisible)
                {
                    break;
                }
                continue;
            }

            seenVisible = true;
            if (DrawingToolHelper.PointToSegmentDistance(pt, clippedA, clippedB) <= tolerance)
            {
                return true;
            }
        }
        return false;
    }

    private static void DrawClippedInfiniteLine(DrawingContext dc, Pen pen, Point a, Point b, Rect bounds)
    {
        if (TryClipInfiniteLine(a, b, bounds, out var clippedA, out var clippedB))
        {
            dc.DrawLine(pen, clippedA, clippedB);
        }
    }

    private static bool HitClippedInfiniteLine(Point pt, Point a, Point b, Rect bounds, double tolerance)
    {
        return TryClipInfiniteLine(a, b, bounds, out var clippedA, out var clippedB)
               && DrawingToolHelper.PointToSegmentDistance(pt, clippedA, clippedB) <= tolerance;
    }

    /// <summary>
    /// Intersects the line through a and b with the four edge lines of bounds and keeps the points
    /// on the rectangle. It returns false, leaving start and end as a and b, when fewer than two
    /// distinct points remain.
    /// </summary>
    private static bool TryClipInfiniteLine(Point a, Point b, Rect bounds, out Point start, out Point end)
    {
        start = a;
        end = b;
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        if (Math.Abs(dx) < 1e-8 && Math.Abs(dy) < 1e-8)
        {
            return false;
        }

        // At most four candidates: two vertical edges and two horizontal ones.
        var candidates = new List<Point>(4);

        void AddPointAtX(double x)
        {
            var t = (x - a.X) / dx;
            candidates.Add(new Point(x, a.Y + t * dy));
        }

        void AddPointAtY(double y)
        {
            var t = (y - a.Y) / dy;
            candidates.Add(new Point(a.X + t * dx, y));
        }

        // A vertical line has no crossing with the left and right edges, because that would divide
        // by zero; a horizontal line likewise skips top and bottom.
        if (Math.Abs(dx) > 1e-8)
        {
            AddPointAtX(bounds.Left);
            AddPointAtX(bounds.Right);
        }

        if (Math.Abs(dy) > 1e-8)
        {
            AddPointAtY(bounds.Top);
            AddPointAtY(bounds.Bottom);
        }

        // The 1e-6 slack keeps crossings that land just outside because of rounding. Deduplication
        // folds a corner hit, found once from an X edge and once from a Y edge, into one point.
        // Example: bounds 0..100 by 0..50 with a line through (0,0) and (10,10) gives (0,0),
        // (100,100), (0,0) and (50,50); after filtering and dedup, (0,0) and (50,50) remain.
        var inside = candidates
            .Where(point => point.X >= bounds.Left - 1e-6
                            && point.X <= bounds.Right + 1e-6
                            && point.Y >= bounds.Top - 1e-6
                            && point.Y <= bounds.Bottom + 1e-6)
            .DistinctBy(point => (Math.Round(point.X, 6), Math.Round(point.Y, 6)))
            .ToArray();

        if (inside.Length < 2)
        {
            return false;
        }

        // The order follows candidate order, left/right before top/bottom, not the direction from
        // a to b.
        start = inside[0];
        end = inside[1];
        return true;
    }
}

/*
 * Draws a three-anchor triangle. With two anchors it shows only the first edge as a line; with
 * three it draws a closed outline, filled when the background is enabled, plus price marks on each
 * edge unless marks are turned off. Hit testing ignores the interior, matches only the three
 * edges, and works only once all three anchors exist.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using GalvaRia.UI;
using GalvaRia.Interface.Chart;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;
namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

internal class TriangleTool : DrawingToolBase
{
    public override DrawingToolType ToolType => DrawingToolType.Triangle;

    public override int RequiredAnchorCount => 3;

    public override string DisplayName => "三角形";

    public override string IconKey => FigmaIconKeys.DrawLineTriangle16;

    public override DrawingToolCategory Category => DrawingToolCategory.Shapes;

    public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2)
        {
            return;
        }

        var a = proj.Project(item.KeyPoints[0]);
        var b = proj.Project(item.KeyPoints[1]);

        // Two anchors: only the first edge, drawn as a plain line.
        if (item.KeyPoints.Count < 3)
        {
            dc.DrawLine(DrawingToolHelper.CreatePen(item.Style), a, b);
            return;
        }

        var c = proj.Project(item.KeyPoints[2]);

        var pen = DrawingToolHelper.CreatePen(item.Style);
        var background = item.Style.BackgroundEnabled ? DrawingToolHelper.GetBackgroundBrush(item.Style) : null;

        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(a, true);
            context.LineTo(b, true);
            context.LineTo(c, true);
            // Closing the figure adds the edge from c back to a, so the outline and fill form a
            // complete triangle.
            context.EndFigure(true);
        }

        dc.DrawGeometry(background, pen, geometry);

        // Marks are on unless the item turns them off. Each edge gets one, walking a to b, b to c,
        // then c to a.
        if (DrawingToolHelper.ShouldShowMark(item, defaultValue: true))
        {
            DrawingToolHelper.DrawLegacySegmentPriceMark(dc, item, proj, a, b);
            DrawingToolHelper.DrawLegacySegmentPriceMark(dc, item, proj, b, c);
            DrawingToolHelper.DrawLegacySegmentPriceMark(dc, item, proj, c, a);
        }
    }

    public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 3)
        {
            return false;
        }

        var a = proj.Project(item.KeyPoints[0]);
        var b = proj.Project(item.KeyPoints[1]);
        var c = proj.Project(item.KeyPoints[2]);
        return DrawingToolHelper.PointToSegmentDistance(pt, a, b) <= tolerance
            || DrawingToolHelper.PointToSegmentDistance(pt, b, c) <= tolerance
            || DrawingToolHelper.PointToSegmentDistance(pt, c, a) <= tolerance;
    }
}

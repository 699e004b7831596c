/*
 * Renders a two-anchor straight line with arrowheads and hit-tests it. Render and HitTest both
 * project the first two key points and let the helper extend the line across the plot area.
 * HitTest measures the distance to the unbounded line through the key points when that extension
 * is infinite, and to the resolved start–end segment otherwise.
 */
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

internal class ArrowLineTool : DrawingToolBase
{
    public override DrawingToolType ToolType => DrawingToolType.ArrowLine;
    public override int RequiredAnchorCount => 2;
    public override string DisplayName => "箭头线";
    public override string IconKey => FigmaIconKeys.DrawLineArrow16;
    public override DrawingToolCategory Category => DrawingToolCategory.Lines;

    public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2) return;

        var p1 = proj.Project(item.KeyPoints[0]);
        var p2 = proj.Project(item.KeyPoints[1]);
        var pen = DrawingToolHelper.CreatePen(item.Style);
        var (start, end, isInfinite) = DrawingToolHelper.ResolveLineByExtend(item, p1, p2, proj.PlotArea);
        dc.DrawLine(pen, start, end);

        // The flags are resolved from the item, with false and true passed for the two ends. Heads
        // are drawn at p1 and p2, not at the extended start and end.
        var (left, right) = DrawingToolHelper.ResolveArrowFlags(item, false, true);
        DrawingToolHelper.DrawArrowHeads(dc, pen, p1, p2, left, right);
    }

    public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2) return false;
        var p1 = proj.Project(item.KeyPoints[0]);
        var p2 = proj.Project(item.KeyPoints[1]);
        var (start, end, isInfinite) = DrawingToolHelper.ResolveLineByExtend(item, p1, p2, proj.PlotArea);
        return isInfinite
            ? DrawingToolHelper.PointToLineDistance(pt, p1, p2) <= tolerance
            : DrawingToolHelper.PointToSegmentDistance(pt, start, end) <= tolerance;
    }
}

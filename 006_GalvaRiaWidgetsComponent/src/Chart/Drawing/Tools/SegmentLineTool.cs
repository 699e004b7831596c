/*
 * Draws a straight line between two projected anchors, which the item's extend settings can
 * stretch across the plot area, and adds optional arrowheads. HitTest resolves the same extension,
 * so the part a click can select matches what was drawn.
 */
using Avalonia;
using Avalonia.Media;
using GalvaRia.UI;
using GalvaRia.Interface.Chart;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

/// <summary>线段：两个锚点，金额轴数值换算为 Y 后完成绘制。复用 DrawingToolHelper 的投影与命中公用。</summary>
internal class SegmentLineTool : DrawingToolBase {
    public override DrawingToolType ToolType => DrawingToolType.StraightLine;
    public override int RequiredAnchorCount => 2;
    public override string DisplayName => "线段";
    public override string IconKey => FigmaIconKeys.DrawLineSegment16;
    public override DrawingToolCategory Category => DrawingToolCategory.Lines;

    public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj) {
        if (item.KeyPoints.Count < 2) return;

        var p0 = proj.Project(item.KeyPoints[0]);
        var p1 = proj.Project(item.KeyPoints[1]);

        var pen = DrawingToolHelper.CreatePen(item.Style);
        // Returns the endpoints to draw, which may be pushed out to the plot area edges when
        // extension is enabled.
        var (start, end, _) = DrawingToolHelper.ResolveLineByExtend(item, p0, p1, proj.PlotArea);
        dc.DrawLine(pen, start, end);  // DC 绘制线条
        var (showArrowAtStart, showArrowAtEnd) = DrawingToolHelper.ResolveArrowFlags(item, false, false);
        // Arrowheads use the original anchors rather than the extended endpoints, with no arrows
        // requested by default.
        DrawingToolHelper.DrawArrowHeads(dc, pen, p0, p1, showArrowAtStart, showArrowAtEnd);
    }

    public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj) {
        if (item.KeyPoints.Count < 2) return false;

        var p0 = proj.Project(item.KeyPoints[0]);
        var p1 = proj.Project(item.KeyPoints[1]);
        var (start, end, extended) = DrawingToolHelper.ResolveLineByExtend(item, p0, p1, proj.PlotArea);
        // When the line was extended, distance is measured to the unbounded line through both
        // anchors; otherwise it is measured to the drawn segment.
        return extended
            ? DrawingToolHelper.PointToLineDistance(pt, p0, p1) <= tolerance
            : DrawingToolHelper.PointToSegmentDistance(pt, start, end) <= tolerance;
    }
}

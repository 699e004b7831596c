/*
 * Draws a base line through the first two anchors, extended to the plot edges, and once a third
 * anchor exists, a parallel copy through that point. Rendering and hit testing build the copy with
 * the same helper and plot area, so the clickable copy matches the drawn one. The base line alone
 * is drawn while only two anchors are placed.
 */
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

internal class ParallelLineTool : DrawingToolBase {
    public override DrawingToolType ToolType => DrawingToolType.ParallelLine;
    public override int RequiredAnchorCount => 3;
    public override string DisplayName => "平行线";
    public override string IconKey => FigmaIconKeys.DrawLineParallel16;
    public override DrawingToolCategory Category => DrawingToolCategory.Lines;

    public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj) {
        // Two anchors are enough to draw the base line, so it shows before the third anchor is
        // placed.
        if (item.KeyPoints.Count < 2) return;
        var p1 = proj.Project(item.KeyPoints[0]);
        var p2 = proj.Project(item.KeyPoints[1]);
        var pen = DrawingToolHelper.CreatePen(item.Style);
        // 延伸底边
        var (e1, e2) = DrawingToolHelper.ExtendToScreenBounds(p1, p2, proj.PlotArea);
        dc.DrawLine(pen, e1, e2);
        // 第三点 → 平移副本
        if (item.KeyPoints.Count >= 3) {
            var p3 = proj.Project(item.KeyPoints[2]);
            var (s1, s2) = DrawingToolHelper.ExtendLegacyParallelThroughPoint(p1, p2, p3, proj.PlotArea);
            dc.DrawLine(pen, s1, s2);
        }
    }

    public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj) {
        if (item.KeyPoints.Count < 2) return false;
        var p1 = proj.Project(item.KeyPoints[0]);
        var p2 = proj.Project(item.KeyPoints[1]);
        // The base line is tested against the two projected anchors, not the extended endpoints
        // used for drawing.
        if (DrawingToolHelper.PointToLineDistance(pt, p1, p2) <= tolerance) return true;
        if (item.KeyPoints.Count >= 3) {
            var p3 = proj.Project(item.KeyPoints[2]);
            // The copy is tested as the segment clipped to the plot area, the same segment Render
            // draws.
            var (o1, o2) = DrawingToolHelper.ExtendLegacyParallelThroughPoint(p1, p2, p3, proj.PlotArea);
            if (DrawingToolHelper.PointToSegmentDistance(pt, o1, o2) <= tolerance) return true;
        }
        return false;
    }
}

/*
 * Draws a straight line through two anchors and tests pointer hits against it. By default the line
 * is stretched with ExtendToScreenBounds. When either extend flag or ExtendLine is set,
 * ResolveLineByExtend chooses the ends instead. Arrow heads are drawn at the projected anchors,
 * not at the stretched ends.
 */
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

internal class StraightLineTool : DrawingToolBase
{
    public override DrawingToolType ToolType => DrawingToolType.Line;
    public override int RequiredAnchorCount => 2;
    public override string DisplayName => "直线";
    public override string IconKey => global::GalvaRia.UI.FigmaIconKeys.DrawLineStraight16;
    public override DrawingToolCategory Category => DrawingToolCategory.Lines;

    public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2) return;

        var pt1 = proj.Project(item.KeyPoints[0]);
        var pt2 = proj.Project(item.KeyPoints[1]);

        var pen = DrawingToolHelper.CreatePen(item.Style);

        // Any one of the two extra flags or the item's own ExtendLine switches to extend-aware end
        // resolution.
        var shouldIgnoreBound = DrawingToolHelper.HasExtraBool(item, "IsExtendStart") ||
                                DrawingToolHelper.HasExtraBool(item, "IsExtendEnd") ||
                                item.ExtendLine;

        Point a, b;
        if (shouldIgnoreBound)
            (a, b, _) = DrawingToolHelper.ResolveLineByExtend(item, pt1, pt2, proj.PlotArea);
        else
            (a, b) = DrawingToolHelper.ExtendToScreenBounds(pt1, pt2, proj.PlotArea);

        dc.DrawLine(pen, a, b);

        // Arrows are off unless the item turns them on.
        var (showStart, showEnd) = DrawingToolHelper.ResolveArrowFlags(item, false, false);

        DrawingToolHelper.DrawArrowHeads(dc, pen, pt1, pt2, showStart, showEnd);
    }

    public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2) return false;

        var pt1 = proj.Project(item.KeyPoints[0]);
        var pt2 = proj.Project(item.KeyPoints[1]);

        var shouldIgnoreBound = DrawingToolHelper.HasExtraBool(item, "IsExtendStart") ||
                                DrawingToolHelper.HasExtraBool(item, "IsExtendEnd") ||
                                item.ExtendLine;

        if (shouldIgnoreBound)
        {
            // The third value reports whether the extend resolution fell back. In that case the
            // hit test measures against the infinite line through the anchors instead of the
            // resolved segment.
            var (a, b, fallback) = DrawingToolHelper.ResolveLineByExtend(item, pt1, pt2, proj.PlotArea);

            if (fallback)
                return DrawingToolHelper.PointToLineDistance(pt, pt1, pt2) <= tolerance;

            return DrawingToolHelper.PointToSegmentDistance(pt, a, b) <= tolerance;
        }

        // Without extension the drawn line spans the plot area, so distance is measured to the
        // infinite line through both anchors rather than to the segment between them.
        return DrawingToolHelper.PointToLineDistance(pt, pt1, pt2) <= tolerance;
    }
}

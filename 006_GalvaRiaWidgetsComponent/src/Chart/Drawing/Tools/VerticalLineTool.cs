/*
 * Draws and hit-tests a vertical line through one anchor, both using the same segment resolved
 * against the plot area. With both extend flags at their default of true it spans the full plot
 * height. Turning a flag off ends that side at the anchor, and with both off the segment shrinks
 * to the anchor point.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using GalvaRia.UI;
using GalvaRia.Interface.Chart;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

internal class VerticalLineTool : DrawingToolBase
{
    public override DrawingToolType ToolType => DrawingToolType.VerticalLine;

    public override int RequiredAnchorCount => 1;

    public override string DisplayName => "垂直线";

    public override string IconKey => FigmaIconKeys.DrawLineVertical16;

    public override DrawingToolCategory Category => DrawingToolCategory.Lines;

    public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 1)
        {
            return;
        }

        var anchor = proj.Project(item.KeyPoints[0]);
        var (start, end) = ResolveVerticalSegment(item, anchor, proj.PlotArea);
        var pen = DrawingToolHelper.CreatePen(item.Style);

        dc.DrawLine(pen, start, end);
    }

    public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 1)
        {
            return false;
        }

        var anchor = proj.Project(item.KeyPoints[0]);
        var (start, end) = ResolveVerticalSegment(item, anchor, proj.PlotArea);
        // A point hits when it lies within tolerance of the segment; with both extends off, that
        // is its distance to the anchor alone.
        return DrawingToolHelper.PointToSegmentDistance(pt, start, end) <= tolerance;
    }

    /// <summary>
    /// 根据扩展方向解析垂直线的屏幕端点，始终返回按 Y 升序排列的两个端点。
    /// </summary>
    private static (Point Start, Point End) ResolveVerticalSegment(DrawingItem item, Point anchor, Rect bounds)
    {
        var (extendUp, extendDown) = DrawingToolHelper.ResolveDirectionalExtend(
            item,
            "IsExtendUpLine",
            "IsExtendDownLine",
            true,
            true);
        double top = extendUp ? bounds.Top : anchor.Y;
        double bottom = extendDown ? bounds.Bottom : anchor.Y;
        // The swap covers an anchor outside the plot. With only upward extension, plot top 50 and
        // anchor Y 20 give top 50 and bottom 20, which are swapped to the range 20 to 50.
        if (top > bottom)
        {
            (top, bottom) = (bottom, top);
        }

        return (new Point(anchor.X, top), new Point(anchor.X, bottom));
    }
}

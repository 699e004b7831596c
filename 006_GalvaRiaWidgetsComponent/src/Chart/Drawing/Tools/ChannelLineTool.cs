/*
 * Draws and hit-tests a channel, extending each line to the plot area. It has a base line through
 * the first two key points, a parallel line through the third key point, and another parallel
 * through a mirror point that the helper derives from all three. Render and HitTest rebuild the
 * same geometry from the projection, so a change to one must be made in both.
 */
using Avalonia;
using Avalonia.Media;
using GalvaRia.UI;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

/// <summary>
/// 通道线：基础线 + 延伸方向 + 对侧镜像线。
/// </summary>
internal class ChannelLineTool : DrawingToolBase
{
    public override GalvaRia.Interface.Chart.DrawingToolType ToolType => GalvaRia.Interface.Chart.DrawingToolType.ChannelLine;
    public override int RequiredAnchorCount => 3;
    public override string DisplayName => "通道线";
    public override string IconKey => FigmaIconKeys.DrawLineChannelLine16;
    public override DrawingToolCategory Category => DrawingToolCategory.Lines;

    public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj)
    {
        // Two points are enough to draw the base line while the third point is still being placed.
        if (item.KeyPoints.Count < 2)
        {
            return;
        }

        var start = proj.Project(item.KeyPoints[0]);
        var end = proj.Project(item.KeyPoints[1]);
        var pen = DrawingToolHelper.CreatePen(item.Style);
        var plotArea = proj.PlotArea;

        // The base line is extended across the plot area rather than stopping at the key points.
        var (extStart, extEnd) = DrawingToolHelper.ExtendToScreenBounds(start, end, plotArea);
        dc.DrawLine(pen, extStart, extEnd);

        if (item.KeyPoints.Count >= 3)
        {
            var third = proj.Project(item.KeyPoints[2]);
            var (parallelStart, parallelEnd) =
                DrawingToolHelper.ExtendLegacyParallelThroughPoint(start, end, third, plotArea);
            dc.DrawLine(pen, parallelStart, parallelEnd);

            var mirrorPoint = DrawingToolHelper.ComputeLegacyChannelMirrorPoint(start, end, third);
            var (mirrorStart, mirrorEnd) =
                DrawingToolHelper.ExtendLegacyParallelThroughPoint(start, end, mirrorPoint, plotArea);
            dc.DrawLine(pen, mirrorStart, mirrorEnd);
        }
    }

    public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2)
        {
            return false;
        }

        var start = proj.Project(item.KeyPoints[0]);
        var end = proj.Project(item.KeyPoints[1]);
        // The base line uses the line-distance helper, while the two parallels below are tested as
        // their extended segments.
        if (DrawingToolHelper.PointToLineDistance(pt, start, end) <= tolerance)
        {
            return true;
        }

        // Without a third point, only the base line can be hit.
        if (item.KeyPoints.Count >= 3)
        {
            var third = proj.Project(item.KeyPoints[2]);
            var (parallelStart, parallelEnd) =
                DrawingToolHelper.ExtendLegacyParallelThroughPoint(start, end, third, proj.PlotArea);
            if (DrawingToolHelper.PointToSegmentDistance(pt, parallelStart, parallelEnd) <= tolerance)
            {
                return true;
            }

            var mirrorPoint = DrawingToolHelper.ComputeLegacyChannelMirrorPoint(start, end, third);
            var (mirrorStart, mirrorEnd) =
                DrawingToolHelper.ExtendLegacyParallelThroughPoint(start, end, mirrorPoint, proj.PlotArea);
            if (DrawingToolHelper.PointToSegmentDistance(pt, mirrorStart, mirrorEnd) <= tolerance)
            {
                return true;
            }
        }

        return false;
    }
}

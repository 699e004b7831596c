/*
 * Draws and hit-tests a two-anchor line drawing on the chart. Both methods project the first two
 * key points to screen space and then choose the same endpoint path from the item's extend
 * settings, so what is drawn and what can be clicked stay in step. Items with fewer than two key
 * points are drawn as nothing and never hit.
 */
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools
{
    /// <summary>
    /// 射线工具。
    /// </summary>
    internal class RayLineTool : DrawingToolBase
    {
        /// <summary>工具类型。</summary>
        public override DrawingToolType ToolType => DrawingToolType.HalfLine;

        /// <summary>所需锚点数。</summary>
        public override int RequiredAnchorCount => 2;

        /// <summary>显示名称。</summary>
        public override string DisplayName => "射线";

        /// <summary>图标键。</summary>
        public override string IconKey => FigmaIconKeys.DrawLineRay16;

        /// <summary>工具分类。</summary>
        public override DrawingToolCategory Category => DrawingToolCategory.Lines;

        /// <summary>渲染射线。</summary>
        public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj)
        {
            if (item.KeyPoints.Count < 2) return;
            Point p1 = proj.Project(item.KeyPoints[0]);
            Point p2 = proj.Project(item.KeyPoints[1]);
            var pen = DrawingToolHelper.CreatePen(item.Style);

            // When either extra extend flag or the item-level ExtendLine is set, the endpoints
            // come from ResolveLineByExtend over the plot area; otherwise they come from
            // ExtendRayToScreenBounds. HitTest repeats this exact condition, so changing one means
            // changing the other.
            if (DrawingToolHelper.HasExtraBool(item, "IsExtendStart") || DrawingToolHelper.HasExtraBool(item, "IsExtendEnd") || item.ExtendLine)
            {
                var (start, end, _) = DrawingToolHelper.ResolveLineByExtend(item, p1, p2, proj.PlotArea);
                dc.DrawLine(pen, start, end);
            }
            else
            {
                var (start, end) = DrawingToolHelper.ExtendRayToScreenBounds(p1, p2, proj.PlotArea);
                dc.DrawLine(pen, start, end);
            }

            var (showStart, showEnd) = DrawingToolHelper.ResolveArrowFlags(item);
            // The arrow heads are given the projected anchors p1 and p2, not the resolved start
            // and end points.
            DrawingToolHelper.DrawArrowHeads(dc, pen, p1, p2, showStart, showEnd);
        }

        /// <summary>判定射线命中。</summary>
        public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj)
        {
            if (item.KeyPoints.Count < 2) return false;
            Point p1 = proj.Project(item.KeyPoints[0]);
            Point p2 = proj.Project(item.KeyPoints[1]);

            if (DrawingToolHelper.HasExtraBool(item, "IsExtendStart") || DrawingToolHelper.HasExtraBool(item, "IsExtendEnd") || item.ExtendLine)
            {
                var (start, end, extended) = DrawingToolHelper.ResolveLineByExtend(item, p1, p2, proj.PlotArea);
                // When ResolveLineByExtend reports the line as extended, distance is measured to
                // the infinite line through p1 and p2 rather than the returned segment. Otherwise
                // it is measured to the start–end segment. A distance equal to tolerance still
                // counts, so tolerance 4 accepts exactly 4.
                return extended ? DrawingToolHelper.PointToLineDistance(pt, p1, p2) <= tolerance
                                : DrawingToolHelper.PointToSegmentDistance(pt, start, end) <= tolerance;
            }

            var (rayStart, rayEnd) = DrawingToolHelper.ExtendRayToScreenBounds(p1, p2, proj.PlotArea);
            return DrawingToolHelper.PointToSegmentDistance(pt, rayStart, rayEnd) <= tolerance;
        }
    }
}

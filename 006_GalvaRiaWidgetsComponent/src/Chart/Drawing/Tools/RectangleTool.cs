/*
 * Draws, hit-tests and resizes an axis-aligned rectangle defined by two opposite corner key points
 * in data space. Render and HitTest both normalise the projected corners with Min and Abs, so the
 * size is never negative whichever way the corners were placed. Editing exposes no standard
 * anchors and uses the handles from DrawingExtraHandleHelper instead. Dragging one of them
 * unprojects the screen position back to data coordinates before handing it to DragRectHandle.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools
{
    /// <summary>
    /// 矩形工具。
    /// </summary>
    internal class RectangleTool : DrawingToolBase
    {
        /// <summary>工具类型。</summary>
        public override DrawingToolType ToolType => DrawingToolType.Rectangle;

        /// <summary>所需锚点数。</summary>
        public override int RequiredAnchorCount => 2;

        /// <summary>显示名称。</summary>
        public override string DisplayName => "矩形";

        /// <summary>图标键。</summary>
        public override string IconKey => FigmaIconKeys.DrawLineRectangle16;

        /// <summary>工具分类。</summary>
        public override DrawingToolCategory Category => DrawingToolCategory.Shapes;

        /// <summary>渲染矩形。</summary>
        public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj)
        {
            if (item.KeyPoints.Count < 2) return;
            Point p1 = proj.Project(item.KeyPoints[0]);
            Point p2 = proj.Project(item.KeyPoints[1]);
            // Example: p1 = (50, 80) and p2 = (20, 30) give X 20, Y 30, width 30 and height 50.
            var rect = new Rect(
                Math.Min(p1.X, p2.X), Math.Min(p1.Y, p2.Y),
                Math.Abs(p2.X - p1.X), Math.Abs(p2.Y - p1.Y));
            var pen = DrawingToolHelper.CreatePen(item.Style);
            // A null brush leaves the interior unfilled, so only the outline is drawn when
            // BackgroundEnabled is off.
            var bg = item.Style.BackgroundEnabled ? DrawingToolHelper.GetBackgroundBrush(item.Style) : null;
            dc.DrawRectangle(bg, pen, rect);
        }

        /// <summary>判定矩形命中。</summary>
        public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj)
        {
            if (item.KeyPoints.Count < 2) return false;
            Point p1 = proj.Project(item.KeyPoints[0]);
            Point p2 = proj.Project(item.KeyPoints[1]);
            var rect = new Rect(
                Math.Min(p1.X, p2.X), Math.Min(p1.Y, p2.Y),
                Math.Abs(p2.X - p1.X), Math.Abs(p2.Y - p1.Y));
            // Only the border band counts as a hit, and clicks deep inside fall through. Example:
            // rect (20, 30, 30, 50) with tolerance 4 gives outer (16, 26, 38, 58) and inner (24,
            // 34, 22, 42). Point (35, 55) lies inside inner and misses, while (22, 55) is in outer
            // but not inner and hits.
            var outer = rect.Inflate(tolerance);
            var inner = rect.Inflate(-tolerance);
            return outer.Contains(pt) && !inner.Contains(pt);
        }

        /// <summary>矩形不使用标准锚点。</summary>
        public override IReadOnlyList<int> GetEditableAnchorIndices(DrawingItem item)
            => Array.Empty<int>();

        /// <summary>矩形的额外控制点为 8 个 resize 手柄。</summary>
        public override IReadOnlyList<Point>? GetExtraHandles(DrawingItem item, IDrawingProjection proj)
        {
            // Returns null rather than an empty list when the corners are missing.
            if (item.KeyPoints.Count < 2) return null;
            var p1 = proj.Project(item.KeyPoints[0]);
            var p2 = proj.Project(item.KeyPoints[1]);
            return DrawingExtraHandleHelper.GetRect8Handles(p1, p2);
        }

        /// <summary>拖拽矩形手柄，修改 KeyPoints。</summary>
        public override void DragExtraHandle(DrawingItem item, int handleIndex, Point screenPos, IDrawingProjection proj)
        {
            if (item.KeyPoints.Count < 2) return;
            // Screen pixels are unprojected first so that the key points stay in the data space
            // that Render and HitTest project from.
            var dataPos = proj.Unproject(screenPos);
            DrawingExtraHandleHelper.DragRectHandle(item, handleIndex, dataPos);
        }

        /// <summary>拖拽完成，矩形无需额外重算。</summary>
        public override bool OnExtraHandleDragComplete(DrawingItem item) => true;

        /// <summary>矩形手柄可安全拖拽，避免切换到 Whole。</summary>
        public override DrawingControlPointMovement GetExtraHandleMovement(DrawingItem item, int handleIndex)
            => DrawingExtraHandleHelper.GetRectHandleMovement(handleIndex);

        /// <summary>根据矩形手柄方向返回对应的鼠标形状。</summary>
        public override StandardCursorType GetExtraHandleCursor(DrawingItem item, int handleIndex, IDrawingProjection projection)
            => DrawingExtraHandleHelper.GetRectHandleCursor(item, handleIndex, projection);
    }
}

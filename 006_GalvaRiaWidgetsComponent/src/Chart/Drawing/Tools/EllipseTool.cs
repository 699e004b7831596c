/*
 * Draws an ellipse that fits inside the box spanned by two anchor points, and tests whether a
 * screen point lies on its outline. Render and HitTest repeat the same geometry: they project both
 * anchors, take the midpoint as the centre and half of each absolute span as a radius, and stop
 * when either radius is under one pixel. No anchor is listed as editable, so resizing goes through
 * the eight box handles from DrawingExtraHandleHelper, which turn a dragged screen position back
 * into data coordinates.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

/// <summary>
/// 椭圆（二控制点外接框）。
/// </summary>
internal class EllipseTool : DrawingToolBase
{
    public override DrawingToolType ToolType => DrawingToolType.Ellipse;
    public override int RequiredAnchorCount => 2;
    public override string DisplayName => "椭圆";
    public override string IconKey => FigmaIconKeys.DrawLineEllipse16;
    public override DrawingToolCategory Category => DrawingToolCategory.Shapes;

    public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2) return;
        var p1 = proj.Project(item.KeyPoints[0]);
        var p2 = proj.Project(item.KeyPoints[1]);
        var cx = (p1.X + p2.X) / 2;
        var cy = (p1.Y + p2.Y) / 2;
        var rx = Math.Abs(p2.X - p1.X) / 2;
        var ry = Math.Abs(p2.Y - p1.Y) / 2;
        // A box under one pixel wide or tall draws nothing, so a flat or zero-size ellipse is
        // never drawn; HitTest uses the same cut-off.
        if (rx < 1 || ry < 1) return;

        var pen = DrawingToolHelper.CreatePen(item.Style);
        // A null brush gives an outline only, which is what you get when the style's background is
        // off.
        var fill = item.Style.BackgroundEnabled ? DrawingToolHelper.GetBackgroundBrush(item.Style) : null;
        dc.DrawEllipse(fill, pen, new Point(cx, cy), rx, ry);
    }

    public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2) return false;
        var p1 = proj.Project(item.KeyPoints[0]);
        var p2 = proj.Project(item.KeyPoints[1]);
        var cx = (p1.X + p2.X) / 2;
        var cy = (p1.Y + p2.Y) / 2;
        var rx = Math.Abs(p2.X - p1.X) / 2;
        var ry = Math.Abs(p2.Y - p1.Y) / 2;
        if (rx < 1 || ry < 1) return false;

        // The point counts as a hit when it lies inside the ellipse grown by tolerance and outside
        // the ellipse shrunk by it. For example, with rx=50, ry=20, tolerance 4 and a point 52 to
        // the right of centre: outer 52/54≈0.96, squared under 1, so inside; inner 52/46≈1.13,
        // squared ≈1.28, so at least 1; result is a hit. At 40 the inner value is about 0.76, so
        // there is no hit.
        var dx = (pt.X - cx) / (rx + tolerance);
        var dy = (pt.Y - cy) / (ry + tolerance);
        // When a radius is not larger than the tolerance, the inner ellipse would collapse or turn
        // inside out. MaxValue makes its squared sum infinite, so inInner is true, and any point
        // inside the outer ellipse is a hit.
        var dx1 = rx > tolerance ? (pt.X - cx) / (rx - tolerance) : double.MaxValue;
        var dy1 = ry > tolerance ? (pt.Y - cy) / (ry - tolerance) : double.MaxValue;
        var inOuter = dx * dx + dy * dy <= 1.0;
        var inInner = dx1 * dx1 + dy1 * dy1 >= 1.0;
        return inOuter && inInner;
    }

    /// <summary>
    /// No anchor is editable here; the rectangle handles below are the only way to edit the shape.
    /// </summary>
    public override IReadOnlyList<int> GetEditableAnchorIndices(DrawingItem item) => Array.Empty<int>();
    
    public override IReadOnlyList<Point>? GetExtraHandles(DrawingItem item, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2) return null;
        // Handles are worked out in screen space from the two projected anchors.
        return DrawingExtraHandleHelper.GetRect8Handles(proj.Project(item.KeyPoints[0]), proj.Project(item.KeyPoints[1]));
    }

    public override void DragExtraHandle(DrawingItem item, int handleIndex, Point screenPos, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2) return;
        // The screen position is unprojected to data coordinates before the helper moves the
        // item's key points.
        DrawingExtraHandleHelper.DragRectHandle(item, handleIndex, proj.Unproject(screenPos));
    }

    public override bool OnExtraHandleDragComplete(DrawingItem item) => true;

    public override DrawingControlPointMovement GetExtraHandleMovement(DrawingItem item, int handleIndex) =>
        DrawingExtraHandleHelper.GetRectHandleMovement(handleIndex);

    public override StandardCursorType GetExtraHandleCursor(DrawingItem item, int handleIndex, IDrawingProjection projection) =>
        DrawingExtraHandleHelper.GetRectHandleCursor(item, handleIndex, projection);
}

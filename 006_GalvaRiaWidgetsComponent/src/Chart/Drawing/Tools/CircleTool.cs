/*
 * Draws a circle centred on the first key point and passing through the second, with a dashed
 * radius line between them, and hit-tests its outline and that radius line.
 */
using Avalonia;
using Avalonia.Media;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

/// <summary>
/// 圆形：以中心点与半径控制点确定圆形范围。
/// </summary>
internal class CircleTool : DrawingToolBase
{
    public override GalvaRia.Interface.Chart.DrawingToolType ToolType => GalvaRia.Interface.Chart.DrawingToolType.TrueCircle;
    public override int RequiredAnchorCount => 2;
    public override string DisplayName => "圆形";
    public override string IconKey => GalvaRia.UI.FigmaIconKeys.DrawLineCircle16;
    public override DrawingToolCategory Category => DrawingToolCategory.Shapes;

    public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2)
        {
            return;
        }

        var center = proj.Project(item.KeyPoints[0]);
        var radiusPoint = proj.Project(item.KeyPoints[1]);
        var radius = DrawingToolHelper.Distance(radiusPoint, center);
        // Below one pixel of radius nothing is drawn, and HitTest applies the same cut-off.
        if (radius < 1)
        {
            return;
        }

        var pen = DrawingToolHelper.CreatePen(item.Style);
        var backgroundBrush = item.Style.BackgroundEnabled ? DrawingToolHelper.GetBackgroundBrush(item.Style) : null;
        dc.DrawEllipse(backgroundBrush, pen, center, radius, radius);

        // The radius line reuses the outline's brush and thickness with a 4-on, 2-off dash.
        var radiusPen = new Pen(pen.Brush, pen.Thickness, new DashStyle([4, 2], 0), PenLineCap.Flat);
        dc.DrawLine(radiusPen, center, radiusPoint);
    }

    public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2)
        {
            return false;
        }

        var center = proj.Project(item.KeyPoints[0]);
        var radiusPoint = proj.Project(item.KeyPoints[1]);
        var radius = DrawingToolHelper.Distance(radiusPoint, center);
        if (radius < 1)
        {
            return false;
        }

        // A hit lies on a ring of width 2×tolerance around the circumference or near the radius
        // line; the filled interior is not a hit. With radius 50 and tolerance 4, a point 47 from
        // the centre hits and one at 40 does not.
        return Math.Abs(DrawingToolHelper.Distance(pt, center) - radius) <= tolerance
               || DrawingToolHelper.PointToSegmentDistance(pt, center, radiusPoint) <= tolerance;
    }
}

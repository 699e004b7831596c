/*
 * Draws a horizontal line at the price of one anchor, spanning the range that
 * ResolveHorizontalSpan gives for the current plot area, with an optional price label. Render and
 * HitTest share ResolveHorizontalSegment, so the clickable segment is the drawn one.
 */
using Avalonia;
using Avalonia.Media;
using GalvaRia.Business.CodeDecimal;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

/// <summary>
/// 水平线工具。
/// 按价格轴 Y 坐标在绘图区内绘制水平线。
/// </summary>
internal class HorizonLineTool : DrawingToolBase
{
    public override DrawingToolType ToolType => DrawingToolType.HorizonLine;
    public override int RequiredAnchorCount => 1;
    public override string DisplayName => "水平线";
    public override string IconKey => FigmaIconKeys.DrawLineHorizon16;
    public override DrawingToolCategory Category => DrawingToolCategory.Lines;

    public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 1) return;
        var point = proj.Project(item.KeyPoints[0]);
        (Point left, Point right) = ResolveHorizontalSegment(item, point, proj.PlotArea);

        Pen pen = DrawingToolHelper.CreatePen(item.Style);
        dc.DrawLine(pen, left, right);

        if (DrawingToolHelper.ShouldShowMark(item, defaultValue: true))
        {
            // The price is formatted for the chart's current security, which is passed as null
            // when no data provider is attached.
            string label = CodeDecimalHelper.FormatDisplayPrice(proj.DataProvider?.CurrentSecurity, item.KeyPoints[0].Price);
            // The label sits 10 px in from the plot's left edge and 20 px above the line, wherever
            // the anchor was clicked.
            double labelX = proj.PlotArea.Left + 10.0;
            double labelY = point.Y - 20.0;
            DrawingToolHelper.DrawMarkText(dc, item, label, new Point(labelX, labelY), 10.0);
        }
    }

    public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 1) return false;
        var point = proj.Project(item.KeyPoints[0]);
        (Point left, Point right) = ResolveHorizontalSegment(item, point, proj.PlotArea);
        // The distance is measured to the whole segment, so a click anywhere along the line hits,
        // not only near the anchor.
        return DrawingToolHelper.PointToSegmentDistance(pt, left, right) <= tolerance;
    }

    /// <summary>
    /// 水平线跟随当前可见绘图区左右边界，避免用户拖动图表后仍停留在旧的屏幕范围。
    /// </summary>
    private static (Point Left, Point Right) ResolveHorizontalSegment(DrawingItem item, Point anchor, Avalonia.Rect bounds)
    {
        (double X0, double X1) = DrawingToolHelper.ResolveHorizontalSpan(item, bounds, anchor.X, anchor.X, true, true);
        // Both ends keep the anchor's Y; only X comes from the span.
        return (new Point(X0, anchor.Y), new Point(X1, anchor.Y));
    }
}

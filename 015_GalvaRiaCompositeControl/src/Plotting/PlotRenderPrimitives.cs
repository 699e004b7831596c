/*
 * Stateless drawing helpers for the plot renderers; the line-drawing members take their pens from
 * PlotRenderResources.GetPen. DrawArea fills a closed shape between the data points and a
 * horizontal baseline. Both path helpers draw nothing for fewer than two points, so callers handle
 * single points themselves.
 */
using Avalonia;
using Avalonia.Media;

namespace GalvaRia.CompositeControl.Plotting;

/// <summary>
/// 可复用图元绘制 — 折线、面积、参考线等
/// 通过 StreamGeometry PathFigure 一次性提交顶点，单次 DrawGeometry 替代 N 次独立调用
/// </summary>
public static class PlotRenderPrimitives
{
    /// <summary>
    /// 绘制折线
    /// </summary>
    public static void DrawPolyline(DrawingContext dc, IReadOnlyList<Point> points,
        IBrush brush, double thickness = 1.0)
    {
        if (points.Count < 2) return;

        // Dashed is left at false here, so polylines are always solid.
        var pen = PlotRenderResources.GetPen(brush, thickness);
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(points[0], isFilled: false);
            for (int i = 1; i < points.Count; i++)
                ctx.LineTo(points[i]); // 连接折线段
            ctx.EndFigure(isClosed: false);
        }
        dc.DrawGeometry(null, pen, geo); // 无填充，仅描边
    }

    /// <summary>
    /// 绘制面积图
    /// </summary>
    public static void DrawArea(DrawingContext dc, IReadOnlyList<Point> points,
        IBrush fillBrush, double opacity, double baseY)
    {
        if (points.Count < 2) return;

        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            // The figure starts on the baseline below the first point and returns to it below the
            // last, so the fill covers the region between the curve and baseY on either side of
            // it.
            ctx.BeginFigure(new Point(points[0].X, baseY), isFilled: true); // 基线起点
            foreach (var p in points)
                ctx.LineTo(p); // 连结数据点形成封闭区域上边界
            ctx.LineTo(new Point(points[^1].X, baseY)); // 末点回到基线
            ctx.EndFigure(isClosed: true);
        }

        using (dc.PushOpacity(opacity)) // 统一透明度，避免每个面积图层独立调用
            dc.DrawGeometry(fillBrush, null, geo);
    }

    /// <summary>
    /// 绘制水平参考线
    /// </summary>
    public static void DrawHorizontalLine(DrawingContext dc, double y,
        double xLeft, double xRight, IBrush brush, double thickness = 1.0, bool dashed = false)
    {
        // 像素对齐：取整后加 0.5 使 1px 线条落在像素中心，避免 Skia 反走样发虚
        double aliasedY = Math.Floor(y) + 0.5;
        var pen = PlotRenderResources.GetPen(brush, thickness, dashed);
        dc.DrawLine(pen, new Point(xLeft, aliasedY), new Point(xRight, aliasedY));
    }

    /// <summary>
    /// 绘制垂直网格线（对齐数据点位置）
    /// </summary>
    public static void DrawVerticalGridLine(DrawingContext dc, double x,
        double yTop, double yBottom, IBrush brush, double thickness = 1.0,
        bool dashed = false, double opacity = 1.0)
    {
        // 像素对齐：取整后加 0.5 使 1px 线条落在像素中心
        double aliasedX = Math.Floor(x) + 0.5;
        var pen = PlotRenderResources.GetPen(brush, thickness, dashed);
        // At full opacity the PushOpacity layer is skipped.
        if (opacity >= 1.0)
        {
            dc.DrawLine(pen, new Point(aliasedX, yTop), new Point(aliasedX, yBottom));
        }
        else
        {
            using (dc.PushOpacity(opacity))
                dc.DrawLine(pen, new Point(aliasedX, yTop), new Point(aliasedX, yBottom));
        }
    }
}

/*
 * Draws a period-line tool: the horizontal pixel gap between two anchors sets a step, and
 * full-height vertical lines repeat from the first anchor in that direction until the far edge of
 * the plot area. Render and HitTest walk the same X sequence under the same iteration cap, with
 * optional labels showing the cumulative bar distance.
 */
using System.ComponentModel;

using Avalonia;
using Avalonia.Media;

using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

/**
 * 周期线。
 * - 设计目的：用两点计算可见周期步长，再按步长重复绘制垂直周期线。
 * - 设计边界：只负责工具生成、命中和渲染；不直接改 K 线数据或订单数据。
 **/

/// <summary>
/// 由两个点确定步长，再在图面内按周期重复绘制垂直线。
/// </summary>
/// <remarks>
/// 依赖当前可见区域的左右边界继续复制线条，因此安全上限是必须保留的行为边界。
/// </remarks>
[ToolDescriptor(
    DrawingToolType.PeriodLine,
    DisplayName = "周期线",
    IconKey = "GeometryGroup.Figma.DrawLine.EqPeriod.16",
    Category = DrawingToolCategory.TimeAndPrice,
    RequiredAnchorCount = 2,
    SourceFiles = ["ObraTra.Chart.Control/Drawing/PeriodLine.cs"]
)]
internal class PeriodLineTool : DrawingToolBase
{
    /// <summary>
    /// Caps the walk at 201 positions (guard 0 through 200).
    /// </summary>
    private const int SafetyLimit = 200;

    /** 绘图工具类型枚举值。 **/
    public override DrawingToolType ToolType => DrawingToolType.PeriodLine;
    /** 完成一次绘制所需的锚点数量。 **/
    public override int RequiredAnchorCount => 2;
    /** 工具在 UI 上显示的名称。 **/
    public override string DisplayName => "周期线";
    /** 左侧工具栏和绘图菜单使用的图标资源键。 **/
    public override string IconKey => FigmaIconKeys.DrawLineEqPeriod16;
    /** 工具归属的左侧菜单分组。 **/
    public override DrawingToolCategory Category => DrawingToolCategory.TimeAndPrice;

    /// <inheritdoc />
    public override void Render(
        DrawingContext dc,
        DrawingItem item,
        IDrawingProjection proj
    )
    {
        if (item.KeyPoints.Count < 2) return;

        Point p1 = proj.Project(item.KeyPoints[0]);
        Point p2 = proj.Project(item.KeyPoints[1]);
        double stepX = p2.X - p1.X;
        // A zero step never advances X and a sub-pixel step stacks lines, so steps under one pixel
        // draw nothing.
        if (Math.Abs(stepX) < 1) return;

        Pen pen = DrawingToolHelper.CreatePen(item.Style);
        Rect rect = proj.PlotArea;
        bool showMark = DrawingToolHelper.ShouldShowMark(item);
        // Labels grow by the anchors' Distance gap, at least 1: anchors 5 apart label 0, 5, 10,
        // counting from the first anchor even past skipped off-screen lines.
        int step = Math.Max(1, Math.Abs(
            item.KeyPoints[1].Distance - item.KeyPoints[0].Distance));
        int count = 0;
        double nextLineX = p1.X;
        for (int guard = 0; guard <= SafetyLimit; guard++)
        {
            // Lines only go forward from the first anchor. Example: p1.X 100, stepX 60, plot
            // 0..500 draws at 100, 160 ... 460, then 520 ends the loop.
            if ((stepX > 0 && nextLineX > rect.Right)
                || (stepX < 0 && nextLineX < rect.Left))
            {
                break;
            }

            // Positions before the near edge are not drawn, but X and the label count still
            // advance.
            if ((stepX > 0 && nextLineX >= rect.Left - 1)
                || (stepX < 0 && nextLineX <= rect.Right + 1))
            {
                dc.DrawLine(
                    pen,
                    new Point(nextLineX, rect.Top),
                    new Point(nextLineX, rect.Bottom));

                if (showMark)
                {
                    string text = count.ToString(
                        System.Globalization.CultureInfo.InvariantCulture
                    );
                    DrawingToolHelper.DrawMarkText(
                        dc,
                        item,
                        text,
                        new Point(nextLineX + 2, rect.Top + 2),
                        10
                    );
                }
            }

            nextLineX += stepX;
            count += step;
        }
    }

    /// <inheritdoc />
    public override bool HitTest(
        DrawingItem item,
        Point pt,
        double tolerance,
        IDrawingProjection proj
    )
    {
        if (item.KeyPoints.Count < 2) return false;

        Point p1 = proj.Project(item.KeyPoints[0]);
        Point p2 = proj.Project(item.KeyPoints[1]);
        double stepX = p2.X - p1.X;
        if (Math.Abs(stepX) < 1) return false;

        Rect plotArea = proj.PlotArea;
        double lineX = p1.X;
        for (int guard = 0; guard <= SafetyLimit; guard++)
        {
            // Same walk as Render, with both plot edges widened by tolerance.
            if ((stepX > 0 && lineX > plotArea.Right + tolerance)
                || (stepX < 0 && lineX < plotArea.Left - tolerance))
            {
                break;
            }

            if ((stepX > 0 && lineX >= plotArea.Left - tolerance)
                || (stepX < 0 && lineX <= plotArea.Right + tolerance))
            {
                // Only horizontal distance counts; the lines span the plot height, so the point's
                // Y is not checked.
                if (Math.Abs(pt.X - lineX) <= tolerance) return true;
            }

            lineX += stepX;
        }

        return false;
    }
}

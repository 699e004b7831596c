/*
 * Draws the chart frame, divider, right axis line and grid lines, passing each coordinate through
 * fix_delta_value before drawing. Grid positions arrive relative to the plot area, are offset to
 * absolute coordinates and dropped when outside it. Lines that fall on the frame can be skipped.
 */
using Avalonia;
using Avalonia.Media;
using System.Collections.Generic;
using static GalvaRia.Widgets.Chart.ChartHelpers;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 图表网格渲染器
/// </summary>
public class GridRenderer
{
    public bool ShowVerticalLines { get; set; } = true;
    public bool ShowHorizontalLines { get; set; } = true;

    /// <summary>
    /// 绘制边界框
    /// </summary>
    public void DrawFrame(DrawingContext dc, Rect plotArea, Pen pen)
    {
        // A zero-size or negative area draws nothing.
        if (plotArea.Width <= 0 || plotArea.Height <= 0) return;

        var left = fix_delta_value(plotArea.Left);
        var right = fix_delta_value(plotArea.Right);
        var top = fix_delta_value(plotArea.Top);
        var bottom = fix_delta_value(plotArea.Bottom);

        dc.DrawLine(pen, new(left, top), new(right, top));
        dc.DrawLine(pen, new(left, bottom), new(right, bottom));
        dc.DrawLine(pen, new(left, top), new(left, bottom));
        dc.DrawLine(pen, new(right, top), new(right, bottom));
    }

    /// <summary>
    /// 绘制绘图区底部的分隔线
    /// </summary>
    public void DrawDivider(DrawingContext dc, Rect chartBounds, double plotBottomY, Pen pen)
    {
        var (left, right, dividerY) = ResolveDividerLine(chartBounds, plotBottomY);
        dc.DrawLine(pen, new Point(left, dividerY), new Point(right, dividerY));
    }

    /// <summary>
    /// Spans the full chart bounds width, not just the plot area.
    /// </summary>
    internal static (double Left, double Right, double Y) ResolveDividerLine(Rect chartBounds, double plotBottomY)
    {
        var dividerY = fix_delta_value(plotBottomY);
        var left = fix_delta_value(chartBounds.Left);
        var right = fix_delta_value(chartBounds.Right);

        return (left, right, dividerY);
    }

    /// <summary>
    /// 绘制主图右侧垂直坐标轴线
    /// </summary>
    public void DrawRightAxisLine(DrawingContext dc, Rect chartBounds, double plotTopY, double plotBottomY, Pen pen)
    {
        // The axis sits 5 pixels inside the right edge of the chart bounds.
        var axisX = fix_delta_value(chartBounds.Right - 5);
        var topY = fix_delta_value(plotTopY);
        var bottomY = fix_delta_value(plotBottomY);
        dc.DrawLine(pen, new Point(axisX, topY), new Point(axisX, bottomY));
    }

    /// <summary>
    /// 绘制横向网格线 
    /// </summary>
    public void DrawHorizontal(DrawingContext dc,
        YAxis scale,
        Rect plotArea,
        Pen pen,
        int maxLines = 6,
        double minPixelSpacing = 10,
        bool skipBorders = true)
    {
        if (!ShowHorizontalLines) return;

        var gridPrices = scale.GetGridPrices(maxLines, minPixelSpacing);
        var topBound = fix_delta_value(plotArea.Top);
        var bottomBound = fix_delta_value(plotArea.Bottom);

        foreach (var price in gridPrices)
        {
            // PriceToY is relative to the plot top, so Top is added.
            var localY = scale.PriceToY(price) + plotArea.Top;

            // NaN or infinite results are dropped; the range test uses the unadjusted value.
            if (double.IsFinite(localY) && localY >= plotArea.Top && localY <= plotArea.Bottom)
            {
                var safeY = fix_delta_value(localY);

                // A line within 0.1 of the adjusted top or bottom would overlap the frame; for
                // example a grid price landing exactly on plotArea.Top is skipped.
                if (skipBorders && (Math.Abs(safeY - topBound) < 0.1 || Math.Abs(safeY - bottomBound) < 0.1))
                    continue;

                // The line ends use the raw Left and Right, not adjusted values.
                dc.DrawLine(pen, new Point(plotArea.Left, safeY), new Point(plotArea.Right, safeY));
            }
        }
    }

    /// <summary>
    /// 绘制纵向网格线
    /// </summary>
    public void DrawVertical(DrawingContext dc,
        IReadOnlyList<TimeLabel> labels,
        Rect plotArea,
        Pen pen,
        bool skipBorders = true)
    {
        if (!ShowVerticalLines) return;

        var leftBound = fix_delta_value(plotArea.Left);
        var rightBound = fix_delta_value(plotArea.Right);

        foreach (var label in labels)
        {
            // Label X is relative to the plot's left edge.
            var localX = label.X + plotArea.Left;

            // A NaN X fails both comparisons, so it is skipped without an explicit finite check.
            if (localX >= plotArea.Left && localX <= plotArea.Right)
            {
                var safeX = fix_delta_value(localX);

                if (skipBorders && (Math.Abs(safeX - leftBound) < 0.1 || Math.Abs(safeX - rightBound) < 0.1))
                    continue;

                dc.DrawLine(pen, new Point(safeX, plotArea.Top), new Point(safeX, plotArea.Bottom));
            }
        }
    }
}

/*
 * Draws a two-anchor percentage tool. The second anchor fixes a base horizontal line, and each
 * level adds a horizontal line at that fraction of the screen distance from the base toward the
 * first anchor. Render projects both anchors, resolves the span and the level list, builds
 * Y-sorted rows for the shaded bands, then draws the connector, bands, base line, level lines and
 * optional labels. HitTest repeats the same geometry, so a point selects the item on the
 * connector, the base line or a level line, but not inside a band.
 */
using System.ComponentModel;

using Avalonia;
using Avalonia.Media;

using GalvaRia.Business.CodeDecimal;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

/**
 * 百分比线。
 * - 设计目的：用两点定义测量基线，并按倍数在价格/像素空间渲染百分比线。
 * - 设计边界：只负责工具生成、命中和渲染；不直接改 K 线数据或订单数据。
 **/

/// <summary>
/// 按照两个点定义的测量结果，构造价格级别线。
/// </summary>
/// <remarks>
/// 线级别基于价格差的倍数计算，渲染时会把倍数再转换成像素偏移。
/// 这里因此会同时保留价格层和屏幕投影层，避免只用像素距离直接绘制百分比。
/// </remarks>
[ToolDescriptor(
    DrawingToolType.PercentageLine,
    DisplayName = "百分比线",
    IconKey = "GeometryGroup.Figma.DrawLine.Percentage.16",
    Category = DrawingToolCategory.TimeAndPrice,
    RequiredAnchorCount = 2,
    SourceFiles = ["ObraTra.Chart.Control/Drawing/PercentageLine.cs"]
)]
internal class PercentageLineTool : DrawingToolBase
{
    /// <summary>
    /// One horizontal row: its screen Y, its price, the level line it came from (null for the base
    /// row) and whether it is the base row; each positional property is redeclared with an init
    /// accessor seeded from its parameter.
    /// </summary>
    internal readonly record struct PercentageLineRenderRow(
        double Y,
        double Price,
        MultiLineItem? Line,
        bool IsBase
    )
    {
        public double Y { get; init; } = Y;
        public double Price { get; init; } = Price;
        public MultiLineItem? Line { get; init; } = Line;
        public bool IsBase { get; init; } = IsBase;
    }

    /// <summary>
    /// Level multipliers given to ResolveMultiLines in both Render and HitTest, so drawing and hit
    /// testing resolve the same lines.
    /// </summary>
    private static readonly double[] DefaultLevels = [0.382, 0.5, 0.618, 1.0];

    internal static IReadOnlyList<double> LegacyDefaultLevels => DefaultLevels;

    /** 绘图工具类型枚举值。 **/
    public override DrawingToolType ToolType => DrawingToolType.PercentageLine;
    /** 完成一次绘制所需的锚点数量。 **/
    public override int RequiredAnchorCount => 2;
    /** 工具在 UI 上显示的名称。 **/
    public override string DisplayName => "百分比线";
    /** 左侧工具栏和绘图菜单使用的图标资源键。 **/
    public override string IconKey => FigmaIconKeys.DrawLinePercentage16;
    /** 工具归属的左侧菜单分组。 **/
    public override DrawingToolCategory Category => DrawingToolCategory.TimeAndPrice;

    /// <inheritdoc />
    public override void Render(
        DrawingContext dc,
        DrawingItem item,
        IDrawingProjection proj
    )
    {
        // Both anchors are read by index below, so an item with fewer than two draws nothing.
        if (item.KeyPoints.Count < 2) return;
        Point p1 = proj.Project(item.KeyPoints[0]);
        Point basePoint = proj.Project(item.KeyPoints[1]);
        Rect plotArea = proj.PlotArea;

        double defaultStartX = Math.Min(p1.X, basePoint.X);
        double defaultEndX = Math.Max(p1.X, basePoint.X);
        // Every horizontal line and band below uses the span returned here, not the raw anchor X
        // range.
        var (startX, endX) = DrawingToolHelper.ResolveHorizontalSpan(
            item,
            plotArea,
            defaultStartX,
            defaultEndX
        );
        IReadOnlyList<MultiLineItem> lines = DrawingToolHelper.ResolveMultiLines(
            item,
            DefaultLevels
        );
        bool showMark = DrawingToolHelper.ShouldShowMark(item);
        Pen stemPen = DrawingToolHelper.CreatePen(item.Style);
        Pen alertLinePen = DrawingToolHelper.CreateSharedMultiLinePen(
            item.Style,
            DrawingDashStyle.Dotted2
        );
        // The connector between the anchors uses the same dotted shared pen as the level lines.
        dc.DrawLine(alertLinePen, p1, basePoint);

        double basePrice = item.KeyPoints[0].Price;
        double endPrice = item.KeyPoints[1].Price;
        // The second anchor's price goes into the base-price slot, so the base row carries the
        // price at basePoint and a level of 1.0 lands on the first anchor's price.
        var rows = BuildLegacyRenderRows(p1, basePoint, endPrice, basePrice, lines);

        // Bands are filled before any line so the lines stay on top of the shading.
        DrawLegacyBandBackgrounds(dc, item.Style, rows, startX, endX, plotArea);
        dc.DrawLine(
            stemPen,
            new Point(startX, basePoint.Y),
            new Point(endX, basePoint.Y)
        );

        if (showMark)
        {
            // The base line always reads 0.00% next to the second anchor's price.
            string label =
                $"{CodeDecimalHelper.FormatDisplayPrice(proj.DataProvider?.CurrentSecurity, endPrice)}, 0.00%";
            FormattedText ft = DrawingToolHelper.CreateMarkText(item, label);
            DrawingToolHelper.DrawStyledText(
                dc,
                item,
                ft,
                new Point(startX + 2, basePoint.Y - 18)
            );
        }

        foreach (MultiLineItem line in lines)
        {
            double level = line.Value;
            Pen pen = DrawingToolHelper.CreateSharedMultiLinePen(
                item.Style,
                DrawingDashStyle.Dotted2
            );
            // Y moves linearly from the base toward the first anchor: basePoint.Y 200, p1.Y 100
            // and level 0.382 give 200 + (100 - 200) * 0.382 = 161.8.
            double segY = basePoint.Y + (p1.Y - basePoint.Y) * level;
            dc.DrawLine(
                pen,
                new Point(startX, segY),
                new Point(endX, segY)
            );

            if (showMark)
            {
                // A non-blank label on the line replaces the computed text.
                string label = string.IsNullOrWhiteSpace(line.Label)
                    ? BuildLegacyPercentageLabel(proj, endPrice, basePrice, level)
                    : line.Label!;
                FormattedText ft = DrawingToolHelper.CreateMarkText(item, label);
                DrawingToolHelper.DrawStyledText(
                    dc,
                    item,
                    ft,
                    new Point(startX + 4, segY - 16)
                );
            }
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
        Point basePoint = proj.Project(item.KeyPoints[1]);
        double startX = Math.Min(p1.X, basePoint.X);
        double endX = Math.Max(p1.X, basePoint.X);
        var (hitStartX, hitEndX) = DrawingToolHelper.ResolveHorizontalSpan(
            item,
            proj.PlotArea,
            startX,
            endX
        );

        // Checked in order: connector, base line, then each level line with Render's Y formula;
        // the first match returns true.
        if (DrawingToolHelper.PointToSegmentDistance(pt, p1, basePoint) <= tolerance)
            return true;
        if (IsHorizontalLineHit(pt, hitStartX, hitEndX, basePoint.Y, tolerance))
            return true;

        IReadOnlyList<MultiLineItem> lines = DrawingToolHelper.ResolveMultiLines(
            item,
            DefaultLevels
        );
        foreach (MultiLineItem line in lines)
        {
            double level = line.Value;
            double segY = basePoint.Y + (p1.Y - basePoint.Y) * level;
            if (IsHorizontalLineHit(
                pt,
                hitStartX,
                hitEndX,
                segY,
                tolerance))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Builds "price, percent%" for one level, moving from basePrice toward endPrice by level times
    /// their gap. Example: basePrice 100, endPrice 110, level 0.382 give 103.82 and 38.20%;
    /// swapped, 106.18 and -38.20%. The percent is the level times 100, not a ratio of the prices.
    /// </summary>
    private static string BuildLegacyPercentageLabel(
        IDrawingProjection proj,
        double basePrice,
        double endPrice,
        double level
    )
    {
        double delta = Math.Abs(endPrice - basePrice);
        double price = basePrice > endPrice
            ? basePrice - delta * level
            : basePrice + delta * level;
        string formattedPrice = CodeDecimalHelper.FormatDisplayPrice(
            proj.DataProvider?.CurrentSecurity,
            price
        );
        double percent = basePrice > endPrice ? level * -100d : level * 100d;
        return $"{formattedPrice}, {percent:F2}%";
    }

    /// <summary>
    /// Builds the base row plus one row per level, with prices as in BuildLegacyPercentageLabel and
    /// Y as in Render, then sorts by Y so that neighbouring rows bound one band.
    /// </summary>
    internal static IReadOnlyList<PercentageLineRenderRow> BuildLegacyRenderRows(
        Point firstPoint,
        Point basePoint,
        double basePrice,
        double endPrice,
        IReadOnlyList<MultiLineItem> lines
    )
    {
        List<PercentageLineRenderRow> rows = new(lines.Count + 1)
        {
            new PercentageLineRenderRow(
                basePoint.Y,
                basePrice,
                null,
                true
            )
        };

        double delta = Math.Abs(endPrice - basePrice);
        foreach (MultiLineItem line in lines)
        {
            double price = basePrice > endPrice
                ? basePrice - delta * line.Value
                : basePrice + delta * line.Value;
            double rowY = basePoint.Y + (firstPoint.Y - basePoint.Y) * line.Value;
            rows.Add(new PercentageLineRenderRow(
                rowY,
                price,
                line,
                false
            ));
        }

        // If the first anchor is below the base on screen, rows go by ascending Y, otherwise
        // descending; with non-negative levels the base row comes first. Equal Y values keep
        // insertion order, as OrderBy is stable.
        return firstPoint.Y > basePoint.Y
            ? [.. rows.OrderBy(row => row.Y)]
            : [.. rows.OrderByDescending(row => row.Y)];
    }

    /// <summary>
    /// Fills each gap between neighbouring rows with the brush of the farther row's line.
    /// </summary>
    private static void DrawLegacyBandBackgrounds(
        DrawingContext dc,
        DrawingStyle style,
        IReadOnlyList<PercentageLineRenderRow> rows,
        double startX,
        double endX,
        Rect bounds
    )
    {
        if (rows.Count < 2)
            return;

        for (int index = 1; index < rows.Count; index++)
        {
            MultiLineItem? line = rows[index].Line;
            // The base row has no line and a zero-opacity line wants no fill, so both are skipped.
            if (line is not { Opacity: > 0 })
                continue;

            // Clamping to the plot area cuts a band at the edge; a band wholly outside collapses
            // to zero height and is skipped.
            double upperY = Math.Clamp(rows[index - 1].Y, bounds.Top, bounds.Bottom);
            double lowerY = Math.Clamp(rows[index].Y, bounds.Top, bounds.Bottom);
            double top = Math.Min(upperY, lowerY);
            double bottom = Math.Max(upperY, lowerY);
            if (bottom <= top)
                continue;

            SolidColorBrush brush = DrawingToolHelper.CreateLegacyFillBrush(style, line);
            // Width is floored at zero in case the span ends before it starts.
            dc.DrawRectangle(
                brush,
                null,
                new Rect(startX, top, Math.Max(0, endX - startX), bottom - top)
            );
        }
    }

    /// <summary>
    /// Hit when the point is within tolerance of y and inside the X span widened by tolerance at
    /// each end; span 50..300, y 120, tolerance 4 accepts (302, 123) and rejects (305, 120).
    /// </summary>
    private static bool IsHorizontalLineHit(
        Point pt,
        double startX,
        double endX,
        double y,
        double tolerance
    )
    {
        return pt.X >= startX - tolerance
               && pt.X <= endX + tolerance
               && Math.Abs(pt.Y - y) <= tolerance;
    }
}

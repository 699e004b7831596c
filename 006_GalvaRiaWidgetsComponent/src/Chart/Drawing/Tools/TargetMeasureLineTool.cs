/*
 * Draws and hit-tests a two-anchor target measurement drawing on a chart. Render projects both
 * anchors and resolves the horizontal span and the level list from the item and DefaultLevels. For
 * each level it computes a target price by extending the distance between the two anchor prices
 * beyond the second anchor, and drops targets whose projected Y leaves the plot area. It then
 * paints the anchor lines with price labels, a gold fill between them, optional per-level
 * background bands, and dotted target lines with labels. HitTest recomputes the same span and
 * target prices so that clicks match the drawn lines.
 */
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using GalvaRia.UI;
using GalvaRia.UI.Controls;
using static GalvaRia.UI.Themes;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;
using CDT = GalvaRia.Interface.Chart.DrawingToolType;
using DrawingDashStyle = GalvaRia.Interface.Chart.DrawingDashStyle;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

internal class TargetMeasureLineTool : DrawingToolBase
{
    /// <summary>
    /// Level multipliers passed to ResolveMultiLines. Level 0 lands on the second anchor's price,
    /// and level 1 lands one full anchor distance beyond it.
    /// </summary>
    private static readonly double[] DefaultLevels = [0, 1, 2];
    
    public override CDT ToolType => CDT.TargetMeasureLine;
    public override int RequiredAnchorCount => 2;
    public override string DisplayName => "目标测量";
    public override string IconKey => FigmaIconKeys.DrawLineMeasureTarget16;
    public override DrawingToolCategory Category => DrawingToolCategory.TimeAndPrice;
    
    public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj)
    {
        // Both anchors are required, so an item with fewer key points draws nothing.
        if (item.KeyPoints.Count < 2) return;

        var pt0 = proj.Project(item.KeyPoints[0]);
        var pt1 = proj.Project(item.KeyPoints[1]);
        var pen = DrawingToolHelper.CreateSharedMultiLinePen(item.Style, DrawingDashStyle.Solid);
        // Ordering the X values lets the span work whichever anchor was placed further left.
        var startX = Math.Min(pt0.X, pt1.X);
        var endX = Math.Max(pt0.X, pt1.X);
        var (lineStartX, lineEndX) = DrawingToolHelper.ResolveHorizontalSpan(item, proj.PlotArea, startX, endX, false, false);
        var multiLines = DrawingToolHelper.ResolveMultiLines(item, DefaultLevels);
        var basePrice = item.KeyPoints[0].Price;
        var topPrice = item.KeyPoints[1].Price;
        // Example: with base 100 and top 110 the distance is 10, so levels 1 and 2 give targets
        // 120 and 130. With a top of 90 the targets run downward instead, and level 1 gives 80.
        var distance = Math.Abs(topPrice - basePrice);
        var targetLines = new List<TargetMeasureRenderLine>();

        foreach (var line in multiLines)
        {
            // 对齐 Figma widget 的 bearish/bullish 目标线方向语义。
            var value = topPrice > basePrice ? topPrice + distance * line.Value : topPrice - distance * line.Value;
            // Reuses the second anchor's time fields and replaces only the price, because only the
            // projected Y is needed.
            var targetPoint = proj.Project(new DrawingAnchor(item.KeyPoints[1].Distance, item.KeyPoints[1].RealTime, value, item.KeyPoints[1].OpenPrice));
            var targetY = targetPoint.Y;
            // Off-plot targets are left out of the target lines and also out of the background
            // bands built from them.
            if (targetY < proj.PlotArea.Top || targetY > proj.PlotArea.Bottom)
            {
                continue;
            }

            targetLines.Add(new TargetMeasureRenderLine(line, targetY));
        }

        // The fills are painted after the anchor lines and before the dotted target lines, so the
        // target lines and their labels sit on top of the bands.
        DrawBaseLine(dc, item, proj, pen, lineStartX, lineEndX, pt0.Y, basePrice);
        DrawBaseLine(dc, item, proj, pen, lineStartX, lineEndX, pt1.Y, topPrice);
        DrawBaseArea(dc, proj.PlotArea, lineStartX, lineEndX, pt0.Y, pt1.Y);
        DrawLegacyTargetBackgrounds(dc, item, proj.PlotArea, lineStartX, lineEndX, pt0.Y, pt1.Y, targetLines);
        foreach (var targetLine in targetLines)
        {
            var targetPen = DrawingToolHelper.CreateSharedMultiLinePen(item.Style, DrawingDashStyle.Dotted2);
            dc.DrawLine(targetPen, new Point(lineStartX, targetLine.Y), new Point(lineEndX, targetLine.Y));
            if (!DrawingToolHelper.ShouldShowMark(item, true))
            {
                continue;
            }

            // When there is no custom label, the level is shown as a percentage, so a value of 1
            // becomes "100.00%" and 0.5 becomes "50.00%".
            var label = string.IsNullOrWhiteSpace(targetLine.Config.Label)
                ? $"{targetLine.Config.Value * 100:F2}%"
                : targetLine.Config.Label!;
            DrawingToolHelper.DrawMarkText(dc, item, label, new Point(lineStartX + 2, targetLine.Y), 10);
        }
    }
    
    public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2) return false;
        var pt0 = proj.Project(item.KeyPoints[0]);
        var pt1 = proj.Project(item.KeyPoints[1]);
        var startX = Math.Min(pt0.X, pt1.X);
        var endX = Math.Max(pt0.X, pt1.X);
        var (lineStartX, lineEndX) = DrawingToolHelper.ResolveHorizontalSpan(item, proj.PlotArea, startX, endX, false, false);
        var multiLines = DrawingToolHelper.ResolveMultiLines(item, DefaultLevels);
        var basePrice = item.KeyPoints[0].Price;
        var topPrice = item.KeyPoints[1].Price;
        var distance = Math.Abs(topPrice - basePrice);

        // Anchor and target lines count only inside the horizontal span widened by the tolerance.
        // Unlike Render, this check does not discard targets outside the plot area.
        if (pt.X >= lineStartX - tolerance && pt.X <= lineEndX + tolerance)
        {
            if (Math.Abs(pt.Y - pt0.Y) <= tolerance || Math.Abs(pt.Y - pt1.Y) <= tolerance)
            {
                return true;
            }

            foreach (var line in multiLines)
            {
                // 对齐 Figma widget 的 bearish/bullish 目标线方向语义。
                var value = topPrice > basePrice ? topPrice + distance * line.Value : topPrice - distance * line.Value;
                var point = proj.Project(new DrawingAnchor(item.KeyPoints[1].Distance, item.KeyPoints[1].RealTime, value, item.KeyPoints[1].OpenPrice));
                var y = point.Y;
                if (Math.Abs(pt.Y - y) <= tolerance)
                {
                    return true;
                }
            }
        }

        // Outside those lines, a point near the straight segment between the two projected anchors
        // still counts as a hit.
        return DrawingToolHelper.PointToSegmentDistance(pt, pt0, pt1) <= tolerance;
    }

    // ==================== 私有方法 ====================
    private static void DrawBaseLine(DrawingContext dc, DrawingItem item, IDrawingProjection proj, Pen pen, double startX, double endX, double y, double price)
    {
        dc.DrawLine(pen, new Point(startX, y), new Point(endX, y));
        if (!DrawingToolHelper.ShouldShowMark(item, true))
        {
            return;
        }

        DrawingToolHelper.DrawMarkText(dc, item, FormatPrice(proj, price), new Point(startX + 2, y), 10);
    }

    private static void DrawBaseArea(DrawingContext dc, Rect bounds, double startX, double endX, double y1, double y2)
    {
        // Both edges are clamped to the plot bounds, so when both anchors lie off the same side
        // the height collapses and nothing is filled.
        var top = Math.Clamp(Math.Min(y1, y2), bounds.Top, bounds.Bottom);
        var bottom = Math.Clamp(Math.Max(y1, y2), bounds.Top, bounds.Bottom);
        if (bottom <= top)
        {
            return;
        }

        var fillBrush = SolidColorBrushes.MakeOpacityBrush("Brush.Gold6", 0.15);
        dc.DrawRectangle(fillBrush, null, new Rect(startX, top, Math.Max(0, endX - startX), bottom - top));
    }

    private static void DrawLegacyTargetBackgrounds(
        DrawingContext dc,
        DrawingItem item,
        Rect bounds,
        double startX,
        double endX,
        double firstY,
        double secondY,
        IReadOnlyList<TargetMeasureRenderLine> targetLines)
    {
        if (targetLines.Count == 0)
        {
            return;
        }

        // The second anchor's Y is appended with no config, so it serves as the inner edge where
        // the band sequence starts.
        var bands = targetLines
            .Select(line => new TargetMeasureBand(line.Y, line.Config))
            .Append(new TargetMeasureBand(secondY, null))
            .ToArray();
        // Bands are sorted outward from the second anchor, away from the first. Each band fills
        // the strip between the previous edge and its own Y.
        var orderedBands = secondY > firstY
            ? bands.OrderBy(static band => band.Y).ToArray()
            : bands.OrderByDescending(static band => band.Y).ToArray();

        for (var index = 1; index < orderedBands.Length; index++)
        {
            var band = orderedBands[index];
            // The anchor edge has no config, so it is skipped here along with any level whose
            // opacity is zero, negative or NaN.
            if (!((band.Config?.Opacity ?? 0) > 0))
            {
                continue;
            }

            // Clamping keeps each band inside the plot area, and a band clamped to zero height is
            // skipped.
            var top = Math.Clamp(Math.Min(orderedBands[index - 1].Y, band.Y), bounds.Top, bounds.Bottom);
            var bottom = Math.Clamp(Math.Max(orderedBands[index - 1].Y, band.Y), bounds.Top, bounds.Bottom);
            if (bottom <= top)
            {
                continue;
            }

            var brush = DrawingToolHelper.CreateLegacyFillBrush(item.Style, band.Config);
            dc.DrawRectangle(brush, null, new Rect(startX, top, Math.Max(0, endX - startX), bottom - top));
        }
    }

    private static string FormatPrice(IDrawingProjection proj, double price)
    {
        // Non-finite prices are shown as "--" instead of being passed to the price formatter.
        if (double.IsNaN(price) || double.IsInfinity(price))
        {
            return "--";
        }

        return Business.CodeDecimal.CodeDecimalHelper.FormatDisplayPrice(proj.DataProvider?.CurrentSecurity, price);
    }

    /// <summary>
    /// Pairs a resolved level with the screen Y of its target line after the off-plot filter.
    /// </summary>
    private sealed record TargetMeasureRenderLine(MultiLineItem Config, double Y);

    /// <summary>
    /// A band edge. Config is null only for the edge taken from the second anchor.
    /// </summary>
    private sealed record TargetMeasureBand(double Y, MultiLineItem? Config);
}

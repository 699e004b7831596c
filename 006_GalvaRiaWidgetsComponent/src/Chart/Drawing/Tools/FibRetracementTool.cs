/*
 * Draws a Fibonacci retracement: a base horizontal line at the first anchor's screen height, one
 * horizontal line per level at a height between the two anchors, optional price labels, and shaded
 * bands between neighbouring rows. Levels come from ResolveMultiLines, which falls back to
 * DefaultLevels. Render first builds sorted rows through the internal BuildLegacyRenderRows
 * overload for the bands, then draws lines and labels straight from the levels. HitTest works out
 * the same span and heights without drawing anything.
 */
using GalvaRia.Business.CodeDecimal;
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

/// <summary>
/// 斐波那契回调（典型水平比例线；当前复用多价水平线能力）。
/// </summary>
internal class FibRetracementTool : DrawingToolBase
{
    /// <summary>
    /// Read-only view of the built-in levels for callers outside this class.
    /// </summary>
    internal static IReadOnlyList<double> LegacyDefaultLevels => DefaultLevels;
    private static readonly double[] DefaultLevels = [0.191, 0.382, 0.5, 0.618, 1.0];

    /// <summary>
    /// One horizontal row: screen Y, its price, the level it came from (null for the base row) and
    /// whether it is the base.
    /// </summary>
    internal readonly record struct GoldenSectionRenderRow(
        double Y,
        double Price,
        MultiLineItem? Line,
        bool IsBase);

    public override DrawingToolType ToolType => DrawingToolType.GoldenSectionLine;
    public override int RequiredAnchorCount => 2;
    public override string DisplayName => "斐波纳契回调";
    public override string IconKey => FigmaIconKeys.DrawLineFibonacci16;
    public override DrawingToolCategory Category => DrawingToolCategory.TimeAndPrice;

    public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2) return;
        var a = proj.Project(item.KeyPoints[0]);
        var b = proj.Project(item.KeyPoints[1]);
        var plotBounds = proj.PlotArea;

        var baseX = Math.Min(a.X, b.X);
        var endX = Math.Max(a.X, b.X);
        // The span starts from the leftmost and rightmost anchor X; the helper may then change it
        // according to the item's settings.
        var (startX, lineEndX) = DrawingToolHelper.ResolveHorizontalSpan(item, plotBounds, baseX, endX, false, false);
        var showMark = DrawingToolHelper.ShouldShowMark(item, defaultValue: true);
        var fontSize = DrawingToolHelper.ResolveFontSize(item, 10);
        var levels = DrawingToolHelper.ResolveMultiLines(item, DefaultLevels);

        var baseValuePrice = item.KeyPoints[0].Price;
        var endValuePrice = item.KeyPoints[1].Price;
        // Rows are used only to lay out the band fills; the lines below are drawn straight from
        // the levels.
        var orderedRows = BuildLegacyRenderRows(a, b, baseValuePrice, endValuePrice, levels);

        // Bands are painted before any line or text, so the lines stay on top.
        DrawLegacyBandBackgrounds(dc, item.Style, orderedRows, startX, lineEndX, plotBounds);

        var axisPen = DrawingToolHelper.CreatePen(item.Style);
        // The base line uses the style's own pen, not the dotted or solid level pen.
        dc.DrawLine(axisPen, new Point(startX, a.Y), new Point(lineEndX, a.Y));
        if (showMark)
        {
            // DataProvider may be null; the null-conditional then passes a null security to the
            // price formatter.
            var baseText = "base(" + CodeDecimalHelper.FormatDisplayPrice(proj.DataProvider?.CurrentSecurity, baseValuePrice) + ")";
            var formattedBase = CreateGoldenSectionText(item, baseText, fontSize);
            DrawingToolHelper.DrawStyledText(dc, item, formattedBase, new Point(startX + 2, a.Y));
        }

        foreach (var level in levels)
        {
            var value = level.Value;
            var linePen = CreateGoldenSectionLinePen(item.Style, level.Value);
            // Height is interpolated in screen space: with a.Y=100 and b.Y=300, level 0.382 gives
            // 176.4, and level 1.0 lands exactly on the second anchor.
            var lineY = a.Y + (b.Y - a.Y) * value;
            dc.DrawLine(linePen, new Point(startX, lineY), new Point(lineEndX, lineY));
            if (showMark)
            {
                // Price is interpolated the same way: base 10, end 20 and level 0.618 give 16.18.
                // A non-blank custom label replaces the whole text, price included.
                var rawPrice = baseValuePrice + (endValuePrice - baseValuePrice) * value;
                var label = !string.IsNullOrWhiteSpace(level.Label)
                    ? level.Label
                    : value.ToString("0.###")
                        + "("
                        + CodeDecimalHelper.FormatDisplayPrice(proj.DataProvider?.CurrentSecurity, rawPrice)
                        + ")";
                var formatted = CreateGoldenSectionText(item, label, fontSize);
                DrawingToolHelper.DrawStyledText(dc, item, formatted, new Point(startX + 2, lineY));
            }
        }
    }

    public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2) return false;
        var a = proj.Project(item.KeyPoints[0]);
        var b = proj.Project(item.KeyPoints[1]);
        var baseX = Math.Min(a.X, b.X);
        var endX = Math.Max(a.X, b.X);
        var (startX, lineEndX) = DrawingToolHelper.ResolveHorizontalSpan(item, proj.PlotArea, baseX, endX, false, false);

        // A point just left or right of the span still hits within tolerance, because the X range
        // is widened on both ends.
        if (IsHorizontalLineHit(pt, startX, lineEndX, a.Y, tolerance)) return true;

        var levels = DrawingToolHelper.ResolveMultiLines(item, DefaultLevels);
        foreach (var level in levels)
        {
            var y = a.Y + (b.Y - a.Y) * level.Value;
            if (IsHorizontalLineHit(pt, startX, lineEndX, y, tolerance))
                return true;
        }
        return false;
    }

    private static IReadOnlyList<GoldenSectionRenderRow> BuildLegacyRenderRows(
        Point basePoint,
        double basePrice,
        double endPrice,
        IReadOnlyList<MultiLineItem> lines,
        Func<MultiLineItem, double> resolveY,
        bool sortAscendingByY)
    {
        var rows = new List<GoldenSectionRenderRow>(lines.Count + 1)
        {
            new(basePoint.Y, basePrice, null, true)
        };
        // This gives the same result as base + (end - base) * value: for base 20, end 10 and value
        // 0.382 it gives 20 - 10*0.382 = 16.18.
        var valueDiff = Math.Abs(endPrice - basePrice);
        foreach (var line in lines)
        {
            var price = endPrice > basePrice
                ? valueDiff * line.Value + basePrice
                : basePrice - valueDiff * line.Value;
            rows.Add(new GoldenSectionRenderRow(resolveY(line), price, line, false));
        }

        // Sorting runs from the base toward the end anchor on screen, so each band lies between
        // neighbouring rows even when levels fall outside 0..1. When both anchors share a Y, the
        // order is descending.
        return sortAscendingByY
            ? rows.OrderBy(row => row.Y).ToArray()
            : rows.OrderByDescending(row => row.Y).ToArray();
    }

    internal static IReadOnlyList<GoldenSectionRenderRow> BuildLegacyRenderRows(
        Point basePoint,
        Point endPoint,
        double basePrice,
        double endPrice,
        IReadOnlyList<MultiLineItem> lines)
    {
        return BuildLegacyRenderRows(
            basePoint,
            basePrice,
            endPrice,
            lines,
            line => basePoint.Y + (endPoint.Y - basePoint.Y) * line.Value,
            endPoint.Y > basePoint.Y);
    }

    private static void DrawLegacyBandBackgrounds(
        DrawingContext dc,
        DrawingStyle style,
        IReadOnlyList<GoldenSectionRenderRow> rows,
        double startX,
        double endX,
        Rect bounds)
    {
        // A band needs two rows to bound it.
        if (rows.Count < 2) return;
        for (var i = 1; i < rows.Count; i++)
        {
            var line = rows[i].Line;
            // Each band lies between the previous row and row i and takes row i's level for its
            // fill. It is skipped when that row is the base (Line null) or its opacity is not
            // positive.
            if (!(line?.Opacity > 0)) continue;
            // Clamping to the plot's top and bottom collapses bands that are fully off screen;
            // those then fail the height check below.
            var upper = Math.Clamp(rows[i - 1].Y, bounds.Top, bounds.Bottom);
            var lower = Math.Clamp(rows[i].Y, bounds.Top, bounds.Bottom);
            var top = Math.Min(upper, lower);
            var bottom = Math.Max(upper, lower);
            if (bottom <= top) continue;

            var brush = DrawingToolHelper.CreateLegacyFillBrush(style, line);
            // Math.Max keeps the width at zero or more if the resolved span comes back reversed.
            dc.DrawRectangle(brush, null, new Rect(startX, top, Math.Max(0, endX - startX), bottom - top));
        }
    }

    internal static Pen CreateGoldenSectionLinePen(DrawingStyle style, double level)
    {
        // Level 1.0, allowing for 1e-8 of rounding, gets the solid shared pen; every other level
        // is dotted.
        if (Math.Abs(level - 1.0) < 1e-8)
        {
            return DrawingToolHelper.CreateSharedMultiLinePen(style);
        }

        return DrawingToolHelper.CreateSharedMultiLinePen(style, DrawingDashStyle.Dotted1);
    }

    private static FormattedText CreateGoldenSectionText(DrawingItem item, string text, double fontSize)
    {
        return DrawingToolHelper.CreateFormattedText(item, text, fontSize, DrawingToolHelper.GetTextBrush(item.Style));
    }

    private static bool IsHorizontalLineHit(Point pt, double startX, double endX, double y, double tolerance)
    {
        // Hit when the point lies within tolerance of the line's height and inside the span
        // widened by tolerance.
        return pt.X >= startX - tolerance && pt.X <= endX + tolerance && Math.Abs(pt.Y - y) <= tolerance;
    }
}

/*
 * Draws the three-point wave ruler: two connected legs through the first three anchors, short
 * horizontal target lines at the third point, and a vertical connector to the extreme target. Each
 * target price is the third anchor's price plus a ratio times the first leg (second price minus
 * first). Ratio 0 is always drawn and further ratios come from ResolveMultiLines. HitTest repeats
 * the same geometry, so any change to the lines in Render must be made in the hit-test path too.
 */
using GalvaRia.Business.CodeDecimal;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;
using System.Globalization;
using Avalonia;
using Avalonia.Media;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

/// <summary>
/// Renders the legacy three-point wave ruler shape with its target lines.
/// </summary>
internal sealed class WaveRulerTool : DrawingToolBase
{
    /// <summary>
    /// An unextended target line spans 10 units on each side of the third point, 20 in all.
    /// </summary>
    private const double TargetLineHalfWidth = 10d;

    public override DrawingToolType ToolType => DrawingToolType.WaveRuler;
    public override int RequiredAnchorCount => 3;
    public override string DisplayName => "波浪尺";
    public override string IconKey => FigmaIconKeys.DrawLineWaveRuler16;
    public override DrawingToolCategory Category => DrawingToolCategory.TimeAndPrice;

    /// <summary>
    /// With two anchors only the first leg is drawn; target lines and marks need all three, and
    /// anchors past the third are ignored.
    /// </summary>
    public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2)
        {
            return;
        }

        var points = ProjectPoints(item, proj);
        var pen = DrawingToolHelper.CreatePen(item.Style);
        for (var i = 1; i < points.Count; i++)
        {
            dc.DrawLine(pen, points[i - 1], points[i]);
        }

        if (points.Count < 3)
        {
            return;
        }

        // Target lines use the same pen as the legs.
        DrawLegacyTargetLines(dc, item, proj, pen, points[2]);
        if (DrawingToolHelper.ShouldShowMark(item, true))
        {
            DrawLegacyMarks(dc, item, proj, points);
        }
    }

    public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2)
        {
            return false;
        }

        var points = ProjectPoints(item, proj);
        for (var i = 1; i < points.Count; i++)
        {
            if (DrawingToolHelper.PointToSegmentDistance(pt, points[i - 1], points[i]) <= tolerance)
            {
                return true;
            }
        }

        // Target lines are hit-tested whether or not marks are shown, since only the marks depend
        // on ShouldShowMark.
        return points.Count >= 3 && HitTestLegacyTargetLines(item, pt, tolerance, proj, points[2]);
    }

    private static List<Point> ProjectPoints(DrawingItem item, IDrawingProjection proj)
    {
        // Caps at three points, so extra anchors affect neither drawing nor hit testing.
        var count = Math.Min(item.KeyPoints.Count, 3);
        var points = new List<Point>(count);
        for (var i = 0; i < count; i++)
        {
            points.Add(proj.Project(item.KeyPoints[i]));
        }

        return points;
    }

    private static void DrawLegacyMarks(
        DrawingContext dc,
        DrawingItem item,
        IDrawingProjection proj,
        IReadOnlyList<Point> points)
    {
        // Reads three anchors; Render calls this only after confirming three projected points.
        var price1 = item.KeyPoints[0].Price;
        var price2 = item.KeyPoints[1].Price;
        var price3 = item.KeyPoints[2].Price;

        var price1Text = CodeDecimalHelper.FormatDisplayPrice(proj.DataProvider?.CurrentSecurity, price1);
        var price2Text = CodeDecimalHelper.FormatDisplayPrice(proj.DataProvider?.CurrentSecurity, price2);
        DrawingToolHelper.DrawDirectionalMarkText(dc, item, price1Text, points[0], points[1]);
        DrawingToolHelper.DrawDirectionalMarkText(dc, item, price2Text, points[1], points[2]);

        // Example: prices 10, 20 and 15 give (15 - 20) / (20 - 10) × 100 = "-50.00%". A first leg
        // within 1e-8 of zero shows "--" instead of dividing.
        var scaleText = Math.Abs(price2 - price1) < 1e-8
            ? "--"
            : (((price3 - price2) / (price2 - price1)) * 100d).ToString("F2", CultureInfo.InvariantCulture) + "%";
        var text = DrawingToolHelper.CreateMarkText(item, scaleText, 10d);
        // The ratio text is right-aligned 3 units left of the third point.
        DrawingToolHelper.DrawStyledText(
            dc,
            item,
            text,
            new Point(points[2].X - text.Width - 3d, points[2].Y));
    }

    private static void DrawLegacyTargetLines(
        DrawingContext dc,
        DrawingItem item,
        IDrawingProjection proj,
        Pen pen,
        Point thirdPoint)
    {
        // Example: prices 10, 20 and 15 give priceDiff 10 and target prices 15, 18.82, 21.18 and
        // 25 for ratios 0, 0.382, 0.618 and 1.0.
        var priceDiff = item.KeyPoints[1].Price - item.KeyPoints[0].Price;
        var priceC = item.KeyPoints[2].Price;
        var lastY = thirdPoint.Y;

        // The ratio-0 line sits at the third anchor's own price and is drawn regardless of the
        // multi-line settings.
        DrawLegacyTargetLine(dc, item, proj, pen, thirdPoint, 0d, priceDiff, priceC, ref lastY, true);
        var ratios = DrawingToolHelper.ResolveMultiLines(item, [0.382, 0.618, 1.0]);
        foreach (var ratio in ratios)
        {
            DrawLegacyTargetLine(dc, item, proj, pen, thirdPoint, ratio.Value, priceDiff, priceC, ref lastY, ratio.IsVisible);
        }

        // The connector runs from the third point to the lastY chosen by the target-line helper.
        // Hidden ratios never move lastY, and a flat first leg leaves the connector zero length.
        dc.DrawLine(pen, thirdPoint, new Point(thirdPoint.X, lastY));
    }

    private static bool HitTestLegacyTargetLines(
        DrawingItem item,
        Point pt,
        double tolerance,
        IDrawingProjection proj,
        Point thirdPoint)
    {
        var priceDiff = item.KeyPoints[1].Price - item.KeyPoints[0].Price;
        var priceC = item.KeyPoints[2].Price;
        var lastY = thirdPoint.Y;

        // Visits the lines in the same order as DrawLegacyTargetLines, so the connector tested at
        // the end matches the one drawn.
        if (HitTestLegacyTargetLine(item, pt, tolerance, proj, thirdPoint, 0d, priceDiff, priceC, ref lastY, true))
        {
            return true;
        }

        var ratios = DrawingToolHelper.ResolveMultiLines(item, [0.382, 0.618, 1.0]);
        foreach (var ratio in ratios)
        {
            if (HitTestLegacyTargetLine(item, pt, tolerance, proj, thirdPoint, ratio.Value, priceDiff, priceC, ref lastY, ratio.IsVisible))
            {
                return true;
            }
        }

        return DrawingToolHelper.PointToSegmentDistance(pt, thirdPoint, new Point(thirdPoint.X, lastY)) <= tolerance;
    }

    private static bool HitTestLegacyTargetLine(
        DrawingItem item,
        Point pt,
        double tolerance,
        IDrawingProjection proj,
        Point thirdPoint,
        double scale,
        double priceDiff,
        double priceC,
        ref double lastY,
        bool forceChecked)
    {
        // Hidden lines can be neither hit nor allowed to move lastY.
        if (!forceChecked)
        {
            return false;
        }

        var y = scale * priceDiff + priceC;
        // Reuses the third anchor's time, distance and open price with the target price, so the
        // target differs from the third point only in y.
        var point = proj.Project(new DrawingAnchor(
            item.KeyPoints[2].Distance,
            item.KeyPoints[2].RealTime,
            y,
            item.KeyPoints[2].OpenPrice));
        var py = point.Y;
        // The IsExtendLeftLine and IsExtendRightLine attributes, read with false as fallback,
        // stretch the line to the plot edge on that side.
        var leftX = DrawingToolHelper.GetExtraBool(item, "IsExtendLeftLine", false)
            ? proj.PlotArea.Left
            : thirdPoint.X - TargetLineHalfWidth;
        var rightX = DrawingToolHelper.GetExtraBool(item, "IsExtendRightLine", false)
            ? proj.PlotArea.Right
            : thirdPoint.X + TargetLineHalfWidth;

        var hit = DrawingToolHelper.PointToSegmentDistance(pt, new Point(leftX, py), new Point(rightX, py)) <= tolerance;
        // A falling first leg keeps the largest y seen and a rising one the smallest; a priceDiff
        // of zero never moves lastY.
        if (priceDiff < 0d && lastY < py)
        {
            lastY = py;
        }

        if (priceDiff > 0d && lastY > py)
        {
            lastY = py;
        }

        return hit;
    }

    private static void DrawLegacyTargetLine(
        DrawingContext dc,
        DrawingItem item,
        IDrawingProjection proj,
        Pen pen,
        Point thirdPoint,
        double scale,
        double priceDiff,
        double priceC,
        ref double lastY,
        bool forceChecked)
    {
        if (!forceChecked)
        {
            return;
        }

        var y = scale * priceDiff + priceC;
        var point = proj.Project(
            new DrawingAnchor(
                item.KeyPoints[2].Distance,
                item.KeyPoints[2].RealTime,
                y,
                item.KeyPoints[2].OpenPrice));
        var py = point.Y;
        var leftX = DrawingToolHelper.GetExtraBool(item, "IsExtendLeftLine", false)
            ? proj.PlotArea.Left
            : thirdPoint.X - TargetLineHalfWidth;
        var rightX = DrawingToolHelper.GetExtraBool(item, "IsExtendRightLine", false)
            ? proj.PlotArea.Right
            : thirdPoint.X + TargetLineHalfWidth;
        dc.DrawLine(pen, new Point(leftX, py), new Point(rightX, py));

        if (DrawingToolHelper.ShouldShowMark(item, true))
        {
            var priceText = CodeDecimalHelper.FormatDisplayPrice(proj.DataProvider?.CurrentSecurity, y);
            // Example: ratio 0.618 gives "61.80%", then three spaces and the formatted target
            // price.
            var percentText = $"{scale * 100d:F2}%   {priceText}";
            // Text starts 12 units right of the third point, just past the 10-unit half width of
            // an unextended line, and 3 units above the line.
            DrawingToolHelper.DrawMarkText(dc, item, percentText, new Point(thirdPoint.X + 12d, py - 3d), 10d);
        }

        // Same lastY rule as the hit-test helper, so drawing and hit testing agree on the
        // connector.
        if (priceDiff < 0d && lastY < py)
        {
            lastY = py;
        }

        if (priceDiff > 0d && lastY > py)
        {
            lastY = py;
        }
    }
}

/*
 * Draws a two-anchor box whose left and right edges come from the anchors' screen X and whose top
 * and bottom come from the highest and lowest price in that span, with a statistics label beside
 * it. ResolveBoxGeometry is shared by handles, rendering and hit testing, so all three see the
 * same rectangle. Statistics come from the chart's candle data first, then from trend data, and
 * otherwise from the two anchors alone. Only horizontal mid-height handles are editable, so the
 * vertical extent always follows the data, not a dragged price.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

/// <summary>新版箱形线：按区间统计 K 线数、最高/最低价、振幅与均价。</summary>
internal class NewBoxLineTool : DrawingToolBase {

    /// <summary>
    /// Theme key for the label's text colour; the label's background is filled with the line brush,
    /// so this colour is drawn on top of that fill.
    /// </summary>
    internal const string LabelTextBrushKey = "Brush.TextOnColor";

    public override DrawingToolType ToolType => DrawingToolType.NewBoxLine;
    public override int RequiredAnchorCount => 2;
    public override string DisplayName => "箱形线";
    public override string IconKey => FigmaIconKeys.DrawLineNewBoxLine16;
    public override DrawingToolCategory Category => DrawingToolCategory.TimeAndPrice;

    public override StandardCursorType GetAnchorCursor(DrawingItem item, int anchorIndex, IDrawingProjection projection) => StandardCursorType.SizeWestEast;
    /// <summary>
    /// No anchor is directly draggable; editing goes through the two extra handles, so an anchor's
    /// price cannot be moved by hand.
    /// </summary>
    public override IReadOnlyList<int> GetEditableAnchorIndices(DrawingItem item) => Array.Empty<int>();

    /// <summary>
    /// Places one handle per anchor at that anchor's X and the box's vertical centre, so handle
    /// index 0 and 1 line up with KeyPoints[0] and [1] as DragExtraHandle expects.
    /// </summary>
    public override IReadOnlyList<Point>? GetExtraHandles(DrawingItem item, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2) return null;
        var box = ResolveBoxGeometry(item, proj);
        var p1 = proj.Project(item.KeyPoints[0]);
        var p2 = proj.Project(item.KeyPoints[1]);
        var midY = box.Rect.Center.Y;
        return [new Point(p1.X, midY), new Point(p2.X, midY)];
    }

    public override void DragExtraHandle(DrawingItem item, int handleIndex, Point screenPos, IDrawingProjection proj)
    {
        if (handleIndex < 0 || handleIndex >= item.KeyPoints.Count) return;
        var anchor = item.KeyPoints[handleIndex];
        // Keeps the anchor's current screen Y so the unprojection changes only its time position;
        // Price is not copied back, and the box height is recomputed from data on the next render.
        var currentY = proj.Project(anchor).Y;
        var unprojected = proj.Unproject(new Point(screenPos.X, currentY));
        anchor.Distance = unprojected.Distance;
        anchor.RealTime = unprojected.RealTime;
        anchor.CurrentDisplayTime = unprojected.CurrentDisplayTime;
        anchor.OpenPrice = unprojected.OpenPrice;
    }

    public override DrawingControlPointMovement GetExtraHandleMovement(DrawingItem item, int handleIndex) => DrawingControlPointMovement.HorizontalOnly;

    /// <summary>
    /// Draws the rectangle with an optional background fill, then the statistics label placed
    /// relative to the plot area.
    /// </summary>
    public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2) return;
        var pen = DrawingToolHelper.CreatePen(item.Style);
        var brush = item.Style.BackgroundEnabled ? DrawingToolHelper.GetBackgroundBrush(item.Style) : null;
        var box = ResolveBoxGeometry(item, proj);
        var rect = box.Rect;
        dc.DrawRectangle(brush, pen, rect);

        var label = FormatLegacyBoxLabel(box.Stats);
        if (!string.IsNullOrWhiteSpace(label))
        {
            DrawLegacyLabel(dc, item, label, rect, proj.PlotArea);
        }
    }

    /// <summary>
    /// The whole inflated rectangle counts as a hit, so a click inside the box selects it, not just
    /// a click on its border.
    /// </summary>
    public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2) return false;
        var rect = ResolveBoxGeometry(item, proj).Rect.Inflate(tolerance);
        return rect.Contains(pt);
    }

    // ── 辅助方法 ──

    /// <summary>两点位置定左右边，区间最高/最低价算上下边。</summary>
    private static BoxGeometry ResolveBoxGeometry(DrawingItem item, IDrawingProjection proj)
    {
        var p1 = item.KeyPoints[0];
        var p2 = item.KeyPoints[1];
        var closePoint1 = proj.Project(p1);
        var closePoint2 = proj.Project(p2);
        var stats = ResolveBoxStats(item, proj.DataProvider);
        // Both price anchors use p1's time position; only their Y is used, so this only needs the
        // projection's price axis.
        var highPoint = proj.Project(CreatePriceAnchor(p1, stats.High));
        var lowPoint = proj.Project(CreatePriceAnchor(p1, stats.Low));
        // Falls back to the anchors' own Y when a price projects to a non-finite value, e.g. when
        // no data gave real high and low prices.
        var top = double.IsFinite(highPoint.Y) ? highPoint.Y : closePoint1.Y;
        var bottom = double.IsFinite(lowPoint.Y) ? lowPoint.Y : closePoint2.Y;
        var rect = new Rect(
            Math.Min(closePoint1.X, closePoint2.X),
            Math.Min(top, bottom),
            Math.Abs(closePoint2.X - closePoint1.X),
            Math.Abs(bottom - top));
        return new BoxGeometry(rect, stats);
    }

    private static DrawingAnchor CreatePriceAnchor(DrawingAnchor basis, double price) => new(basis.Distance, basis.RealTime, price, basis.OpenPrice)
    {
        CurrentDisplayTime = basis.CurrentDisplayTime
    };

    /// <summary>无坐标上下文时构建统计文案。</summary>
    private static string BuildLegacyBoxLabel(DrawingItem item, IChartDataProvider? dataProvider)
    {
        if (item.KeyPoints.Count < 2) return string.Empty;

        return FormatLegacyBoxLabel(ResolveBoxStats(item, dataProvider));
    }

    private static string FormatLegacyBoxLabel(BoxStats stats)
    {
        var bars = stats.Bars;
        var high = stats.High;
        var low = stats.Low;
        // Range relative to the low, e.g. high 12 and low 10 give (12 - 10) / 10 * 100 = 20; a low
        // within 1e-8 of zero gives NaN, shown as "--".
        var amplitude = Math.Abs(low) > 1e-8 ? (high - low) / Math.Abs(low) * 100.0 : double.NaN;
        var avg = stats.Average;
        return string.Format(CultureInfo.InvariantCulture, "K线数: {0} 最高价/最低价: {1}/{2} 振幅: {3}% 均价: {4}",
            bars, FormatNumber(high), FormatNumber(low), FormatNumber(amplitude), FormatNumber(avg));
    }

    /// <summary>
    /// If a candle provider is present but yields no range, the chain drops straight to anchor
    /// stats and never tries trend data.
    /// </summary>
    private static BoxStats ResolveBoxStats(DrawingItem item, IChartDataProvider? dataProvider) => TryBuildDataProviderStats(item, dataProvider) ??
               BuildAnchorStats(item);

    /// <summary>
    /// Up to two decimals with invariant culture, e.g. 3.14159 becomes "3.14" and 20 becomes "20".
    /// </summary>
    private static string FormatNumber(double value) => double.IsNaN(value) || double.IsInfinity(value)
               ? "--"
               : value.ToString("0.##", CultureInfo.InvariantCulture);

    private static BoxStats? TryBuildDataProviderStats(DrawingItem item, IChartDataProvider? dataProvider)
    {
        if (dataProvider is ICandleDataProvider candleProvider)
            return TryBuildCandleStats(item, candleProvider.Candles);

        if (dataProvider is ITrendDataProvider trendProvider)
            return TryBuildTrendStats(item, trendProvider.TrendItems);

        return null;
    }

    private static BoxStats? TryBuildCandleStats(DrawingItem item, IReadOnlyList<CandleItem> candles)
    {
        if (!TryGetIndexRange(item, candles.Count, out var start, out var end)) return null;

        var bars = end - start + 1;
        var high = double.NegativeInfinity;
        var low = double.PositiveInfinity;
        var closeSum = 0.0;
        var volumeSum = 0.0;
        var amountSum = 0.0;
        for (var index = start; index <= end; index++)
        {
            var candle = candles[index];
            high = Math.Max(high, candle.High);
            low = Math.Min(low, candle.Low);
            closeSum += candle.Close;
            volumeSum += candle.Volume;
            amountSum += candle.Amount;
        }

        // Volume-weighted price when volume and amount are both positive, e.g. amount 1000 over
        // volume 50 gives 20; otherwise the plain mean of closes over the bar count.
        var average = volumeSum > 1e-8 && amountSum > 0 ? amountSum / volumeSum : closeSum / bars;
        return new BoxStats(bars, high, low, average);
    }

    private static BoxStats? TryBuildTrendStats(DrawingItem item, IReadOnlyList<TrendItem> trendItems)
    {
        if (!TryGetIndexRange(item, trendItems.Count, out var start, out var end)) return null;

        var bars = end - start + 1;
        var high = double.NegativeInfinity;
        var low = double.PositiveInfinity;
        var sum = 0.0;
        for (var index = start; index <= end; index++)
        {
            var price = trendItems[index].Price;
            high = Math.Max(high, price);
            low = Math.Min(low, price);
            sum += price;
        }

        // Trend items carry one price each, so the high, low and average all come from that single
        // value.
        return new BoxStats(bars, high, low, sum / bars);
    }

    private static bool TryGetIndexRange(DrawingItem item, int count, out int start, out int end)
    {
        start = end = 0;
        if (item.KeyPoints.Count < 2 || count <= 0) return false;
        // Anchor Distance is treated as a bar index; e.g. distances 7 and 3 with 5 bars clamp to
        // start 3 and end 4, so anchors past the data still select the last bars.
        start = Math.Clamp(Math.Min(item.KeyPoints[0].Distance, item.KeyPoints[1].Distance), 0, count - 1);
        end = Math.Clamp(Math.Max(item.KeyPoints[0].Distance, item.KeyPoints[1].Distance), 0, count - 1);
        return start <= end;
    }

    private static BoxStats BuildAnchorStats(DrawingItem item)
    {
        var p1 = item.KeyPoints[0];
        var p2 = item.KeyPoints[1];
        // Counts both ends, e.g. distances 3 and 7 give 5 bars; high and low are just the two
        // anchor prices.
        var bars = Math.Abs(p2.Distance - p1.Distance) + 1;
        var high = Math.Max(p1.Price, p2.Price);
        var low = Math.Min(p1.Price, p2.Price);
        var average = (p1.Price + p2.Price) / 2.0;
        return new BoxStats(bars, high, low, average);
    }

    private static void DrawLegacyLabel(DrawingContext dc, DrawingItem item, string label, Rect rect, Rect plotArea)
    {
        var text = CreateLegacyLabelText(item, label);
        var left = rect.Left + 3.0;
        // Prefers 8 px below the box; if that would pass the plot bottom it moves above the box,
        // and if that passes the plot top it sits just inside the box's bottom edge.
        var y = rect.Bottom + 8.0;
        if (y + text.Height + 8.0 > plotArea.Bottom)
        {
            y = rect.Top - text.Height - 8.0;
            if (y < plotArea.Top)
                y = rect.Bottom - text.Height - 8.0;
        }

        var origin = new Point(left, y);
        // Pads the text by 3 px horizontally and a few px vertically so the coloured background
        // frames it.
        var background = new Rect(origin.X - 3.0, origin.Y - 1.0, text.Width + 6.0, text.Height + 3.0);
        dc.DrawRectangle(DrawingToolHelper.GetLineBrush(item.Style), null, background);
        dc.DrawText(text, origin);
    }

    private static FormattedText CreateLegacyLabelText(DrawingItem item, string label)
    {
        var fontSize = DrawingToolHelper.ResolveFontSize(item, 10.0);
        return DrawingToolHelper.CreateFormattedText(item, label, fontSize, Themes.Brushes[LabelTextBrushKey]);
    }

    /// <summary>
    /// High and Low start as negative and positive infinity and are only replaced when at least one
    /// bar is scanned.
    /// </summary>
    private readonly record struct BoxStats(int Bars, double High, double Low, double Average);
    private readonly record struct BoxGeometry(Rect Rect, BoxStats Stats);
}

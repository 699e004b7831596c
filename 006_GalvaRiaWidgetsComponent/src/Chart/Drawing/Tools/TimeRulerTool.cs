/*
 * Draws a two-anchor time ruler. It has vertical lines at both anchors' X positions, a dashed line
 * across at their middle height, an optional shaded band, and a label with the bar count and
 * elapsed time placed below. Render and HitTest share ResolveVerticalSpan, so the extend flags
 * stretch the drawn lines and their hit area alike. The band and the label are drawn but never
 * hit-tested.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using GalvaRia.UI;
using GalvaRia.Interface.Chart;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

internal class TimeRulerTool : DrawingToolBase
{
    private const double LabelSpacing = 4.0;

    public override DrawingToolType ToolType => DrawingToolType.TimeRuler;

    public override int RequiredAnchorCount => 2;

    public override string DisplayName => "时间标尺";

    public override string IconKey => FigmaIconKeys.DrawLineTimeRuler16;

    public override DrawingToolCategory Category => DrawingToolCategory.TimeAndPrice;

    public override bool OnDoubleClick(DrawingToolContext ctx, Point screenPoint)
    {
        return false;
    }

    public override void Render(DrawingContext dc, DrawingItem item, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2)
        {
            return;
        }

        var start = proj.Project(item.KeyPoints[0]);
        var end = proj.Project(item.KeyPoints[1]);
        var axisPen = DrawingToolHelper.CreatePen(item.Style);
        var middlePen = new Pen(
            axisPen.Brush,
            axisPen.Thickness,
            new DashStyle([4.0, 3.0], 0.0));
        // The span runs between the two anchor Ys unless an extend flag moves one end to the plot
        // edge.
        var (top, bottom) = ResolveVerticalSpan(item, start, end, proj.PlotArea);

        var background = new Rect(Math.Min(start.X, end.X), top, Math.Abs(end.X - start.X), bottom - top);
        if (item.Style.BackgroundEnabled)
        {
            dc.DrawRectangle(DrawingToolHelper.GetBackgroundBrush(item.Style), null, background);
        }

        dc.DrawLine(axisPen, new Point(start.X, top), new Point(start.X, bottom));
        dc.DrawLine(axisPen, new Point(end.X, top), new Point(end.X, bottom));

        double middleY = (start.Y + end.Y) / 2.0;
        dc.DrawLine(middlePen, new Point(start.X, middleY), new Point(end.X, middleY));

        // Bar distance between the anchors, taken from their Distance values. Values 10 and 15
        // give 5, which the label shows as 6 because both end bars are counted.
        int bars = Math.Abs(item.KeyPoints[1].Distance - item.KeyPoints[0].Distance);
        var startTime = item.KeyPoints[0].RealTime;
        var endTime = item.KeyPoints[1].RealTime;
        // When only the end time is missing, it is recovered by unprojecting the end's screen
        // point. If that also yields MinValue, the duration is left out of the label.
        if (endTime == DateTime.MinValue && startTime != DateTime.MinValue)
        {
            var unprojectedAnchor = proj.Unproject(end);
            if (unprojectedAnchor.RealTime != DateTime.MinValue)
            {
                endTime = unprojectedAnchor.RealTime;
            }
        }

        string label = BuildTimeRulerLabel(
            bars,
            startTime,
            endTime,
            proj.DataProvider is ICandleDataProvider);
        var text = DrawingToolHelper.CreateMarkText(item, label, 10.0);
        // Centres the label in the band but keeps it at least 4 from the band's left edge. A band
        // 100 wide with text 40 wide gives offset 30; text 120 wide gives 4.
        double textX = background.X + Math.Max(LabelSpacing, (background.Width - text.Width) / 2.0);
        // Places the label 4 below the lower anchor but no higher than plot top + 2. The check
        // that follows lifts it so its bottom stays 4 above the plot bottom.
        double textY = Math.Max(proj.PlotArea.Top + 2.0, Math.Max(start.Y, end.Y) + LabelSpacing);
        if (textY + text.Height + LabelSpacing > proj.PlotArea.Bottom)
        {
            textY = proj.PlotArea.Bottom - text.Height - LabelSpacing;
        }

        DrawingToolHelper.DrawStyledText(dc, item, text, new Point(textX, textY));
    }

    public override bool HitTest(DrawingItem item, Point pt, double tolerance, IDrawingProjection proj)
    {
        if (item.KeyPoints.Count < 2)
        {
            return false;
        }

        var start = proj.Project(item.KeyPoints[0]);
        var end = proj.Project(item.KeyPoints[1]);
        var (top, bottom) = ResolveVerticalSpan(item, start, end, proj.PlotArea);

        return DrawingToolHelper.PointToSegmentDistance(pt, new Point(start.X, top), new Point(start.X, bottom)) <= tolerance
            || DrawingToolHelper.PointToSegmentDistance(pt, new Point(end.X, top), new Point(end.X, bottom)) <= tolerance
            || DrawingToolHelper.PointToSegmentDistance(pt, new Point(start.X, (start.Y + end.Y) / 2.0), new Point(end.X, (start.Y + end.Y) / 2.0)) <= tolerance;
    }

    /// <summary>
    /// Both extend flags default to false, so without them the span is exactly the anchors'
    /// vertical range.
    /// </summary>
    private static (double Start, double End) ResolveVerticalSpan(DrawingItem item, Point a, Point b, Rect bounds)
    {
        var extendUp = DrawingToolHelper.GetExtraBool(item, "IsExtendUpLine", false);
        var extendDown = DrawingToolHelper.GetExtraBool(item, "IsExtendDownLine", false);

        double top = Math.Min(a.Y, b.Y);
        double bottom = Math.Max(a.Y, b.Y);
        if (extendUp)
        {
            top = bounds.Top;
        }

        if (extendDown)
        {
            bottom = bounds.Bottom;
        }

        return (top, bottom);
    }

    /// <summary>
    /// The bar count appears only for candle data, followed by the duration in full-width
    /// parentheses. For other data the label is the duration alone, and it is empty when there is
    /// neither.
    /// </summary>
    private static string BuildTimeRulerLabel(int bars, DateTime startTime, DateTime endTime, bool isCandle)
    {
        var parts = new List<string>();
        if (isCandle)
        {
            parts.Add($"{bars + 1}根K线");
        }

        string duration = BuildDurationLabel(startTime, endTime);
        if (!string.IsNullOrWhiteSpace(duration))
        {
            parts.Add(isCandle ? $"（{duration}）" : duration);
        }

        return string.Concat(parts);
    }

    /// <summary>
    /// Returns empty if either time is MinValue. The absolute difference is split into its non-zero
    /// day, hour, minute and second parts, joined in that order, with milliseconds dropped. So 1
    /// day 0 h 30 min 5 s yields days, minutes and seconds only, and a gap under one second yields
    /// the zero-seconds label.
    /// </summary>
    private static string BuildDurationLabel(DateTime startTime, DateTime endTime)
    {
        if (startTime == DateTime.MinValue || endTime == DateTime.MinValue)
        {
            return string.Empty;
        }

        var delta = endTime - startTime;
        delta = delta.Duration();

        var parts = new List<string>(4);
        if (delta.Days > 0)
        {
            parts.Add($"{delta.Days}天");
        }

        if (delta.Hours > 0)
        {
            parts.Add($"{delta.Hours}小时");
        }

        if (delta.Minutes > 0)
        {
            parts.Add($"{delta.Minutes}分");
        }

        if (delta.Seconds > 0)
        {
            parts.Add($"{delta.Seconds}秒");
        }

        return parts.Count == 0 ? "0秒" : string.Join(string.Empty, parts);
    }
}

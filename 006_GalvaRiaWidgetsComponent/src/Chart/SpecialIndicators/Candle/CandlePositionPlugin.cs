/*
 * Draws open interest (each candle's Position) as a line on the primary Y axis and volume as bars
 * on the secondary axis within its assigned sub chart. CalcRanges scans the visible window and
 * leaves the position min/max and the volume max in shared fields. GetYAxisRange and
 * GetDualYAxisRanges read those fields right after calling it, so each caller must run CalcRanges
 * before reading them. GetTitleLines exposes a position curve (NaN where position is not positive)
 * and a volume stick line.
 */
using GalvaRia.Interface.Chart;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using Avalonia;
using Avalonia.Media;

namespace GalvaRia.Widgets.Component.Chart.SpecialIndicators.Candle;

public class CandlePositionPlugin : SpecialIndicatorPluginBase, IDualYAxisProvider
{
    public override string IndicatorId => IndicatorIds.CandlePositionIndicatorId;
    public override string IndicatorName => "持仓量";
    public override bool IsMainIndicator => false;

    /// <summary>
    /// These are scratch results of CalcRanges, valid only immediately after a call.
    /// </summary>
    private double _posMin, _posMax, _volMax;
    private GalvaRia.Interface.Chart.SpecialIndicatorTitleLine[]? _cachedTitleLines;
    private int _cachedTitleLinesCount = -1;
    private long _titleLinesRevision;

    public override void GetYAxisRange(int visibleStart, int visibleCount, out double min, out double max)
    {
        min = 0;
        max = 1;

        if (DataProvider is not ICandleDataProvider provider)
            return;

        var candles = provider.Candles;
        if (candles.Count == 0)
            return;

        CalcRanges(candles, visibleStart, visibleCount);
        min = _posMin;
        max = _posMax;
        // A flat range spans 0..twice the value so the axis never has zero height.
        if (min >= max)
        {
            min = 0;
            max = max > 0 ? max * 2 : 1;
        }
    }

    public void GetDualYAxisRanges(int visibleStart, int visibleCount,
        out double leftMin, out double leftMax, out double rightMin, out double rightMax)
    {
        leftMin = 0;
        leftMax = 1;
        rightMin = 0;
        rightMax = 1;

        if (DataProvider is not ICandleDataProvider provider)
            return;

        var candles = provider.Candles;
        if (candles.Count == 0)
            return;

        CalcRanges(candles, visibleStart, visibleCount);
        leftMin = _posMin; leftMax = _posMax;
        rightMin = 0; rightMax = _volMax;
        // The same flat-range rule applies on the left: positions all 500 give 0..1000. A right
        // axis with no volume falls back to 0..1.
        if (leftMin >= leftMax) { leftMin = 0; leftMax = leftMax > 0 ? leftMax * 2 : 1; }
        if (rightMax <= 0) rightMax = 1;
    }

    public override void Render(DrawingContext dc, ChartRenderContext ctx)
    {
        if (ctx.IsMainChart || ctx.SubChartIndex != AssignedSubChartIndex) return;
        if (ViewContext == null || DataProvider is not ICandleDataProvider provider) return;

        var yConvPos = ctx.YAxisConverter;
        var yConvVol = ctx.SecondaryYAxisConverter;
        if (yConvPos == null || yConvVol == null) return;

        var candles = provider.Candles;
        if (candles.Count == 0) return;

        int start = ViewContext.VisibleStartIndex;
        // This loop excludes end, and end is clamped to the candle count.
        int end = Math.Min(ViewContext.VisibleEndIndex, candles.Count);
        double top = ctx.PlotArea.Top;
        double barWidth = Math.Max(1, ViewContext.CandleWidth);

        // 持仓量折线
        var linePen = new Pen(Themes.Brushes["Brush.PositionLine"]);
        var riseBrush = ctx.IndicatorRiseBrush ?? RiseBrush;
        var fallBrush = ctx.IndicatorFallBrush ?? FallBrush;
        var points = new List<Point>();
        for (int i = start; i < end; i++)
        {
            var pos = candles[i].Position;
            // A non-positive position breaks the line, so the points gathered so far are drawn and
            // the next run starts fresh instead of bridging the gap.
            if (pos <= 0) { FlushPosSegment(dc, points, linePen); continue; }
            double x = IndexToPlotX(ctx, ViewContext, i);
            double y = top + yConvPos.PriceToY(pos);
            points.Add(new Point(x, y));
        }
        // Draws the final run, which no gap has flushed.
        FlushPosSegment(dc, points, linePen);
        //成交量柱子
        double zeroY = ResolvePositiveBarBaseY(yConvVol, ctx.PlotArea);
        using var barBatch = CreateBarDrawBatch(dc);

        for (int i = start; i < end; i++)
        {
            double x = IndexToPlotX(ctx, ViewContext, i);
            var vol = candles[i].Volume;
            if (vol <= 0)
                continue;

            double yVol = top + yConvVol.PriceToY(vol);
            // The context's indicator brushes take precedence over the plugin defaults, and the
            // choice is made by the candle's IsUp.
            DrawBar(barBatch, x - barWidth / 2, barWidth, yVol, zeroY, candles[i].IsUp ? riseBrush : fallBrush);
        }
    }

    /// <summary>
    /// A run of fewer than two points draws nothing. Clearing the list lets Render reuse it for the
    /// next run.
    /// </summary>
    private static void FlushPosSegment(DrawingContext dc, List<Point> segment, Pen pen)
    {
        if (segment.Count >= 2) DrawPolyline(dc, segment, pen);
        segment.Clear();
    }

    public override IReadOnlyList<GalvaRia.Interface.Chart.SpecialIndicatorTitleLine>? GetTitleLines()
    {
        if (DataProvider is not ICandleDataProvider provider)
            return null;

        var candles = provider.Candles;
        var count = candles.Count;
        if (count == 0) return null;

        // While the candle count is unchanged, the existing arrays are refilled in place. The same
        // title-line objects therefore pick up changed values such as the latest candle's.
        if (_cachedTitleLines != null &&
            _cachedTitleLinesCount == count &&
            _cachedTitleLines[0].Values.Length == count)
        {
            var posValues = _cachedTitleLines[0].Values;
            var volValues = _cachedTitleLines[1].Values;
            for (int i = 0; i < count; i++)
            {
                var pos = candles[i].Position;
                // NaN marks candles without a positive position, matching the gaps in the drawn
                // line.
                posValues[i] = pos > 0 ? pos : double.NaN;
                volValues[i] = candles[i].Volume;
            }

            return _cachedTitleLines;
        }

        var posValuesNew = new double[count];
        var volValuesNew = new double[count];
        for (int i = 0; i < count; i++)
        {
            var pos = candles[i].Position;
            posValuesNew[i] = pos > 0 ? pos : double.NaN;
            volValuesNew[i] = candles[i].Volume;
        }

        _cachedTitleLines =
        [
            new SpecialIndicatorTitleLine("持仓量", "Brush.PositionLine", posValuesNew, IndicatorDrawType.Curve),
            new SpecialIndicatorTitleLine("成交量", "Brush.TextSecondary", volValuesNew, IndicatorDrawType.StickLine),
        ];
        _cachedTitleLinesCount = count;
        // Counts how many times new title-line arrays are built.
        _titleLinesRevision++;
        return _cachedTitleLines;
    }

    /// <summary>
    /// The window is clamped to the candle list and only positive positions count toward the
    /// min/max. Positions 0, 200 and 180 give 180..200. If no positive position is seen, the min
    /// stays above the max and is reset to 0..1. Volume max starts at 0.
    /// </summary>
    private void CalcRanges(IReadOnlyList<CandleItem> candles, int start, int count)
    {
        _posMin = double.MaxValue;
        _posMax = double.MinValue;
        _volMax = 0;
        for (int i = Math.Max(0, start), end = Math.Min(candles.Count, start + count); i < end; i++)
        {
            var pos = candles[i].Position;
            if (pos > 0)
            {
                if (pos < _posMin) _posMin = pos;
                if (pos > _posMax) _posMax = pos;
            }
            if (candles[i].Volume > _volMax) _volMax = candles[i].Volume;
        }
        if (_posMin > _posMax) { _posMin = 0; _posMax = 1; }
    }
}

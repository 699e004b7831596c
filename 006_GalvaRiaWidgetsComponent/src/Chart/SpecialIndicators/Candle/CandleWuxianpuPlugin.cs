/*
 * Fits a least-squares line of close against candle index over every candle and takes the sample
 * standard deviation of the residuals. It draws five parallel lines on the main chart: the fitted
 * line and offsets of ±1 and ±1.96 standard deviations. GetYAxisRange, Render and GetTitleLines
 * each call EnsureCalculated first, which refits only when the plugin is dirty or the candle count
 * changes. Title lines are copies of the five lines, cached by candle count.
 */
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using Avalonia;
using Avalonia.Media;

namespace GalvaRia.Widgets.Component.Chart.SpecialIndicators.Candle;

public class CandleWuxianpuPlugin : SpecialIndicatorPluginBase
{
    private GalvaRia.Interface.Chart.SpecialIndicatorTitleLine[]? _cachedTitleLines;
    /// <summary>
    /// LineNames, StdMultipliers and LineBrushKeys are indexed in parallel by line number, and
    /// _lines takes its length from LineNames, so all three must stay the same length.
    /// </summary>
    private static readonly string[] LineNames = { "价值线", "乐观点", "相对乐观点", "相对悲观点", "悲观点" };
    /// <summary>
    /// With a fitted value of 100 and a deviation of 5, the lines are 100, 109.8, 105, 95 and 90.2.
    /// </summary>
    private static readonly double[] StdMultipliers = { 0, 1.96, 1.0, -1.0, -1.96 };
    private static readonly string[] LineBrushKeys =
    {
        "Brush.TextPrimary",
        "Brush.DataRise",
        "Brush.DataTrendLine",
        "Brush.DataFall",
        "Brush.NewTrend1"
    };

    public override string IndicatorId => IndicatorIds.CandleWuXianPuIndicatorId;
    public override string IndicatorName => "五线谱";
    public override bool IsMainIndicator => true;

    private double[][] _lines = [];
    private int _cachedTitleLinesCount = -1;

    public override void GetYAxisRange(int visibleStart, int visibleCount, out double min, out double max)
    {
        EnsureCalculated();
        min = double.MaxValue;
        max = double.MinValue;
        // Takes the min and max across all five lines in the visible window, skipping NaN. If
        // nothing is found, the range falls back to 0..1.
        int end = Math.Min(_lines.Length == 0 ? 0 : _lines[0].Length, visibleStart + visibleCount);
        for (int i = Math.Max(0, visibleStart); i < end; i++)
        {
            for (int l = 0; l < _lines.Length; l++)
            {
                var v = _lines[l][i];
                if (double.IsNaN(v)) continue;
                if (v < min) min = v;
                if (v > max) max = v;
            }
        }
        if (min > max) { min = 0; max = 1; }
    }

    public override void Render(DrawingContext dc, ChartRenderContext ctx)
    {
        if (!ctx.IsMainChart) return;
        if (ViewContext == null || ctx.YAxisConverter == null) return;

        EnsureCalculated();
        if (_lines.Length == 0) return;

        int start = ViewContext.VisibleStartIndex;
        // The loop end is inclusive, so it is clamped to the last candle index.
        int end = Math.Min(ViewContext.VisibleEndIndex, _lines[0].Length - 1);
        double top = ctx.PlotArea.Top;

        for (int l = 0; l < _lines.Length; l++)
        {
            var points = new List<Point>();
            var line = _lines[l];
            for (int i = start; i <= end; i++)
            {
                var v = line[i];
                if (double.IsNaN(v)) continue;
                double x = IndexToPlotX(ctx, ViewContext, i);
                double y = top + ctx.YAxisConverter.PriceToY(v);
                points.Add(new Point(x, y));
            }
            // A line with fewer than two points is skipped.
            if (points.Count >= 2)
                DrawPolyline(dc, points, new Pen(Themes.Brushes[LineBrushKeys[l]]));
        }
    }

    public override IReadOnlyList<GalvaRia.Interface.Chart.SpecialIndicatorTitleLine>? GetTitleLines()
    {
        EnsureCalculated();
        if (_lines.Length == 0) return null;
        int count = _lines[0].Length;
        if (_cachedTitleLines == null || _cachedTitleLinesCount != count)
        {
            _cachedTitleLines = new GalvaRia.Interface.Chart.SpecialIndicatorTitleLine[_lines.Length];
            for (int l = 0; l < _lines.Length; l++)
            {
                var snapshot = new double[count];
                Array.Copy(_lines[l], snapshot, count);
                _cachedTitleLines[l] = new GalvaRia.Interface.Chart.SpecialIndicatorTitleLine(
                    LineNames[l], LineBrushKeys[l], snapshot, IndicatorDrawType.Curve);
            }
            _cachedTitleLinesCount = count;
        }

        return _cachedTitleLines;
    }

    public override void OnDataChanged()
    {
        base.OnDataChanged();
        _cachedTitleLines = null;
        _cachedTitleLinesCount = -1;
    }

    private void EnsureCalculated()
    {
        if (!IsDirty && DataProvider is ICandleDataProvider provider)
        {
            // Clean lines that match the candle count are kept.
            if (_lines.Length > 0 && _lines[0].Length == provider.Candles.Count) return;
        }

        // A regression needs at least two closes, so fewer candles leave no lines.
        if (DataProvider is not ICandleDataProvider src || src.Candles.Count < 2)
        {
            _lines = [];
            IsDirty = false;
            return;
        }

        var candles = src.Candles;
        CalculateRegressionLines(candles);
        IsDirty = false;
    }

    private void CalculateRegressionLines(IReadOnlyList<GalvaRia.Interface.Chart.CandleItem> candles)
    {
        int n = candles.Count;
        _lines = new double[LineNames.Length][];
        for (int l = 0; l < _lines.Length; l++)
            _lines[l] = new double[n];

        double sumX = 0, sumY = 0, sumX2 = 0, sumXY = 0;
        for (int i = 0; i < n; i++)
        {
            double y = candles[i].Close;
            sumX += i;
            sumY += y;
            sumX2 += (double)i * i;
            sumXY += (double)i * y;
        }

        // This is the negative of n times the variance of x. Both terms of the slope carry the
        // same sign flip, so slope is the usual least-squares slope.
        double denominator = sumX * sumX / n - sumX2;
        // If this guard returns, the lines stay zero-filled.
        if (Math.Abs(denominator) < double.Epsilon) return;

        double slope = (sumX * sumY / n - sumXY) / denominator;
        // Closes 10, 12, 14 give sums 3, 36, 5 and 40, a denominator of -2, a slope of 2 and an
        // intercept of 10. The residuals are zero, so all five lines coincide.
        double intercept = (sumY - slope * sumX) / n;

        double sumSquaredError = 0;
        for (int i = 0; i < n; i++)
        {
            double realY = candles[i].Close;
            double testY = slope * i + intercept;
            double error = realY - testY;
            sumSquaredError += error * error;
        }

        // Divides by n-1 for the sample deviation. The n > 1 check always holds here because
        // EnsureCalculated requires two candles.
        double stdDev = n > 1 ? Math.Sqrt(sumSquaredError / (n - 1)) : 0;
        for (int i = 0; i < n; i++)
        {
            double fittedY = slope * i + intercept;
            for (int l = 0; l < _lines.Length; l++)
                _lines[l][i] = fittedY + StdMultipliers[l] * stdDev;
        }
    }
}

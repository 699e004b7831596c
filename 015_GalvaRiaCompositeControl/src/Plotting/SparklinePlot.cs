using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace GalvaRia.CompositeControl.Plotting;

/// <summary>
/// 迷你走势图：一条没有坐标轴的折线，可带面积填充与参考线（如昨结）。
/// The values cover the first DrawProgress share of the width, so a trading day in progress
/// leaves the rest empty.
/// </summary>
public sealed class SparklinePlot : Control
{
    private const double LineThickness = 1;
    private const double AreaOpacity = 0.12;

    private readonly List<Point> _points = new();
    private double[] _values = Array.Empty<double>();

    /// <summary>Brush key of the line and area.</summary>
    public string ColorKey { get; set; } = PlotBrushKeys.DataTrendLine;

    /// <summary>Brush key of the dashed reference line; null draws none.</summary>
    public string? ReferenceLineColorKey { get; set; }

    /// <summary>The reference value, e.g. the previous settlement; NaN draws no line.</summary>
    public double ReferenceValue { get; set; } = double.NaN;

    /// <summary>Keeps the reference value at the vertical middle.</summary>
    public bool CenterReferenceValue { get; set; }

    /// <summary>Fills the area between the line and the reference value (or the bottom).</summary>
    public bool ShowAreaFill { get; set; }

    /// <summary>Share of the width the values span, from 0 to 1; out-of-range values count as 1.</summary>
    public double DrawProgress { get; set; } = 1;

    /// <summary>
    /// Replaces the values, reduced to at most <paramref name="maxPoints"/> points with
    /// <paramref name="method"/>, and redraws.
    /// </summary>
    public void SetValues(IReadOnlyList<double> values, DownsamplingMethod method, int maxPoints)
    {
        var data = PlotData.Sparkline(values ?? Array.Empty<double>(), ColorKey, string.Empty);
        var reduced = PlotDataDownsampler.Downsample(data, maxPoints, method);
        _values = reduced.Series.Count > 0 ? reduced.Series[0].Values.ToArray() : Array.Empty<double>();
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        var bounds = new Rect(Bounds.Size);
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        var (min, max) = ResolveRange();
        double progress = DrawProgress is > 0 and <= 1 ? DrawProgress : 1;
        double width = bounds.Width * progress;
        var y = new LinearCoordinateSystem(min, max, 0, bounds.Height);
        bool hasReference = double.IsFinite(ReferenceValue);

        if (hasReference && !string.IsNullOrEmpty(ReferenceLineColorKey))
        {
            PlotRenderPrimitives.DrawHorizontalLine(context, y.ValueToPixel(ReferenceValue), 0, bounds.Width,
                SeriesPlotControl.ResolveBrush(ReferenceLineColorKey), LineThickness, dashed: true);
        }

        _points.Clear();
        int count = _values.Length;
        for (int i = 0; i < count; i++)
        {
            if (!double.IsFinite(_values[i]))
            {
                continue;
            }

            double x = count == 1 ? 0 : width * i / (count - 1);
            _points.Add(new Point(x, y.ValueToPixel(_values[i])));
        }

        if (_points.Count == 0)
        {
            return;
        }

        var brush = SeriesPlotControl.ResolveBrush(ColorKey);
        using (context.PushClip(bounds))
        {
            if (ShowAreaFill)
            {
                double baseY = hasReference ? y.ValueToPixel(ReferenceValue) : bounds.Height;
                PlotRenderPrimitives.DrawArea(context, _points, brush, AreaOpacity, baseY);
            }

            if (_points.Count == 1)
            {
                context.DrawEllipse(brush, null, _points[0], LineThickness, LineThickness);
            }
            else
            {
                PlotRenderPrimitives.DrawPolyline(context, _points, brush, LineThickness);
            }
        }
    }

    private (double Min, double Max) ResolveRange()
    {
        double min = double.PositiveInfinity;
        double max = double.NegativeInfinity;
        foreach (var value in _values)
        {
            if (double.IsFinite(value))
            {
                min = Math.Min(min, value);
                max = Math.Max(max, value);
            }
        }

        if (double.IsFinite(ReferenceValue))
        {
            if (CenterReferenceValue && double.IsFinite(min))
            {
                double half = Math.Max(Math.Abs(max - ReferenceValue), Math.Abs(ReferenceValue - min));
                min = ReferenceValue - half;
                max = ReferenceValue + half;
            }
            else
            {
                min = Math.Min(min, ReferenceValue);
                max = Math.Max(max, ReferenceValue);
            }
        }

        if (!double.IsFinite(min) || !double.IsFinite(max))
        {
            return (0, 1);
        }

        // A flat line gets a small band so it is drawn in the middle rather than on an edge.
        return max > min ? (min, max) : (min - 1, max + 1);
    }
}

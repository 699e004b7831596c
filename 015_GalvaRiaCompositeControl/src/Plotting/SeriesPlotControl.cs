/*
 * Draws a PlotData under the current PlotOptions and redraws whenever data, options, theme or the
 * hovered point change. Render first checks that there is something to draw. It then builds a
 * PlotRenderContext holding the chart area, the x and y ranges and a coordinate system for each
 * axis, and passes it to each drawing step in a fixed order, from grid to hover. Pointer events
 * update only _hoverIndex, and the next Render turns it into a crosshair and tooltip. The theme
 * handler added in the constructor stays attached until Dispose.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.Plotting;

/// <summary>
/// 通用系列图控件：折线/面积/柱状/散点，带坐标轴、参考线、标记点、图例与十字光标提示。
/// Data and options are replaced as a whole through SetData and SetOptions; ShowEmptyState shows
/// a message instead of the chart until the next SetData.
/// </summary>
public sealed class SeriesPlotControl : Control, IDisposable
{
    /// <summary>
    /// With ShowAxis on, the chart area keeps 56 px on the left for y labels and 20 px at the
    /// bottom for x labels; with it off, those sides use ChartPadding.
    /// </summary>
    private const double AxisLabelWidth = 56;
    private const double AxisLabelHeight = 20;
    private const double ChartPadding = 8;
    private const double LegendHeight = 18;
    private const double MarkerRadius = 3.5;
    private const double LabelFontSize = 11;
    private const double TooltipPadding = 6;
    /// <summary>
    /// When XAxis.TickIndices is null, at most this many x labels are spread evenly over the
    /// points.
    /// </summary>
    private const int DefaultXTickCount = 5;

    private readonly LinePlotSeriesRenderer _lineRenderer = new();
    private PlotOptions _options = new();
    private PlotData? _data;
    private string? _emptyMessage;
    /// <summary>
    /// Index into the shown, possibly downsampled, points rather than the full data; null when the
    /// pointer is outside the chart area or there is no data.
    /// </summary>
    private int? _hoverIndex;
    private bool _disposed;

    public SeriesPlotControl()
    {
        // The tooltip and edge labels are kept from drawing outside the control.
        ClipToBounds = true;
        // Theme brushes are resolved again on each render, so a theme change only needs a redraw;
        // Dispose detaches this handler.
        ThemeManager.Current.ThemeChanged += OnThemeChanged;
    }

    public void SetOptions(PlotOptions options)
    {
        // A null argument falls back to defaults, so the drawing code can read _options'
        // sub-objects directly.
        _options = options ?? new PlotOptions();
        InvalidateVisual();
    }

    public void SetData(PlotData data)
    {
        _data = data;
        _emptyMessage = null;
        // The old hover index may not exist in the new data, so it is cleared before the next
        // render.
        _hoverIndex = null;
        InvalidateVisual();
    }

    /// <summary>Drops the data and shows <paramref name="message"/> centred in the control.</summary>
    public void ShowEmptyState(string message)
    {
        _data = null;
        _emptyMessage = message;
        _hoverIndex = null;
        InvalidateVisual();
    }

    public void Dispose()
    {
        // Calling Dispose a second time does nothing, so the handler is removed only once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        ThemeManager.Current.ThemeChanged -= OnThemeChanged;
    }

    private void OnThemeChanged(object? sender, EventArgs e) => InvalidateVisual();

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // A repaint happens only when the pointer moves to a different point, not on every pixel
        // of movement.
        var index = FindIndexAt(e.GetPosition(this));
        if (index != _hoverIndex)
        {
            _hoverIndex = index;
            InvalidateVisual();
        }
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        if (_hoverIndex is not null)
        {
            _hoverIndex = null;
            InvalidateVisual();
        }
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        var data = _data;
        // Without data, points or series, only the empty message is drawn, and nothing at all if
        // no message was set.
        if (data is null || data.GetPointCount() == 0 || data.Series.Count == 0)
        {
            DrawCenteredText(context, _emptyMessage ?? string.Empty);
            return;
        }

        var render = BuildContext(data);
        // A control too small for a chart area draws nothing, not even the empty message.
        if (render.ChartArea.Width <= 0 || render.ChartArea.Height <= 0)
        {
            return;
        }

        // Later steps paint over earlier ones, so the grid sits underneath and the hover crosshair
        // and tooltip end up on top.
        DrawGridAndAxes(context, data, render);
        DrawReferenceLine(context, render);
        _lineRenderer.Render(context, data, _options, render, ResolveBrush);
        DrawBarsAndPoints(context, data, render);
        DrawMarkers(context, data, render);
        DrawLegend(context, data, render);
        DrawHover(context, data, render);
    }

    private Rect ResolveChartArea()
    {
        // Example: with axis and legend shown on a 400×200 control, left 56, top 8+18=26 and
        // bottom 20 give Rect(56, 26, 336, 154).
        double left = _options.Visual.ShowAxis ? AxisLabelWidth : ChartPadding;
        double bottom = _options.Visual.ShowAxis ? AxisLabelHeight : ChartPadding;
        double top = ChartPadding + (_options.Visual.ShowLegend ? LegendHeight : 0);
        return new Rect(left, top,
            Math.Max(0, Bounds.Width - left - ChartPadding),
            Math.Max(0, Bounds.Height - top - bottom));
    }

    private PlotRenderContext BuildContext(PlotData data)
    {
        var area = ResolveChartArea();
        int count = data.GetPointCount();
        var context = new PlotRenderContext { ChartArea = area, CategoryLabels = data.CategoryLabels };

        // A continuous axis maps the first and last x values to the area's edges, which relies on
        // XValues being ascending.
        if (_options.XAxis.Type == AxisType.Continuous)
        {
            double min = data.ResolveXValue(0);
            double max = data.ResolveXValue(count - 1);
            context.XRange = new AxisRange(min, max);
            context.XCoordinateSystem = new ContinuousXCoordinateSystem(min, max, area.Left, area.Right);
        }
        else
        {
            // Discrete and category axes place points by index. With a single point the pixel
            // mapping still spans 0..1, so that point lands on the left edge.
            context.XRange = new AxisRange(0, Math.Max(0, count - 1));
            context.XCoordinateSystem = new LinearCoordinateSystem(0, Math.Max(1, count - 1), area.Left, area.Right);
        }

        var (yMin, yMax) = ResolveYRange(data);
        context.YRange = new AxisRange(yMin, yMax);
        context.YCoordinateSystem = new LinearCoordinateSystem(yMin, yMax, area.Top, area.Bottom);
        return context;
    }

    /// <summary>
    /// Fixed bounds win; otherwise the data, markers and reference line are fitted with 5% headroom.
    /// A symmetric reference line puts its value in the middle of the range.
    /// </summary>
    private (double Min, double Max) ResolveYRange(PlotData data)
    {
        // Starting at the infinities lets the first finite value set both bounds; NaN and infinite
        // values are skipped.
        double min = double.PositiveInfinity;
        double max = double.NegativeInfinity;
        foreach (var series in data.Series)
        {
            foreach (var value in series.Values)
            {
                if (double.IsFinite(value))
                {
                    min = Math.Min(min, value);
                    max = Math.Max(max, value);
                }
            }
        }

        foreach (var marker in data.Markers)
        {
            if (double.IsFinite(marker.Y))
            {
                min = Math.Min(min, marker.Y);
                max = Math.Max(max, marker.Y);
            }
        }

        var reference = _options.YAxis.ReferenceLine;
        // A NaN reference value does not widen the range; DrawReferenceLine then places the line
        // in the vertical middle.
        bool hasReference = reference is not null && double.IsFinite(reference.Value);
        if (hasReference)
        {
            min = Math.Min(min, reference!.Value);
            max = Math.Max(max, reference.Value);
        }

        // With no finite values at all, a 0..1 range is used.
        if (!double.IsFinite(min) || !double.IsFinite(max))
        {
            min = 0;
            max = 1;
        }

        if (hasReference && reference!.IsSymmetricCenter)
        {
            // Example: data 2..10 with reference 4 gives half = max(6, 2) = 6, so the range
            // becomes -2..10.
            double half = Math.Max(Math.Abs(max - reference.Value), Math.Abs(reference.Value - min));
            min = reference.Value - half;
            max = reference.Value + half;
        }

        double span = max - min;
        // Example: a span of 12 adds 0.6 on each side, giving -2.6..10.6. When all values are 5,
        // the span is 0 and the headroom is max(0.25, 1) = 1, giving 4..6. A fixed bound replaces
        // only its own side.
        double headroom = span > 0 ? span * 0.05 : Math.Max(Math.Abs(max) * 0.05, 1);
        min = data.FixedYMin ?? min - headroom;
        max = data.FixedYMax ?? max + headroom;
        return (min, max);
    }

    private void DrawGridAndAxes(DrawingContext dc, PlotData data, PlotRenderContext render)
    {
        var area = render.ChartArea;
        var gridBrush = ResolveBrush(PlotBrushKeys.Grid);
        var labelBrush = ResolveBrush(PlotBrushKeys.AxisLabel);
        // At least two ticks keep the divisor tickCount - 1 above zero, and both ends of the y
        // range always get a label.
        int tickCount = Math.Max(2, _options.YAxis.TickCount);

        for (int i = 0; i < tickCount; i++)
        {
            double value = render.YRange.Min + render.YRange.Range * i / (tickCount - 1);
            double y = render.YCoordinateSystem!.ValueToPixel(value);
            if (_options.Visual.ShowGrid && _options.YAxis.ShowGridLines)
            {
                PlotRenderPrimitives.DrawHorizontalLine(dc, y, area.Left, area.Right, gridBrush, 1, dashed: true);
            }

            if (_options.Visual.ShowAxis)
            {
                var text = CreateText(FormatNumber(value), labelBrush);
                // Y labels are drawn right-aligned, 4 px left of the chart area and vertically
                // centred on their grid line.
                dc.DrawText(text, new Point(area.Left - text.Width - 4, y - text.Height / 2));
            }
        }

        if (!_options.Visual.ShowAxis)
        {
            return;
        }

        PlotRenderPrimitives.DrawHorizontalLine(dc, area.Bottom, area.Left, area.Right, ResolveBrush(PlotBrushKeys.Axis));
        foreach (int index in ResolveXTickIndices(data))
        {
            // The pixel is resolved from both the shown index and its index in the full data.
            double x = PlotCoordinateHelper.ResolveXPixel(data, _options, render, index, data.ResolveOriginalIndex(index));
            if (_options.Visual.ShowGrid && _options.XAxis.ShowGridLines)
            {
                PlotRenderPrimitives.DrawVerticalGridLine(dc, x, area.Top, area.Bottom, gridBrush, 1, dashed: true);
            }

            var text = CreateText(FormatXLabel(data, index, _options.XAxis.LabelFormat), labelBrush);
            // The label is clamped to the control's width, so the first and last labels are
            // shifted inward rather than cut off.
            double left = Math.Clamp(x - text.Width / 2, 0, Math.Max(0, Bounds.Width - text.Width));
            dc.DrawText(text, new Point(left, area.Bottom + 3));
        }
    }

    private IEnumerable<int> ResolveXTickIndices(PlotData data)
    {
        int count = data.GetPointCount();
        if (_options.XAxis.TickIndices is { } ticks)
        {
            // Caller-supplied tick indices outside the shown points are dropped silently.
            return ticks.Where(index => index >= 0 && index < count);
        }

        int tickCount = Math.Min(DefaultXTickCount, count);
        if (tickCount <= 1)
        {
            // A single point gets one label at index 0.
            return count > 0 ? [0] : [];
        }

        // Example: 10 points give 9*i/4 = 0, 2.25, 4.5, 6.75, 9, which round to indices 0, 2, 4,
        // 7, 9; Math.Round sends 4.5 to the even 4.
        return Enumerable.Range(0, tickCount).Select(i => (int)Math.Round((double)(count - 1) * i / (tickCount - 1))).Distinct();
    }

    private void DrawReferenceLine(DrawingContext dc, PlotRenderContext render)
    {
        var reference = _options.YAxis.ReferenceLine;
        if (reference is null)
        {
            return;
        }

        var area = render.ChartArea;
        // A NaN value has no pixel, so the line is drawn at the area's middle, matching
        // ResolveYRange ignoring it.
        double y = double.IsNaN(reference.Value)
            ? area.Top + area.Height / 2
            : render.YCoordinateSystem!.ValueToPixel(reference.Value);
        PlotRenderPrimitives.DrawHorizontalLine(dc, y, area.Left, area.Right,
            ResolveBrush(reference.Color ?? PlotBrushKeys.Axis), 1, reference.IsDashed);
    }

    /// <summary>Bars, scatter points, point dots and drop lines; lines and areas come from the line renderer.</summary>
    private void DrawBarsAndPoints(DrawingContext dc, PlotData data, PlotRenderContext render)
    {
        var area = render.ChartArea;
        int count = data.GetPointCount();
        // Bars start from the reference value when it is finite and from 0 otherwise; sign
        // colouring compares against the same value.
        double baseValue = _options.YAxis.ReferenceLine is { } reference && double.IsFinite(reference.Value) ? reference.Value : 0;
        // The baseline is clamped into the chart area, so with a fixed y range that excludes the
        // base, bars stop at the area edge.
        double baseY = Math.Clamp(render.YCoordinateSystem!.ValueToPixel(baseValue), area.Top, area.Bottom);
        // Each bar takes 60% of its point's share of the width and is at least 1 px wide. Example:
        // a 336 px area with 12 points gives 336/12*0.6 = 16.8 px.
        double barWidth = Math.Max(1, area.Width / Math.Max(1, count) * 0.6);

        // Points outside a fixed y range would otherwise spill past the chart area.
        using (dc.PushClip(area))
        {
            foreach (var series in data.Series)
            {
                var brush = ResolveBrush(series.Color);
                // A series shorter than the point count stops at its end; values beyond the point
                // count are ignored.
                for (int i = 0; i < Math.Min(count, series.Values.Count); i++)
                {
                    double value = series.Values[i];
                    if (!double.IsFinite(value)
                        || !PlotCoordinateHelper.TryResolveChartPoint(_options, render, data.ResolveXValue(i), value, out var point, data.ResolveOriginalIndex(i)))
                    {
                        continue;
                    }

                    // A value equal to the base counts as a rise.
                    var pointBrush = series.ColorBySign
                        ? ResolveBrush(value >= baseValue ? PlotBrushKeys.DataRise : PlotBrushKeys.DataFall)
                        : brush;
                    if (series.Type == PlotSeriesType.Bar)
                    {
                        // The rectangle starts at the higher of the point and the baseline, so
                        // negative bars grow downward from the baseline.
                        dc.FillRectangle(pointBrush, new Rect(point.X - barWidth / 2, Math.Min(point.Y, baseY), barWidth, Math.Abs(baseY - point.Y)));
                        continue;
                    }

                    if (series.ShowDropLine)
                    {
                        PlotRenderPrimitives.DrawVerticalGridLine(dc, point.X, point.Y, baseY, pointBrush, 1, dashed: true);
                    }

                    if (series.Type == PlotSeriesType.Scatter || series.ShowPoints)
                    {
                        dc.DrawEllipse(pointBrush, null, point, series.PointRadius, series.PointRadius);
                    }
                }
            }
        }
    }

    private void DrawMarkers(DrawingContext dc, PlotData data, PlotRenderContext render)
    {
        var area = render.ChartArea;
        // The clip is enlarged by the marker radius, so a marker on the area's edge shows as a
        // full dot rather than half.
        using (dc.PushClip(area.Inflate(MarkerRadius)))
        {
            foreach (var marker in data.Markers)
            {
                // On non-continuous axes a marker's X is read as a point index and rounded to the
                // nearest one.
                double x = _options.XAxis.Type == AxisType.Continuous
                    ? render.XCoordinateSystem!.ValueToPixel(marker.X)
                    : render.XCoordinateSystem!.GetDataPointX((int)Math.Round(marker.X));
                double y = render.YCoordinateSystem!.ValueToPixel(marker.Y);
                // Markers whose position maps to a non-finite pixel are skipped.
                if (!double.IsFinite(x) || !double.IsFinite(y))
                {
                    continue;
                }

                var brush = ResolveBrush(marker.Color);
                if (marker.ShowHorizontalLine)
                {
                    PlotRenderPrimitives.DrawHorizontalLine(dc, y, area.Left, area.Right, brush, 1, dashed: true);
                }

                dc.DrawEllipse(brush, null, new Point(x, y), MarkerRadius, MarkerRadius);
            }
        }
    }

    private void DrawLegend(DrawingContext dc, PlotData data, PlotRenderContext render)
    {
        if (!_options.Visual.ShowLegend)
        {
            return;
        }

        double x = render.ChartArea.Left;
        var labelBrush = ResolveBrush(PlotBrushKeys.AxisLabel);
        foreach (var series in data.Series)
        {
            if (string.IsNullOrEmpty(series.Name))
            {
                continue;
            }

            var text = CreateText(series.Name, labelBrush);
            // Entries share one row in the top strip that ResolveChartArea reserves when the
            // legend is shown. They run left to right without wrapping, and the control's clip
            // cuts off any overflow.
            double centerY = ChartPadding + LegendHeight / 2 - 2;
            dc.FillRectangle(ResolveBrush(series.Color), new Rect(x, centerY - 1, 12, 2));
            dc.DrawText(text, new Point(x + 16, centerY - text.Height / 2));
            x += 16 + text.Width + 12;
        }
    }

    private void DrawHover(DrawingContext dc, PlotData data, PlotRenderContext render)
    {
        // Nothing is drawn when the stored index is outside the current points.
        if (_hoverIndex is not { } index || index >= data.GetPointCount())
        {
            return;
        }

        var area = render.ChartArea;
        double x = PlotCoordinateHelper.ResolveXPixel(data, _options, render, index, data.ResolveOriginalIndex(index));
        if (_options.Interaction.ShowCrosshair)
        {
            PlotRenderPrimitives.DrawVerticalGridLine(dc, x, area.Top, area.Bottom, ResolveBrush(PlotBrushKeys.Divider), 1, dashed: true);
        }

        if (!_options.Interaction.ShowTooltip)
        {
            return;
        }

        // The providers get the index in the full data, while the values are read from the shown
        // series at the shown index.
        int originalIndex = data.ResolveOriginalIndex(index);
        double xValue = data.ResolveXValue(index);
        var lines = new List<string>
        {
            _options.Interaction.TooltipTitleProvider?.Invoke(xValue, originalIndex)
                ?? FormatXLabel(data, index, _options.XAxis.TooltipFormat ?? _options.XAxis.LabelFormat)
        };
        foreach (var series in data.Series)
        {
            // A series without a finite value at this point is left out of the tooltip.
            if (index >= series.Values.Count || !double.IsFinite(series.Values[index]))
            {
                continue;
            }

            double value = series.Values[index];
            lines.Add(_options.Interaction.TooltipValueProvider?.Invoke(value, originalIndex)
                ?? $"{series.Name}: {FormatNumber(value)}");
        }

        // The tooltip text and background use theme brush keys directly rather than PlotBrushKeys.
        var text = CreateText(string.Join(Environment.NewLine, lines), ResolveBrush("Brush.TextPrimary"));
        double width = text.Width + TooltipPadding * 2;
        double height = text.Height + TooltipPadding * 2;
        // The box sits 8 px right of the crosshair and flips to the left when it would pass the
        // area's right edge; Math.Max keeps it from starting left of the control.
        double left = x + 8 + width > area.Right ? x - 8 - width : x + 8;
        var box = new Rect(Math.Max(0, left), area.Top, width, height);
        dc.DrawRectangle(ResolveBrush("Brush.SurfacePrimary"), PlotRenderResources.GetPen(ResolveBrush(PlotBrushKeys.Divider), 1), box, 4, 4);
        dc.DrawText(text, new Point(box.Left + TooltipPadding, box.Top + TooltipPadding));
    }

    /// <summary>
    /// The chart area is computed again from the current bounds and options rather than taken from
    /// the last render, so it matches what Render will draw next.
    /// </summary>
    private int? FindIndexAt(Point position)
    {
        var data = _data;
        if (data is null || data.GetPointCount() == 0)
        {
            return null;
        }

        var area = ResolveChartArea();
        if (!area.Contains(position))
        {
            return null;
        }

        int count = data.GetPointCount();
        if (_options.XAxis.Type != AxisType.Continuous)
        {
            // The same index-to-pixel mapping as BuildContext is used, so the hovered point
            // matches the one drawn.
            return new LinearCoordinateSystem(0, Math.Max(1, count - 1), area.Left, area.Right).FindIndexAtPixel(position.X, count);
        }

        // Continuous axis: the point whose x value is nearest to the pointer's x value.
        double min = data.ResolveXValue(0);
        double max = data.ResolveXValue(count - 1);
        // Example: an area starting at 56 px and 336 px wide over x values 0..1000, with the
        // pointer at 140 px, gives a target of 84/336*1000 = 250. The loop below then scans every
        // point for the nearest x value.
        double target = area.Width <= 0 ? min : min + (position.X - area.Left) / area.Width * (max - min);
        int best = 0;
        for (int i = 1; i < count; i++)
        {
            if (Math.Abs(data.ResolveXValue(i) - target) < Math.Abs(data.ResolveXValue(best) - target))
            {
                best = i;
            }
        }

        return best;
    }

    private string FormatXLabel(PlotData data, int index, string format)
    {
        // Category labels are used only on a category axis; a missing label falls back to
        // formatting the x value.
        if (_options.XAxis.Type == AxisType.Category && data.TryGetCategoryLabel(index, out var label))
        {
            return label;
        }

        double value = data.ResolveXValue(index);
        if (_options.XAxis.DataType == XAxisDataType.Time)
        {
            // These bounds are the Unix-millisecond range DateTimeOffset accepts, years 1 through
            // 9999; outside it the label is left empty instead of the conversion throwing.
            if (value < -62135596800000d || value > 253402300799999d)
            {
                return string.Empty;
            }

            // The cast drops fractional milliseconds, and the time is shown in the machine's local
            // time zone.
            return DateTimeOffset.FromUnixTimeMilliseconds((long)value).LocalDateTime.ToString(format, CultureInfo.CurrentCulture);
        }

        return value.ToString(format, CultureInfo.CurrentCulture);
    }

    private static string FormatNumber(double value)
    {
        // Example in an en-US culture: 12345.6 becomes "12,346" and 3.14159 becomes "3.14".
        return Math.Abs(value) >= 1000
            ? value.ToString("N0", CultureInfo.CurrentCulture)
            : value.ToString("0.##", CultureInfo.CurrentCulture);
    }

    private void DrawCenteredText(DrawingContext dc, string message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return;
        }

        var text = CreateText(message, ResolveBrush(PlotBrushKeys.EmptyText));
        dc.DrawText(text, new Point((Bounds.Width - text.Width) / 2, (Bounds.Height - text.Height) / 2));
    }

    private static FormattedText CreateText(string text, IBrush brush)
    {
        return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, LabelFontSize, brush);
    }

    /// <summary>A brush key through the theme; a #colour string is parsed directly.</summary>
    internal static IBrush ResolveBrush(string key)
    {
        // Only keys starting with '#' are parsed as colours; if parsing fails, the same string is
        // looked up as a theme key.
        if (!string.IsNullOrEmpty(key) && key[0] == '#' && Color.TryParse(key, out var color))
        {
            return new SolidColorBrush(color);
        }

        return Themes.Brushes[key];
    }
}

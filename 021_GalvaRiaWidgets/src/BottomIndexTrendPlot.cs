/*
 * Renders a price line over trading time, with an optional average-price line, a center divider
 * and a dashed line at the previous close. SetData stores the items and trading spans and
 * recomputes the vertical range, which Render then maps prices into. The x position comes from
 * elapsed trading minutes across all spans. With a usable non-zero previous close, the range is
 * centered on that close and ScalePercentage gives its half-width as a percent of it; otherwise
 * the range pads the data extremes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.Model.Models;
using GalvaRia.UI;
using GalvaRia.Widgets.Chart;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GalvaRia.Widgets;

/// <summary>
/// Draws the bottom index trend line, its optional average line, and the previous-close reference.
/// </summary>
/// <remarks>
/// SetData replaces the series and recomputes the vertical range before invalidating.
/// With a usable previous close the range is symmetric around it and ScalePercentage reports its half-width.
/// </remarks>
internal sealed class BottomIndexTrendPlot : Control
{
    private double _preClose;
    private bool _showLead;
    private double _min;
    private double _max;
    private bool _hasReference;
    private IReadOnlyList<TrendItem> _items;
    private IReadOnlyList<TradeDateSpan> _spans;

    internal string ScalePercentage { get; private set; }

    internal BottomIndexTrendPlot()
    {
        _items = Array.Empty<TrendItem>();
        _spans = Array.Empty<TradeDateSpan>();
        // Passes InvalidateVisual together with the three brush keys that Render reads.
        ThemeMetricExtension.BindThemeTokens(this, InvalidateVisual, ["Brush.DataTrendLine", "Brush.DataAveLine", "Brush.Divider08"]);
    }

    internal void SetData(IReadOnlyList<TrendItem> items, IReadOnlyList<TradeDateSpan> spans, double preClose, bool showLead)
    {
        _items = items;
        _spans = spans;
        _preClose = preClose;
        _showLead = showLead;
        UpdateRange();
        InvalidateVisual();
    }

    private void UpdateRange()
    {
        // Reset first, so empty or all-unusable input leaves _max equal to _min and Render draws
        // nothing.
        _min = _max = 0d;
        _hasReference = false;
        ScalePercentage = null;
        if (_items.Count == 0 || _spans.Count == 0)
        {
            return;
        }

        IEnumerable<double> values = _items.Select(item => item.Price);
        if (_showLead)
        {
            values = values.Concat(_items.Select(item => item.AveragePrice));
        }

        // The previous close joins the range only when it is usable, so a NaN close leaves the
        // range to the prices alone.
        double[] usable = values.Append(_preClose).Where(IsUsable).ToArray();
        if (usable.Length == 0)
        {
            return;
        }

        double min = usable.Min();
        double max = usable.Max();
        _hasReference = IsUsable(_preClose) && _preClose != 0d;
        if (_hasReference)
        {
            // Example: close 100, prices 98 to 103. The largest gap is 3, times 1.15 gives 3.45,
            // so the range is 96.55 to 103.45 and the scale reads "3.45%". The 0.0001 floor keeps
            // a flat series sitting at the close from giving a zero range.
            double halfRange = Math.Max(Math.Max(Math.Abs(max - _preClose), Math.Abs(min - _preClose)) * 1.15, Math.Abs(_preClose) * 0.0001);
            min = _preClose - halfRange;
            max = _preClose + halfRange;
            ScalePercentage = (halfRange / Math.Abs(_preClose)).ToString("0.00%", CultureInfo.InvariantCulture);
        }
        else
        {
            // Example: prices 10 to 20 pad by 0.8, giving 9.2 to 20.8. A flat series pads by a
            // ten-thousandth of its value; a flat series at zero gets no padding, so nothing
            // renders.
            double padding = Math.Max((max - min) * 0.08, Math.Abs(max) * 0.0001);
            min -= padding;
            max += padding;
        }

        _min = min;
        _max = max;
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // Total trading minutes over all spans; a span whose stop precedes its start counts as
        // zero.
        double minutes = _spans.Sum(span => Math.Max(0d, (span.stop - span.start).TotalMinutes));
        if (_items.Count == 0 || minutes <= 0d || _max <= _min)
        {
            return;
        }

        Rect plot = new(Bounds.Size);
        if (plot.Width <= 0d || plot.Height <= 0d)
        {
            return;
        }

        // Higher prices map nearer the top: _max sits at plot.Top and _min at plot.Bottom.
        double PriceToY(double price) => plot.Top + (_max - price) / (_max - _min) * plot.Height;

        using (context.PushClip(plot))
        {
            context.DrawLine(new Pen(Themes.Brushes["Brush.Divider08"], 1d), new Point(plot.Center.X, plot.Top), new Point(plot.Center.X, plot.Bottom));
            if (_hasReference)
            {
                context.DrawLine(new Pen(Themes.Brushes["Brush.Divider08"], 1d, new DashStyle(new double[] { 3d, 3d }, 0d)), new Point(plot.Left, PriceToY(_preClose)), new Point(plot.Right, PriceToY(_preClose)));
            }

            // Ordered once and shared by both series, so both walk the same sequence.
            List<TrendItem> ordered = TrendTimelineHelper.Order(_items, _spans).ToList();
            DrawSeries(context, new Pen(Themes.Brushes["Brush.DataTrendLine"], 1.6), ordered, item => item.Price, minutes, PriceToY, plot, true);
            if (_showLead)
            {
                DrawSeries(context, new Pen(Themes.Brushes["Brush.DataAveLine"], 1.2), ordered, item => item.AveragePrice, minutes, PriceToY, plot, false);
            }
        }
    }

    /// <summary>
    /// Splits the series into runs at each unusable value. A run is drawn only with two or more
    /// points, so an isolated point between gaps is not shown.
    /// </summary>
    private void DrawSeries(DrawingContext context, Pen pen, IReadOnlyList<TrendItem> items, Func<TrendItem, double> select, double minutes, Func<double, double> y, Rect plot, bool fill = false)
    {
        List<Point> segment = [];

        void DrawSegment()
        {
            if (segment.Count < 2)
            {
                segment.Clear();
                return;
            }

            // The fill closes the run down to the bottom edge and is drawn at 6% opacity before
            // the line, so the line stays on top.
            if (fill)
            {
                StreamGeometry area = new();
                using (StreamGeometryContext geometry = area.Open())
                {
                    geometry.BeginFigure(new Point(segment[0].X, plot.Bottom), true);
                    foreach (Point point in segment)
                    {
                        geometry.LineTo(point);
                    }
                    geometry.LineTo(new Point(segment[^1].X, plot.Bottom));
                    geometry.EndFigure(true);
                }

                using (context.PushOpacity(0.06))
                {
                    context.DrawGeometry(pen.Brush, null, area);
                }
            }

            for (int index = 1; index < segment.Count; index++)
            {
                context.DrawLine(pen, segment[index - 1], segment[index]);
            }
            segment.Clear();
        }

        foreach (TrendItem item in items)
        {
            double value = select(item);
            if (!IsUsable(value))
            {
                DrawSegment();
            }
            else
            {
                double elapsed = TrendTimelineHelper.GetElapsedTradeMinutes(item.Time, _spans, minutes);
                // The x position is the share of elapsed trading minutes: 120 of 240 minutes lands
                // at the horizontal midpoint.
                segment.Add(new Point(plot.Left + elapsed / minutes * plot.Width, y(value)));
            }
        }
        DrawSegment();
    }

    /// <summary>
    /// NaN, infinities and double.MinValue all count as missing and break a line.
    /// </summary>
    private static bool IsUsable(double value)
    {
        return double.IsFinite(value) && value != double.MinValue;
    }
}

/*
 * Draws either a set of intraday line series or a bar histogram of rise/fall buckets into one
 * control, chosen by whichever of SetSeries or SetBars was called last. Render computes the plot
 * rectangle and value range, builds and caches one geometry per series, and then draws the grid,
 * the lines and a hover marker; in bar mode it hands off to DrawBars. Pointer handlers map the
 * cursor's horizontal position to a bar or sample index and show it as a tooltip. Intraday times
 * are placed on a 245-slot axis by Minute, which closes the lunch break.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using GalvaRia.UI;
using static GalvaRia.UI.Themes;


namespace GalvaRia.Product.Pages;

/// <summary>矢量面板图；同时用于盘面小曲线和资金行情大图，避免分叉两套线条绘制。</summary>
internal sealed class PanoramaPlot : Control
{
    /// <summary>
    /// Parallel arrays: _names and _brushes are indexed with the same index as _series, so they
    /// need at least as many entries.
    /// </summary>
    IReadOnlyList<PanoramaPoint>[] _series = [];
    string[] _names = [], _brushes = [];
    /// <summary>
    /// When not null, the control is in bar mode and the series are ignored.
    /// </summary>
    int[]? _bars;
    readonly bool _spark;
    readonly bool _fitSparkToSamples;
    string _empty = "正在读取…";
    Rect _plot;
    double _maximum = 1, _minimum;
    /// <summary>
    /// The bounds size the cached geometry was built for; resetting it to default forces a rebuild
    /// on the next Render.
    /// </summary>
    Size _geometrySize;
    readonly List<StreamGeometry> _geometry = [];
    int _hover = -1;

    internal PanoramaPlot(bool spark = false, bool fitSparkToSamples = false)
    {
        _spark = spark;
        // Index-based x placement only applies in spark mode.
        _fitSparkToSamples = spark && fitSparkToSamples;
        ClipToBounds = true;
        MinHeight = spark ? 20 : 100;
        // On a theme change, the cache is cleared so the lines are rebuilt and redrawn.
        this.BindThemeTokens(() =>
        {
            _geometrySize = default;
            InvalidateVisual();
        });
    }

    internal void SetBars(int[] bars, string empty = "暂无涨跌分布")
    {
        _bars = bars;
        _series = [];
        _empty = empty;
        _hover = -1;
        ToolTip.SetTip(this, null);
        InvalidateVisual();
    }

    internal void SetSeries(IReadOnlyList<PanoramaPoint>[] series,
        string[] names, string[] brushes, string empty = "暂无分时数据")
    {
        _bars = null;
        _series = series; _names = names; _brushes = brushes; _empty = empty;
        _geometrySize = default; _hover = -1;
        ToolTip.SetTip(this, null);
        InvalidateVisual();
    }

    protected override void OnPointerMoved(PointerEventArgs E)
    {
        base.OnPointerMoved(E);
        // _plot comes from the last Render, so moves before the first layout are ignored.
        if (_plot.Width <= 0 || !_plot.Contains(E.GetPosition(this))) return;
        var fraction = Math.Clamp((E.GetPosition(this).X - _plot.X) / _plot.Width, 0, 1);
        if (_bars is { } bars)
        {
            // The cursor fraction is scaled to the bar count; fraction 1 gives bars.Length, which
            // the clamp pulls back to the last bar.
            var index = Math.Clamp((int)(fraction * bars.Length), 0, bars.Length - 1);
            if (_hover == index) return;
            _hover = index;
            var category = index < 5 ? "上涨" : index == 5 ? "平盘" : "下跌";
            ToolTip.SetTip(this, $"{category} {AStockPanoramaData.BucketLabels[index]}%：{bars[index]:N0}只");
            return;
        }
        // Spark plots show no hover tooltip.
        if (_spark || _series.Length == 0 || _series[0].Count == 0) return;
        // This inverts the x mapping in Render; e.g. fraction 0.5 gives round(122.5)-5 = 118
        // trading minutes.
        var minute = (int)Math.Round(fraction * 245) - 5;
        // Finds the sample in the first series whose time is closest to that minute.
        var index2 = Enumerable.Range(0, _series[0].Count).MinBy(I => Math.Abs(Minute(_series[0][I].Time) - minute));
        if (_hover == index2) return;
        _hover = index2;
        var time = _series[0][index2].Time.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        // Other series are read at the same index rather than matched by time; a missing index or
        // a null value shows "--".
        ToolTip.SetTip(this, time + "\n" + string.Join("\n", _series.Select((Series, I) => _names[I] + "：" +
            (index2 < Series.Count ? Series[index2].Value?.ToString("N0",
                System.Globalization.CultureInfo.CurrentCulture) ?? "--" : "--"))));
        InvalidateVisual();
    }

    protected override void OnPointerExited(PointerEventArgs E)
    {
        base.OnPointerExited(E);
        _hover = -1;
        InvalidateVisual();
    }

    public override void Render(DrawingContext Context)
    {
        base.Render(Context);
        // The non-spark margins leave room for axis values on the left (series mode only) and for
        // time labels top and bottom.
        _plot = _spark
            ? new Rect(1, 2, Math.Max(0, Bounds.Width - 2), Math.Max(0, Bounds.Height - 4))
            : new Rect(_bars is null ? 32 : 12, 24, Math.Max(0, Bounds.Width - (_bars is null ? 40 : 24)), Math.Max(0, Bounds.Height - 48));
        if (_plot.Width <= 0 || _plot.Height <= 0) return;
        if (_bars is not null) { DrawBars(Context); return; }
        var values = _series.SelectMany(series => series).Where(Point => Point.Value.HasValue)
            .Select(Point => Point.Value!.Value).ToArray();
        if (values.Length == 0)
        {
            if (!_spark) Context.DrawText(Text(_empty), new Point(12, Bounds.Height / 2));
            return;
        }
        // In non-spark mode the scale starts at 0 and the top is at least 1; spark mode fits the
        // actual min and max.
        _maximum = Math.Max(_spark ? values.Max() : 1, values.Max());
        _minimum = _spark ? values.Min() : 0;
        // A flat range is widened by one unit so the y division below never divides by zero.
        if (_maximum <= _minimum) { _minimum -= .5; _maximum += .5; }
        if (!_spark)
        {
            // Three grid lines, at the top, middle and bottom, are labelled max, max/2 and 0; this
            // labelling assumes the minimum is 0, which holds only for non-spark plots.
            for (var I = 0; I < 3; ++I)
            {
                var Y = _plot.Top + _plot.Height * I / 2;
                Context.DrawLine(new Pen(Brush("Brush.Divider08")), new Point(_plot.Left, Y), new Point(_plot.Right, Y));
                Context.DrawText(Text((_maximum * (1 - I / 2.0)).ToString("0",
                    System.Globalization.CultureInfo.InvariantCulture)), new Point(2, Y - 6));
            }
            Label(Context, "09:30", _plot.Left, false);
            Label(Context, "11:30/13:00", _plot.Center.X, true);
            Label(Context, "15:00", _plot.Right, true);
        }
        // Lines are rebuilt only when the size changes or the cache was reset; the y scale is
        // captured at build time.
        if (_geometrySize != Bounds.Size)
        {
            _geometry.Clear();
            foreach (var series in _series)
            {
                var geometry = new StreamGeometry();
                using (var Stream = geometry.Open())
                {
                    var begun = false;
                    for (var I = 0; I < series.Count; ++I)
                    {
                        var Point = series[I];
                        // A null value ends the current figure, so gaps in the data show as breaks
                        // in the line.
                        if (!Point.Value.HasValue) {
                            if (begun) Stream.EndFigure(false); begun = false; continue;
                        }
                        // e.g. 13:00 gives Minute 120, so x = 125/245 ≈ 0.51; 15:00 gives 245/245
                        // = 1.
                        var X = _fitSparkToSamples ? I / (double)Math.Max(1, series.Count - 1)
                            : (Minute(Point.Time) + 5) / 245.0;
                        var X2 = _plot.X + X * _plot.Width;
                        var Y = _plot.Bottom - (Point.Value.Value - _minimum) / (_maximum - _minimum) * _plot.Height;
                        if (!begun) { Stream.BeginFigure(new Avalonia.Point(X2, Y), false); begun = true; }
                        else Stream.LineTo(new Avalonia.Point(X2, Y));
                    }
                    if (begun) Stream.EndFigure(false);
                }
                _geometry.Add(geometry);
            }
            _geometrySize = Bounds.Size;
        }
        using var Clip = Context.PushClip(_plot);
        for (var I = 0; I < _geometry.Count; ++I)
            Context.DrawGeometry(null, new Pen(Brush(_brushes[I])), _geometry[I]);
        // The marker's x uses the time mapping, and the bounds check guards against a stale index.
        if (_hover >= 0 && _series.Length > 0 && _hover < _series[0].Count)
        {
            var X = _plot.X + (Minute(_series[0][_hover].Time) + 5) / 245.0 * _plot.Width;
            Context.DrawLine(new Pen(Brush("Brush.IconSecondary")), new Point(X, _plot.Top), new Point(X, _plot.Bottom));
        }
    }

    void DrawBars(DrawingContext Context)
    {
        if (_bars is null || _bars.Length == 0) return;
        // The floor of 1 avoids dividing by zero when every bucket is empty.
        var Maximum = Math.Max(1, _bars.Max());
        var Width = _plot.Width / _bars.Length;
        var Radius = ComponentMetricKeys.RadiusXs.EvaluateMetricExpression();
        for (var I = 0; I < _bars.Length; ++I)
        {
            // A minimum height of 2 keeps empty buckets visible.
            var Height = Math.Max(2, _bars[I] / (double)Maximum * _plot.Height);
            var X = _plot.X + I * Width;
            // This uses the same bucket split as the tooltip: the first five buckets rise, index 5
            // is flat, and the rest fall.
            var Theme = I < 5 ? "Brush.DataRise" : I == 5 ? "Brush.TextTertiary" : "Brush.DataFall";
            Context.DrawRectangle(Brush(Theme), null,
                new RoundedRect(new Rect(X + 2, _plot.Bottom - Height, Math.Max(0, Width - 4), Height),
                    new CornerRadius(Radius, Radius, 0, 0)));
            var Value = Text(_bars[I].ToString(System.Globalization.CultureInfo.InvariantCulture));
            Context.DrawText(Value, new Point(X + (Width - Value.Width) / 2, _plot.Bottom - Height - Value.Height - 3));
            var Label = Text(AStockPanoramaData.BucketLabels[I], FontKeys.Xxs);
            Context.DrawText(Label, new Point(X + (Width - Label.Width) / 2, _plot.Bottom + 5));
        }
    }

    void Label(DrawingContext Context, string Value, double X, bool Center)
    {
        var Formatted = Text(Value);
        // The label is kept inside the control, so the edge labels at 09:30 and 15:00 are not cut
        // off.
        Context.DrawText(Formatted, new Point(Math.Clamp(X - (Center ? Formatted.Width / 2 : 0),
            0, Math.Max(0, Bounds.Width - Formatted.Width)), _plot.Bottom + 7));
    }

    /// <summary>
    /// Morning minutes count from 09:30, and afternoon minutes (after 11:30) count from 13:00 minus
    /// 120; both 11:30 and 13:00 map to 120, and 15:00 maps to 240.
    /// </summary>
    static int Minute(DateTime Time) => (int)Time.TimeOfDay.TotalMinutes > 690
        ? (int)Time.TimeOfDay.TotalMinutes - 660 : (int)Time.TimeOfDay.TotalMinutes - 570;

    static IBrush Brush(string Key) => ResourceMap.FindResourceAs<IBrush>(Key);

    static FormattedText Text(string Value, string? Font = null) => new(Value,
        System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
        new Typeface(Fonts.DefaultFontFamily), Fonts[Font ?? FontKeys.Micro], Brush("Brush.TextTertiary"));
}

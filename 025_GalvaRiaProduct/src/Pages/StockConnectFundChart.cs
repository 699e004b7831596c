/*
 * Draws an intraday line chart of Stock Connect fund values, one series per channel, on a time
 * axis that skips the midday break, and reports the values under a hover cursor. SetData filters,
 * orders and indexes the points, fixes a symmetric vertical range and clears cached geometry.
 * Render lays out the plot rectangle first, then rebuilds line geometry only when the control size
 * or data changed. Pointer events snap the cursor to the nearest sampled time and raise
 * CursorChanged with each series' value at that time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

using GalvaRia.Business.Formatting;
using GalvaRia.Model;
using GalvaRia.Model.StockConnect;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
namespace GalvaRia.Product.Pages;

internal sealed class StockConnectFundChart : Control {
    /// <summary>
    /// Indexed by the integer value of a channel, so each channel that is drawn needs a value below
    /// the array length.
    /// </summary>
    internal static readonly string[] SeriesBrushes = ["Brush.VisualizationPrimary", "Brush.Visualization02", "Brush.Visualization09"];
    private readonly Dictionary<StockConnectChannel, StockConnectFundPoint[]> _series = [];
    /// <summary>
    /// Time-to-value lookup per channel; Render and PublishCursor use it to read values at the
    /// cursor time.
    /// </summary>
    private readonly Dictionary<StockConnectChannel, Dictionary<DateTimeOffset, decimal?>> _values = [];
    private readonly Dictionary<StockConnectChannel, StreamGeometry> _paths = [];
    private bool _south;
    private DateTimeOffset[] _times = [];
    /// <summary>
    /// Axis minute for each entry of _times, in the same order, so binary search on this array
    /// gives an index into _times.
    /// </summary>
    private int[] _minutes = [];
    private Rect _plot;
    private Size _geometrySize;
    /// <summary>
    /// Half-height of the plot in value units; zero sits on the middle line.
    /// </summary>
    private double _range = 1;
    private DateTimeOffset? _cursor;
    private string _emptyText = "正在读取分时…";
    public event Action<DateTimeOffset?, IReadOnlyDictionary<StockConnectChannel, decimal?>>? CursorChanged;
    public StockConnectFundChart() {
        MinHeight = 70; ClipToBounds = true;
        this.BindThemeTokens(() => { _geometrySize = default; InvalidateVisual(); });
    }
    public void SetData(StockConnectFundTrend? trend, bool south, string emptyText) {
        _south = south;
        _emptyText = emptyText;
        // The cursor survives new data only while the pointer is over the chart.
        _cursor = IsPointerOver ? _cursor : null;
        _series.Clear(); _values.Clear();
        // South mode plots every channel; otherwise only ShanghaiConnect is kept.
        foreach(var channel in Enum.GetValues<StockConnectChannel>()) if(south || channel == StockConnectChannel.ShanghaiConnect) {
            var points = (trend?.Series.GetValueOrDefault(channel) ?? []).Where(point => IsTradingTime(point.Time.TimeOfDay)).OrderBy(point => point.Time).ToArray();
            _series[channel] = points;
            // When several points share a time, the later one in input order wins because OrderBy
            // is stable.
            _values[channel] = points.GroupBy(point => point.Time).ToDictionary(group => group.Key, group => group.Last().Value);
        }
        _times = _series.Values.SelectMany(points => points).Select(point => point.Time).Distinct().OrderBy(time => time).ToArray();
        _minutes = _times.Select(Minute).ToArray();
        // Drops a cursor time that is no longer among the sampled times.
        if(_cursor is not null && Array.BinarySearch(_times, _cursor.Value) < 0) _cursor = null;
        // Largest absolute value, at least 1, plus ten percent headroom: a peak of 50 gives 55,
        // and no values gives 1.1.
        _range = Math.Max(1, _series.Values.SelectMany(points => points).Where(point => point.Value.HasValue).Select(point => Math.Abs((double)point.Value!.Value)).DefaultIfEmpty().Max()) * 1.1;
        _geometrySize = default;
        InvalidateVisual();
        PublishCursor();
    }
    private int MorningEnd => _south ? 720 : 690;
    private int CloseMinute => (_south ? 16 : 15) * 60;
    /// <summary>
    /// North gives 690-570+900-780 = 240 minutes; south gives 720-570+960-780 = 330.
    /// </summary>
    private int TradingMinutes => MorningEnd - 570 + CloseMinute - 780;
    private bool IsTradingTime(TimeSpan time) => time.TotalMinutes >= 570 && time.TotalMinutes <= CloseMinute && (time.TotalMinutes <= MorningEnd || time.TotalMinutes >= 780);
    /// <summary>
    /// Afternoon times are shifted left by the break: north 13:05 is 785, so it maps to 120+785-780
    /// = 125. Both 11:30 and 13:00 map to minute 120 in north mode.
    /// </summary>
    private int Minute(DateTimeOffset time) => (int)time.TimeOfDay.TotalMinutes > MorningEnd ? MorningEnd - 570 + (int)time.TimeOfDay.TotalMinutes - 780 : (int)time.TimeOfDay.TotalMinutes - 570;
    protected override void OnPointerMoved(PointerEventArgs e) {
        base.OnPointerMoved(e);
        if(_times.Length == 0 || _plot.Width <= 0) return;
        var position = e.GetPosition(this);
        // Turns the pointer's horizontal fraction of the plot into an axis minute, clamped to the
        // plot edges.
        var target = (int)Math.Round(Math.Clamp((position.X - _plot.X) / _plot.Width, 0, 1) * TradingMinutes);
        var index = Array.BinarySearch(_minutes, target);
        // A miss gives the insertion point; this picks whichever neighbour is closer, preferring
        // the later one on a tie.
        if(index < 0) { index = Math.Clamp(~index, 0, _times.Length - 1); if(index > 0 && Math.Abs(_minutes[index - 1] - target) < Math.Abs(_minutes[index] - target)) index--; }
        if(_cursor == _times[index]) return;
        _cursor = _times[index];
        PublishCursor();
        InvalidateVisual();
    }
    protected override void OnPointerExited(PointerEventArgs e) {
        base.OnPointerExited(e);
        _cursor = null; PublishCursor(); InvalidateVisual();
    }
    private void PublishCursor() {
        var values = new Dictionary<StockConnectChannel, decimal?>();
        // Without a cursor each channel reports its latest non-null value; with one it reports the
        // value at that time, which may be null.
        foreach(var series in _series) values[series.Key] = _cursor is null ? series.Value.LastOrDefault(point => point.Value.HasValue)?.Value : _values[series.Key].GetValueOrDefault(_cursor.Value);
        CursorChanged?.Invoke(_cursor, values);
    }
    public override void Render(DrawingContext context) {
        base.Render(context);
        context.DrawRectangle(Brush("Brush.Transparent"), null, new(Bounds.Size));
        // Shows the placeholder text when no series has a non-null value.
        if(!_series.Values.SelectMany(points => points).Any(point => point.Value.HasValue)) {
            var empty = Text(_emptyText);
            context.DrawText(empty, new(Math.Max(0, (Bounds.Width - empty.Width) / 2), Math.Max(0, (Bounds.Height - empty.Height) / 2)));
            return;
        }
        var height = Math.Ceiling(GalvaRia.UI.Themes.Fonts[FontKeys.Smallest] * 1.4);
        // Left margin is the width of the label for the negative range, plus padding.
        var width = Math.Ceiling(Text(Money(-(decimal)_range)).Width) + 4;
        // _plot must be set before the geometry below, since Position reads it.
        _plot = new(width, height / 2, Math.Max(1, Bounds.Width - width - 2), Math.Max(1, Bounds.Height - 2 * height));
        var divider = new Pen(Brush("Brush.Divider08"));
        for(var i = 0; i < 5; i++) {
            var y = _plot.Y + _plot.Height * i / 4;
            context.DrawLine(divider, new(_plot.X, y), new(_plot.Right, y));
            if(i % 2 == 0) { var value = Text(Money((decimal)(_range * (1 - i / 2.0)))); context.DrawText(value, new(0, Math.Max(0, y - value.Height / 2))); }
        }
        DrawTime(context, "09:30", _plot.X, height, false);
        DrawTime(context, _south ? "12:00/13:00" : "11:30/13:00", _plot.X + _plot.Width * (MorningEnd - 570) / TradingMinutes, height, true);
        DrawTime(context, _south ? "16:00" : "15:00", _plot.Right, height, false, true);
        // Geometry is cached per size; SetData and theme changes reset _geometrySize to force a
        // rebuild.
        if(_geometrySize != Bounds.Size) {
            _paths.Clear();
            foreach(var series in _series) {
                var path = new StreamGeometry();
                using var geometry = path.Open();
                var drawing = false;
                foreach(var point in series.Value) {
                    // A null value ends the current figure, leaving a gap in the line.
                    if(point.Value is not { } value) { if(drawing) geometry.EndFigure(false); drawing = false; continue; }
                    var location = Position(point.Time, value);
                    if(!drawing) { geometry.BeginFigure(location, false); drawing = true; }
                    else geometry.LineTo(location);
                }
                if(drawing) geometry.EndFigure(false);
                _paths[series.Key] = path;
            }
            _geometrySize = Bounds.Size;
        }
        using(context.PushClip(_plot)) {
            foreach(var path in _paths) context.DrawGeometry(null, new Pen(Brush(SeriesBrushes[(int)path.Key]), 1), path.Value);
            if(_cursor is { } cursor) {
                // Only the X coordinate is used, so the value passed is irrelevant.
                var x = Position(cursor, 0m).X;
                context.DrawLine(new Pen(Brush("Brush.IconSecondary")), new(x, _plot.Top), new(x, _plot.Bottom));
                foreach(var values in _values) if(values.Value.GetValueOrDefault(cursor) is { } value) context.DrawEllipse(Brush(SeriesBrushes[(int)values.Key]), null, Position(cursor, value), 2, 2);
            }
        }
        if(_cursor is { } cursorTime) {
            var text = Text(cursorTime.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture));
            // Keeps the time label fully inside the control horizontally.
            var x = Math.Clamp(Position(cursorTime, 0).X - text.Width / 2, 0, Math.Max(0, Bounds.Width - text.Width - 4));
            context.DrawRectangle(Brush("Brush.SurfaceTertiary"), null, new(x, Bounds.Height - height, text.Width + 4, height));
            context.DrawText(text, new(x + 2, Bounds.Height - height));
        }
    }
    /// <summary>
    /// Y maps +range to the plot top, zero to the middle and -range to the bottom.
    /// </summary>
    private Point Position(DateTimeOffset time, decimal value) => new(_plot.X + _plot.Width * Minute(time) / TradingMinutes, _plot.Y + _plot.Height * (1 - (double)value / _range) / 2);
    private void DrawTime(DrawingContext context, string value, double x, double height, bool center, bool right = false) {
        var text = Text(value);
        // Left-aligned text starts at x, centered text is shifted by half its width, and
        // right-aligned text ends at x; the result is clamped at 0.
        context.DrawText(text, new(Math.Max(0, x - (center ? text.Width / 2 : right ? text.Width : 0)), Bounds.Height - height));
    }
    private static IBrush Brush(string key) => ResourceMap.FindResourceAs<IBrush>(key);
    private static FormattedText Text(string value) => new(value, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new(GalvaRia.UI.Themes.Fonts.DefaultFontFamily), GalvaRia.UI.Themes.Fonts[FontKeys.Smallest], Brush("Brush.TextTertiary"));
    private static string Money(decimal value) => FieldTextConverter.Convert(Model.Security.BadSecurity, QuoteFields.transaction_amount, (double)value, FieldValueFormat.number, null);
}

/*
 * Draws a bar chart of per-period values with a year-over-year percentage line on top, and reports
 * which period is under the pointer. SetData replaces the points, clears the cursor and raises
 * CursorChanged with null. Render works out the plot rectangle from the label widths and keeps it
 * in _plot. OnPointerMoved uses _plot to map the pointer's X position to a point index. Moving
 * into a new slot or leaving the control raises CursorChanged and redraws, so the vertical cursor
 * line follows the pointer.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using GalvaRia.Business;
using GalvaRia.Business.Formatting;
using GalvaRia.Model;
using GalvaRia.Model.StockAnalysis;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GalvaRia.Widgets.StockAnalysis;

internal sealed class StockFinancialChart : Control
{
    /// <summary>
    /// Resource key looked up for the bar fill brush.
    /// </summary>
    internal const string PrimaryBrushKey = "StockFinancial.Primary";

    private IReadOnlyList<StockFinancialPoint> _points = [];
    private string _emptyText = "正在读取报告期…";
    /// <summary>
    /// Plot area from the latest Render, in control coordinates; it stays empty until the first
    /// render, so pointer moves do nothing before then.
    /// </summary>
    private Rect _plot;
    /// <summary>
    /// Index of the hovered point, or null when nothing is hovered; when set, Render draws a
    /// vertical cursor line at that point.
    /// </summary>
    private int? _cursor;

    public StockFinancialChart()
    {
        Height = 137;
        ClipToBounds = true;
        this.BindThemeTokens(InvalidateVisual);
    }

    /// <summary>
    /// Raised with the hovered point, or with null when the data is replaced or the pointer leaves.
    /// </summary>
    internal event Action<StockFinancialPoint?>? CursorChanged;

    internal void SetData(IReadOnlyList<StockFinancialPoint> points, string emptyText)
    {
        _points = points;
        _emptyText = emptyText;
        _cursor = null;
        InvalidateVisual();
        CursorChanged?.Invoke(null);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_points.Count == 0 || _plot.Width <= 0) return;
        // Splits the plot width into equal slots, one per point. With the plot at X 40, width 200
        // and 4 points, a pointer at X 160 gives 120 / 200 * 4 = 2.4, truncated to index 2.
        // Clamping maps the label margins to the first and last slots.
        var index = Math.Clamp((int)((e.GetPosition(this).X - _plot.X) / _plot.Width * _points.Count), 0, _points.Count - 1);
        // Staying in the same slot raises nothing and skips the redraw.
        if (_cursor == index) return;
        _cursor = index;
        CursorChanged?.Invoke(_points[index]);
        InvalidateVisual();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        _cursor = null;
        CursorChanged?.Invoke(null);
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        context.DrawRectangle(Brush("Brush.Transparent"), null, new Rect(Bounds.Size));
        // With no points, only the centred empty text is drawn; the Min and Max calls below would
        // throw on an empty list.
        if (_points.Count == 0)
        {
            var empty = Label(_emptyText);
            context.DrawText(empty, new Point(Math.Max(0, (Bounds.Width - empty.Width) / 2), Math.Max(0, (Bounds.Height - empty.Height) / 2)));
            return;
        }
        string dateFormat;
        // The value scale always includes zero, so bars grow from a zero baseline. Values 20 and
        // 100 give min 0, max 100 and range 100; max then becomes 108 for headroom, and min only
        // gets padding when it is negative.
        var min = Math.Min(0, _points.Min(point => point.Value));
        var max = Math.Max(0, _points.Max(point => point.Value));
        var range = max - min;
        // Prevents a zero range when every value is zero.
        if (range == 0) range = 1;
        max += range * 0.08;
        if (min < 0) min -= range * 0.08;
        var changes = _points.Where(point => point.YearOverYearPercent is not null).Select(point => point.YearOverYearPercent!.Value).ToArray();
        // DefaultIfEmpty yields 0 when no point has a year-over-year value, so both bounds become
        // 0 and are widened to 0..1 further down.
        var changeMin = Math.Min(0, changes.DefaultIfEmpty().Min());
        var changeMax = Math.Max(0, changes.DefaultIfEmpty().Max());
        // These local functions read min, max, changeMin, changeMax, _plot and dateFormat at call
        // time, so later changes to those variables take effect.
        double Y(double value) => _plot.Bottom - (value - min) / (max - min) * _plot.Height;
        double ChangeY(double value) => _plot.Bottom - (value - changeMin) / (changeMax - changeMin) * _plot.Height;
        // Centres each point in its slot: with plot X 40, width 200 and 4 points, index 1 sits at
        // 40 + 200 * 1.5 / 4 = 115.
        double X(int index) => _plot.X + _plot.Width * (index + 0.5) / _points.Count;
        FormattedText DateLabel(int index) => Label(_points[index].ReportDate.ToString(dateFormat, CultureInfo.InvariantCulture));
        // Keeps a date label inside the control even when its point is near an edge.
        double DateX(int index, FormattedText text) => Math.Clamp(X(index) - text.Width / 2, 0, Math.Max(0, Bounds.Width - text.Width));
        if (changeMax == changeMin) changeMax = changeMin + 1;

        var labelHeight = Math.Ceiling(Themes.Fonts[FontKeys.Smallest] * 1.4);
        // Each side margin is the width of the wider extreme axis label plus 4 pixels.
        var leftLabel = Math.Max(Label(Money(max)).Width, Label(Money(min)).Width) + 4;
        var rightLabel = Math.Max(Label(Percent(changeMin)).Width, Label(Percent(changeMax)).Width) + 4;
        // Leaves half a label height above the plot and one and a half below it for the date
        // labels. Width and height are each at least 1.
        _plot = new Rect(leftLabel, labelHeight / 2, Math.Max(1, Bounds.Width - leftLabel - rightLabel), Math.Max(1, Bounds.Height - labelHeight * 2));
        var grid = new Pen(Brush("Brush.Divider08"));
        // Draws four grid lines at 0, 1/3, 2/3 and full height. Each line gets the money value on
        // the left and, when any percentages exist, the percentage on the right.
        for (var line = 0; line <= 3; line++)
        {
            var fraction = line / 3d;
            var y = _plot.Bottom - _plot.Height * fraction;
            context.DrawLine(grid, new Point(_plot.Left, y), new Point(_plot.Right, y));
            var leftText = Label(Money(min + (max - min) * fraction));
            context.DrawText(leftText, new Point(0, Math.Max(0, y - leftText.Height / 2)));
            if (changes.Length > 0)
            {
                var rightText = Label(Percent(changeMin + (changeMax - changeMin) * fraction));
                context.DrawText(rightText, new Point(Bounds.Width - rightText.Width, Math.Max(0, y - rightText.Height / 2)));
            }
        }
        using (context.PushClip(_plot))
        {
            // Each bar takes half of its slot, capped at 18 pixels.
            var barWidth = Math.Min(18, _plot.Width / _points.Count * 0.5);
            Point? previous = null;
            var changePen = new Pen(Brush("Brush.Visualization02"));
            for (var index = 0; index < _points.Count; index++)
            {
                var point = _points[index];
                var y = Y(point.Value);
                // Bars span from the zero baseline to the value, so negative values hang below
                // zero.
                var bar = new Rect(X(index) - barWidth / 2, Math.Min(Y(0), y), barWidth, Math.Abs(Y(0) - y));
                // The corner radius is at most 2 and at most half the bar's smaller side; only the
                // end away from zero is rounded.
                var radius = Math.Min(2, Math.Min(bar.Width, bar.Height) / 2);
                var corners = point.Value >= 0 ? new CornerRadius(radius, radius, 0, 0) : new CornerRadius(0, 0, radius, radius);
                context.DrawRectangle(Brush(PrimaryBrushKey), null, new RoundedRect(bar, corners));
                // The percentage line joins consecutive points that have a value. A missing value
                // resets previous, which leaves a gap in the line.
                if (point.YearOverYearPercent is { } change)
                {
                    var current = new Point(X(index), ChangeY(change));
                    if (previous is { } before) context.DrawLine(changePen, before, current);
                    previous = current;
                }
                else
                {
                    previous = null;
                }
            }
            if (_cursor is { } cursor)
                context.DrawLine(new Pen(Brush("Brush.IconSecondary")), new Point(X(cursor), _plot.Top), new Point(X(cursor), _plot.Bottom));
        }
        // Must be set before the first DateLabel call; more than two points switch to the short
        // year/month form.
        dateFormat = _points.Count > 2 ? "yy/MM" : "yyyy-MM-dd";
        var lastIndex = _points.Count - 1;
        var last = DateLabel(lastIndex);
        var lastX = DateX(lastIndex, last);
        var nextAllowed = double.NegativeInfinity;
        for (var index = 0; index <= lastIndex; index++)
        {
            var text = index == lastIndex ? last : DateLabel(index);
            var x = DateX(index, text);
            // The last label is always drawn. An earlier label is skipped if it would start within
            // 4 pixels of the previous drawn label or run into the last one.
            if (index != lastIndex && (x < nextAllowed + 4 || x + text.Width + 4 > lastX)) continue;
            context.DrawText(text, new Point(x, _plot.Bottom + 3));
            nextAllowed = x + text.Width;
        }
    }

    /// <summary>
    /// Looks up the brush for the current theme variant; returns null when the key is missing or
    /// the resource is not a brush.
    /// </summary>
    private IBrush? Brush(string key)
        => this.TryFindResource(key, ActualThemeVariant, out var value) ? value as IBrush : null;

    /// <summary>
    /// Builds small-size text in the numeric font family when that resource exists, and otherwise
    /// in the default family.
    /// </summary>
    private static FormattedText Label(string text)
        => new(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(
                ResourceMap.FindResourceAs<FontFamily>(FxComponentThemeTokens.FontFamilyKey("avalonia.text.number", "FontFamily")) ?? Themes.Fonts.DefaultFontFamily,
                FontStyle.Normal,
                FontWeight.Normal,
                FontStretch.Normal),
            Themes.Fonts[FontKeys.Smallest],
            ResourceMap.FindResourceAs<IBrush>("Brush.TextSecondary"));

    /// <summary>
    /// Formats axis values as money through the shared field converter.
    /// </summary>
    private static string Money(double value)
        => FieldTextConverter.Convert(Security.BadSecurity, QuoteFields.transaction_amount, value, FieldValueFormat.money, null);

    private static string Percent(double value)
        => FieldTextConverter.Convert(Security.BadSecurity, QuoteFields.rise_percentage, value, FieldValueFormat.percentage, null);
}

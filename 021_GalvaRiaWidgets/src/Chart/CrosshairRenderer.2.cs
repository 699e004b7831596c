/*
 * Draws a chart crosshair: horizontal and vertical guide lines, plus sliders on the price and time
 * axes that label the value under the pointer. Each slider call gets its formatted text, fills a
 * background rectangle centred on the pointer, then draws the text inside it. The price and time
 * labels each keep a one-entry cache of their last FormattedText. It is reused when the text,
 * brush reference, typeface and font size all match, so an unchanged label is not rebuilt on every
 * redraw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.Model;

namespace GalvaRia.Widgets.Chart;

public class CrosshairRenderer
{
    private string? _cachedPriceText;
    private IBrush? _cachedPriceBrush;
    private Typeface? _cachedPriceTypeface;
    /// <summary>
    /// Starts as NaN so no real font size can match before the first build.
    /// </summary>
    private double _cachedPriceFontSize = double.NaN;
    private FormattedText? _cachedPriceLayout;

    private string? _cachedTimeText;
    private IBrush? _cachedTimeBrush;
    private Typeface? _cachedTimeTypeface;
    private double _cachedTimeFontSize = double.NaN;
    private FormattedText? _cachedTimeLayout;

    public void DrawHorizontalLine(DrawingContext dc, double mouseY, Rect plotArea, Pen pen, double opacity)
    {
        // Both edges count as inside; outside the plot nothing is drawn.
        if (mouseY < plotArea.Top || mouseY > plotArea.Bottom)
            return;

        double fixedY = ChartHelpers.fix_delta_value(mouseY);
        using (dc.PushOpacity(opacity))
            dc.DrawLine(pen, new Point(plotArea.Left, fixedY), new Point(plotArea.Right, fixedY));
    }

    /// <summary>
    /// Unlike the horizontal line there is no bounds check; the line runs from top through top +
    /// totalChartHeight.
    /// </summary>
    public void DrawVerticalLine(DrawingContext dc, double mouseX, double top, double totalChartHeight, Pen pen, double opacity)
    {
        double mouseXFixed = ChartHelpers.fix_delta_value(mouseX);
        using (dc.PushOpacity(opacity))
            dc.DrawLine(pen, new Point(mouseXFixed, top), new Point(mouseXFixed, top + totalChartHeight));
    }

    public void DrawPriceSliderRight(DrawingContext dc, double mouseY, double price, Rect axisArea,
        IBrush background, IBrush foreground, Typeface typeface, double fontSize,
        Security? security = null, YAxisCoordinateType coordinateType = YAxisCoordinateType.Normal,
        double percentBasePrice = double.NaN)
    {
        if (mouseY < axisArea.Top || mouseY > axisArea.Bottom)
            return;

        var ft = GetPriceFormattedText(price, foreground, typeface, fontSize, security, coordinateType, percentBasePrice);

        double sliderHeight = ChartHelpers.SliderHeight;
        // Centres the slider on the pointer: mouseY 100 with SliderHeight 20 gives y 90, a
        // rectangle from 90 to 110. Only mouseY is checked, so near an edge the slider can extend
        // past the axis area.
        double y = mouseY - sliderHeight / 2;

        var sliderRect = new Rect(axisArea.Left, y, axisArea.Width, sliderHeight);
        dc.DrawRectangle(background, null, sliderRect);

        // Text sits 4 px in from the left edge and is vertically centred in the slider.
        dc.DrawText(ft, new Point(
            axisArea.Left + 4,
            y + (sliderHeight - ft.Height) / 2
        ));
    }

    public void DrawPriceSliderLeft(DrawingContext dc, double mouseY, double price, Rect axisArea,
        IBrush background, IBrush foreground, Typeface typeface, double fontSize,
        Security? security = null)
    {
        if (mouseY < axisArea.Top || mouseY > axisArea.Bottom)
            return;

        // The left slider always formats in the Normal coordinate type, so it has no percent base
        // price.
        var ft = GetPriceFormattedText(price, foreground, typeface, fontSize, security, YAxisCoordinateType.Normal);

        double sliderHeight = ChartHelpers.SliderHeight;
        double y = mouseY - sliderHeight / 2;

        var sliderRect = new Rect(axisArea.Left, y, axisArea.Width, sliderHeight);
        dc.DrawRectangle(background, null, sliderRect);

        // Right-aligns the text with a 4 px margin from the axis edge.
        double textX = axisArea.Right - ft.Width - 4;
        dc.DrawText(ft, new Point(
            textX,
            y + (sliderHeight - ft.Height) / 2
        ));
    }

    public void DrawTimeSlider(DrawingContext dc, double mouseX, string timeText, Rect axisArea,
        IBrush background, IBrush foreground, Typeface typeface, double fontSize)
    {
        var ft = GetTimeFormattedText(timeText, foreground, typeface, fontSize);

        // Pads the text by 5 px per side, with a minimum width of 60: text 80 wide gives 90, and
        // text 30 wide gives 60.
        double sliderWidth = Math.Max(ft.Width + 10, 60);
        double x = mouseX - sliderWidth / 2;

        var sliderRect = new Rect(x, axisArea.Top, sliderWidth, axisArea.Height);
        dc.DrawRectangle(background, null, sliderRect);

        dc.DrawText(ft, new Point(
            x + (sliderWidth - ft.Width) / 2,
            axisArea.Top + (axisArea.Height - ft.Height) / 2
        ));
    }

    public static (bool Found, int Index) HitTestPlotArea(double mouseY, Rect mainPlotArea, IReadOnlyList<Rect> subPlotAreas)
    {
        return CrosshairDisplayHelper.HitTestPlotArea(mouseY, mainPlotArea, subPlotAreas);
    }

    /// <summary>
    /// Lays text out in the current culture, left to right.
    /// </summary>
    private static FormattedText MakeFormattedText(string text, IBrush? brush, Typeface typeface, double fontSize)
    {
        return new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            typeface,
            fontSize,
            brush
        );
    }

    private FormattedText GetPriceFormattedText(double price, IBrush? brush, Typeface typeface, double fontSize,
        Security? security, YAxisCoordinateType coordinateType, double percentBasePrice = double.NaN)
    {
        // The cache is keyed on the formatted string, so two prices that format identically share
        // one layout.
        string priceText = CrosshairDisplayHelper.FormatSliderPrice(price, security, coordinateType, percentBasePrice);
        // The brush matches only by reference, so an equal but distinct brush instance forces a
        // rebuild.
        if (_cachedPriceLayout != null && string.Equals(_cachedPriceText, priceText, StringComparison.Ordinal) &&
            ReferenceEquals(_cachedPriceBrush, brush) && Equals(_cachedPriceTypeface, typeface) &&
            Math.Abs(_cachedPriceFontSize - fontSize) <= double.Epsilon)
        {
            return _cachedPriceLayout;
        }

        // Each field is overwritten, so only the most recent label is kept.
        _cachedPriceText = priceText;
        _cachedPriceBrush = brush;
        _cachedPriceTypeface = typeface;
        _cachedPriceFontSize = fontSize;
        _cachedPriceLayout = MakeFormattedText(priceText, brush, typeface, fontSize);

        return _cachedPriceLayout;
    }

    private FormattedText GetTimeFormattedText(string text, IBrush? brush, Typeface typeface, double fontSize)
    {
        // Uses the same match rules as the price cache, keyed on the caller's text as given.
        if (_cachedTimeLayout != null && string.Equals(_cachedTimeText, text, StringComparison.Ordinal) &&
            ReferenceEquals(_cachedTimeBrush, brush) && Equals(_cachedTimeTypeface, typeface) &&
            Math.Abs(_cachedTimeFontSize - fontSize) <= double.Epsilon)
        {
            return _cachedTimeLayout;
        }

        _cachedTimeText = text;
        _cachedTimeBrush = brush;
        _cachedTimeTypeface = typeface;
        _cachedTimeFontSize = fontSize;
        _cachedTimeLayout = MakeFormattedText(text, brush, typeface, fontSize);

        return _cachedTimeLayout;
    }
}

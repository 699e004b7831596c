using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.Model;
using System.Collections.Generic;
using System.Globalization;

namespace GalvaRia.Widgets.Chart;


/// <summary>
/// 십자선(가로선, 세로선, 가격/시간 슬라이더) 렌더링.
/// Avalonia DrawingContext를 사용한 저수준 드로잉만 담당합니다.
/// </summary>
public class CrosshairRenderer
{
    /// <summary>
    /// 가로 십자선을 그립니다 (plotArea 너비에 걸침).
    /// </summary>
    public void DrawHorizontalLine(DrawingContext dc, double mouseY, Rect plotArea,
        Avalonia.Media.Pen pen, double opacity)
    {
        // The bounds are inclusive, so a mouse exactly on the top or bottom edge still draws a
        // line.
        if (mouseY < plotArea.Top || mouseY > plotArea.Bottom)
            return;

        // 높이가 딱 떨어지면 0,y, 전체높이,y 에 외곽선이 생겨서 오른쪽이 2px +1 로 표시됨.
        double lineY = ChartHelpers.fix_delta_value(mouseY);
        // Disposing the pushed state restores the previous opacity after the line is drawn.
        using (dc.PushOpacity(opacity))
        {
            dc.DrawLine(pen, new Point(plotArea.Left, lineY), new Point(plotArea.Right, lineY));
        }
    }

    /// <summary>
    /// 세로 십자선을 그립니다 (전체 차트 높이에 걸침).
    /// </summary>
    public void DrawVerticalLine(DrawingContext dc, double mouseX, double top, double totalChartHeight,
        Avalonia.Media.Pen pen, double opacity)
    {
        //https://stackoverflow.com/questions/7592315/crisp-1px-lines-in-wpf-canvas
        //픽셀은 별개의 셀을 점유하며 픽셀의 구현 방법에 관해서는 일관성이 없습니다 .
        //한 픽셀에서 해상도가 증가하여 픽셀 모서리를 지지할 수 있는 기능이 제거되었습니다.
        double lineX = ChartHelpers.fix_delta_value(mouseX); //로직상 보정이 필요하긴 함.

        using (dc.PushOpacity(opacity))
        {
            dc.DrawLine(pen, new Point(lineX, top), new Point(lineX, top + totalChartHeight));
        }
    }

    /// <summary>
    /// 가격 슬라이더를 우측 축(HLOC 범위 엑시스)에 그립니다.
    /// </summary>
    public void DrawPriceSliderRight(DrawingContext dc, double mouseY, double price, Rect axisArea,
        IBrush background, IBrush foreground, Typeface typeface, double fontSize, Security? security = null, YAxisCoordinateType coordinateType = YAxisCoordinateType.Ordinary, double percentBasePrice = double.NaN)
    {
        if (mouseY < axisArea.Top || mouseY > axisArea.Bottom)
            return;

        FormattedText priceText = GetPriceFormattedText(price, foreground, typeface, fontSize, security, coordinateType, percentBasePrice);

        double sliderH = ChartHelpers.SliderHeight;
        // Centred on the mouse. Only mouseY is bounds-checked, so near the axis edges the slider
        // can overhang by up to half its height.
        double sliderY = mouseY - sliderH / 2;
        // 슬라이더 폭은 정수 경계로 반올림해 우측 가격 축 pen 픽셀을 덮지 않게 한다.
        double sliderW = System.Math.Max(axisArea.Width, System.Math.Ceiling(priceText.Width) + 8);
        // Anchored to the axis right edge, so a wider slider extends leftward over the plot.
        Rect sliderRect = new Rect(axisArea.Right - sliderW, sliderY, sliderW, sliderH);

        // 배경
        dc.DrawRectangle(background, null, sliderRect);
        dc.DrawText(priceText, new Point(sliderRect.Left + 4, sliderY + (sliderH - priceText.Height) / 2));
    }

    /// <summary>
    /// 가격 슬라이더를 좌측 축(단축선용)에 그립니다.
    /// </summary>
    public void DrawPriceSliderLeft(DrawingContext dc, double mouseY, double price, Rect axisArea,
        IBrush background, IBrush foreground, Typeface typeface, double fontSize, Security? security = null)
    {
        if (mouseY < axisArea.Top || mouseY > axisArea.Bottom)
            return;

        // The left axis always formats prices as Regular, whatever the right axis uses.
        FormattedText priceText = GetPriceFormattedText(price, foreground, typeface, fontSize, security, YAxisCoordinateType.Ordinary);

        double sliderH = ChartHelpers.SliderHeight;
        double sliderY = mouseY - sliderH / 2;
        // 슬라이더 폭은 정수 경계로 반올림해 좌측 가격 축 pen 픽셀을 덮지 않게 한다.
        double sliderW = System.Math.Max(axisArea.Width, System.Math.Ceiling(priceText.Width) + 8);
        // Anchored to the axis left edge, so a wider slider extends rightward.
        Rect sliderRect = new Rect(axisArea.Left, sliderY, sliderW, sliderH);

        dc.DrawRectangle(background, null, sliderRect);
        // Right-aligns the text with 4 px of padding, mirroring the right slider's left inset.
        double textX = sliderRect.Right - priceText.Width - 4;
        dc.DrawText(priceText, new Point(textX, sliderY + (sliderH - priceText.Height) / 2));
    }

    /// <summary>
    /// 시간 슬라이더를 하단 시간 축에 그립니다.
    /// </summary>
    public void DrawTimeSlider(DrawingContext dc, double mouseX, string timeText, Rect axisArea,
        IBrush background, IBrush foreground, Typeface typeface, double fontSize)
    {
        FormattedText timeLabel = GetTimeFormattedText(timeText, foreground, typeface, fontSize);

        // A minimum width of 60 keeps short labels from producing a narrow box.
        double sliderW = System.Math.Max(timeLabel.Width + 10, 60);
        // Centred on mouseX with no horizontal clamping or bounds check, so it can extend past the
        // axis ends.
        double sliderX = mouseX - sliderW / 2;
        Rect sliderRect = new Rect(sliderX, axisArea.Top, sliderW, axisArea.Height);

        dc.DrawRectangle(background, null, sliderRect);
        double textY = axisArea.Top + (axisArea.Height - timeLabel.Height) / 2;
        dc.DrawText(timeLabel, new Point(sliderX + (sliderW - timeLabel.Width) / 2, textY));
    }

    /// <summary>
    /// 마우스 Y가 차트 영역(메인 또는 서브) 내부인지 판단합니다.
    /// </summary>
    public static (bool inside, int chartIdx) HitTestPlotArea(double mouseY, Rect mainPlotArea,
        IReadOnlyList<Rect> subPlotAreas)
    {
        return CrosshairDisplayHelper.HitTestPlotArea(mouseY, mainPlotArea, subPlotAreas);
    }

    /// <summary>
    /// NaN never compares equal, so no cache hit is possible until a real font size has been
    /// stored.
    /// </summary>
    private double _cachedPriceFontSize = double.NaN;
    private double _cachedTimeFontSize = double.NaN;

    /// <summary>
    /// 단일 FormattedText를 생성합니다.
    /// </summary>
    private static FormattedText MakeFormattedText(string text, IBrush brush, Typeface typeface, double fontSize)
    {
        return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, fontSize, brush);
    }

    private string? _cachedPriceText;
    private IBrush? _cachedPriceBrush;
    private Typeface? _cachedPriceTypeface;
    private FormattedText? _cachedPriceLayout;

    private string? _cachedTimeText;
    private IBrush? _cachedTimeBrush;
    private Typeface? _cachedTimeTypeface;
    private FormattedText? _cachedTimeLayout;

    /// <summary>
    /// 가격 슬라이더 텍스트의 캐싱된 FormattedText를 가져옵니다.
    /// 텍스트, 브러시, 타입페이스가 이전과 같으면 캐시된 레이아웃을 반환합니다.
    /// </summary>
    private FormattedText GetPriceFormattedText(double price, IBrush brush, Typeface typeface, double fontSize, Security? security, YAxisCoordinateType coordinateType, double percentBasePrice = double.NaN)
    {
        var formattedPrice = CrosshairDisplayHelper.FormatSliderPrice(price, security, coordinateType, percentBasePrice);
        // Single-entry cache that the right and left price sliders share. Brush is compared by
        // reference, so an equal but new brush instance rebuilds the layout. The epsilon test on
        // font size is effectively exact equality.
        bool hitCache = _cachedPriceLayout != null
            && string.Equals(_cachedPriceText, formattedPrice, System.StringComparison.Ordinal) && ReferenceEquals(_cachedPriceBrush, brush)
            && Equals(_cachedPriceTypeface, typeface) && System.Math.Abs(_cachedPriceFontSize - fontSize) <= double.Epsilon;

        if (hitCache)
            return _cachedPriceLayout!;

        // All key fields are stored before the layout is built, so the next call with identical
        // inputs returns this layout.
        _cachedPriceText = formattedPrice;
        _cachedPriceBrush = brush;
        _cachedPriceTypeface = typeface;
        _cachedPriceFontSize = fontSize;
        _cachedPriceLayout = MakeFormattedText(formattedPrice, brush, typeface, fontSize);
        return _cachedPriceLayout;
    }

    private FormattedText GetTimeFormattedText(string text, IBrush brush, Typeface typeface, double fontSize)
    {
        bool hitCache = _cachedTimeLayout != null
            && string.Equals(_cachedTimeText, text, System.StringComparison.Ordinal) && ReferenceEquals(_cachedTimeBrush, brush)
            && Equals(_cachedTimeTypeface, typeface) && System.Math.Abs(_cachedTimeFontSize - fontSize) <= double.Epsilon;

        if (hitCache)
            return _cachedTimeLayout!;

        _cachedTimeText = text;
        _cachedTimeBrush = brush;
        _cachedTimeTypeface = typeface;
        _cachedTimeFontSize = fontSize;
        _cachedTimeLayout = MakeFormattedText(text, brush, typeface, fontSize);
        return _cachedTimeLayout;
    }
}

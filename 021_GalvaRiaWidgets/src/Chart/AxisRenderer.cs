/*
 * Draws the text of chart axes: price labels on the left and right Y axes, indicator values with a
 * shared 万/亿 unit, and time labels on the X axis. Every public method that uses the FormattedText
 * cache first calls EnsureCacheValid, because the cache key holds only the text and the font size.
 * Y values are mapped with YAxis.PriceToY, offset by the axis top, centred on their grid line, and
 * skipped when any coordinate is not finite. X labels are drawn in two passes that share a list of
 * occupied spans, so required labels claim their space first. The Colored variants build a fresh
 * text per line instead of using the cache.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using GalvaRia.Business.CodeDecimal;
using GalvaRia.Interface.Chart;
using GalvaRia.Model;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 坐标轴渲染器
/// FormattedText 缓存机制
/// </summary>
public class AxisRenderer
{
    // 大于 1 万按“万”压缩，避免等待可见指标 Y 轴过宽。
    private const double CompactWanThreshold = 10000;
    /// <summary>
    /// Values whose magnitude is at least this divisor use the 亿 unit instead of 万.
    /// </summary>
    private const double CompactYiThreshold = 100000000;
    /// <summary>
    /// Vertical pixels that must stay free between the bottom tick label and the unit label.
    /// </summary>
    private const double AxisUnitLabelSpacing = 2;
    /// <summary>
    /// Added to the indicator maxLines whenever a unit label is shown, so a request for 3 lines
    /// becomes 4.
    /// </summary>
    private const int IndicatorAxisUnitExtraTickBudget = 1;
    /// <summary>
    /// Minimum horizontal pixels kept between an optional X label and any span already drawn.
    /// </summary>
    private const double XAxisLabelGap = 8;
    /// <summary>
    /// Right-axis inset in pixels used by DrawYAxisRight.
    /// </summary>
    private const double AxisLabelMargin = 8;
    /// <summary>
    /// Horizontal margin the left indicator axis passes to DrawAxisUnitLabel in place of its
    /// default of 8.
    /// </summary>
    private const double AxisLabelPlotGap = 4;

    // FormattedText 缓存
    private readonly Dictionary<(string text, double fontSize), FormattedText> _textCache = new(32);
    /// <summary>
    /// Compared by reference in EnsureCacheValid, not by colour.
    /// </summary>
    private IBrush? _cachedBrush;
    private Typeface _cachedTypeface;

    /// <summary>清空缓存（布局/配色变更时调用）</summary>
    public void InvalidateCache()
    {
        // Clearing the brush makes the next EnsureCacheValid differ from the stored reference, so
        // it resets the stored brush and typeface as well.
        _textCache.Clear();
        _cachedBrush = null;
    }

    /// <summary>
    /// 绘制左侧 Y 轴（价格刻度 + 网格数字）
    /// </summary>
    public void DrawYAxisLeft(DrawingContext dc, YAxis scale, Rect axisArea, IBrush textBrush,
                               Typeface typeface, double fontSize, Security? security = null,
                               int maxLines = 6, double minPixelSpacing = 10)
    {
        // This must run before any GetOrCreateFormattedText call so cached texts carry the brush
        // and typeface passed now.
        EnsureCacheValid(textBrush, typeface);
        var prices = scale.GetGridPrices(maxLines, minPixelSpacing);
        double axisTop = axisArea.Top;
        foreach (var price in prices)
        {
            // PriceToY is relative to the axis area, so the area's Top is added to get a canvas y.
            double y = scale.PriceToY(price) + axisTop;
            if (!IsDrawableAxisY(y, axisArea))
                continue;

            string label = FormatPrice(price, security, scale.CoordinateType,
                scale.PercentBasePrice);
            var ft = GetOrCreateFormattedText(label, textBrush, typeface, fontSize);
            if (!IsDrawableText(ft))
                continue;
            // Centres the text vertically on the grid line.
            double y2 = y - ft.Height / 2;
            // Right-aligned with a 4 px gap; text wider than the area is pinned to the left edge
            // and may extend past the right edge.
            double x = axisArea.Right - ft.Width - 4;
            if (x < axisArea.Left) x = axisArea.Left;
            if (!IsDrawablePoint(x, y2))
                continue;
            dc.DrawText(ft, new Point(x, y2));
        }
    }

    /// <summary>
    /// 绘制右侧 Y 轴（价格刻度 + 网格数字）
    /// </summary>
    public void DrawYAxisRight(DrawingContext dc, YAxis scale, Rect axisArea, IBrush textBrush,
                                Typeface typeface, double fontSize, Security? security = null,
                                int maxLines = 6, double minPixelSpacing = 10)
    {
        EnsureCacheValid(textBrush, typeface);
        var prices = scale.GetGridPrices(maxLines, minPixelSpacing);
        double axisTop = axisArea.Top;
        foreach (var price in prices)
        {
            double y = scale.PriceToY(price) + axisTop;
            if (!IsDrawableAxisY(y, axisArea))
                continue;

            string label = FormatPrice(price, security, scale.CoordinateType,
                scale.PercentBasePrice);
            var ft = GetOrCreateFormattedText(label, textBrush, typeface, fontSize);
            if (!IsDrawableText(ft))
                continue;
            double y2 = y - ft.Height / 2;
            // Prefers right alignment with an 8 px margin; the two branches below pull the text
            // back inside when it spills over either edge.
            double x = axisArea.Right - ft.Width - AxisLabelMargin;
            if (x < axisArea.Left)
            {
                x = axisArea.Left + AxisLabelMargin;
                if (x + ft.Width > axisArea.Right)
                    x = axisArea.Right - ft.Width - AxisLabelMargin;
            }
            else if (x + ft.Width > axisArea.Right)
            {
                x = axisArea.Right - ft.Width - AxisLabelMargin;
            }
            if (!IsDrawablePoint(x, y2))
                continue;
            dc.DrawText(ft, new Point(x, y2));
        }
    }

    /// <summary>
    /// 绘制指标左侧 Y 轴主刻度
    /// </summary>
    public void DrawYAxisIndicatorLeft(DrawingContext dc, YAxis scale, Rect axisArea, IBrush textBrush,
                                        Typeface typeface, double fontSize, int maxLines = 3)
    {
        EnsureCacheValid(textBrush, typeface);
        // A single unit is chosen from the larger absolute bound of the axis, so every tick shares
        // it. For a range of -30,000 to 200,000 the bound is 200,000, which selects 万, and a tick
        // of 150,000 is drawn as "15".
        var displayUnit = ResolveIndicatorAxisUnit(scale.MinPrice, scale.MaxPrice);
        // Asks for one extra grid line when a unit is shown; with no unit maxLines is passed
        // through unchanged.
        var indicatorMaxLines = GetIndicatorAxisMaxLines(maxLines, displayUnit);
        var values = scale.GetGridPrices(indicatorMaxLines, 10);
        double axisTop = axisArea.Top;
        // The unit label is drawn before the ticks, and its top edge is returned so ticks can be
        // tested against it; with no unit the area bottom comes back.
        double unitLabelTop = DrawAxisUnitLabel(dc, axisArea, textBrush, typeface, fontSize,
            displayUnit, isRightAligned: true, horizontalMargin: AxisLabelPlotGap);
        foreach (var value in values)
        {
            double y = scale.PriceToY(value) + axisTop;
            if (!IsDrawableAxisY(y, axisArea))
                continue;
            // A decimalPlaces of -1 sends FormatIndicator down the unit or compact path instead of
            // a fixed F format.
            string label = FormatIndicator(value, -1, displayUnit);
            var ft = GetOrCreateFormattedText(label, textBrush, typeface, fontSize);
            if (!IsDrawableText(ft))
                continue;
            double y2 = y - ft.Height / 2;
            // A tick whose text would reach within AxisUnitLabelSpacing of the unit label is
            // dropped rather than drawn over it.
            if (displayUnit.HasUnit && IsIndicatorTickOverlappingBottomUnitLabel(
                    y2, ft.Height, unitLabelTop))
                continue;
            double x = axisArea.Right - ft.Width - 4;
            if (x < axisArea.Left) x = axisArea.Left;
            if (!IsDrawablePoint(x, y2))
                continue;
            dc.DrawText(ft, new Point(x, y2));
        }
    }

    /// <summary>
    /// Same steps as DrawYAxisIndicatorLeft, but the ticks and the unit label use an 8 px inset,
    /// and the tick is clamped against both edges.
    /// </summary>
    public void DrawYAxisIndicatorRight(DrawingContext dc, YAxis scale, Rect axisArea,
        IBrush textBrush, Typeface typeface, double fontSize, int maxLines = 3)
    {
        EnsureCacheValid(textBrush, typeface);
        var displayUnit = ResolveIndicatorAxisUnit(scale.MinPrice, scale.MaxPrice);
        var indicatorMaxLines = GetIndicatorAxisMaxLines(maxLines, displayUnit);
        var values = scale.GetGridPrices(indicatorMaxLines, 10);
        double axisTop = axisArea.Top;
        double unitLabelTop = DrawAxisUnitLabel(dc, axisArea, textBrush, typeface, fontSize,
            displayUnit, isRightAligned: true);
        foreach (var value in values)
        {
            double y = scale.PriceToY(value) + axisTop;
            if (!IsDrawableAxisY(y, axisArea))
                continue;
            string label = FormatIndicator(value, -1, displayUnit);
            var ft = GetOrCreateFormattedText(label, textBrush, typeface, fontSize);
            if (!IsDrawableText(ft))
                continue;
            double y2 = y - ft.Height / 2;
            if (displayUnit.HasUnit && IsIndicatorTickOverlappingBottomUnitLabel(
                    y2, ft.Height, unitLabelTop))
                continue;
            double x = axisArea.Right - ft.Width - 8;
            if (x < axisArea.Left) x = axisArea.Left + 8;
            if (x + ft.Width > axisArea.Right) x = axisArea.Right - ft.Width - 8;
            if (!IsDrawablePoint(x, y2))
                continue;
            dc.DrawText(ft, new Point(x, y2));
        }
    }

    /// <summary>
    /// 绘制 X 轴（时间标签）
    /// </summary>
    public void DrawXAxis(DrawingContext dc, IReadOnlyList<TimeLabel> labels,
                           Rect axisArea, IBrush textBrush, Typeface typeface, double fontSize,
                           double plotLeft = 0)
    {
        EnsureCacheValid(textBrush, typeface);
        // Spans of drawn labels, shared by both passes so optional labels can avoid the required
        // ones.
        var occupiedRanges = new List<(double Left, double Right)>(labels.Count);
        // Required labels go first and are never rejected for overlap; optional labels then fill
        // the gaps that remain.
        DrawXAxisLabels(dc, labels, axisArea, textBrush, typeface, fontSize, plotLeft,
            requiredOnly: true, occupiedRanges);
        DrawXAxisLabels(dc, labels, axisArea, textBrush, typeface, fontSize, plotLeft,
            requiredOnly: false, occupiedRanges);
    }

    private void DrawXAxisLabels(DrawingContext dc, IReadOnlyList<TimeLabel> labels,
        Rect axisArea, IBrush textBrush, Typeface typeface, double fontSize,
        double plotLeft, bool requiredOnly, List<(double Left, double Right)> occupiedRanges)
    {
        foreach (var lbl in labels)
        {
            // Each pass draws only the labels whose IsRequired flag matches it.
            if (lbl.IsRequired != requiredOnly)
                continue;
            // Label X is relative to the plot, so plotLeft moves it into axis coordinates before
            // the bounds check.
            double x = lbl.X + plotLeft;
            if (!double.IsFinite(x) || x < axisArea.Left || x > axisArea.Right)
                continue;
            var ft = GetOrCreateFormattedText(lbl.Text, textBrush, typeface, fontSize);
            if (!IsDrawableText(ft))
                continue;

            double centeredLeft = x - ft.Width / 2;
            // The label is centred on its tick and then clamped inside the area. The Math.Max
            // keeps the clamp's upper bound at or above Left when the text is wider than the area,
            // since Math.Clamp throws when min exceeds max.
            double left = Math.Clamp(
                centeredLeft,
                axisArea.Left,
                Math.Max(axisArea.Left, axisArea.Right - ft.Width));
            double right = left + ft.Width;
            // Only optional labels are tested, so required labels can still overlap each other.
            if (!lbl.IsRequired && IntersectsExistingRange(left, right, occupiedRanges))
                continue;

            // Centres the text vertically inside the axis strip.
            double y = axisArea.Top + (axisArea.Height - ft.Height) / 2;
            if (!IsDrawablePoint(left, y))
                continue;
            dc.DrawText(ft, new Point(left, y));
            // The span is recorded only after drawing, so labels skipped for any reason reserve no
            // space.
            occupiedRanges.Add((left, right));
        }
    }

    private static bool IntersectsExistingRange(double left, double right,
        IReadOnlyList<(double Left, double Right)> ranges)
    {
        foreach (var range in ranges)
        {
            // Each side is widened by XAxisLabelGap. For an existing span of 100–150 and a new
            // label at 155–190, 155 < 158 and 198 > 100, so the new label is rejected.
            if (left < range.Right + XAxisLabelGap && right + XAxisLabelGap > range.Left)
                return true;
        }

        return false;
    }

    /// <summary>从缓存获取或创建 FormattedText</summary>
    private FormattedText GetOrCreateFormattedText(string text, IBrush brush,
                                                    Typeface typeface, double fontSize)
    {
        // Brush and typeface are not part of the key, so the caller must have run EnsureCacheValid
        // with the same values.
        var key = (text, fontSize);
        if (_textCache.TryGetValue(key, out var cached))
            return cached;

        // Text is shaped with the current culture and left-to-right flow, and the brush is baked
        // into the result, which is why a brush change has to clear the cache.
        var ft = new FormattedText(text, CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, typeface, fontSize, brush);
        _textCache[key] = ft;
        return ft;
    }

    private void EnsureCacheValid(IBrush brush, Typeface typeface)
    {
        // Any different brush instance clears the whole cache, even if it paints the same colour.
        if (!ReferenceEquals(brush, _cachedBrush) || !_cachedTypeface.Equals(typeface))
        {
            _textCache.Clear();
            _cachedBrush = brush;
            _cachedTypeface = typeface;
        }
    }

    /// <summary>
    /// 绘制左侧 Y 轴 — 使用预计算的 GridLineInfo 颜色
    /// </summary>
    public void DrawYAxisLeftColored(DrawingContext dc, YAxis scale, Rect axisArea,
        IReadOnlyList<GridLineInfo> lineInfos, Typeface typeface, double fontSize,
        Security? security = null)
    {
        // No cache is used here, because each line brings its own brush and the cache key has no
        // brush.
        double axisTop = axisArea.Top;
        foreach (var info in lineInfos)
        {
            // Lines without a label brush get no text.
            if (info.LabelBrush == null) continue;
            double y = scale.PriceToY(info.Price) + axisTop;
            if (!IsDrawableAxisY(y, axisArea)) continue;

            string label = FormatPrice(info.Price, security, scale.CoordinateType,
                scale.PercentBasePrice);
            var ft = new FormattedText(label, CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, typeface, fontSize, info.LabelBrush);
            if (!IsDrawableText(ft))
                continue;
            double y2 = y - ft.Height / 2;
            double x = axisArea.Right - ft.Width - 4;
            if (x < axisArea.Left) x = axisArea.Left;
            if (!IsDrawablePoint(x, y2))
                continue;
            dc.DrawText(ft, new Point(x, y2));
        }
    }

    /// <summary>
    /// 绘制右侧 Y 轴 — 使用预计算的 GridLineInfo 颜色
    /// </summary>
    public void DrawYAxisRightColored(DrawingContext dc, YAxis scale, Rect axisArea,
        IReadOnlyList<GridLineInfo> lineInfos, Typeface typeface, double fontSize,
        Security? security = null)
    {
        double axisTop = axisArea.Top;
        foreach (var info in lineInfos)
        {
            if (info.LabelBrush == null) continue;
            double y = scale.PriceToY(info.Price) + axisTop;
            if (!IsDrawableAxisY(y, axisArea)) continue;

            string label = FormatPrice(info.Price, security, scale.CoordinateType,
                scale.PercentBasePrice);
            var ft = new FormattedText(label, CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, typeface, fontSize, info.LabelBrush);
            if (!IsDrawableText(ft))
                continue;
            double y2 = y - ft.Height / 2;
            // Same 8 px inset and two-sided clamp as the right indicator axis.
            double x = axisArea.Right - ft.Width - 8;
            if (x < axisArea.Left) x = axisArea.Left + 8;
            if (x + ft.Width > axisArea.Right) x = axisArea.Right - ft.Width - 8;
            if (!IsDrawablePoint(x, y2))
                continue;
            dc.DrawText(ft, new Point(x, y2));
        }
    }

    /// <summary>格式化价格 — 使用 Security 的 CodeDecimalHelper，主图 K 线/价格线使用</summary>
    internal static string FormatPrice(double price, Security? security = null,
        YAxisCoordinateType coordinateType = YAxisCoordinateType.Ordinary,
        double percentBasePrice = double.NaN) =>
        coordinateType == YAxisCoordinateType.Percent
            && !double.IsNaN(percentBasePrice)
            && !double.IsInfinity(percentBasePrice)
            && Math.Abs(percentBasePrice) > double.Epsilon
                ? ((price - percentBasePrice) / Math.Abs(percentBasePrice) * 100).ToString("F2") + "%"
                : security != null && Security.IsGood(security)
                    ? CodeDecimalHelper.FormatDisplayPrice(security, price)
                    : Math.Abs(price) >= 1000 ? price.ToString("F2") : price.ToString("G6");

    /// <summary>格式化成交量（万/亿）</summary>
    private static string FormatVolume(double volume)
    {
        // Thresholds are checked from the largest down, so a value at or above Billion never gets
        // the 万 suffix; negative volumes fall through to F0.
        if (volume >= ChartHelpers.Billion)
            return (volume / ChartHelpers.Billion).ToString("F2") + "亿";
        if (volume >= ChartHelpers.TenThousand)
            return (volume / ChartHelpers.TenThousand).ToString("F1") + "万";
        return volume.ToString("F0");
    }

    /// <summary>格式化指标值 — 按 decimalPlaces 控制小数位</summary>
    internal static string FormatIndicator(double value, int decimalPlaces)
        => FormatIndicator(value, decimalPlaces, AxisDisplayUnit.None);

    internal static string FormatIndicator(double value, int decimalPlaces, AxisDisplayUnit unit)
    {
        // A non-negative decimalPlaces takes priority over any unit or compaction.
        if (decimalPlaces >= 0)
        {
            string format = "F" + Math.Max(0, decimalPlaces);
            return value.ToString(format);
        }

        // The value is divided by the shared axis unit and the suffix is left off, because the
        // unit label carries it.
        if (unit.HasUnit)
            return FormatCompactNumber(value / unit.Scale);

        // With no unit, each value is compacted on its own at 1万 and above; otherwise F1 is used
        // from 100 and F2 below, so 123.456 becomes "123.5".
        double absValue = Math.Abs(value);
        if (absValue >= CompactWanThreshold)
            return FormatCompactAxisValue(value);
        if (absValue >= 100)
            return value.ToString("F1");
        return value.ToString("F2");
    }

    internal static AxisDisplayUnit ResolveIndicatorAxisUnit(double minValue, double maxValue)
    {
        // Absolute values are used so ranges that are wholly negative are also compacted.
        double maxAbsValue = Math.Max(Math.Abs(minValue), Math.Abs(maxValue));
        if (maxAbsValue >= CompactYiThreshold)
            return new AxisDisplayUnit(CompactYiThreshold, "亿");
        if (maxAbsValue >= CompactWanThreshold)
            return new AxisDisplayUnit(CompactWanThreshold, "万");

        return AxisDisplayUnit.None;
    }

    internal static int GetIndicatorAxisMaxLines(int maxLines, AxisDisplayUnit unit)
    {
        // A maxLines of zero or less is returned unchanged, with no extra line added.
        if (maxLines <= 0 || !unit.HasUnit)
            return maxLines;

        return maxLines + IndicatorAxisUnitExtraTickBudget;
    }

    /// <summary>
    /// Y grows downward, so overlap means the tick's bottom plus spacing lies below the unit top.
    /// With a top of 80, a height of 12 and a unit top of 92, 94 &gt; 92 counts as overlapping.
    /// </summary>
    internal static bool IsIndicatorTickOverlappingBottomUnitLabel(
        double tickTextTop, double tickTextHeight, double unitTextTop)
        => tickTextTop + tickTextHeight + AxisUnitLabelSpacing > unitTextTop;

    private static string FormatCompactAxisValue(double value)
    {
        // 250,000,000 gives "2.5亿"; 25,000 gives "2.5万".
        if (Math.Abs(value) >= CompactYiThreshold)
            return FormatCompactNumber(value / CompactYiThreshold) + "亿";
        return FormatCompactNumber(value / CompactWanThreshold) + "万";
    }

    /// <summary>
    /// At most two decimals, with trailing zeros dropped: 15.0 gives "15" and 2.5 gives "2.5".
    /// </summary>
    private static string FormatCompactNumber(double value)
        => value.ToString("0.##");

    private double DrawAxisUnitLabel(DrawingContext dc, Rect axisArea, IBrush textBrush,
        Typeface typeface, double fontSize, AxisDisplayUnit unit, bool isRightAligned,
        double horizontalMargin = 8)
    {
        // Returning the area bottom tells callers no label occupies space above it.
        if (!unit.HasUnit)
            return axisArea.Bottom;

        FormattedText ft = GetOrCreateFormattedText(unit.Label, textBrush, typeface, fontSize);
        if (!IsDrawableText(ft))
            return axisArea.Bottom;

        // The label sits flush with the bottom of the axis area.
        double y = axisArea.Bottom - ft.Height;
        double x = isRightAligned
            ? axisArea.Right - ft.Width - horizontalMargin
            : axisArea.Left + horizontalMargin;
        // The label is clamped to the left edge first, then pulled back from the right edge with
        // the margin.
        if (x < axisArea.Left) x = axisArea.Left;
        if (x + ft.Width > axisArea.Right)
            x = axisArea.Right - ft.Width - horizontalMargin;
        if (!IsDrawablePoint(x, y))
            return axisArea.Bottom;

        dc.DrawText(ft, new Point(x, y));
        return y;
    }

    /// <summary>
    /// A y is drawable only if it is finite and lies inside the area; both edges count as inside.
    /// </summary>
    private static bool IsDrawableAxisY(double y, Rect axisArea) =>
        double.IsFinite(y) && y >= axisArea.Top && y <= axisArea.Bottom;

    private static bool IsDrawableText(FormattedText ft) =>
        double.IsFinite(ft.Width) && double.IsFinite(ft.Height);

    private static bool IsDrawablePoint(double x, double y) =>
        double.IsFinite(x) && double.IsFinite(y);
}

internal readonly record struct AxisDisplayUnit(double Scale, string Label)
{
    public static AxisDisplayUnit None { get; } = new(1, string.Empty);
    /// <summary>
    /// A unit exists only with a divisor above 1 and a non-empty label, so None, with Scale 1,
    /// never has one.
    /// </summary>
    public bool HasUnit => Scale > 1 && !string.IsNullOrEmpty(Label);
}

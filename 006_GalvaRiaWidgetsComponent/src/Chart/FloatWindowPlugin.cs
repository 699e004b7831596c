/*
 * Draws a small information panel in the main chart's plot area while the crosshair is visible,
 * listing details of the hovered candle, trend point or tick. Render picks a row builder by the
 * data provider's type. The builder skips work when the hovered item, theme brushes, typefaces and
 * font size all match the cached values. Otherwise it calls BeginCache, adds one header and
 * several label/value rows, then calls CompleteCache to size the panel. Render then chooses the
 * left or right corner and draws the cached rows. The static helpers work out reference prices for
 * rise and fall, and format prices, volumes, percentages and amounts for the rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using GalvaRia.Business.CodeDecimal;
using GalvaRia.Business.Formatting;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Component.Chart;

/// <summary>
/// 浮窗信息展示插件。
/// </summary>
public class FloatWindowPlugin : IChartPlugin
{
    /// <summary>
    /// Holds the handlers added through the NotifyHost event accessors.
    /// </summary>
    private ChartNotifyHostHandler _notifyHost;
    /// <summary>
    /// Indexed by (int)DayOfWeek, so element 0 must stay the Sunday name to match the enum's
    /// ordering.
    /// </summary>
    private static readonly string[] s_weekNames = new[] { "星期日", "星期一", "星期二", "星期三", "星期四", "星期五", "星期六" };
    private static readonly FontFamily s_valueFontFamily = new("JALSAVAN JinRongTi, Microsoft YaHei UI, PingFang SC");
    private static readonly Typeface s_labelTypeface = new(FontFamily.Default);
    private static readonly Typeface s_valueTypeface = new(s_valueFontFamily);
    private const double PanelPadding = 8;
    private const double RowSpacing = 4;
    private const double ColumnGap = 4;
    private const double PanelWidth = 128;
    private const double RowHeight = 15;
    private const double IndicatorSize = 4;
    private const string PlaceholderText = "--";
    /// <summary>
    /// Which corner the panel is in; it persists across frames so the docking decision in Render
    /// can use hysteresis.
    /// </summary>
    private bool _dockRight;
    /// <summary>
    /// Prebuilt text rows for the current hover target. The first entry is the header whenever the
    /// list is non-empty. CompleteCache relies on that ordering.
    /// </summary>
    private readonly List<RowRenderData> _cachedRows = [];
    private CandleItem _cachedCandle;
    private TrendItem _cachedTrendItem;
    /// <summary>
    /// Stored separately from the trend item because the hovered time can change while the same
    /// trend item stays hovered.
    /// </summary>
    private DateTime? _cachedTrendDisplayTime;
    private TickFloatWindowData? _cachedTickData;
    private bool _cachedPeriodIsOverDay;
    private bool _cachedPeriodIsSecond;
    /// <summary>
    /// NaN means no cached value; DoubleEquals treats two NaNs as equal so the sentinel compares
    /// stably.
    /// </summary>
    private double _cachedPreClose = double.NaN;
    /// <summary>
    /// Reset value cast from -1 so the cache state starts from a mode value that the builders do
    /// not pass in.
    /// </summary>
    private RiseFallModeType _cachedRiseFallMode = (RiseFallModeType)(-1);
    private IBrush _cachedLabelBrush;
    private IBrush _cachedDateBrush;
    private IBrush _cachedNeutralBrush;
    private IBrush _cachedRiseBrush;
    private IBrush _cachedFallBrush;
    private IBrush _cachedAccentBrush;
    private Typeface? _cachedTypeface;
    private Typeface? _cachedValueTypeface;
    /// <summary>
    /// Last font families resolved from the theme, kept so ResolveTypeface rebuilds a Typeface only
    /// when the family changes.
    /// </summary>
    private FontFamily _labelFontFamily;
    private FontFamily _valueFontFamily;
    private Typeface? _labelTypeface;
    private Typeface? _valueTypeface;
    /// <summary>
    /// Brush and thickness that _cachedBorderPen was built from; GetBorderPen compares against
    /// these.
    /// </summary>
    private IBrush _cachedBorderBrushForPen;
    private double _cachedBorderThicknessForPen = double.NaN;
    private IPen _cachedBorderPen;
    private double _cachedFontSize = double.NaN;
    /// <summary>
    /// Computed by CompleteCache and read by Render for placement, so it is only meaningful while
    /// _cachedRows is non-empty.
    /// </summary>
    private double _panelWidth;
    private double _panelHeight;

    /// <inheritdoc />
    public ChartPluginType PluginType => ChartPluginType.FloatWindow;

    /// <inheritdoc />
    public ChartRenderLayer RenderLayer => ChartRenderLayer.Interaction;

    /// <inheritdoc />
    public IChartDataProvider DataProvider { get; set; }

    /// <inheritdoc />
    public IChartViewContext ViewContext { get; set; }

    /// <inheritdoc />
    public IOverlayUIContainer OverlayUIContainer { get; set; }

    /// <inheritdoc />
    public ChartRenderScope RenderScope => ChartRenderScope.MainPanel;

    /// <inheritdoc />
    public event ChartNotifyHostHandler NotifyHost
    {
        add => _notifyHost += value;
        remove => _notifyHost -= value;
    }

    /// <inheritdoc />
    public IReadOnlyList<ChartEventType> NeededEvents { get; } = new[]
    {
        ChartEventType.CrosshairMoved, ChartEventType.CrosshairVisibilityChanged
    };

    /// <inheritdoc />
    public void OnAttached()
    {
    }

    /// <inheritdoc />
    public void OnDetached()
    {
        // Drops every cached row, brush and pen so nothing from a previous host carries over after
        // a later attach.
        ResetCache();
        // Clearing the families forces ResolveTypeface to build fresh typefaces on the next
        // render.
        _labelFontFamily = null;
        _valueFontFamily = null;
        _labelTypeface = null;
        _valueTypeface = null;
    }

    /// <inheritdoc />
    public void ReceiveHostEvent(ChartEventType type, ChartEventArgs args)
    {
    }

    /// <inheritdoc />
    public void Render(DrawingContext dc, ChartRenderContext ctx)
    {
        // Only the main chart gets the panel; other panes return before any theme lookup or cache
        // work.
        if (!ctx.IsMainChart) return;

        var viewCtx = ViewContext;
        if (viewCtx is not { IsCrosshairVisible: true })
            return;
        if (DataProvider is null)
            return;

        // Theme values are read on every frame. The builders compare brush references with the
        // cached ones, so a theme switch that supplies new brush instances triggers a rebuild.
        double fontSize = Themes.Fonts[FontKeys.Smallest];
        var textBrush = Themes.Brushes["Brush.TextPrimary"];
        var neutralBrush = Themes.Brushes["Brush.TextSecondary"];
        var valueBrush = Themes.Brushes["Brush.TextPrimary"];
        IBrush riseBrush = Themes.Brushes["Brush.CandleRise"];
        IBrush fallBrush = Themes.Brushes["Brush.CandleFall"];
        var accentBrush = Themes.Brushes["Brush.CandleFall"];
        var bgBrush = Themes.Brushes["Brush.FloatMenuBackground"];
        var borderBrush = Themes.Brushes["Brush.Border04"];
        double padding = Themes.Doubles[ComponentMetricKeys.MarginSm];
        var (labelTypeface, valueTypeface) = ResolveTypefaces();

        // Provider checks run in order candle, trend, tick, so a provider implementing several
        // interfaces is treated as the first match.
        if (DataProvider is ICandleDataProvider candleProvider)
            EnsureCandleRows(candleProvider, neutralBrush, textBrush, valueBrush, riseBrush, fallBrush, accentBrush, labelTypeface, valueTypeface, fontSize);
        else if (DataProvider is ITrendDataProvider trendProvider)
            EnsureTrendRows(trendProvider, neutralBrush, textBrush, valueBrush, riseBrush, fallBrush, accentBrush, labelTypeface, valueTypeface, fontSize);
        else if (DataProvider is ITickChartDataProvider tickProvider)
            EnsureTickRows(tickProvider, textBrush, textBrush, valueBrush, Themes.Brushes["Brush.DataRise"], Themes.Brushes["Brush.DataFall"], labelTypeface, valueTypeface, fontSize);
        else
            ResetCache();

        // Empty rows mean nothing is hovered or the builder found no data; _panelWidth is also
        // zero then.
        if (_cachedRows.Count == 0)
            return;

        // With no crosshair position the X falls back to the plot's left edge, which pushes the
        // panel to the right side.
        double crossX = ViewContext.CrosshairPosition?.X ?? ctx.PlotArea.Left;
        // Example with plot Left 0, Right 600, padding 4, width 128: leftMinX is 4 and rightMinX
        // is 468.
        double leftMinX = ctx.PlotArea.Left + padding;
        // Math.Max keeps the right slot from going left of the left slot when the plot is narrower
        // than the panel.
        double rightMinX = Math.Max(leftMinX, ctx.PlotArea.Right - _panelWidth - padding);
        // Hysteresis: from the example, a left panel moves right once crossX is 132 or less, and a
        // right panel returns left only after crossX passes 468. Between those values the panel
        // stays where it is, so it does not flicker.
        if (_dockRight)
        {
            if (crossX > rightMinX)
                _dockRight = false;
        }
        else if (crossX <= leftMinX + _panelWidth)
        {
            _dockRight = true;
        }
        double panelX = _dockRight ? rightMinX : leftMinX;
        double panelY = ctx.PlotArea.Top + padding;
        var panelRect = new Rect(panelX, panelY, _panelWidth, _panelHeight);
        // The background and border are drawn before the rows so the text is painted on top.
        DrawPanelSurface(dc, panelRect, bgBrush, borderBrush);

        // Rows start inside the fixed inner padding, independent of the theme padding used for
        // placement.
        double cursorY = panelY + PanelPadding;
        double labelX = panelX + PanelPadding;
        double valueRight = panelX + _panelWidth - PanelPadding;

        foreach (var row in _cachedRows)
        {
            // Centers text vertically in the fixed row height. Math.Max pins text taller than the
            // row to the row's top rather than drawing above it.
            double textY = cursorY + Math.Max(0, (RowHeight - row.LabelText.Height) / 2);
            if (row.IsHeader)
            {
                // The indicator dot is centered in the row; the header text is placed after the
                // dot plus ColumnGap.
                double iconY = cursorY + (RowHeight - IndicatorSize) / 2;
                dc.DrawEllipse(
                    accentBrush,
                    null,
                    new Point(labelX + IndicatorSize / 2, iconY + IndicatorSize / 2),
                    IndicatorSize / 2,
                    IndicatorSize / 2);
                dc.DrawText(row.LabelText, new Point(labelX + IndicatorSize + ColumnGap, textY));
            }
            else
            {
                // Values are centered on their own height because they use a different typeface
                // from the labels.
                double rowTextY = cursorY + Math.Max(0, (RowHeight - row.ValueText.Height) / 2);
                dc.DrawText(row.LabelText, new Point(labelX, textY));
                // Values are right-aligned by subtracting their measured width from the inner
                // right edge.
                dc.DrawText(row.ValueText, new Point(valueRight - row.ValueText.Width, rowTextY));
            }

            // Advances by the same per-row amount that CompleteCache uses for height, so the rows
            // fit the drawn panel exactly.
            cursorY += RowHeight + RowSpacing;
        }
    }

    /// <summary>
    /// Both families come from the theme on each call; ResolveTypefaces decides whether new
    /// Typeface objects are needed.
    /// </summary>
    internal static (FontFamily labelFontFamily, FontFamily valueFontFamily) ResolveFontFamilies()
    {
        return (Themes.Fonts.DefaultFontFamily, Themes.Fonts.JALSAVANJinRongTi);
    }

    private (Typeface labelTypeface, Typeface valueTypeface) ResolveTypefaces()
    {
        var (labelFontFamily, valueFontFamily) = ResolveFontFamilies();
        // The ref arguments let ResolveTypeface update the instance cache fields directly.
        var labelTypeface = ResolveTypeface(labelFontFamily, ref _labelFontFamily, ref _labelTypeface);
        var valueTypeface = ResolveTypeface(valueFontFamily, ref _valueFontFamily, ref _valueTypeface);
        return (labelTypeface, valueTypeface);
    }

    /// <summary>
    /// Builds a new Typeface only if none is cached or the family differs by Equals, otherwise
    /// returns the cached one, so repeated frames reuse the same value.
    /// </summary>
    private static Typeface ResolveTypeface(FontFamily fontFamily, ref FontFamily cachedFontFamily, ref Typeface? cachedTypeface)
    {
        if (cachedTypeface is null || !Equals(cachedFontFamily, fontFamily))
        {
            cachedFontFamily = fontFamily;
            cachedTypeface = new Typeface(fontFamily);
        }

        if (cachedTypeface is null)
            throw new InvalidOperationException("浮窗字体 Typeface 缓存初始化失败。");

        return cachedTypeface.Value;
    }

    private void EnsureCandleRows(
        ICandleDataProvider candleProvider,
        IBrush dateBrush,
        IBrush labelBrush,
        IBrush neutralBrush,
        IBrush riseBrush,
        IBrush fallBrush,
        IBrush accentBrush,
        Typeface labelTypeface,
        Typeface valueTypeface,
        double fontSize)
    {
        // Colors a price against a reference: above is rise, below is fall, equal is neutral. A
        // NaN, zero or negative reference always gives neutral.
        IBrush OhlcColor(double value, double refPrice, IBrush rise, IBrush fall, IBrush neutral)
        {
            if (double.IsNaN(refPrice) || refPrice <= 0) return neutral;
            return value > refPrice ? rise : value < refPrice ? fall : neutral;
        }

        var candle = candleProvider.HoveredCandle;
        // No hovered candle clears the cache so Render draws nothing.
        if (candle is null)
        {
            ResetCache();
            return;
        }

        var period = ((IChartDataProvider)candleProvider).CurrentPeriod;
        // Missing period data counts as false for both flags.
        bool isOverDay = period?.IsOverDay == true;
        bool isSecond = period?.IsSecond == true;
        var riseFallMode = RiseType.ShowRiseType;
        // Trend and preClose slots are passed as null and NaN so they match what BeginCache stores
        // for candle rows.
        if (!NeedsCacheRefresh(candle, null, isOverDay, isSecond, double.NaN, riseFallMode, labelBrush, dateBrush, neutralBrush, riseBrush, fallBrush, accentBrush, labelTypeface, valueTypeface, fontSize))
            return;

        var security = ((IChartDataProvider)candleProvider).CurrentSecurity;
        // The average-line reference takes priority; only when it is NaN is the ordinary change
        // reference used.
        var averageKLineReferencePrice = ResolveAverageKLineReferencePrice(candleProvider, candle, security);
        double referencePrice = double.IsNaN(averageKLineReferencePrice)
            ? ResolveCandleChangeReferencePrice(candleProvider, candle, security)
            : averageKLineReferencePrice;
        double change = CalculateChange(candle.Close, referencePrice);
        double changePercent = CalculateChangePercent(candle.Close, referencePrice);
        string amountDisplayText = ResolveAmountDisplayText(candle.Amount, security);

        // Colors use the average reference when it is positive, else the change reference, so the
        // price rows and the change rows can use different bases.
        var colorReferencePrice = averageKLineReferencePrice;
        if (double.IsNaN(colorReferencePrice) || colorReferencePrice <= 0)
            colorReferencePrice = referencePrice;
        IBrush openBrush = OhlcColor(candle.Open, colorReferencePrice, riseBrush, fallBrush, neutralBrush);
        IBrush closeBrush = OhlcColor(candle.Close, colorReferencePrice, riseBrush, fallBrush, neutralBrush);
        IBrush highBrush = OhlcColor(candle.High, colorReferencePrice, riseBrush, fallBrush, neutralBrush);
        IBrush lowBrush = OhlcColor(candle.Low, colorReferencePrice, riseBrush, fallBrush, neutralBrush);
        // Change and percent share one brush chosen from the change sign; a NaN change compares
        // false both ways and gets neutral.
        IBrush changeBrush = change > 0 ? riseBrush : change < 0 ? fallBrush : neutralBrush;

        // BeginCache must run before the Add calls because it clears the row list and the stored
        // panel size.
        BeginCache(candle, null, isOverDay, isSecond, double.NaN, riseFallMode, labelBrush, dateBrush, neutralBrush, riseBrush, fallBrush, accentBrush, labelTypeface, valueTypeface, fontSize);
        // The header must be added first; CompleteCache measures row 0 as the header when widening
        // second-based periods.
        AddHeader(FormatCandleTime(candle.Time, isOverDay, isSecond), dateBrush, labelTypeface, fontSize);
        AddRow("开盘", FormatPrice(candle.Open, security), labelBrush, openBrush, labelTypeface, valueTypeface, fontSize);
        AddRow("收盘", FormatPrice(candle.Close, security), labelBrush, closeBrush, labelTypeface, valueTypeface, fontSize);
        AddRow("最高", FormatPrice(candle.High, security), labelBrush, highBrush, labelTypeface, valueTypeface, fontSize);
        AddRow("最低", FormatPrice(candle.Low, security), labelBrush, lowBrush, labelTypeface, valueTypeface, fontSize);
        AddRow("涨跌", FormatChange(change, security), labelBrush, changeBrush, labelTypeface, valueTypeface, fontSize);
        AddRow("涨幅", FormatPercent(changePercent), labelBrush, changeBrush, labelTypeface, valueTypeface, fontSize);
        AddRow("成交量", FormatVolume(candle.Volume, security), labelBrush, accentBrush, labelTypeface, valueTypeface, fontSize);
        AddRow("成交额", amountDisplayText, labelBrush, accentBrush, labelTypeface, valueTypeface, fontSize);
        // Example height for these nine rows: 8*2 + 9*15 + 8*4 = 183.
        CompleteCache();
    }

    private void EnsureTrendRows(
        ITrendDataProvider trendProvider,
        IBrush dateBrush,
        IBrush labelBrush,
        IBrush neutralBrush,
        IBrush riseBrush,
        IBrush fallBrush,
        IBrush accentBrush,
        Typeface labelTypeface,
        Typeface valueTypeface,
        double fontSize)
    {
        var item = trendProvider.HoveredTrendItem;
        if (item is null)
        {
            ResetCache();
            return;
        }

        // A PreClose of zero or less disables the change, so both change and percent become 0
        // below.
        double preClose = trendProvider.PreClose;
        DateTime displayTime = ResolveTrendDisplayTime(trendProvider.HoveredTime, item.Time);
        // Rows are reused only when the cache state matches and the display time is unchanged.
        if (!NeedsCacheRefresh(null, item, false, false, preClose, RiseType.ShowRiseType, labelBrush, dateBrush, neutralBrush, riseBrush, fallBrush, accentBrush, labelTypeface, valueTypeface, fontSize)
            && _cachedTrendDisplayTime == displayTime)
        {
            return;
        }
        // Example: preClose 20 and price 21 give change 1 and percent 5.
        double prev = preClose > 0 ? item.Price - preClose : 0;
        double pct = preClose > 0 ? (prev / preClose) * 100.0 : 0;
        var trendBrush = prev > 0 ? riseBrush : prev < 0 ? fallBrush : neutralBrush;
        var security = ((IChartDataProvider)trendProvider).CurrentSecurity;
        BeginCache(null, item, false, false, preClose, RiseType.ShowRiseType, labelBrush, dateBrush, neutralBrush, riseBrush, fallBrush, accentBrush, labelTypeface, valueTypeface, fontSize);
        // Set after BeginCache because BeginCache clears this field.
        _cachedTrendDisplayTime = displayTime;
        AddHeader(displayTime.ToString("HH:mm"), dateBrush, labelTypeface, fontSize);
        AddRow("最新", FormatPrice(item.Price, security), labelBrush, trendBrush, labelTypeface, valueTypeface, fontSize);
        AddRow("涨跌", FormatChange(prev, security), labelBrush, trendBrush, labelTypeface, valueTypeface, fontSize);
        AddRow("涨幅", FormatPercent(pct), labelBrush, trendBrush, labelTypeface, valueTypeface, fontSize);
        // The label for this row depends on whether the security's market supports the lead index;
        // the value is the item's average price either way.
        AddRow(security is not null && security.Market.CanSupportLeadIndex() ? "领先" : "均价", FormatPrice(item.AveragePrice, security), labelBrush, accentBrush, labelTypeface, valueTypeface, fontSize);
        AddRow("成交量", FormatVolume(item.Volume, security), labelBrush, neutralBrush, labelTypeface, valueTypeface, fontSize);
        CompleteCache();
    }

    private void EnsureTickRows(
        ITickChartDataProvider tickProvider,
        IBrush dateBrush,
        IBrush labelBrush,
        IBrush neutralBrush,
        IBrush riseBrush,
        IBrush fallBrush,
        Typeface labelTypeface,
        Typeface valueTypeface,
        double fontSize)
    {
        var tickData = tickProvider.HoveredTick;
        if (tickData is null)
        {
            ResetCache();
            return;
        }

        var data = tickData.Value;
        // These three brushes come from theme keys carried by the tick data itself.
        var fallbackChangeBrush = Themes.Brushes[data.DirectionBrushKey];
        var volumeBrush = Themes.Brushes[data.VolumeBrushKey];
        var closingPositionBrush = Themes.Brushes[data.OpenCloseBrushKey];
        // The closing-position brush takes the accent slot in the cache key, so a change in its
        // theme instance also forces a rebuild.
        if (_cachedTickData == data && !NeedsCacheRefresh(null, null, false, false, double.NaN, RiseType.ShowRiseType, labelBrush, dateBrush, neutralBrush, riseBrush, fallBrush, closingPositionBrush, labelTypeface, valueTypeface, fontSize))
            return;

        BeginCache(null, null, false, false, double.NaN, RiseType.ShowRiseType, labelBrush, dateBrush, neutralBrush, riseBrush, fallBrush, closingPositionBrush, labelTypeface, valueTypeface, fontSize);
        // Assigned after BeginCache, which resets it to null; reversing the order would prevent
        // the cache from ever matching.
        _cachedTickData = data;
        var security = ((IChartDataProvider)tickProvider).CurrentSecurity;
        // A non-finite position increase gets the secondary text brush. Otherwise the color
        // follows the sign, with zero using the neutral brush.
        var positionIncreaseBrush = !double.IsFinite(data.PositionIncrease)
            ? Themes.Brushes["Brush.TextSecondary"]
            : data.PositionIncrease > 0 ? riseBrush
            : data.PositionIncrease < 0 ? fallBrush
            : neutralBrush;

        // Formatted with the invariant culture so the time layout does not depend on the user's
        // locale.
        AddHeader(data.Time.ToString("HH:mm:ss", CultureInfo.InvariantCulture), labelBrush, labelTypeface, fontSize);
        AddRow("最新", FormatPrice(data.Price, security), labelBrush, fallbackChangeBrush, labelTypeface, valueTypeface, fontSize);
        AddRow("涨跌", FormatChange(data.Change, security), labelBrush, fallbackChangeBrush, labelTypeface, valueTypeface, fontSize);
        AddRow("现手", FormatVolume(data.Volume, security), labelBrush, volumeBrush, labelTypeface, valueTypeface, fontSize);
        AddRow("现增仓", FormatPositionIncrease(data.PositionIncrease, security), labelBrush, positionIncreaseBrush, labelTypeface, valueTypeface, fontSize);
        // Blank or whitespace text falls back to the placeholder so the row never shows an empty
        // value.
        AddRow("开平", string.IsNullOrWhiteSpace(data.OpenCloseText) ? PlaceholderText : data.OpenCloseText, labelBrush, closingPositionBrush, labelTypeface, valueTypeface, fontSize);
        CompleteCache();
    }

    private void DrawPanelSurface(DrawingContext dc, Rect panelRect, IBrush backgroundBrush, IBrush borderBrush)
    {
        double radius = Themes.Doubles[ComponentMetricKeys.RadiusSm];
        double borderThickness = Themes.Doubles[ComponentMetricKeys.BorderSm];
        dc.DrawRectangle(
            backgroundBrush,
            null,
            panelRect,
            radius,
            radius);
        // The stroke is drawn on a rectangle deflated by half the thickness, so the centered
        // stroke stays inside the filled area.
        dc.DrawRectangle(
            null,
            GetBorderPen(borderBrush, borderThickness),
            panelRect.Deflate(borderThickness / 2),
            radius,
            radius);
    }

    private IPen GetBorderPen(IBrush borderBrush, double borderThickness)
    {
        // A new pen is built only when there is none or the brush instance or thickness changed.
        if (_cachedBorderPen is null || !ReferenceEquals(_cachedBorderBrushForPen, borderBrush) || !DoubleEquals(_cachedBorderThicknessForPen, borderThickness))
        {
            _cachedBorderBrushForPen = borderBrush;
            _cachedBorderThicknessForPen = borderThickness;
            _cachedBorderPen = new Pen(
                borderBrush,
                borderThickness);
        }

        return _cachedBorderPen;
    }

    private static FormattedText MakeText(string text, IBrush brush, Typeface typeface, double fontSize)
    {
        // Uses the current culture for shaping; numeric formatting is already done by the callers.
        return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, fontSize, brush);
    }

    private void BeginCache(
        CandleItem candle,
        TrendItem trendItem,
        bool isOverDay,
        bool isSecond,
        double preClose,
        RiseFallModeType riseFallMode,
        IBrush labelBrush,
        IBrush dateBrush,
        IBrush neutralBrush,
        IBrush riseBrush,
        IBrush fallBrush,
        IBrush accentBrush,
        Typeface labelTypeface,
        Typeface valueTypeface,
        double fontSize)
    {
        // Records every input of the cache key so NeedsCacheRefresh can compare on the next frame.
        _cachedCandle = candle;
        _cachedTrendItem = trendItem;
        _cachedTrendDisplayTime = null;
        _cachedTickData = null;
        _cachedPeriodIsOverDay = isOverDay;
        _cachedPeriodIsSecond = isSecond;
        _cachedPreClose = preClose;
        _cachedRiseFallMode = riseFallMode;
        _cachedLabelBrush = labelBrush;
        _cachedDateBrush = dateBrush;
        _cachedNeutralBrush = neutralBrush;
        _cachedRiseBrush = riseBrush;
        _cachedFallBrush = fallBrush;
        _cachedAccentBrush = accentBrush;
        _cachedTypeface = labelTypeface;
        _cachedValueTypeface = valueTypeface;
        _cachedFontSize = fontSize;
        // Rows and size are cleared together. Until CompleteCache runs, the panel size reads zero.
        _cachedRows.Clear();
        _panelWidth = 0;
        _panelHeight = 0;
    }

    private void AddHeader(string text, IBrush dateBrush, Typeface typeface, double fontSize)
    {
        var ft = MakeText(text, dateBrush, typeface, fontSize);
        // Header rows carry an empty value text so every row has two measured texts.
        _cachedRows.Add(new RowRenderData(ft, MakeText(string.Empty, dateBrush, typeface, fontSize), true));
    }

    private void AddRow(string label, string value, IBrush labelBrush, IBrush valueBrush, Typeface labelTypeface, Typeface valueTypeface, double fontSize)
    {
        var ltp = MakeText(label, labelBrush, labelTypeface, fontSize);
        var vtp = MakeText(value, valueBrush, valueTypeface, fontSize);
        _cachedRows.Add(new RowRenderData(ltp, vtp, false));
    }

    private void CompleteCache()
    {
        if (_cachedRows.Count == 0)
        {
            _panelWidth = 0;
            _panelHeight = 0;
            return;
        }

        // Starts from the fixed width; only second-based periods may grow it, because their header
        // text is longer.
        _panelWidth = PanelWidth;
        if (_cachedPeriodIsSecond)
        {
            var firstRow = _cachedRows[0];
            var headerWidth = IndicatorSize + ColumnGap + firstRow.LabelText.Width;
            double desiredWidth = PanelPadding * 2 + headerWidth;
            // Example: a 130 px header needs 4+4+130 plus 16 padding = 154, which exceeds 128, so
            // the width becomes 154. A 100 px header needs 124 and keeps 128.
            _panelWidth = Math.Max(PanelWidth, Math.Ceiling(desiredWidth));
        }
        // Height is the padding plus n rows plus n-1 gaps, matching Render's advance per row.
        _panelHeight = PanelPadding * 2
                       + _cachedRows.Count * RowHeight
                       + Math.Max(0, _cachedRows.Count - 1) * RowSpacing;
    }

    private bool NeedsCacheRefresh(
        CandleItem candle,
        TrendItem trendItem,
        bool isOverDay,
        bool isSecond,
        double preClose,
        RiseFallModeType riseFallMode,
        IBrush labelBrush,
        IBrush dateBrush,
        IBrush neutralBrush,
        IBrush riseBrush,
        IBrush fallBrush,
        IBrush accentBrush,
        Typeface labelTypeface,
        Typeface valueTypeface,
        double fontSize)
    {
        // Returns true if any input differs. Brushes compare by reference, while doubles use
        // DoubleEquals or an epsilon test. An empty row list always forces a rebuild.
        return _cachedRows.Count == 0
               || _cachedCandle != candle
               || _cachedTrendItem != trendItem
               || _cachedPeriodIsOverDay != isOverDay
               || _cachedPeriodIsSecond != isSecond
               || !DoubleEquals(_cachedPreClose, preClose)
               || _cachedRiseFallMode != riseFallMode
               || !ReferenceEquals(_cachedLabelBrush, labelBrush)
               || !ReferenceEquals(_cachedDateBrush, dateBrush)
               || !ReferenceEquals(_cachedNeutralBrush, neutralBrush)
               || !ReferenceEquals(_cachedRiseBrush, riseBrush)
               || !ReferenceEquals(_cachedFallBrush, fallBrush)
               || !ReferenceEquals(_cachedAccentBrush, accentBrush)
               || !Equals(_cachedTypeface, labelTypeface)
               || !Equals(_cachedValueTypeface, valueTypeface)
               || Math.Abs(_cachedFontSize - fontSize) > double.Epsilon;
    }

    /// <summary>
    /// A hovered time from the provider takes precedence over the trend item's own time.
    /// </summary>
    internal static DateTime ResolveTrendDisplayTime(DateTime? hoveredTime, DateTime itemTime) =>
        hoveredTime ?? itemTime;

    private void ResetCache()
    {
        _cachedRows.Clear();
        _cachedCandle = null;
        _cachedTrendItem = null;
        _cachedTrendDisplayTime = null;
        _cachedTickData = null;
        _cachedPeriodIsOverDay = false;
        _cachedPeriodIsSecond = false;
        _cachedPreClose = double.NaN;
        _cachedRiseFallMode = (RiseFallModeType)(-1);
        _cachedLabelBrush = null;
        _cachedDateBrush = null;
        _cachedNeutralBrush = null;
        _cachedRiseBrush = null;
        _cachedFallBrush = null;
        _cachedAccentBrush = null;
        _cachedTypeface = null;
        _cachedValueTypeface = null;
        _cachedBorderBrushForPen = null;
        _cachedBorderPen = null;
        _cachedBorderThicknessForPen = double.NaN;
        _cachedFontSize = double.NaN;
        _panelWidth = 0;
        _panelHeight = 0;
    }

    internal static string FormatCandleTime(DateTime time, bool isOverDay, bool isSecond)
    {
        // The weekday name is used only in the over-day format.
        string week = s_weekNames[(int)time.DayOfWeek];
        if (isOverDay)
            return time.ToString("yyyy/MM/dd") + " " + week;

        // Example: 2 minutes past 9 on 3 March gives "03-03 09:02", plus ":ss" for second-based
        // periods.
        return time.ToString(isSecond ? "MM-dd HH:mm:ss" : "MM-dd HH:mm");
    }

    private static string FormatPrice(double price, Security security) =>
        CodeDecimalHelper.FormatDisplayPrice(security, price);

    /// <summary>
    /// Non-finite changes show the placeholder. Only positive values get an explicit plus; others
    /// go to the price formatter unchanged.
    /// </summary>
    private static string FormatChange(double change, Security security)
    {
        if (!double.IsFinite(change))
            return PlaceholderText;

        string prefix = change > 0 ? "+" : "";
        return prefix + FormatPrice(change, security);
    }

    private static string FormatPercent(double pct)
    {
        if (!double.IsFinite(pct))
            return PlaceholderText;

        string prefix = pct > 0 ? "+" : "";
        // Example: 5 becomes "+5.00%" and -1.234 becomes "-1.23%", formatted with the current
        // culture.
        return prefix + pct.ToString("F2") + "%";
    }

    /// <summary>从 K 线上下文解析涨跌参考价并计算涨跌。</summary>
    internal static double CalculateCandleChange(ICandleDataProvider candleProvider, CandleItem candle, Security security) =>
        CalculateChange(candle.Close, ResolveCandleChangeReferencePrice(candleProvider, candle, security));

    /// <summary>从 K 线上下文解析涨跌参考价并计算涨跌幅。</summary>
    internal static double CalculateCandleChangePercent(ICandleDataProvider candleProvider, CandleItem candle, Security security) =>
        CalculateChangePercent(candle.Close, ResolveCandleChangeReferencePrice(candleProvider, candle, security));

    /// <summary>
    /// Returns NaN unless the security is valid and the candle provider is in average display mode.
    /// A NaN result tells EnsureCandleRows to fall back to the ordinary reference.
    /// </summary>
    internal static double ResolveAverageKLineReferencePrice(ICandleDataProvider candleProvider, CandleItem displayCandle, Security security)
    {
        if (security is null || Security.IsNullOrBad(security) || candleProvider.DisplayType != CandleDisplayType.Average)
            return double.NaN;

        var hoveredIndex = ((IChartDataProvider)candleProvider).HoveredIndex;
        // For the first or unknown candle there is no previous bar, so futures, spot and options
        // use the close unless the mode is open price; everything else uses the open.
        bool isSettlementSpot = security.Market.IsFutureOrSpot() || security.Market.IsOption();
        if (hoveredIndex is null or <= 0)
            return isSettlementSpot && RiseType.ShowRiseType != RiseFallModeType.OpenPrice
                ? displayCandle.Close
                : displayCandle.Open;

        if (security.Market.IsHomeFutures() || security.Market.IsOption())
        {
            // An over-day period that is not the plain day period uses the previous candle's
            // average rather than the pre-settlement field.
            bool isOverDayWithoutDayPeriod = ((IChartDataProvider)candleProvider).CurrentPeriod?.IsOverDay == true &&
                                             ((IChartDataProvider)candleProvider).CurrentPeriod != Periods.day;
            // In closing-price mode the over-day flag chooses the base. Open-price mode uses the
            // candle's own open, and any other mode uses the previous candle's average.
            return RiseType.ShowRiseType switch
            {
                RiseFallModeType.ClosingPrice => isOverDayWithoutDayPeriod
                    ? ResolvePreviousAverageClose(candleProvider, hoveredIndex.Value)
                    : displayCandle.GetExtraValue(QuoteFields.pre_settlement.FieldID),
                RiseFallModeType.OpenPrice => displayCandle.Open,
                _ => ResolvePreviousAverageClose(candleProvider, hoveredIndex.Value)
            };
        }

        if (security.Market.IsNotHomeFutures())
        {
            bool isOverDayWithoutDayPeriod = ((IChartDataProvider)candleProvider).CurrentPeriod?.IsOverDay == true &&
                                             ((IChartDataProvider)candleProvider).CurrentPeriod != Periods.day;
            return isOverDayWithoutDayPeriod
                ? ResolvePreviousAverageClose(candleProvider, hoveredIndex.Value)
                : displayCandle.GetExtraValue(QuoteFields.pre_settlement.FieldID);
        }

        // Markets matching neither branch always fall back to the previous candle's average.
        return ResolvePreviousAverageClose(candleProvider, hoveredIndex.Value);
    }

    private static double ResolvePreviousAverageClose(ICandleDataProvider candleProvider, int hoveredIndex)
    {
        var previousCandle = candleProvider.GetCandleAtIndex(hoveredIndex - 1);
        // A missing previous candle yields NaN, which later results in a placeholder change.
        return previousCandle is not null ? CalculateAverageClose(previousCandle) : double.NaN;
    }

    /// <summary>
    /// Example: open 10, close 12, high 13, low 9 averages to 11.
    /// </summary>
    private static double CalculateAverageClose(CandleItem candle) => (candle.Open + candle.Close + candle.High + candle.Low) / 4.0;

    /// <summary>
    /// A reference of zero or less gives NaN, so FormatChange shows the placeholder.
    /// </summary>
    private static double CalculateChange(double close, double referencePrice) =>
        referencePrice > 0 ? close - referencePrice : double.NaN;

    /// <summary>
    /// Example: close 10.5 against reference 10 gives 5 percent.
    /// </summary>
    private static double CalculateChangePercent(double close, double referencePrice) =>
        referencePrice > 0 ? (close - referencePrice) / Math.Abs(referencePrice) * 100.0 : double.NaN;

    private static CandleItem TryGetPreviousCandle(ICandleDataProvider candleProvider)
    {
        var hoveredIndex = ((IChartDataProvider)candleProvider).HoveredIndex;
        // Null when nothing is hovered or the first candle is hovered, since index - 1 would be
        // out of range.
        return hoveredIndex is null or <= 0 ? null : candleProvider.GetCandleAtIndex(hoveredIndex.Value - 1);
    }

    internal static double ResolveCandleChangeReferencePrice(ICandleDataProvider candleProvider, CandleItem candle, Security security)
    {
        var hoveredIndex = ((IChartDataProvider)candleProvider).HoveredIndex;
        var previousCandle = TryGetPreviousCandle(candleProvider);
        // Without a previous candle, the previous-close extra field on the hovered candle supplies
        // the value.
        double previousClose = previousCandle?.Close ?? candle.GetExtraValue(QuoteFields.prev_close.FieldID);

        if (security is not null && !Security.IsNullOrBad(security))
        {
            bool isFutureOrSpot = security.Market.IsFutureOrSpot() || security.Market.IsOption();
            bool openSpotEveryDay = RiseType.ShowRiseType == RiseFallModeType.OpenPrice;
            // Futures, spot and options outside open-price mode use special cases. The first
            // candle references its own close, so it shows zero change. Over-day non-day periods
            // use the previous close.
            if (isFutureOrSpot && !openSpotEveryDay)
            {
                if (hoveredIndex is null or <= 0)
                    return candle.Close;

                if (((IChartDataProvider)candleProvider).CurrentPeriod?.IsOverDay == true &&
                    ((IChartDataProvider)candleProvider).CurrentPeriod != Periods.day)
                    return previousClose;
            }
        }

        // A missing or bad security forces the previous-close-only strategy; otherwise the
        // resolver picks the strategy by security.
        var strategy = security is null || Security.IsNullOrBad(security)
            ? RiseFallReferenceStrategy.PreviousCloseOnly
            : RiseFallReferenceResolver.GetDisplayStrategy(security);
        double settlement = candle.GetExtraValue(QuoteFields.pre_settlement.FieldID);
        return RiseFallReferenceResolver.GetReferencePrice(previousClose, settlement, candle.Open, strategy);
    }

    /// <summary>
    /// Two NaNs count as equal so NaN sentinels in the cache do not force a rebuild on every frame.
    /// </summary>
    private static bool DoubleEquals(double left, double right) =>
        (double.IsNaN(left) && double.IsNaN(right)) || Math.Abs(left - right) <= double.Epsilon;

    internal static string FormatVolume(double volume, Security security)
    {
        if (!double.IsFinite(volume))
            return PlaceholderText;

        // With no valid security the volume is converted with one share per unit.
        var shareCountPerUnit = security is null || Security.IsNullOrBad(security)
            ? 1u
            : MarketEx.Info(security.Market).ShareCountPerUnit;

        return FieldTextConverter.GetVolumeText(volume, shareCountPerUnit);
    }

    internal static string FormatPositionIncrease(double positionIncrease, Security security)
    {
        if (!double.IsFinite(positionIncrease))
            return PlaceholderText;

        // Zero is shown as a bare "0", without the sign and unit formatting.
        if (positionIncrease == 0)
            return "0";

        // The sign is added here and the magnitude is formatted as a volume; example: -1200
        // becomes "-" plus the formatted 1200.
        return (positionIncrease > 0 ? "+" : "-") + FormatVolume(Math.Abs(positionIncrease), security);
    }

    internal static string ResolveAmountDisplayText(double amount, Security security)
    {
        // Zero, negative and NaN amounts show the placeholder instead of being formatted.
        if (double.IsNaN(amount) || amount <= 0)
            return PlaceholderText;

        return FormatAmount(amount, security);
    }

    /// <summary>
    /// Without a valid security, amounts are scaled by hand; example: 250000000 gives "2.50亿",
    /// 35000 gives "3.5万" and 9000 gives "9000".
    /// </summary>
    internal static string FormatAmount(double amount, Security security) =>
        security is null || Security.IsNullOrBad(security)
            ? (amount >= 100000000
                ? (amount / 100000000).ToString("F2") + "亿"
                : amount >= 10000 ? (amount / 10000).ToString("F1") + "万" : amount.ToString("F0"))
            : FieldTextConverter.Convert(security, QuoteFields.transaction_amount, amount, FieldValueFormat.money, null);

    /// <summary>
    /// Header rows set IsHeader, and Render draws them with the indicator dot instead of a
    /// right-aligned value.
    /// </summary>
    private sealed record RowRenderData(FormattedText LabelText, FormattedText ValueText, bool IsHeader);
}

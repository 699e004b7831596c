/*
 * Draws the latest-price marker in the right axis area: a small left-pointing triangle at the
 * price's y, then a filled label box holding the formatted price. It takes the visibility flag,
 * colour key and opacity through ApplyLastPriceLineSettings, the same interface the line plugin
 * implements. It resolves the colour in the same order: theme key, hex string, then fixed
 * fallback. GetClipRect widens the clip to the plot area plus the right axis area, because the tag
 * sits outside the plot area and would otherwise be cut off. TryGetLatestPrice picks the price
 * from the first matching provider type, and FormatPrice leaves the number of decimal places to
 * CodeDecimalHelper.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using GalvaRia.Business.CodeDecimal;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using Themes = GalvaRia.UI.Themes;

namespace GalvaRia.Widgets.Component.Chart;

/// <summary>
/// 最新价标签插件：在右轴区域贴一个朝左的小三角 + 价格标签。
/// 标签只出现在右轴，避免遮挡K线。
/// </summary>
public class LastPriceTagPlugin : IChartPlugin, ILastPriceLineConfigurable, IChartCustomClipProvider
{
    /// <summary>
    /// Only visibility, colour and opacity are taken from settings; width and dash style have no
    /// use here because the tag is filled, not stroked.
    /// </summary>
    private bool _showLastPriceLine = true;
    private string? _lastPriceLineColorKey;
    private double _lastPriceLineOpacity = 1;
    /// <summary>
    /// The triangle is 6 px wide and 7 px tall (twice the half height), and its tip points left at
    /// the axis edge.
    /// </summary>
    private const double TriangleWidth = 6;
    private const double TriangleHalfHeight = 3.5;
    // 文字水平内边距
    private const double TagPaddingX = 4;
    // 标签高度
    private const double TagHeight = 14;

    /// <summary>
    /// 插件类型
    /// </summary>
    public ChartPluginType PluginType => ChartPluginType.LastPriceLine;

    /// <summary>
    /// 当前插件需要订阅的事件
    /// 这些事件会泵入图表的事件系统
    /// </summary>
    public IReadOnlyList<ChartEventType> NeededEvents { get; } = new[]
    {
        ChartEventType.DataLoaded,
        ChartEventType.ReplotAll,
    };

    /// <summary>
    /// 数据提供者（可选）
    /// </summary>
    public IChartDataProvider? DataProvider { get; set; }

    /// <summary>
    /// 视图上下文
    /// </summary>
    public IChartViewContext? ViewContext { get; set; }

    public IOverlayUIContainer? OverlayUIContainer { get; set; }

    private ChartNotifyHostHandler? _notifyHost;
    public event ChartNotifyHostHandler? NotifyHost
    {
        add { _notifyHost += value; }
        remove { _notifyHost -= value; }
    }

    public ChartRenderScope RenderScope => ChartRenderScope.AllPanels;

    public void ApplyLastPriceLineSettings(ILastPriceLineSettings settings)
    {
        _showLastPriceLine = settings.ShowLastPriceLine;
        _lastPriceLineColorKey = settings.LastPriceLineColorKey;
        _lastPriceLineOpacity = settings.LastPriceLineOpacity;
    }

    /// <summary>
    /// 插件被加载到图表如英插件中心时的回调
    /// </summary>
    public void OnAttached()
    {
    }

    /// <summary>
    /// 插件被从图表插件中心卸载时的回调
    /// </summary>
    public void OnDetached()
    {
    }

    /// <summary>
    /// 插件接收图表宿主（见IChartPluginHost）转发图表引擎（ChartEngine）发布的事件的回调
    /// </summary>
    public void ReceiveHostEvent(ChartEventType type, ChartEventArgs args)
    {
    }

    // 标签画在 PlotArea 右边缘之外的右轴区域，
    // 因此声明绘制所需的裁剪 = PlotArea ∪ RightAxisArea，使标签在 RightAxisArea 内被完整绘制、不被裁掉。
    public Rect GetClipRect(ChartRenderContext ctx)
    {
        // Falls back to the plain plot area when there is nothing to draw in the axis, such as a
        // non-main panel, no view context, or no right axis.
        if (!ctx.IsMainChart || ViewContext == null) return ctx.PlotArea;
        var ra = ViewContext.RightAxisArea;
        if (ra.Width <= 0) return ctx.PlotArea;
        // The union is needed because Render draws the triangle and box starting at
        // RightAxisArea.Left, outside PlotArea.
        return ctx.PlotArea.Union(ra);
    }

    /// <summary>
    /// 渲染状态，用于计算坐标和缩放
    /// </summary>
    public void Render(DrawingContext dc, ChartRenderContext ctx)
    {
        if (!ctx.IsMainChart || DataProvider == null || ViewContext == null)
            return;

        // 未开启最新价线则不显示
        if (!_showLastPriceLine)
            return;


        // 获取最后一个数据点的价格
        double lastPrice;
        // Uses the same provider precedence as the line plugin, so the tag and the line show the
        // same price.
        if (!TryGetLatestPrice(out lastPrice))
            return;

        // 计算Y坐标
        var y = ViewContext.PriceToY(lastPrice) + ctx.PlotArea.Top;
        // The visibility test uses the plot area, so the tag disappears together with the line
        // when the price leaves the visible range.
        if (y < ctx.PlotArea.Top || y > ctx.PlotArea.Bottom)
            return;
        // 在右侧轴面板画价格标签
        var rightArea = ViewContext.RightAxisArea;
        // A chart without a right axis (zero width) shows no tag.
        if (rightArea.Width <= 0)
            return;

        IBrush markerBrush;
        if (!string.IsNullOrEmpty(_lastPriceLineColorKey) && Themes.Brushes.Contains(_lastPriceLineColorKey!))
        {
            var raw = Themes.Brushes[_lastPriceLineColorKey!];
            if (raw is ISolidColorBrush scb)
                markerBrush = new SolidColorBrush(scb.Color, _lastPriceLineOpacity);
            else
                markerBrush = raw;
        }
        else if (!string.IsNullOrEmpty(_lastPriceLineColorKey)
                 && TryParseColorWithAlpha(_lastPriceLineColorKey!).Color.HasValue)
        {
            var (parsedColor, _) = TryParseColorWithAlpha(_lastPriceLineColorKey!);
            markerBrush = new SolidColorBrush(parsedColor!.Value, _lastPriceLineOpacity);
        }
        else
        {
            markerBrush = Themes.SolidColorBrushes.MakeOpacityBrush("Brush.Cyan5", _lastPriceLineOpacity);
        }
        // On a very narrow axis the triangle shrinks to fit; the box below gets whatever width is
        // left.
        double triangleWidth = Math.Min(TriangleWidth, rightArea.Width);
        if (triangleWidth <= 0)
            return;

        double triangleLeft = rightArea.Left;
        double triangleRight = rightArea.Left + triangleWidth;

        // The figure goes from the tip at the axis's left edge to the top and bottom corners at
        // triangleRight, then closes, giving a filled left-pointing arrow.
        var triangleGeometry = new StreamGeometry();
        using (var sgc = triangleGeometry.Open())
        {
            sgc.BeginFigure(new Point(triangleLeft, y), true);
            sgc.LineTo(new Point(triangleRight, y - TriangleHalfHeight), true);
            sgc.LineTo(new Point(triangleRight, y + TriangleHalfHeight), true);
            sgc.EndFigure(true);
        }
        // No pen is passed, so the triangle is filled only, with no outline.
        dc.DrawGeometry(markerBrush, null!, triangleGeometry);

        // 文字内容（使用 CodeDecimal 获取价格小数位数来格式化显示）
        var priceText = FormatPrice(lastPrice, DataProvider.CurrentSecurity);
        // The font family comes from a fixed theme font key and the size from the theme's smallest
        // font size.
        var typeface = new Typeface(
            Themes.Fonts.JALSAVANJinRongTi,
            FontStyle.Normal,
            FontWeight.Normal,
            FontStretch.Normal);
        // The text brush is the fixed theme surface brush, not the marker colour, so the text
        // stands out against the filled box in any configured colour.
        var formattedText = new FormattedText(
            priceText,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            typeface,
            Themes.Fonts[FontKeys.Smallest],
            Themes.Brushes["Brush.SurfacePrimary"]);

        // Example: with a 60 px axis and a 6 px triangle, 54 px remain for the box.
        var textAreaWidth = Math.Max(0, rightArea.Width - triangleWidth);
        if (textAreaWidth <= 0) return;

        const double pad = TagPaddingX;
        // Example: with text 40 px wide, the box is 40 + 2 × 4 = 48 px, below the 54 px cap. At y
        // = 200 the box spans 193 to 207, centred on the triangle tip.
        double labelBoxWidth = Math.Min(formattedText.Width + pad * 2, textAreaWidth);
        var labelRect = new Rect(triangleRight, y - TagHeight / 2, labelBoxWidth, TagHeight);

        // The box uses the same brush as the triangle, so the two read as one tag.
        dc.DrawRectangle(markerBrush, null, labelRect);

        // 文字绘制在标签矩形水平+垂直居中
        var origin = new Point(
            labelRect.Left + (labelRect.Width - formattedText.Width) / 2,
            labelRect.Top + (labelRect.Height - formattedText.Height) / 2);
        dc.DrawText(formattedText, origin);

    }

    /// <summary>
    /// Candle close is tried first, then trend price, then tick latest price. An empty series, a
    /// tick provider with no value, or an unknown provider returns false with price left at 0.
    /// </summary>
    private bool TryGetLatestPrice(out double price)
    {
        price = 0;

        if (DataProvider is ICandleDataProvider cdp)
        {
            var candles = cdp.Candles;
            if (candles.Count == 0)
                return false;

            var lastCandle = candles[^1];
            price = lastCandle.Close;
            return true;
        }

        if (DataProvider is ITrendDataProvider trendDp)
        {
            var trendItems = trendDp.TrendItems;
            if (trendItems.Count == 0)
                return false;
            price = trendItems[^1].Price;
            return true;
        }

        if (DataProvider is ITickChartDataProvider tickDp && tickDp.LatestPrice.HasValue)
        {
            price = tickDp.LatestPrice.Value;
            return true;
        }

        return false;
    }

    /// <summary>
    /// 使用 CodeDecimal 获取价格小数位数来格式化显示文本
    /// </summary>
    /// <param name="price">待格式化的价格</param>
    /// <param name="security">证券信息，用于获取小数位数</param>
    /// <returns>格式化后的价格字符串</returns>
    private static string FormatPrice(double price, GalvaRia.Model.Security? security) =>
        CodeDecimalHelper.FormatDisplayPrice(security, price);


    /// <summary>
    /// 解析带不透明度的颜色值。返回 (颜色, 不透明度)。
    /// </summary>
    private static (Color? Color, double Opacity) TryParseColorWithAlpha(string hex)
    {
        // Same parser as in the line plugin: strings shorter than 7 characters give no colour.
        if (string.IsNullOrEmpty(hex) || hex.Length < 7)
            return (null, 1);

        try
        {
            // Only 9-character strings whose alpha begins with a letter A–F take this manual path;
            // the rest go to Color.Parse.
            if (hex.Length == 9)
            {
                char a1 = hex[1];
                if ((a1 >= 'A' && a1 <= 'F') || (a1 >= 'a' && a1 <= 'f'))
                {
                    byte a = Convert.ToByte(hex.Substring(1, 2), 16);
                    byte r = Convert.ToByte(hex.Substring(3, 2), 16);
                    byte g = Convert.ToByte(hex.Substring(5, 2), 16);
                    byte b = Convert.ToByte(hex.Substring(7, 2), 16);
                    return (Color.FromArgb(a, r, g, b), a / 255.0);
                }
            }
            var c = Color.Parse(hex);
            return (c, c.A / 255.0);
        }
        catch
        {
            // Any parse failure becomes "no colour", so Render falls through to the fallback
            // brush.
            return (null, 1);
        }
    }
}

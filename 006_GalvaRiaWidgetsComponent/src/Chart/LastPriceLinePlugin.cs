/*
 * Draws a horizontal line across the main chart's plot area at the latest price. The price comes
 * from the last candle close, the last trend item, or the tick provider's latest price. Appearance
 * comes from fields that ApplyLastPriceLineSettings overwrites, so new settings show on the next
 * Render. Render resolves the colour from a theme brush key, then from a hex string parsed by
 * TryParseColorWithAlpha, then from a fixed theme brush, and maps the dash enum through
 * ToDashStyle. The attach, detach and event hooks are empty, so nothing is cached: the line is
 * recomputed from DataProvider and ViewContext on every render.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using System;
using System.Collections.Generic;
using Themes = GalvaRia.UI.Themes;

namespace GalvaRia.Widgets.Component.Chart;

/// <summary>
/// 最新价水平线插件
/// </summary>
public class LastPriceLinePlugin : IChartPlugin, ILastPriceLineConfigurable
{
    /// <summary>
    /// These defaults (visible, 1 px, Dotted1, fully opaque) apply until ApplyLastPriceLineSettings
    /// is first called.
    /// </summary>
    private bool _showLastPriceLine = true;
    private double _lastPriceLineWidth = 1;
    private DrawingDashStyle _lastPriceLineDashStyle = DrawingDashStyle.Dotted1;
    private double _lastPriceLineOpacity = 1;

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
    private ILastPriceLineSettings? _lastPriceLineSettings;
    /// <summary>
    /// Holds either a theme brush key or a hex colour string; Render tries both in that order, and
    /// null or empty selects the fallback brush.
    /// </summary>
    private string? _lastPriceLineColorKey;

    /// <summary>
    /// Copies every visual setting into fields in one step, so a later Render uses the new values
    /// together.
    /// </summary>
    public void ApplyLastPriceLineSettings(ILastPriceLineSettings settings)
    {
        _lastPriceLineSettings = settings;
        _showLastPriceLine = settings.ShowLastPriceLine;
        _lastPriceLineColorKey = settings.LastPriceLineColorKey;
        _lastPriceLineWidth = settings.LastPriceLineWidth;
        _lastPriceLineDashStyle = settings.LastPriceLineDashStyle;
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

    /// <summary>
    /// 渲染状态，用于计算坐标和缩放
    /// </summary>
    public void Render(DrawingContext dc, ChartRenderContext ctx)
    {
        // RenderScope is AllPanels, so this check is what keeps the line on the main chart only;
        // missing provider or view context also means nothing to draw.
        if (!ctx.IsMainChart || DataProvider == null || ViewContext == null)
            return;

        // 未开启最新价线则不显示
        if (!_showLastPriceLine)
            return;

        double lastPrice;
        // Provider types are tried in a fixed order: candle, then trend, then tick. An empty
        // candle or trend series, a tick provider without a latest price, or any other provider
        // type draws nothing.
        if (DataProvider is ICandleDataProvider cdp)
        {
            var candles = cdp.Candles;
            if (candles.Count == 0) return;
            lastPrice = candles[^1].Close;
        }
        else if (DataProvider is ITrendDataProvider tdp)
        {
            var trendItems = tdp.TrendItems;
            if (trendItems.Count == 0) return;
            lastPrice = trendItems[^1].Price;
        }
        else if (DataProvider is ITickChartDataProvider tickDp && tickDp.LatestPrice.HasValue)
        {
            lastPrice = tickDp.LatestPrice.Value;
        }
        else
        {
            return;
        }


        // 计算Y坐标（注意要加上PlotArea.Top偏移量）
        var y = ViewContext.PriceToY(lastPrice) + ctx.PlotArea.Top;
        // A price whose y falls outside the plot area (scrolled or zoomed out of view) is skipped
        // instead of drawing on the axis or another panel.
        if (y < ctx.PlotArea.Top || y > ctx.PlotArea.Bottom)
            return;

        // 颜色
        IBrush brush;
        // Solid theme brushes are rebuilt with the configured opacity. Other theme brush kinds are
        // used as they are, so the opacity setting does not affect them.
        if (!string.IsNullOrEmpty(_lastPriceLineColorKey) && Themes.Brushes.Contains(_lastPriceLineColorKey!))
        {
            var raw = Themes.Brushes[_lastPriceLineColorKey!];
            if (raw is ISolidColorBrush scb)
                brush = new SolidColorBrush(scb.Color, _lastPriceLineOpacity);
            else
                brush = raw;
        }
        else if (!string.IsNullOrEmpty(_lastPriceLineColorKey)
                 && TryParseColorWithAlpha(_lastPriceLineColorKey!).Color.HasValue)
        {
            var (parsedColor, _) = TryParseColorWithAlpha(_lastPriceLineColorKey!);
            brush = new SolidColorBrush(parsedColor!.Value, _lastPriceLineOpacity);
        }
        else
        {
            // Used when the key is empty, or is neither a theme brush nor a parseable colour.
            brush = Themes.SolidColorBrushes.MakeOpacityBrush("Brush.Cyan5", _lastPriceLineOpacity);
        }

        // 虚线样式
        var dashStyle = ToDashStyle(_lastPriceLineDashStyle);

        // 画线
        var pen = new Pen(
            brush: brush,
            thickness: _lastPriceLineWidth,
            dashStyle: dashStyle,
            lineCap: PenLineCap.Flat,
            lineJoin: PenLineJoin.Miter);

        // 像素对齐
        double yPx = Math.Floor(y) + 0.5;
        // Example: y = 100.3 gives Math.Floor(100.3) + 0.5 = 100.5, so a 1 px line sits centred on
        // one pixel row instead of blurring across two.
        dc.DrawLine(pen, new Point(ctx.PlotArea.Left, yPx), new Point(ctx.PlotArea.Right, yPx));
    }

    /// <summary>
    /// Any unrecognised enum value falls back to the same 4-on, 3-off pattern as Dotted1.
    /// </summary>
    private static DashStyle ToDashStyle(DrawingDashStyle style)
    {
        return style switch
        {
            DrawingDashStyle.Solid => new DashStyle(Array.Empty<double>(), 0),
            DrawingDashStyle.Dotted1 => new DashStyle(new[] { 4.0, 3.0 }, 0),
            DrawingDashStyle.Dotted2 => new DashStyle(new[] { 8.0, 4.0, 2.0, 4.0 }, 0),
            _ => new DashStyle(new[] { 4.0, 3.0 }, 0),
        };
    }

    private static readonly DashStyle DefaultDashStyle = new DashStyle(new[] { 4.0, 3.0 }, 0);

    /// <summary>
    /// 解析带不透明度的颜色值。
    /// 支持 #RRGGBB 和 #AARRGGBB 格式的颜色字符串。
    /// 返回 (颜色, 不透明度)。
    /// </summary>
    private static (Color? Color, double Opacity) TryParseColorWithAlpha(string hex)
    {
        // Anything shorter than "#RRGGBB" (7 characters) is rejected with no colour and opacity 1;
        // theme-key names usually end up here or in the catch.
        if (string.IsNullOrEmpty(hex) || hex.Length < 7)
            return (null, 1);

        try
        {
            // The manual ARGB path runs only for 9-character strings whose first alpha digit is a
            // letter A–F. A 9-character string starting with a digit goes to Color.Parse instead.
            if (hex.Length == 9)
            {
                // #AARRGGBB
                char a1 = hex[1];
                if ((a1 >= 'A' && a1 <= 'F') || (a1 >= 'a' && a1 <= 'f'))
                {
                    byte a = Convert.ToByte(hex.Substring(1, 2), 16);
                    byte r = Convert.ToByte(hex.Substring(3, 2), 16);
                    byte g = Convert.ToByte(hex.Substring(5, 2), 16);
                    byte b = Convert.ToByte(hex.Substring(7, 2), 16);
                    // Example: "#80FF0000" gives a = 128, so the returned opacity is 128 / 255 ≈
                    // 0.50.
                    return (Color.FromArgb(a, r, g, b), a / 255.0);
                }
            }
            // #RRGGBB
            var c = Color.Parse(hex);
            return (c, c.A / 255.0);
        }
        catch
        {
            // Any parse exception, such as a non-hex character, turns into the same "no colour"
            // result, so callers never see an exception from this method.
            return (null, 1);
        }
    }
}

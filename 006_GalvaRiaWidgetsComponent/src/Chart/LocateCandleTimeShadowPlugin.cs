/*
 * Briefly highlights the candle nearest to a locate request with a semi-transparent
 * warning-coloured band spanning the plot area height. ReceiveHostEvent finds the candle index
 * with the smallest absolute tick difference and stores a frame budget. Render spends one frame of
 * that budget per call and clears the index when it runs out. A ReplotAll event, a range request
 * (one with EndTime) and OnDetached each clear the highlight.
 */
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using System;
using System.Collections.Generic;
using Themes = GalvaRia.UI.Themes;

namespace GalvaRia.Widgets.Component.Chart;

/// <summary>
/// 定位K线时间遮罩高亮插件：cloud 推送定位请求后，在对应 K 线竖直位置画短时半透明高亮。
/// </summary>
public class LocateCandleTimeShadowPlugin : IChartPlugin
{
    private ChartNotifyHostHandler? _notifyHost;
    /// <summary>
    /// -1 means no highlight; Render returns immediately while it holds.
    /// </summary>
    private int _highlightIndex = -1;
    /// <summary>
    /// Zero means no frame limit: the highlight then stays until ReplotAll, a range request or
    /// detach clears it.
    /// </summary>
    private int _remainingFrames;

    public ChartPluginType PluginType => ChartPluginType.TimeRangeShadow;
    public IReadOnlyList<ChartEventType> NeededEvents { get; } = new[]
    {
        ChartEventType.LocateCandleRequested,
        ChartEventType.ReplotAll,
    };

    public IChartDataProvider? DataProvider { get; set; }
    public IChartViewContext? ViewContext { get; set; }
    public IOverlayUIContainer? OverlayUIContainer { get; set; }
    public ChartRenderScope RenderScope => ChartRenderScope.AllPanels;

    public event ChartNotifyHostHandler? NotifyHost
    {
        add { _notifyHost += value; }
        remove { _notifyHost -= value; }
    }

    public void OnAttached() { }

    public void OnDetached()
    {
        _highlightIndex = -1;
    }

    public void ReceiveHostEvent(ChartEventType type, ChartEventArgs args)
    {
        // Locate requests are handled only for candle providers; trend or tick providers leave the
        // state unchanged.
        if (type == ChartEventType.LocateCandleRequested
            && args is LocateCandleRequestedEventArgs req
            && DataProvider is ICandleDataProvider cdp)
        {
            // 区间定位不定位K线，这里清掉状态以免残留高亮
            if (req.EndTime.HasValue)
            {
                _highlightIndex = -1;
                _remainingFrames = 0;
                return;
            }
            var candles = cdp.Candles;
            int matched = -1;
            long minDiff = long.MaxValue;
            var targetTicks = req.TargetTime.Ticks;
            // A linear scan for the nearest time. Strict "<" keeps the earliest candle on a tie,
            // and an empty series leaves matched at -1, so nothing is highlighted.
            for (int i = 0; i < candles.Count; i++)
            {
                var diff = Math.Abs(candles[i].Time.Ticks - targetTicks);
                if (diff < minDiff) { minDiff = diff; matched = i; }
            }
            _highlightIndex = matched;
            // Negative frame counts are clamped to 0, which turns the request into an unlimited
            // highlight.
            _remainingFrames = Math.Max(0, req.HighlightFrames);
        }
        else if (type == ChartEventType.ReplotAll)
        {
            _highlightIndex = -1;
        }
    }

    public void Render(DrawingContext dc, ChartRenderContext ctx)
    {
        if (!ctx.IsMainChart || _highlightIndex < 0 || ViewContext == null) return;

        // 帧计数衰减（每次渲染一次）
        if (_remainingFrames > 0)
        {
            // Example: HighlightFrames = 3 draws on the first two renders (3→2, 2→1). The third
            // render reaches 0, clears the index and returns without drawing, so a budget of N
            // shows N − 1 frames.
            _remainingFrames--;
            if (_remainingFrames == 0)
            {
                _highlightIndex = -1;
                return;
            }
        }

        // The band is centred on the candle's x and is one candle unit wide.
        double cx = ViewContext.IndexToX(_highlightIndex);
        // 高亮带宽 = 1格
        double barWidth = ViewContext.CandleUnitWidth;

        var rect = new Avalonia.Rect(cx - barWidth / 2, ctx.PlotArea.Top, barWidth, ctx.PlotArea.Height);
        dc.DrawRectangle(Themes.Brushes["Brush.StatusWarning10"], null!, rect);
    }
}

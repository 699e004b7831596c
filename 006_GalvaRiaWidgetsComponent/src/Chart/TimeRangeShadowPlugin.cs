/*
 * Shades a time range across the full height of the main chart panel after a locate request.
 * ReceiveHostEvent stores the begin time, end time and frame count, and clears them on data load,
 * full replot or security change. Render maps the stored times to item indices by binary search
 * over candles or trend items. It turns those indices into X positions through the view context,
 * clips them to the plot area, draws one rectangle, and counts down the frames until the shadow is
 * dismissed.
 */
using System.Collections.Generic;
using System;
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Component.Chart;

/// <summary>
/// Visually highlights (shadow/mask) a time range on the K-line chart.
/// Triggered by <see cref="LocateCandleRequestedEventArgs"/> which carries
/// both start and end timestamps.
///
/// Receives events via <c>ReceiveHostEvent</c> — accumulates state.
/// Renders in <c>Render()</c> — draws shadow over the time range,
/// auto-dismisses after the requested number of highlight frames.
/// </summary>
public class TimeRangeShadowPlugin : IChartPlugin
{
    public ChartPluginType PluginType => ChartPluginType.TimeRangeShadow;
    public IChartDataProvider? DataProvider { get; set; }
    public IChartViewContext? ViewContext { get; set; }
    public IOverlayUIContainer? OverlayUIContainer { get; set; }

    public ChartRenderScope RenderScope => ChartRenderScope.MainPanel;

    public IReadOnlyList<ChartEventType> NeededEvents => Array.Empty<ChartEventType>();

    private ChartNotifyHostHandler? _notifyHost;
    public event ChartNotifyHostHandler? NotifyHost
    {
        add => _notifyHost += value;
        remove => _notifyHost -= value;
    }

    public void OnAttached() { }
    public void OnDetached() { }

    public void ReceiveHostEvent(ChartEventType type, ChartEventArgs args)
    {
        var eventType = type;
        // Each of these events drops the stored range, so a highlight is not carried onto a
        // reloaded or different series.
        if (eventType is ChartEventType.DataLoaded
                     or ChartEventType.ReplotAll
                     or ChartEventType.SecurityChanged)
        {
            ClearShadow();
            return;
        }

        if (eventType != ChartEventType.LocateCandleRequested)
            return;

        // A LocateCandleRequested event with any other argument type leaves the previous range
        // untouched.
        if (args is LocateCandleRequestedEventArgs locateArgs)
        {
            _beginTime = locateArgs.TargetTime;
            _endTime = locateArgs.EndTime;
            // Render only counts this down while it is above zero, so a count of zero or less
            // keeps the shadow until a clearing event arrives.
            _remainingFrames = locateArgs.HighlightFrames;
        }
    }

    private void ClearShadow()
    {
        _beginTime = null;
        _endTime = null;
        _remainingFrames = 0;
    }

    public void Render(DrawingContext dc, ChartRenderContext ctx)
    {
        if (!ctx.IsMainChart || ViewContext == null || DataProvider == null) return;
        if (_beginTime == null) return;

        var beginTime = _beginTime.Value;
        var endTime = _endTime ?? beginTime;

        // This is the first item at or after beginTime; if every item is earlier, the search still
        // yields the last index.
        int startIdx = FindStartIndex(beginTime);
        if (startIdx < 0) return;

        // If no end time, just highlight a single candle at startIdx
        int endIdx = _endTime != null
            ? FindEndIndex(endTime)
            : startIdx;
        // An end time earlier than every item falls back to a single-item highlight.
        if (endIdx < 0) endIdx = startIdx;
        // A range lying wholly between two items gives, for example, startIdx 5 and endIdx 4, and
        // nothing is drawn.
        if (endIdx < startIdx) return;

        double startX = ViewContext.IndexToX(startIdx);
        // Adding CandleWidth extends the shadow across the whole last item instead of stopping at
        // its left edge.
        double endX = ViewContext.IndexToX(endIdx) + ViewContext.CandleWidth;

        // The early returns above skip the countdown below, so frames are only consumed while the
        // shadow is actually drawn.
        if (endX < ctx.PlotArea.Left || startX > ctx.PlotArea.Right) return;

        startX = Math.Max(startX, ctx.PlotArea.Left);
        endX = Math.Min(endX, ctx.PlotArea.Right);

        var shadowBrush = Themes.Brushes["Brush.MaskSecondary"];
        var rect = new Rect(startX, ctx.PlotArea.Top, endX - startX, ctx.PlotArea.Height);
        dc.DrawRectangle(shadowBrush, null, rect);

        // With HighlightFrames 3, three drawn frames take the count from 3 to 0, and the range is
        // then cleared.
        if (_remainingFrames > 0)
        {
            _remainingFrames--;
            if (_remainingFrames == 0)
            {
                _beginTime = null;
                _endTime = null;
            }
        }
    }

    private int FindStartIndex(DateTime time)
    {
        if (DataProvider is ICandleDataProvider candles)
            return BinarySearchAtOrAfter(candles.Candles, time, c => c.Time);
        if (DataProvider is ITrendDataProvider trend)
            return BinarySearchAtOrAfter(trend.TrendItems, time, t => t.Time);
        return -1;
    }

    private int FindEndIndex(DateTime time)
    {
        if (DataProvider is ICandleDataProvider candles)
            return BinarySearchAtOrBefore(candles.Candles, time, c => c.Time);
        if (DataProvider is ITrendDataProvider trend)
            return BinarySearchAtOrBefore(trend.TrendItems, time, t => t.Time);
        return -1;
    }

    /// <summary>
    /// A lower-bound search that expects items sorted by ascending time. For times [10,20,30] and
    /// time 15, mid=1 gives 20≥15 and hi=1, then mid=0 gives 10&lt;15 and lo=1, so it returns 1.
    /// </summary>
    internal static int BinarySearchAtOrAfter<T>(IReadOnlyList<T> items, DateTime time, Func<T, DateTime> timeSelector)
    {
        if (items.Count == 0) return -1;
        var lo = 0; var hi = items.Count - 1;
        while (lo < hi)
        {
            var mid = (lo + hi) / 2;
            if (timeSelector(items[mid]) < time) lo = mid + 1;
            else hi = mid;
        }
        return lo;
    }

    /// <summary>
    /// An upper-bound search in which mid rounds up so that lo=mid always makes progress. For
    /// [10,20,30] and time 25 the result is 1. The final check returns -1 when every item is later
    /// than time.
    /// </summary>
    internal static int BinarySearchAtOrBefore<T>(IReadOnlyList<T> items, DateTime time, Func<T, DateTime> timeSelector)
    {
        if (items.Count == 0) return -1;
        var lo = 0; var hi = items.Count - 1;
        while (lo < hi)
        {
            var mid = (lo + hi + 1) / 2;
            if (timeSelector(items[mid]) <= time) lo = mid;
            else hi = mid - 1;
        }
        return timeSelector(items[lo]) <= time ? lo : -1;
    }

    // Mutable state accumulated via ReceiveHostEvent
    private DateTime? _beginTime;
    private DateTime? _endTime;
    private int _remainingFrames;
}

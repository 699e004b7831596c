/*
 * Counts candlestick gesture events, scale outcomes, data pushes and rendered frames, and writes
 * them as one summary line to the ChartPerf log for each two-second window. A window opens when a
 * window or chart event arrives while the timer is stopped, and the timer fires once when the
 * interval ends. That tick logs the totals and peaks, then resets every counter. Scale and render
 * calls are counted even outside a window, so they carry into the next summary. Pushes are counted
 * only while a window is open.
 */
using System;
using System.Threading;
using Avalonia.Threading;
using GalvaRia.Logging;

namespace GalvaRia.Widgets.Chart;

/// <summary>Throttled summary of candlestick window gestures and render cost.</summary>
internal sealed class CandleGestureDiagnostics : IDisposable
{
    private static readonly TimeSpan SummaryInterval = TimeSpan.FromSeconds(2);
    private static int _nextInstance;
    /// <summary>
    /// Each instance takes the next number from a shared static counter, so summaries from several
    /// charts can be told apart in the log.
    /// </summary>
    private readonly int _instance = Interlocked.Increment(ref _nextInstance);
    private readonly DispatcherTimer _timer = new() { Interval = SummaryInterval };
    private int _windowEvents;
    private int _chartEvents;
    private int _applied;
    private int _unchanged;
    private int _pushes;
    private int _frames;
    private double _maxInputMs;
    private double _maxRenderMs;
    private double _requestedZoom;
    private double _renderedZoom;
    private string _source = string.Empty;

    internal CandleGestureDiagnostics()
    {
        _timer.Tick += OnSummaryTick;
    }

    internal bool IsActive => _timer.IsEnabled;

    internal void RecordWindowEvent(string source)
    {
        _windowEvents++;
        // Only the most recent source is reported for a window.
        _source = source;
        StartWindow();
    }

    internal void RecordChartEvent()
    {
        _chartEvents++;
        StartWindow();
    }

    internal void RecordScale(bool applied, double zoom, double elapsedMs)
    {
        if (applied)
            _applied++;
        else
            _unchanged++;

        // Only the latest requested zoom is kept, for comparison with the latest rendered zoom.
        _requestedZoom = zoom;
        _maxInputMs = Math.Max(_maxInputMs, elapsedMs);
    }

    internal void RecordPush()
    {
        if (IsActive)
            _pushes++;
    }

    internal void RecordRender(double zoom, double elapsedMs)
    {
        _frames++;
        _renderedZoom = zoom;
        _maxRenderMs = Math.Max(_maxRenderMs, elapsedMs);
    }

    private void StartWindow()
    {
        if (!IsActive)
            _timer.Start();
    }

    private void OnSummaryTick(object? sender, EventArgs e)
    {
        // Stopping first makes each window fire once, so the next event opens a fresh window.
        _timer.Stop();
        LogHelper.ChartPerf.LogInfo(FormattableString.Invariant(
            $" [CandleGesture] instance={_instance} windowEvents={_windowEvents} chartEvents={_chartEvents} applied={_applied} unchanged={_unchanged} pushes={_pushes} frames={_frames} maxInputMs={_maxInputMs:F2} maxRenderMs={_maxRenderMs:F2} requestedZoom={_requestedZoom:F6} renderedZoom={_renderedZoom:F6} source={_source}"));

        // All counters and peaks go back to zero so that each summary covers only its own window.
        _windowEvents = _chartEvents = _applied = _unchanged = _pushes = _frames = 0;
        _maxInputMs = _maxRenderMs = _requestedZoom = _renderedZoom = 0;
        _source = string.Empty;
    }

    public void Dispose()
    {
        _timer.Stop();
        _timer.Tick -= OnSummaryTick;
    }
}

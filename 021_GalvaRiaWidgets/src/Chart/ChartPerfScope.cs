/*
 * Times a named block from Begin until Dispose and logs the elapsed milliseconds to ChartPerf, but
 * only while the static switch is on.
 */
using System;
using System.Diagnostics;
using GalvaRia.Logging;

namespace GalvaRia.Widgets.Chart;

/// <summary>Lightweight perf instrumentation for kline-chart render / data pipeline (Logging.ChartPerf).</summary>
public readonly struct ChartPerfScope : IDisposable
{
    private readonly string? _name;
    private readonly long _startTimestamp;

    /// <summary>Master switch; when false <see cref="Begin"/> and logging are no-ops.</summary>
    public static bool IsEnabled { get; set; }

    private ChartPerfScope(string name, long startTimestamp)
    {
        _name = name;
        _startTimestamp = startTimestamp;
    }

    public static ChartPerfScope Begin(string name)
    {
        if (!IsEnabled)
            return default;

        return new ChartPerfScope(name, Stopwatch.GetTimestamp());
    }

    public void Dispose()
    {
        // A scope that began while enabled logs nothing if the switch was turned off before
        // Dispose.
        if (!IsEnabled || _name == null)
            return;

        // Converts the timestamp ticks to milliseconds. For example, 50,000 ticks at a frequency
        // of 10,000,000 gives 5.00ms.
        var elapsedMs = (Stopwatch.GetTimestamp() - _startTimestamp) * 1000.0 / Stopwatch.Frequency;
        LogHelper.ChartPerf.LogInfo($" {_name} {elapsedMs:F2}ms");
    }
}

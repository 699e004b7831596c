/*
 * Runs a background polling loop that, on each pass, reads whether any local network is available,
 * reports an unusually long gap since the previous pass, and hands the availability flag to a
 * caller-supplied iteration. The loop ends only when that iteration returns true. Exceptions go to
 * the error callback, and the loop then continues after the usual delay.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;

namespace GalvaRia.QuoteCenter.Data;

internal sealed class QuoteConnectionWatchdog
{
    private readonly int _checkDelayMs;
    private readonly TimeSpan _resumeGapThreshold;
    /// <summary>
    /// Receives the current network availability and returns true to stop the watchdog.
    /// </summary>
    private readonly Func<bool, bool> _runIteration;
    private readonly Action<TimeSpan, bool> _onResumeGapDetected;
    private readonly Action<Exception> _onError;

    internal QuoteConnectionWatchdog(
        int checkDelayMs,
        TimeSpan resumeGapThreshold,
        Func<bool, bool> runIteration,
        Action<TimeSpan, bool> onResumeGapDetected,
        Action<Exception> onError)
    {
        _checkDelayMs = checkDelayMs;
        _resumeGapThreshold = resumeGapThreshold;
        _runIteration = runIteration;
        _onResumeGapDetected = onResumeGapDetected;
        _onError = onError;
    }

    internal Task StartAsync()
    {
        return Task.Run(RunAsync);
    }

    private async Task RunAsync()
    {
        var watchdogStopwatch = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                var currentLocalNetworkAvailable = NetworkInterface.GetIsNetworkAvailable();
                DetectResumeGap(watchdogStopwatch, currentLocalNetworkAvailable);
                if (_runIteration(currentLocalNetworkAvailable))
                {
                    break;
                }
            }
            catch (Exception ex)
            {
                _onError(ex);
            }

            await Task.Delay(_checkDelayMs);
        }
    }

    /// <summary>
    /// Measures the time since the previous check, or since start on the first pass, and restarts
    /// the stopwatch every pass. With a 1 s delay and a 10 s threshold, a 25 s gap triggers the
    /// callback with 25 s.
    /// </summary>
    private void DetectResumeGap(Stopwatch watchdogStopwatch, bool currentLocalNetworkAvailable)
    {
        var elapsed = watchdogStopwatch.Elapsed;
        watchdogStopwatch.Restart();
        if (elapsed <= _resumeGapThreshold)
        {
            return;
        }

        _onResumeGapDetected(elapsed, currentLocalNetworkAvailable);
    }
}

using System.Diagnostics;

namespace GalvaRia.QuoteCenter.Data;

/// <summary>
/// Paces the connection watchdog's retries. Each wait takes the next delay of the list and stays
/// on the last one; the time a wait really took is returned, so a much longer wait (sleep or
/// suspend) shows against GapThreshold.
/// </summary>
internal sealed class NetworkStatusMonitor
{
    private readonly int[] _retryDelaysMs;
    private readonly Lock _gate = new();
    private CancellationTokenSource? _stop;
    private int _nextIndex;
    private int _lastDelayMs;

    internal NetworkStatusMonitor(int[] retryDelaysMs)
    {
        _retryDelaysMs = retryDelaysMs is { Length: > 0 } ? retryDelaysMs : [10000];
    }

    /// <summary>
    /// Twice the delay of the last wait.
    /// </summary>
    internal TimeSpan GapThreshold => TimeSpan.FromMilliseconds(_lastDelayMs * 2L);

    internal void Start()
    {
        using (_gate.EnterScope())
        {
            _stop?.Dispose();
            _stop = new CancellationTokenSource();
            _nextIndex = 0;
        }
    }

    internal void Stop()
    {
        using (_gate.EnterScope())
        {
            _stop?.Cancel();
        }
    }

    internal async Task<TimeSpan> WaitForNextRetryAsync()
    {
        CancellationToken token;
        using (_gate.EnterScope())
        {
            _lastDelayMs = _retryDelaysMs[Math.Min(_nextIndex, _retryDelaysMs.Length - 1)];
            _nextIndex++;
            token = _stop?.Token ?? CancellationToken.None;
        }

        var watch = Stopwatch.StartNew();
        try
        {
            await Task.Delay(_lastDelayMs, token);
        }
        catch (OperationCanceledException)
        {
        }

        return watch.Elapsed;
    }
}

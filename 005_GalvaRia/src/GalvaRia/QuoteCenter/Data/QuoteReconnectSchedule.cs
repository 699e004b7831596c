/*
 * Coordinates connection attempts for one quote connection: an initial connect, manual switches
 * and a background reconnect loop with growing back-off. A single-slot semaphore lets only one of
 * these reach the server at a time. A lock guards the shared state: a failed initial connect's
 * timestamp, a reset counter, the count of switches in progress, the running loop's cancellation
 * source and a closed flag. A failed initial connect is remembered so the loop can shorten its
 * first wait. Reset, switches and Close cancel the loop and discard that memory.
 */
namespace GalvaRia.QuoteCenter.Data;

internal sealed class QuoteReconnectSchedule
{
    private readonly Lock _gate = new();
    private readonly SemaphoreSlim _connectionGate = new(1, 1);
    private readonly TimeProvider _timeProvider;
    private CancellationTokenSource? _reconnect;
    private long? _initialFailure;
    private int _resetVersion;
    private int _manualSwitches;
    private bool _closed;

    internal QuoteReconnectSchedule(TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Back-off by consecutive failed rounds: 0 gives 0 s, 1 gives 3 s, 2 gives 10 s and 3 gives 30
    /// s. After that the main group stays at 30 s, while others wait 60 s at 4 and 180 s from 5 on.
    /// </summary>
    private static TimeSpan GetDelay(int failedRounds, bool isMainGroup)
    {
        var seconds = failedRounds switch
        {
            <= 0 => 0,
            1 => 3,
            2 => 10,
            3 => 30,
            _ when isMainGroup => 30,
            4 => 60,
            _ => 180
        };
        return TimeSpan.FromSeconds(seconds);
    }

    /// <summary>
    /// The reset version is read before waiting on the semaphore, so if Reset, a switch or Close
    /// runs during the attempt, its failure is not recorded and cannot shorten a later loop's first
    /// wait.
    /// </summary>
    internal async Task<TResult> ConnectInitiallyAsync<TResult>(Func<Task<TResult>> connect, Func<TResult, bool> succeeded)
    {
        int resetVersion;
        lock (_gate)
        {
            resetVersion = _resetVersion;
        }

        await _connectionGate.WaitAsync();
        var connected = false;
        try
        {
            var result = await connect();
            connected = succeeded(result);
            return result;
        }
        finally
        {
            lock (_gate)
            {
                if (resetVersion == _resetVersion && !connected)
                {
                    _initialFailure = _timeProvider.GetTimestamp();
                }
            }
            _connectionGate.Release();
        }
    }

    /// <summary>
    /// Raising the switch count before waiting stops StartIfNeeded from starting a loop, and
    /// ResetLocked cancels any running loop so the switch can take the semaphore. The closed flag
    /// is checked again after the wait because Close may have run meanwhile.
    /// </summary>
    internal async Task<TResult> SwitchAsync<TResult>(Func<Task<TResult>> connect, Func<TResult> closedResult)
    {
        lock (_gate)
        {
            if (_closed)
            {
                return closedResult();
            }
            _manualSwitches++;
            ResetLocked();
        }

        await _connectionGate.WaitAsync();
        try
        {
            lock (_gate)
            {
                if (_closed)
                {
                    return closedResult();
                }
            }
            return await connect();
        }
        finally
        {
            lock (_gate)
            {
                // After a switch, successful or not, no earlier failure time is kept.
                _initialFailure = null;
                _manualSwitches--;
            }
            _connectionGate.Release();
        }
    }

    internal void StartIfNeeded(
        bool isMainGroup,
        Func<bool> canReconnect,
        Func<bool, CancellationToken, Task<bool>> reconnectRound,
        Action<TimeSpan> onRetryScheduled,
        Action<Exception> onError)
    {
        CancellationTokenSource lifetime;
        lock (_gate)
        {
            // Only one loop runs at a time, and none starts while closed or while a switch is in
            // progress.
            if (_closed || _manualSwitches > 0 || _reconnect != null)
            {
                return;
            }
            lifetime = _reconnect = new CancellationTokenSource();
        }

        _ = Task.Run(
            () => RunAsync(lifetime, isMainGroup, canReconnect, reconnectRound, onRetryScheduled, onError),
            CancellationToken.None);
    }

    private async Task RunAsync(
        CancellationTokenSource lifetime,
        bool isMainGroup,
        Func<bool> canReconnect,
        Func<bool, CancellationToken, Task<bool>> reconnectRound,
        Action<TimeSpan> onRetryScheduled,
        Action<Exception> onError)
    {
        var token = lifetime.Token;
        try
        {
            // Waiting and releasing at once lets any connect or switch in progress finish first,
            // so the failure time it may record is seen below.
            await _connectionGate.WaitAsync(token);
            _connectionGate.Release();
            long? firstFailure;
            lock (_gate)
            {
                token.ThrowIfCancellationRequested();
                firstFailure = _initialFailure;
                _initialFailure = null;
            }

            // After a failed initial connect, the first wait is the round-1 delay minus the time
            // already passed: a failure 1 s ago gives 2 s, and one older than 3 s gives no wait.
            var failedRounds = firstFailure.HasValue ? 1 : 0;
            var delay = firstFailure.HasValue
                ? GetDelay(failedRounds, isMainGroup) - _timeProvider.GetElapsedTime(firstFailure.Value)
                : TimeSpan.Zero;
            while (canReconnect())
            {
                if (delay > TimeSpan.Zero)
                {
                    await Task.Delay(delay, _timeProvider, token);
                }

                await _connectionGate.WaitAsync(token);
                try
                {
                    token.ThrowIfCancellationRequested();
                    // reconnectRound gets true when this is a retry after a failure. Its returning
                    // true, or canReconnect turning false, ends the loop.
                    if (!canReconnect() || await reconnectRound(failedRounds > 0, token))
                    {
                        return;
                    }
                }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    // An exception from a round is reported and counted as a failed round unless
                    // the loop was cancelled.
                    onError(ex);
                }
                finally
                {
                    _connectionGate.Release();
                }

                // The round count stops at 5, the highest value GetDelay distinguishes.
                failedRounds = Math.Min(failedRounds + 1, 5);
                delay = GetDelay(failedRounds, isMainGroup);
                onRetryScheduled(delay);
            }
        }
        catch (Exception ex) when (token.IsCancellationRequested)
        {
            // Cancellation ends the loop silently; any other error raised after cancellation is
            // still reported.
            if (ex is not OperationCanceledException)
            {
                onError(ex);
            }
        }
        catch (Exception ex)
        {
            onError(ex);
        }
        finally
        {
            lock (_gate)
            {
                // Clearing the field lets StartIfNeeded begin a new loop. Because ResetLocked
                // cancels through the same field under the same lock, it never cancels this source
                // after disposal.
                _reconnect = null;
                lifetime.Dispose();
            }
        }
    }

    internal void Reset()
    {
        lock (_gate)
        {
            ResetLocked();
        }
    }

    internal void Close()
    {
        lock (_gate)
        {
            // Closing is permanent: later switches return their closed result and StartIfNeeded
            // does nothing.
            _closed = true;
            ResetLocked();
        }
    }

    private void ResetLocked()
    {
        // Bumping the version makes an in-flight initial connect skip recording its failure.
        _resetVersion++;
        _initialFailure = null;
        _reconnect?.Cancel();
    }
}

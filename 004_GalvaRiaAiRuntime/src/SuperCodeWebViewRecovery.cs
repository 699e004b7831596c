/*
 * Reloads a web view after it reports a failure, using at most three reloads with waits of 1, 2
 * and 4 seconds before them. Failed starts one background run when none is active; Loaded marks
 * the view healthy and completes the pending load wait, which ends the run. Each reload must be
 * followed by Loaded within the load timeout, 15 seconds by default, or it counts as failed. Once
 * three reloads are spent, the exhausted callback fires once and the instance becomes terminal.
 * DisposeAsync unsubscribes, cancels, and waits for the run to finish.
 */
namespace GalvaRia.Ai.Runtime;

public sealed class SuperCodeWebViewRecovery : IAsyncDisposable
{
    private readonly ISuperCodeWebView _view;
    private readonly CancellationTokenSource _stop;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly TimeSpan _loadTimeout;
    private readonly Action _exhausted;
    private readonly Action<Exception> _error;
    private readonly Lock _sync = new();
    private TaskCompletionSource<bool>? _load;
    private Task _run = Task.CompletedTask;
    /// <summary>
    /// _running keeps at most one recovery loop alive. _terminal stops all further recovery once
    /// reloads are exhausted, ReloadAsync returns false, or an unexpected error escapes the loop.
    /// </summary>
    private bool _healthy, _disposed, _running, _terminal;
    /// <summary>
    /// Counts reloads over the whole lifetime of the instance; nothing in the class resets it after
    /// a successful load.
    /// </summary>
    private int _attempts;

    public SuperCodeWebViewRecovery(ISuperCodeWebView view, Action exhausted,
        Action<Exception> error, CancellationToken cancellationToken = default,
        Func<TimeSpan, CancellationToken, Task>? delay = null, TimeSpan? loadTimeout = null)
    {
        _view = view; _exhausted = exhausted; _error = error;
        _delay = delay ?? Task.Delay;
        _loadTimeout = loadTimeout ?? TimeSpan.FromSeconds(15);
        _stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _view.Failed += OnFailed;
        _view.Loaded += OnLoaded;
    }

    private void OnFailed()
    {
        lock (_sync)
        {
            if (_disposed || _terminal || _stop.IsCancellationRequested) return;
            _healthy = false;
            // Completing the pending wait with false ends a reload that is still waiting for
            // Loaded, so the loop moves straight on to its next backoff.
            _load?.TrySetResult(false);
            if (!_running) { _running = true; _run = RecoverObservedAsync(); }
        }
    }

    private void OnLoaded()
    {
        lock (_sync)
        {
            if (_disposed) return;
            // A load reported at any time, not only during a reload, marks the view healthy, and
            // the loop stops at its next check.
            _healthy = true;
            _load?.TrySetResult(true);
        }
    }

    private async Task RecoverObservedAsync()
    {
        // Makes RecoverObservedAsync hand its task back to OnFailed at once, so the loop does not
        // start running inside the handler's lock.
        await Task.Yield();
        try
        {
            while (true)
            {
                int attempt;
                lock (_sync)
                {
                    if (_healthy || _disposed || _stop.IsCancellationRequested) return;
                    attempt = _attempts;
                }
                // Attempts 0, 1 and 2 wait 1 << attempt seconds, that is 1, 2 and 4; reaching 3
                // means all reloads are spent.
                if (attempt == 3)
                {
                    lock (_sync) _terminal = true;
                    _exhausted();
                    return;
                }
                await _delay(TimeSpan.FromSeconds(1 << attempt), _stop.Token).ConfigureAwait(false);
                TaskCompletionSource<bool> load;
                lock (_sync)
                {
                    if (_healthy || _disposed || _stop.IsCancellationRequested) return;
                    _attempts++;
                    // A fresh completion source is made per reload, with asynchronous
                    // continuations so that OnLoaded completing it under the lock does not run the
                    // loop inline.
                    load = _load = new(TaskCreationOptions.RunContinuationsAsynchronously);
                }
                bool recovered;
                try
                {
                    // A false reload result ends recovery permanently without calling the
                    // exhausted callback.
                    if (!await _view.ReloadAsync(_stop.Token).ConfigureAwait(false))
                    { lock (_sync) _terminal = true; return; }
                    // WaitAsync throws TimeoutException after _loadTimeout, which is caught below
                    // and counted as a failed reload.
                    recovered = await load.Task.WaitAsync(_loadTimeout, _stop.Token).ConfigureAwait(false);
                }
                catch (TimeoutException) { recovered = false; }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { _error(ex); recovered = false; }
                lock (_sync)
                {
                    _load = null;
                    if (_healthy) return;
                }
                // recovered can be true while _healthy is false when Failed arrived after Loaded;
                // breaking then lets the finally block start a new run.
                if (recovered) break;
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception ex) { lock (_sync) _terminal = true; _error(ex); }
        finally
        {
            lock (_sync)
            {
                _running = false;
                // A failure reported while this run held _running could not start a run itself, so
                // one is started here unless recovery has ended.
                if (!_healthy && !_terminal && !_disposed && !_stop.IsCancellationRequested)
                { _running = true; _run = RecoverObservedAsync(); }
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        Task run;
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            _view.Failed -= OnFailed; _view.Loaded -= OnLoaded;
            _stop.Cancel();
            // _run is read after _disposed is set under the lock, so no finally block can replace
            // it afterwards. _stop is disposed only once the run that uses its token has finished.
            run = _run;
        }
        await run.ConfigureAwait(false);
        _stop.Dispose();
    }
}

/*
 * Runs one supervised SuperCode session. It starts the supervisor and hands the first ready URL to
 * a callback. It then polls every 100 ms and calls the callback again whenever the supervisor is
 * Ready with a URL and ActualStarts has changed since the last announcement. Cancellation ends the
 * session with an OperationCanceledException.
 */
using GalvaRia.Ai.Runtime;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed class SuperCodeDesktopSession
{
    private readonly SuperCodeSupervisor _supervisor;
    private readonly Func<SuperCodeReadyUrl, Task> _showReady;

    internal SuperCodeDesktopSession(
        SuperCodeSupervisor supervisor,
        Func<SuperCodeReadyUrl, Task> showReady)
    {
        _supervisor = supervisor ?? throw new ArgumentNullException(nameof(supervisor));
        _showReady = showReady ?? throw new ArgumentNullException(nameof(showReady));
    }

    internal async Task RunAsync(CancellationToken cancellationToken)
    {
        var readyUrl = await _supervisor.StartAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        var lastStart = _supervisor.ActualStarts;
        await _showReady(readyUrl).ConfigureAwait(false);
        while (!cancellationToken.IsCancellationRequested)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(100), cancellationToken).ConfigureAwait(false);
            // Faulted and CleanupRequired end the session with an IOException instead of waiting
            // for a restart.
            if (_supervisor.State is SuperCodeSupervisorState.Faulted or
                SuperCodeSupervisorState.CleanupRequired)
                throw new IOException("SuperCode supervision failed: " + _supervisor.ErrorCode);
            if (_supervisor.State != SuperCodeSupervisorState.Ready ||
                _supervisor.ReadyUrl is not { } current ||
                _supervisor.ActualStarts == lastStart)
                continue;
            cancellationToken.ThrowIfCancellationRequested();
            // The counter is captured before the callback is awaited. If a restart happens while
            // the callback runs, ActualStarts moves past readyStart, and the next poll announces
            // the new URL.
            var readyStart = _supervisor.ActualStarts;
            await _showReady(current).ConfigureAwait(false);
            lastStart = readyStart;
        }
        cancellationToken.ThrowIfCancellationRequested();
    }
}

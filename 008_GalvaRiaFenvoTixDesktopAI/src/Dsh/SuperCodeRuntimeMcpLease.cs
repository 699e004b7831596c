/*
 * Pairs a supervisor with a callback that releases the MCP and tears both down at most once.
 * StopAsync runs under a single-slot semaphore, so concurrent calls run one after another. The
 * supervisor is stopped and disposed before the release callback runs. If the callback throws,
 * _runtimeStopped keeps a later call from stopping the supervisor again, and that call only
 * retries the release.
 */
using GalvaRia.Ai.Runtime;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed class SuperCodeRuntimeMcpLease
{
    readonly System.Action _releaseMcp;
    readonly System.Threading.SemaphoreSlim _gate = new(1, 1);
    bool _runtimeStopped;
    bool _released;

    public SuperCodeRuntimeMcpLease(SuperCodeSupervisor supervisor,
        System.Action releaseMcp)
    {
        _releaseMcp = releaseMcp;
        Supervisor = supervisor ?? throw new System.ArgumentNullException(nameof(supervisor));
    }

    internal SuperCodeSupervisor Supervisor { get; }

    internal async System.Threading.Tasks.Task StopAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_released) return;
            if (!_runtimeStopped)
            {
                await Supervisor.StopAsync(System.Threading.CancellationToken.None)
                    .ConfigureAwait(false);
                await Supervisor.DisposeAsync().ConfigureAwait(false);
                _runtimeStopped = true;
            }
            _releaseMcp();
            _released = true;
        }
        finally
        {
            _gate.Release();
        }
    }
}

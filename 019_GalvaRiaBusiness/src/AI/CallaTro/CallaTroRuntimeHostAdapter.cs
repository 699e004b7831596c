/*
 * Lets callers depend on the runtime-host interface instead of the daemon manager; the adapter
 * holds no state, so availability and the current endpoint are read live on each access and may
 * change between calls.
 */
using GalvaRia.Interface.AI.CallaTro;
using GalvaRia.Interface.AI.CallaTro.Models;

namespace GalvaRia.Business.AI.CallaTro
{
    /// <summary>
    /// Exposes the daemon manager through ICallaTroRuntimeHost; start, restart, stop and the
    /// endpoint state all come from that manager.
    /// </summary>
    public sealed class CallaTroRuntimeHostAdapter : ICallaTroRuntimeHost
    {
        private readonly CallaTroDaemonManager _daemonManager;
        public CallaTroRuntimeHostAdapter(CallaTroDaemonManager daemonManager)
        {
            _daemonManager = daemonManager;
        }

        public CallaTroDaemonEndpoint? CurrentEndpoint => _daemonManager.CurrentEndpoint;

        public bool IsAvailable => _daemonManager.IsAvailable;

        public Task<CallaTroDaemonEndpoint> EnsureStartedAsync(CancellationToken cancellationToken = default)
        {
            return _daemonManager.EnsureStartedAsync(cancellationToken);
        }

        /// <summary>
        /// The boolean result is the daemon manager's own, passed back unchanged.
        /// </summary>
        public Task<bool> RestartIfRunningAsync(CancellationToken cancellationToken = default)
        {
            return _daemonManager.RestartIfRunningAsync(cancellationToken);
        }

        public void Stop()
        {
            _daemonManager.Stop();
        }
    }
}

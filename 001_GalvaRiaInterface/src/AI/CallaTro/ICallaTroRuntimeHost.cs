/*
 * Exposes the runtime's current daemon endpoint and whether it is available, starts the runtime on
 * demand, restarts it only if it is running, and stops it synchronously.
 */
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.AI.CallaTro.Models;

namespace GalvaRia.Interface.AI.CallaTro;

public interface ICallaTroRuntimeHost
{
    CallaTroDaemonEndpoint CurrentEndpoint { get; }
    bool IsAvailable { get; }

    Task<CallaTroDaemonEndpoint> EnsureStartedAsync(CancellationToken cancellationToken = default);

    Task<bool> RestartIfRunningAsync(CancellationToken cancellationToken = default);

    void Stop();
}

/*
 * Gets and sets the daemon environment asynchronously, and both calls require a cancellation token
 * and return a snapshot.
 */
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Model.Gms;

namespace GalvaRia.Interface.Gms;

public interface IHdpDaemonEnvironmentService
{
    Task<HdpDaemonEnvironmentSnapshot> GetEnvironmentAsync(CancellationToken cancellationToken);

    Task<HdpDaemonEnvironmentSnapshot> SetEnvironmentAsync(
        HdpDaemonEnvironment configuration,
        CancellationToken cancellationToken);
}

/*
 * Maps a candidate security to the resolved main-contract security, asynchronously.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface IMainContractResolverPort
{
    Task<Security> ResolveMainSecurityAsync(Security candidate, CancellationToken cancellationToken = default);
}

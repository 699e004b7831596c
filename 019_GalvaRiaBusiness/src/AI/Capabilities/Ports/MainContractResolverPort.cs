/*
 * Maps a candidate security to its main contract through the MainContractClass singleton. It
 * returns null for a bad candidate or a bad lookup result.
 */
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;

namespace GalvaRia.Business.AI.Capabilities.Ports;

public sealed class MainContractResolverPort : IMainContractResolverPort
{
    public async Task<Security?> ResolveMainSecurityAsync(Security candidate, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (Security.IsNullOrBad(candidate))
        {
            return null;
        }

        var mainContractService = MainContractClass.Getinstance();
        // The main-contract cache is awaited before the lookup. The token is not passed into this
        // call, so cancellation is only observed before and after it.
        await mainContractService.GetCacheMainContractSecutiry().ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        var mainSecurity = mainContractService.GetMainSecurity(candidate);
        return Security.IsNullOrBad(mainSecurity) ? null : mainSecurity;
    }
}

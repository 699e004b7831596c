/*
 * Asynchronously resolves a security from a request object into a resolve result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface ISecurityResolverPort
{
    Task<SecurityResolveResult> ResolveAsync(SecurityResolveRequest request,
        CancellationToken cancellationToken = default);
}

/*
 * Interface that resolves a security from a request and returns a result object.
 */
namespace GalvaRia.Interface.Capabilities.Ports;

public interface ISecurityResolverPort
{
    Task<SecurityResolveResult> ResolveAsync(
        SecurityResolveRequest request,
        CancellationToken cancellationToken = default);
}

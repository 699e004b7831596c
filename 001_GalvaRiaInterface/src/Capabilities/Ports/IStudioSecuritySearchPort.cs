/*
 * Interface that searches for candidate securities and returns them as an ordered, read-only list.
 */
namespace GalvaRia.Interface.Capabilities.Ports;

public interface IStudioSecuritySearchPort
{
    Task<IReadOnlyList<StudioSecurityCandidate>> SearchAsync(
        StudioSecuritySearchRequest request,
        CancellationToken cancellationToken = default);
}

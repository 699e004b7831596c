/*
 * Interface for navigating the workspace to reference or security pages for a security.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface IWorkspaceReferenceNavigationPort
{
    Task<WorkspaceReferenceNavigationResult> NavigateReferenceAsync(
        Security security,
        string assetType,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The security page call also takes a period and a list of source securities.
    /// </summary>
    Task<WorkspaceReferenceNavigationResult> NavigateSecurityPageAsync(
        Security security,
        string period,
        IReadOnlyList<Security> sourceSecurities,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The update call finds its target by a Guid ticket instead of a page key and returns success
    /// as a bool.
    /// </summary>
    Task<bool> TryUpdateSecurityPageSourceAsync(
        Guid sourceTicket,
        Security security,
        IReadOnlyList<Security> sourceSecurities,
        CancellationToken cancellationToken = default);
}

/*
 * Interface that sets the current security on a workspace page and returns a selection result.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface IWorkspaceSecuritySelectionPort
{
    Task<WorkspaceSecuritySelectionResult> SetCurrentSecurityAsync(
        Security security,
        string pageKey,
        CancellationToken cancellationToken = default);
}

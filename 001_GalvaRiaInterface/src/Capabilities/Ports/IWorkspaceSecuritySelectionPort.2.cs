/*
 * Sets the current security on a given workspace page and returns a typed selection result.
 */
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface IWorkspaceSecuritySelectionPort
{
    Task<WorkspaceSecuritySelectionResult> SetCurrentSecurityAsync(Security security,
        string pageKey,
        CancellationToken cancellationToken = default);
}

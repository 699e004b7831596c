/*
 * Switches the workspace to a page by key and reports success as a bool.
 */
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface IWorkspaceNavigationPort
{
    Task<bool> SwitchToPageAsync(string pageKey, CancellationToken cancellationToken = default);
}

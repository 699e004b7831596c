/*
 * Interface that switches workspace pages and reports success as a bool.
 */
namespace GalvaRia.Interface.Capabilities.Ports;

public interface IWorkspaceNavigationPort
{
    Task<bool> SwitchToPageAsync(
        string pageKey,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The path variant also selects a primary tab and a secondary tab.
    /// </summary>
    Task<bool> SwitchToPagePathAsync(
        string pageKey,
        string primaryTab,
        string secondaryTab,
        CancellationToken cancellationToken = default);
}

/*
 * Ensures a workbench page exists for a given initialization mode, activates a page by Guid, and
 * lists the fixed tabs. TryEnsureWorkbenchPage outputs a Guid of the type TryActivateWorkbenchPage
 * takes.
 */
namespace GalvaRia.Interface.AI;

public interface IWorkbenchPageHost
{
    bool TryEnsureWorkbenchPage(
        string initializationMode,
        out Guid workspacePageId,
        out string message,
        out string resultJson);

    bool TryActivateWorkbenchPage(
        Guid workspacePageId,
        out string message,
        out string resultJson);

    IReadOnlyList<AIWorkbenchTabSnapshot> GetFixedTabs();
}

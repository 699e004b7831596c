/*
 * Interface that applies a workbench template to a page, checked against an expected base hash.
 */
namespace GalvaRia.Interface.Capabilities.Ports;

public interface IWorkspaceWorkbenchPort
{
    /// <summary>
    /// The token has no default, so every caller must pass one.
    /// </summary>
    Task<WorkspaceLayoutMutationResult> ApplyWorkbenchAsync(
        Guid? pageId,
        string pageName,
        string templateJson,
        string expectedBaseHash,
        CancellationToken token);
}

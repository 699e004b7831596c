/*
 * Interface for layout page operations, each addressed by a string page key.
 */
namespace GalvaRia.Interface.Capabilities.Ports;

public interface IWorkspaceLayoutPagePort
{
    /// <summary>
    /// Rename, duplicate and close each also take a target page name.
    /// </summary>
    Task<WorkspaceLayoutMutationResult> RenameLayoutPageAsync(
        string pageName,
        string pageKey,
        string targetPageName,
        CancellationToken cancellationToken = default);

    Task<WorkspaceLayoutMutationResult> DuplicateLayoutPageAsync(
        string pageKey,
        string targetPageName,
        CancellationToken cancellationToken = default);

    Task<WorkspaceLayoutMutationResult> CloseLayoutPageAsync(
        string pageKey,
        string targetPageName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Close-all takes only a page key, and every call returns a layout mutation result.
    /// </summary>
    Task<WorkspaceLayoutMutationResult> CloseAllLayoutPagesAsync(
        string pageKey,
        CancellationToken cancellationToken = default);
}

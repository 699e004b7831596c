/*
 * Interface for custom workspace pages.
 */
namespace GalvaRia.Interface.Capabilities.Ports;

public interface IWorkspaceCustomPagePort
{
    /// <summary>
    /// A page is created from a title alone. Rename, close and activate all address the page by
    /// Guid, and every call returns the same result type.
    /// </summary>
    Task<WorkspaceCustomPageResult> CreateCustomPageAsync(
        string title,
        CancellationToken cancellationToken = default);

    Task<WorkspaceCustomPageResult> RenameCustomPageAsync(
        Guid pageId,
        string title,
        CancellationToken cancellationToken = default);

    Task<WorkspaceCustomPageResult> CloseCustomPageAsync(
        Guid pageId,
        CancellationToken cancellationToken = default);

    Task<WorkspaceCustomPageResult> ActivateCustomPageAsync(
        Guid pageId,
        CancellationToken cancellationToken = default);
}

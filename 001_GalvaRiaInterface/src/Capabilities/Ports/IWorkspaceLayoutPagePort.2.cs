/*
 * Asynchronous layout page operations: rename, duplicate, close one page or close all pages, each
 * returning a WorkspaceLayoutMutationResult. The rename call takes the new page name first and the
 * page key second, as TryRenameLayoutPage on the workspace host does, so take care not to swap the
 * two adjacent strings.
 */
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface IWorkspaceLayoutPagePort
{
    Task<WorkspaceLayoutMutationResult> RenameLayoutPageAsync(string pageName, string pageKey, CancellationToken cancellationToken = default);

    Task<WorkspaceLayoutMutationResult> DuplicateLayoutPageAsync(string pageKey, CancellationToken cancellationToken = default);

    Task<WorkspaceLayoutMutationResult> CloseLayoutPageAsync(string pageKey, CancellationToken cancellationToken = default);

    Task<WorkspaceLayoutMutationResult> CloseAllLayoutPagesAsync(string pageKey, CancellationToken cancellationToken = default);
}

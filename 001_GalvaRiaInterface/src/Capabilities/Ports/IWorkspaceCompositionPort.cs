/*
 * Interface for workspace composition: rendering one component, which can be preview-only, and
 * preflighting or creating a composition document.
 */
namespace GalvaRia.Interface.Capabilities.Ports;

public interface IWorkspaceCompositionPort
{
    Task<WorkspaceCompositionResult> RenderComponentAsync(
        WorkspaceComponentRequest request,
        bool previewOnly,
        CancellationToken token = default);

    /// <summary>
    /// Preflight and create take the same document type and return the same result type.
    /// </summary>
    Task<WorkspaceCompositionResult> PreflightCompositionAsync(
        WorkspaceCompositionDocument document,
        CancellationToken cancellationToken = default);

    Task<WorkspaceCompositionResult> CreateCompositionAsync(
        WorkspaceCompositionDocument document,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The import call takes a content hash together with the raw HTML.
    /// </summary>
    Task<WorkspaceCompositionResult> ImportCompositionHtmlAsync(
        string contentHash,
        string html,
        CancellationToken cancellationToken = default);
}

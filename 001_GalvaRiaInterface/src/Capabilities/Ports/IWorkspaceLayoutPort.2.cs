/*
 * Asynchronous layout operations whose parameters mirror the layout methods of IAIWorkspaceHost.
 * Where the host uses Try methods with out message and JSON, this port returns a
 * WorkspaceLayoutMutationResult for changes. Snapshots, validation, previews and the template list
 * come back as plain strings. Inspection returns a typed WorkspaceLayoutInspectResult, and page
 * rename, duplicate and close operations belong to IWorkspaceLayoutPagePort.
 */
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface IWorkspaceLayoutPort
{
    Task<string> GetLayoutSnapshotAsync(string pageKey, CancellationToken cancellationToken = default);

    Task<WorkspaceLayoutInspectResult> InspectLayoutAsync(string pageKey, CancellationToken cancellationToken = default);

    Task<string> ValidateLayoutTemplateAsync(string templateJson, string pageKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same template JSON, page key and replace flag as ApplyLayoutTemplateAsync, but
    /// returns a string instead of a mutation result.
    /// </summary>
    Task<string> PreviewLayoutTemplateAsync(string templateJson, string pageKey, bool replace, CancellationToken cancellationToken = default);

    Task<WorkspaceLayoutMutationResult> ApplyLayoutTemplateAsync(string templateJson,
        string pageKey,
        bool replace,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Same page key and replace flag as ApplyLayoutTemplateAsync, but picks a stored template by
    /// name instead of taking JSON text.
    /// </summary>
    Task<WorkspaceLayoutMutationResult> ApplyNamedLayoutTemplateAsync(string templateName,
        string pageKey,
        bool replace,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// groupName comes after the cancellation token so it can stay optional. A caller who passes it
    /// by position must also pass a token, or else name the argument.
    /// </summary>
    Task<WorkspaceLayoutMutationResult> EditLayoutAsync(string operation,
        string pageKey,
        string sourcePanelId,
        int? sourceIndex,
        string targetPanelId,
        int? targetIndex,
        string widgetKey,
        string position,
        double? ratio,
        int? tabIndex,
        CancellationToken cancellationToken = default,
        string groupName = null);

    Task<string> ListLayoutTemplatesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Three save forms. This one stores the given JSON under a name, the As form saves a page
    /// under a given name, and the Current form takes only a page key.
    /// </summary>
    Task<WorkspaceLayoutMutationResult> SaveLayoutTemplateAsync(string templateName,
        string templateJson,
        CancellationToken cancellationToken = default);

    Task<WorkspaceLayoutMutationResult> SaveLayoutTemplateAsAsync(string templateName,
        string pageKey,
        CancellationToken cancellationToken = default);

    Task<WorkspaceLayoutMutationResult> SaveCurrentLayoutTemplateAsync(string pageKey,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Rename and duplicate both take the existing name first and the new name second.
    /// </summary>
    Task<WorkspaceLayoutMutationResult> RenameLayoutTemplateAsync(string templateName,
        string newTemplateName,
        CancellationToken cancellationToken = default);

    Task<WorkspaceLayoutMutationResult> DuplicateLayoutTemplateAsync(string templateName,
        string newTemplateName,
        CancellationToken cancellationToken = default);

    Task<WorkspaceLayoutMutationResult> DeleteLayoutTemplateAsync(string templateName,
        CancellationToken cancellationToken = default);

    Task<WorkspaceLayoutMutationResult> UndoLayoutAsync(string pageKey, CancellationToken cancellationToken = default);
}

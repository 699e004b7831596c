/*
 * Interface for reading, editing and managing workspace layouts and named layout templates, with
 * each call scoped by a string page key.
 */
namespace GalvaRia.Interface.Capabilities.Ports;

public partial interface IWorkspaceLayoutPort
{
    /// <summary>
    /// Reads return raw strings: the snapshot here, plus validation, preview and template listing
    /// below. Inspection returns a typed result instead.
    /// </summary>
    Task<string> GetLayoutSnapshotAsync(
        string pageKey,
        CancellationToken cancellationToken = default);

    Task<WorkspaceLayoutInspectResult> InspectLayoutAsync(
        string pageKey,
        CancellationToken cancellationToken = default);

    Task<string> ValidateLayoutTemplateAsync(
        string templateJson,
        string pageKey,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Preview takes the same template JSON, page key and replace flag as apply, but returns a
    /// string instead of a mutation result.
    /// </summary>
    Task<string> PreviewLayoutTemplateAsync(
        string templateJson,
        string pageKey,
        bool replace,
        CancellationToken cancellationToken = default);

    Task<WorkspaceLayoutMutationResult> ApplyLayoutTemplateAsync(
        string templateJson,
        string pageKey,
        bool replace,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// This call works like the JSON apply above, but selects a stored template by name.
    /// </summary>
    Task<WorkspaceLayoutMutationResult> ApplyNamedLayoutTemplateAsync(
        string templateName,
        string pageKey,
        bool replace,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// All edit kinds go through one operation string with nullable panel, index, widget, position,
    /// ratio and tab arguments. The groupName parameter comes after the optional token, so a
    /// positional call must also supply the token; it is usually passed by name.
    /// </summary>
    Task<WorkspaceLayoutMutationResult> EditLayoutAsync(
        string operation,
        string pageKey,
        string? sourcePanelId,
        int? sourceIndex,
        string? targetPanelId,
        int? targetIndex,
        string? widgetKey,
        string? position,
        double? ratio,
        int? tabIndex,
        CancellationToken cancellationToken = default,
        string? groupName = null);

    Task<string> ListLayoutTemplatesAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Templates can be saved from supplied JSON, from a page under a new name, or from a page
    /// alone.
    /// </summary>
    Task<WorkspaceLayoutMutationResult> SaveLayoutTemplateAsync(
        string templateName,
        string templateJson,
        CancellationToken cancellationToken = default);

    Task<WorkspaceLayoutMutationResult> SaveLayoutTemplateAsAsync(
        string templateName,
        string pageKey,
        CancellationToken cancellationToken = default);

    Task<WorkspaceLayoutMutationResult> SaveCurrentLayoutTemplateAsync(
        string pageKey,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Rename and duplicate take both the existing and the new template name.
    /// </summary>
    Task<WorkspaceLayoutMutationResult> RenameLayoutTemplateAsync(
        string templateName,
        string newTemplateName,
        CancellationToken cancellationToken = default);

    Task<WorkspaceLayoutMutationResult> DuplicateLayoutTemplateAsync(
        string templateName,
        string newTemplateName,
        CancellationToken cancellationToken = default);

    Task<WorkspaceLayoutMutationResult> DeleteLayoutTemplateAsync(
        string templateName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Undo is scoped to a single page key.
    /// </summary>
    Task<WorkspaceLayoutMutationResult> UndoLayoutAsync(
        string pageKey,
        CancellationToken cancellationToken = default);
}

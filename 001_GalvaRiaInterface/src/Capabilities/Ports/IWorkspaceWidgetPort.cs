/*
 * Interface that reads the widget state of a page as JSON and adds or configures widgets on it.
 */
namespace GalvaRia.Interface.Capabilities.Ports;

public interface IWorkspaceWidgetPort
{
    Task<string> GetWidgetStateJsonAsync(
        string pageKey,
        CancellationToken cancellationToken = default);

    Task<WorkspaceWidgetMutationResult> AddWidgetAsync(
        string widgetKey,
        string pageKey,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The config key and value are strings. The optional instanceHint comes after the token, so
    /// callers pass it by name.
    /// </summary>
    Task<WorkspaceWidgetMutationResult> SetWidgetConfigAsync(
        string widgetTypeKey,
        string configKey,
        string configValue,
        string pageKey,
        CancellationToken cancellationToken = default,
        string? instanceHint = null);
}

/*
 * Widget operations on a page: read widget state as JSON, add a widget by key, and set one config
 * key to a string value on a widget type. An optional instance hint comes after the cancellation
 * token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface IWorkspaceWidgetPort
{
    Task<string> GetWidgetStateJsonAsync(string pageKey, CancellationToken cancellationToken = default);

    Task<WorkspaceWidgetMutationResult> AddWidgetAsync(string widgetKey,
        string pageKey,
        CancellationToken cancellationToken = default);

    Task<WorkspaceWidgetMutationResult> SetWidgetConfigAsync(string widgetTypeKey,
        string configKey,
        string configValue,
        string pageKey,
        CancellationToken cancellationToken = default,
        string instanceHint = null);
}

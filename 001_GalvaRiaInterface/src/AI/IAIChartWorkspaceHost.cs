namespace GalvaRia.Interface.AI;

/// <summary>
/// Optional host capability for page-scoped chart widgets available after the 协作
/// surface is gone from the workspace tree.
/// </summary>
public interface IAIChartWorkspaceHost
{
    /// <summary>
    /// State is returned as a JSON string.
    /// </summary>
    string GetActiveChartWidgetsStateJson();

    /// <summary>
    /// Returns false with message when the config cannot be routed to an active chart.
    /// </summary>
    bool TryRouteActiveChartConfig(
        string widgetType,
        string key,
        string value,
        string instanceHint,
        out string message);
}

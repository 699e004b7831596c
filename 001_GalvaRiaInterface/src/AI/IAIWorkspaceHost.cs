namespace GalvaRia.Interface.AI;

public interface IAIWorkspaceHost
{
    /// <summary>
    /// Null when no page is current.
    /// </summary>
    string? CurrentPageKey { get; }

    /// <summary>
    /// Null when no security is current.
    /// </summary>
    AIWorkspaceSecuritySnapshot? CurrentSecurity { get; }

    /// <summary>
    /// Code and name of CurrentSecurity, for callers that read them on their own.
    /// </summary>
    string? CurrentSecurityCode => CurrentSecurity?.Code;

    string? CurrentSecurityName => CurrentSecurity?.Name;

    /// <summary>
    /// One current natural-dock 协作 controller. The host projects this controller's
    /// observable state and never becomes the workbench-state writer.
    /// </summary>
    AIWorkspaceWorkbenchLayout? CurrentWorkbenchLayout { get; }

    /// <summary>
    /// Keys returned here are the pageKey values accepted by the methods below.
    /// </summary>
    IReadOnlyList<string> GetAvailablePageKeys();

    /// <summary>
    /// A null pageKey leaves the target page to the host. On false, message carries the reason.
    /// </summary>
    bool TryAddWidget(
        string widgetKey,
        string? pageKey,
        out string message);

    /// <summary>
    /// Deterministic read model for independent Agent layout authoring.
    /// </summary>
    string GetLayoutSnapshot(string? pageKey);

    /// <summary>
    /// Visible-surface projection with live widget runtime state.
    /// Hosts that cannot prove freshness must fail closed.
    /// </summary>
    string GetDisplayedWidgetsSnapshot(string? pageKey);

    /// <summary>
    /// Host-owned, non-persistent perception frame for the exact target surface.
    /// Implementations must not create or activate a page when the request fails.
    /// </summary>
    string CaptureLayoutScreenshot(string? pageKey);

    /// <summary>
    /// Validates a renderable project-equivalent candidate template for the target page.
    /// </summary>
    string ValidateLayoutTemplate(string templateJson, string? pageKey);

    /// <summary>
    /// Previews the apply-path tree of a template while guaranteeing that
    /// neither the existing host nor a bound page record the target.
    /// </summary>
    string PreviewLayoutTemplate(string templateJson, string? pageKey, bool replace);

    /// <summary>
    /// Applies a layout template to the target page.
    /// </summary>
    bool TryApplyLayoutTemplate(
        string templateJson,
        string? pageKey,
        bool replace,
        out string message,
        out string resultJson);

    /// <summary>
    /// Applies a named entry from the template library. <c>replace=false</c>
    /// preserves the original title/alignment.
    /// </summary>
    bool TryApplyNamedLayoutTemplate(
        string templateName,
        string? pageKey,
        bool replace,
        out string message,
        out string resultJson);

    /// <summary>
    /// Hierarchical structural editing. Implementations request existing atomic
    /// operations while retaining the existing PanelId and binding generation.
    /// The 协作 empty-state action no longer arrives as an AI request.
    /// </summary>
    /// <param name="operation">inspect/refresh/split_left/tabify_into/insert_marker/move_before/move_after/move_root_left/move_root_right/extract/remove/select_tab/resize_splitter/set_group_name。</param>
    /// <param name="groupName">Arbitrary updater-tree label for the natural-dock set_group_name operation; null/empty clears the label.</param>
    bool TryEditLayout(
        string operation,
        string? pageKey,
        string? sourcePanelId,
        int? sourceIndex,
        string? targetPanelId,
        int? targetIndex,
        string? widgetKey,
        string? position,
        double? ratio,
        int? tabIndex,
        out string message,
        out string? resultJson,
        string? groupName = null);

    /// <summary>
    /// Returns the template library as a string.
    /// </summary>
    string ListLayoutTemplates();

    /// <summary>
    /// Saves supplied template JSON under templateName; the Save* variants differ in where the
    /// template comes from.
    /// </summary>
    bool TrySaveLayoutTemplate(
        string templateName,
        string templateJson,
        out string message,
        out string? resultJson);

    /// <summary>
    /// Captures the layout of pageKey under a new templateName.
    /// </summary>
    bool TrySaveLayoutTemplateAs(
        string templateName,
        string? pageKey,
        out string message,
        out string? resultJson);

    /// <summary>
    /// Saves the current page layout without taking a name.
    /// </summary>
    bool TrySaveCurrentLayoutTemplate(
        string? pageKey,
        out string message,
        out string? resultJson);

    /// <summary>
    /// Template operations report through message and a nullable resultJson. Callers must handle a
    /// null resultJson.
    /// </summary>
    bool TryRenameLayoutTemplate(
        string templateName,
        string newTemplateName,
        out string message,
        out string? resultJson);

    bool TryDuplicateLayoutTemplate(
        string templateName,
        string newTemplateName,
        out string message,
        out string? resultJson);

    bool TryDeleteLayoutTemplate(
        string templateName,
        out string message,
        out string? resultJson);

    /// <summary>
    /// A null pageName is allowed; the host decides how to handle it.
    /// </summary>
    bool TryRenameLayoutPage(
        string? pageName,
        string? pageKey,
        out string message,
        out string? resultJson);

    bool TryDuplicateLayoutPage(
        string? pageKey,
        out string message,
        out string? resultJson);

    bool TryCloseLayoutPage(
        string? pageKey,
        out string message,
        out string? resultJson);

    /// <summary>
    /// Takes a pageKey even though it closes all pages.
    /// </summary>
    bool TryCloseAllLayoutPages(
        string? pageKey,
        out string message,
        out string? resultJson);

    /// <summary>
    /// Undoes the last layout change on the target page.
    /// </summary>
    bool TryUndoLayout(
        string? pageKey,
        out string message,
        out string? resultJson);

    /// <summary>
    /// Returns a JSON snapshot of the workspace tree with the widgets that are currently active
    /// (visible to the user) on the given page tagged as such.
    /// </summary>
    string GetActiveWidgetsStateJson(string? pageKey);

    /// <summary>
    /// Routes a per-widget configuration mutation (e.g. ChartManager.Interval=1d,
    /// L1SnapVerticalView.ShowTradeVolume=true) to the first open surface that matches
    /// <paramref name="widgetTypeKey"/>, optionally narrowed further by
    /// <paramref name="instanceHint"/>.
    /// </summary>
    bool TryRouteWidgetConfig(
        string widgetTypeKey,
        string configKey,
        string configValue,
        string? pageKey,
        out string message,
        string? instanceHint = null);
}

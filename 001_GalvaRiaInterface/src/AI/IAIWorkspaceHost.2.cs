/*
 * Gives AI features synchronous access to the workspace. It reports the current page and security,
 * returns layout and widget snapshots as strings, and changes pages, templates and widgets through
 * Try methods. The Try methods return a success flag with a message in an out parameter. Most of
 * them also return a JSON result. Most methods take a page key to choose the page they act on. The
 * page-key list and the template methods that address templates by name take none.
 */
using System.Collections.Generic;

namespace GalvaRia.Interface.AI;

public interface IAIWorkspaceHost
{
    string CurrentPageKey { get; }
    string CurrentSecurityCode { get; }
    string CurrentSecurityName { get; }
    IReadOnlyList<string> GetAvailablePageKeys();
    bool TryAddWidget(string widgetKey, string pageKey, out string message);
    string GetLayoutSnapshot(string pageKey);
    string GetDisplayedWidgetsSnapshot(string pageKey);
    string CaptureLayoutScreenshot(string pageKey);
    string ValidateLayoutTemplate(string templateJson, string pageKey);
    /// <summary>
    /// Takes the same template, page key and replace flag as TryApplyLayoutTemplate, but returns a
    /// single string instead of a flag and out parameters.
    /// </summary>
    string PreviewLayoutTemplate(string templateJson, string pageKey, bool replace);
    bool TryApplyLayoutTemplate(string templateJson, string pageKey, bool replace, out string message, out string resultJson);
    bool TryApplyNamedLayoutTemplate(string templateName, string pageKey, bool replace, out string message, out string resultJson);
    /// <summary>
    /// One entry point for every layout edit, chosen by the operation string. The indexes, ratio
    /// and tab index are nullable, so a caller passes null for whatever an operation does not use.
    /// groupName comes after the out parameters because C# requires optional parameters to come
    /// last.
    /// </summary>
    bool TryEditLayout(string operation, string pageKey, string sourcePanelId, int? sourceIndex, string targetPanelId, int? targetIndex, string widgetKey, string position, double? ratio, int? tabIndex, out string message, out string resultJson, string groupName = null);
    string ListLayoutTemplates();
    bool TrySaveLayoutTemplate(string templateName, string templateJson, out string message, out string resultJson);
    bool TrySaveLayoutTemplateAs(string templateName, string pageKey, out string message, out string resultJson);
    bool TrySaveCurrentLayoutTemplate(string pageKey, out string message, out string resultJson);
    bool TryRenameLayoutTemplate(string templateName, string newTemplateName, out string message, out string resultJson);
    bool TryDuplicateLayoutTemplate(string templateName, string newTemplateName, out string message, out string resultJson);
    bool TryDeleteLayoutTemplate(string templateName, out string message, out string resultJson);
    bool TryRenameLayoutPage(string pageName, string pageKey, out string message, out string resultJson);
    bool TryDuplicateLayoutPage(string pageKey, out string message, out string resultJson);
    bool TryCloseLayoutPage(string pageKey, out string message, out string resultJson);
    bool TryCloseAllLayoutPages(string pageKey, out string message, out string resultJson);
    bool TryUndoLayout(string pageKey, out string message, out string resultJson);
    string GetActiveWidgetsStateJson(string pageKey);
    /// <summary>
    /// instanceHint is optional and follows the out message for the same reason. The config value
    /// is always passed as a string.
    /// </summary>
    bool TryRouteWidgetConfig(string widgetTypeKey, string configKey, string configValue, string pageKey, out string message, string instanceHint = null);
}

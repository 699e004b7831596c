/*
 * Routes AI layout requests from the main workspace to an editable DiyPage, switches the
 * navigation page shown in the content slot, and passes security selection on from the detail
 * workspace. Most AI write requests follow one chain: fill in a blank page key, map it through
 * ResolveAiTargetPageKey, switch to that page, resolve its DiyPage, then delegate to it. Each
 * failed step returns a short Chinese message, and where there is JSON output it is
 * {"success":false}. Layout template library calls skip the page chain and go to DiyPage statics.
 * Page switching runs SwitchPage, then ApplyPageSwitch, then RaiseNavigationStateChanged, and all
 * of them share _activeNavKey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Business.Chart;
using GalvaRia.CompositeControl.Trade;
using GalvaRia.Interface;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Product.Pages;
using GalvaRia.Product.Pages.Feature;
using GalvaRia.Product.Paths;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Workspace;
using GalvaRia.Workspace.DiyPage;

namespace GalvaRia.Product.Shell;

/// <summary>
/// 主工作区: 左侧导航 + 右侧内容区
/// </summary>
public partial class MainWorkspaceView : UserControl, IMainPageSecuritySelectionHost
{
    /// <summary>
    /// Picks the first active toolbox page that both accepts the widget key and takes a float-dock
    /// hint at the screen point. Every other page has its hint cancelled, so at most one page shows
    /// a hint. For pages A, B and C where B is the first to accept, A and C are cancelled and B is
    /// returned. C is cancelled even if it would accept, because a target already exists.
    /// </summary>
    private DiyPage? UpdateToolboxDockTarget(PixelPoint screenPt, string key)
    {
        DiyPage? target = null;
        foreach (var page in ActiveToolboxPages)
        {
            if (target == null && page.CanAddWidget(key) && page.UpdateFloatDockHint(screenPt))
            {
                target = page;
            }
            else
            {
                page.CancelFloatDock();
            }
        }

        // The page remembered from the last call may no longer be among ActiveToolboxPages, so the
        // loop may not reach it; it is cancelled here when it lost the target role.
        if (_toolboxDockPage != null && !ReferenceEquals(_toolboxDockPage, target))
        {
            _toolboxDockPage.CancelFloatDock();
        }

        _toolboxDockPage = target;
        return target;
    }

    /// <summary>
    /// Clears hints on every active page and also on the remembered target, which can fall outside
    /// the active set, then forgets the target.
    /// </summary>
    private void CancelToolboxDockHints()
    {
        foreach (var page in ActiveToolboxPages)
        {
            page.CancelFloatDock();
        }
        _toolboxDockPage?.CancelFloatDock();
        _toolboxDockPage = null;
    }

    /// <summary>
    /// Builds {"pages":[...]} from the custom page tabs. For each storage key, live layout tabs are
    /// used when the page is loaded. Otherwise the saved tabs are read from the config directory
    /// and cut down to id, name and the widget keys in order.
    /// </summary>
    private string GetCustomPagesLayoutSnapshot()
    {
        string? configDirectory;
        Guid[]? expectedPageIds;
        Dictionary<string, LiveCustomPages> livePages;
        // CaptureCustomPageCatalog reads UI state, so it runs on the UI thread; Invoke blocks the
        // calling thread until the capture returns.
        if (Dispatcher.UIThread.CheckAccess())
        {
            (configDirectory, expectedPageIds, livePages) = CaptureCustomPageCatalog();
        }
        else
        {
            (configDirectory, expectedPageIds, livePages) = Dispatcher.UIThread.Invoke(CaptureCustomPageCatalog);
        }

        // In embedded portal mode, when the catalog gives no expected ids, the module ids come
        // from the saved portal modules file; if that file cannot be read, the ids stay null.
        if (_embeddedPortalSinglePage && expectedPageIds == null
            && configDirectory != null
            && JsonHelper.TryReadJsonFileData<SavedPortalDirectory>(
                AiProductPaths.GetPortalModulesPath(configDirectory), out var portalDirectory))
        {
            expectedPageIds = portalDirectory?.Modules?
                .OfType<PortalModuleCatalog.Module>()
                .Select(module => module.Id)
                .ToArray();
        }

        // Embedded portal mode: the dashboard key comes first, then one key for each distinct
        // non-empty module id. For example, ids [g1, Empty, g1] give [dashboard, StorageKey(g1)].
        // Other modes use only the default custom page key.
        var storageKeys = _embeddedPortalSinglePage
            ? new[] { PortalDashboardStorageKey }
                .Concat((expectedPageIds ?? Array.Empty<Guid>())
                    .Where(id => id != Guid.Empty)
                    .Distinct()
                    .Select(PortalModuleCatalog.StorageKey))
            : new[] { DiyPageOptions.CreateCustomPage("default").StorageKey };
        var profiles = new List<object>();
        foreach (var storageKey in storageKeys)
        {
            // If a key is present with a null value, the page is neither reported nor read from
            // saved files.
            if (livePages.TryGetValue(storageKey, out var livePage))
            {
                if (livePage == null)
                {
                    continue;
                }

                // The live layout must have a "tabs" array whose entries each carry
                // "workspacePageId"; JsonElement.GetProperty throws when a property is absent.
                using var pageDocument = JsonHelper.ParseDocument(livePage.Layout);
                foreach (var tab in pageDocument.RootElement.GetProperty("tabs").EnumerateArray())
                {
                    var pageIdValue = tab.GetProperty("workspacePageId");
                    // Only tabs whose id is a GUID listed in the live page's PageIds are kept.
                    if (pageIdValue.TryGetGuid(out var pageId) && livePage.PageIds.Contains(pageId))
                    {
                        // Clone detaches the element from pageDocument, which is disposed when
                        // this scope ends.
                        profiles.Add(tab.Clone());
                    }
                }
                // Skips the saved-file branch so a live page's tabs are not reported twice.
                continue;
            }

            foreach (var tab in ReadSavedCustomPageTabs(configDirectory, storageKey))
            {
                profiles.Add(new
                {
                    workspacePageId = tab.WorkspacePageId,
                    name = tab.Name,
                    layout = new
                    {
                        orderedWidgets = ReadSavedWidgetKeys(tab.Root)
                            .Select(key => new { widgetKey = key })
                            .ToArray()
                    }
                });
            }
        }

        // Serialization errors propagate to the caller rather than giving a fallback string.
        return JsonHelper.SerializeObjectByModelOrThrow(new { pages = profiles });
    }

    /// <summary>
    /// Checks the widget key against AIWidgetCatalog.All, switches to the target page and docks the
    /// widget into that page's current tab. The layout is saved only after a successful dock.
    /// </summary>
    public bool TryAddWidget(string widgetKey, string pageKey, out string message)
    {
        message = string.Empty;

        if (string.IsNullOrWhiteSpace(widgetKey)
            || !GalvaRia.Business.AI.AIWidgetCatalog.All.ContainsKey(widgetKey))
        {
            // A blank key and an unknown key get different messages.
            message = string.IsNullOrWhiteSpace(widgetKey) ? "组件键名不能为空" : $"不支持的 AI 组件: {widgetKey}";
            return false;
        }

        // Unlike the template and edit entry points, which default to CustomNavKey, a blank page
        // key here means the page now active.
        var targetPage = string.IsNullOrWhiteSpace(pageKey) ? _activeNavKey : pageKey;
        if (!TrySwitchAiTargetPage(targetPage))
        {
            message = $"不支持页面 {targetPage}";
            return false;
        }

        var diy = ResolveAiLayoutPage(targetPage);
        if (diy == null)
        {
            message = BuildUnsupportedAiLayoutMessage("添加组件");
            return false;
        }

        if (!diy.TryDockWidgetToCurrentTab(widgetKey))
        {
            message = $"添加组件失败: {widgetKey}";
            return false;
        }

        // Persists the docked widget straight away, so it survives without a further save.
        diy.SaveLayout();
        message = $"已添加组件 {widgetKey} 到 {targetPage}";
        return true;
    }

    /// <summary>
    /// The special CustomPagesLayoutSnapshotKey gives the combined custom pages snapshot without
    /// switching pages. Any other key reads from its resolved DiyPage, or returns an error JSON
    /// when no editable page resolves.
    /// </summary>
    public string GetLayoutSnapshot(string pageKey)
    {
        return pageKey == CustomPagesLayoutSnapshotKey
            ? GetCustomPagesLayoutSnapshot()
            : ResolveAiLayoutPage(pageKey)?.GetAiLayoutSnapshot()
                ?? BuildUnsupportedAiLayoutJson("读取布局");
    }

    /// <summary>
    /// Read-only calls like this one do not switch pages; they resolve the page for the key, or for
    /// the active page when the key is blank.
    /// </summary>
    public string GetDisplayedWidgetsSnapshot(string pageKey)
    {
        return ResolveAiLayoutPage(pageKey)?.GetAiDisplayedWidgetsSnapshot()
            ?? BuildUnsupportedAiLayoutJson("读取展示组件");
    }

    /// <summary>
    /// When no editable page resolves, the fallback JSON carries success=false plus the error.
    /// </summary>
    public string CaptureLayoutScreenshot(string pageKey)
    {
        return ResolveAiLayoutPage(pageKey)?.CaptureAiLayoutScreenshot()
            ?? BuildUnsupportedAiScreenshotJson("截图布局");
    }

    /// <summary>
    /// Validation and preview fall back to {valid:false, errors:[...]}, the shape a validation
    /// result uses.
    /// </summary>
    public string ValidateLayoutTemplate(string templateJson, string pageKey)
    {
        return ResolveAiLayoutPage(pageKey)?.ValidateAiLayoutTemplate(templateJson)
            ?? BuildUnsupportedAiValidationJson("校验布局模板");
    }

    public string PreviewLayoutTemplate(string templateJson, string pageKey, bool replace)
    {
        return ResolveAiLayoutPage(pageKey)?.PreviewAiLayoutTemplate(templateJson, replace)
            ?? BuildUnsupportedAiValidationJson("预览布局模板");
    }

    /// <summary>
    /// Switches to the target page before applying, so the template lands on the page the user then
    /// sees.
    /// </summary>
    public bool TryApplyLayoutTemplate(string templateJson, string pageKey, bool replace, out string message, out string resultJson)
    {
        var targetPage = string.IsNullOrWhiteSpace(pageKey) ? CustomNavKey : pageKey;
        if (!TrySwitchAiTargetPage(targetPage))
        {
            message = $"不支持页面 {targetPage}";
            resultJson = "{\"success\":false}";
            return false;
        }

        var diy = ResolveAiLayoutPage(targetPage);
        if (diy == null)
        {
            message = BuildUnsupportedAiLayoutMessage("应用布局");
            resultJson = "{\"success\":false}";
            return false;
        }

        return diy.TryApplyAiLayoutTemplate(templateJson, replace, out message, out resultJson);
    }

    /// <summary>
    /// Same guard chain as TryApplyLayoutTemplate, except the template is looked up by name inside
    /// the DiyPage.
    /// </summary>
    public bool TryApplyNamedLayoutTemplate(string templateName, string pageKey, bool replace, out string message, out string resultJson)
    {
        var targetPage = string.IsNullOrWhiteSpace(pageKey) ? CustomNavKey : pageKey;
        if (!TrySwitchAiTargetPage(targetPage))
        {
            message = $"不支持页面 {targetPage}";
            resultJson = "{\"success\":false}";
            return false;
        }

        var diy = ResolveAiLayoutPage(targetPage);
        if (diy == null)
        {
            message = BuildUnsupportedAiLayoutMessage("应用命名模板");
            resultJson = "{\"success\":false}";
            return false;
        }

        return diy.TryApplyNamedAiLayoutTemplate(templateName, replace, out message, out resultJson);
    }

    /// <summary>
    /// Passes every edit argument through unchanged; the DiyPage decides how to read operation,
    /// positions and ratio.
    /// </summary>
    public bool TryEditLayout(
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
        out string message,
        out string resultJson,
        string? groupName = null)
    {
        var targetPage = string.IsNullOrWhiteSpace(pageKey) ? CustomNavKey : pageKey;
        if (!TrySwitchAiTargetPage(targetPage))
        {
            message = $"不支持页面 {targetPage}";
            resultJson = "{\"success\":false}";
            return false;
        }

        var diy = ResolveAiLayoutPage(targetPage);
        if (diy == null)
        {
            message = BuildUnsupportedAiLayoutMessage("编辑布局");
            resultJson = "{\"success\":false}";
            return false;
        }

        return diy.TryEditAiLayout(
            operation,
            sourcePanelId,
            sourceIndex,
            targetPanelId,
            targetIndex,
            widgetKey,
            position,
            ratio,
            tabIndex,
            out message,
            out resultJson,
            groupName);
    }

    /// <summary>
    /// Like TryAddWidget, a blank page key means the page now active.
    /// </summary>
    public bool TryInsertChart(string? pageKey, string position, string period, Security security, out string message)
    {
        var targetPage = string.IsNullOrWhiteSpace(pageKey) ? _activeNavKey : pageKey;
        if (!TrySwitchAiTargetPage(targetPage))
        {
            message = $"不支持页面 {targetPage}";
            return false;
        }

        var diy = ResolveAiLayoutPage(targetPage);
        if (diy == null)
        {
            message = BuildUnsupportedAiLayoutMessage("插入图表");
            return false;
        }

        return diy.TryInsertAiChart(position, period, security, out message);
    }

    /// <summary>
    /// Template library calls build a fresh configuration on each call and touch no page, so they
    /// work whichever page is shown.
    /// </summary>
    public string ListLayoutTemplates()
    {
        return DiyPage.ListAiLayoutTemplates(ProductWorkspace.CreateConfiguration());
    }

    public bool TrySaveLayoutTemplate(string templateName, string templateJson, out string message, out string resultJson)
    {
        return DiyPage.TrySaveAiLayoutTemplate(ProductWorkspace.CreateConfiguration(), templateName, templateJson, out message, out resultJson);
    }

    /// <summary>
    /// Besides resolving, the page must be a custom page. In embedded portal mode the custom key
    /// maps to the discovery page, which must then report IsCustomPage.
    /// </summary>
    public bool TrySaveLayoutTemplateAs(string templateName, string pageKey, out string message, out string resultJson)
    {
        var targetPage = string.IsNullOrWhiteSpace(pageKey) ? CustomNavKey : pageKey;
        if (!TrySwitchAiTargetPage(targetPage))
        {
            message = $"不支持页面 {targetPage}";
            resultJson = "{\"success\":false}";
            return false;
        }

        var diy = ResolveAiLayoutPage(targetPage);
        if (diy == null || !diy.IsCustomPage)
        {
            message = "当前只支持在 自定义 页面另存为模板";
            resultJson = "{\"success\":false}";
            return false;
        }

        return diy.TrySaveCurrentAiLayoutTemplateAs(templateName, out message, out resultJson);
    }

    /// <summary>
    /// Same custom-page guard as TrySaveLayoutTemplateAs; the save goes to the template the current
    /// page is bound to.
    /// </summary>
    public bool TrySaveCurrentLayoutTemplate(string pageKey, out string message, out string resultJson)
    {
        var targetPage = string.IsNullOrWhiteSpace(pageKey) ? CustomNavKey : pageKey;
        if (!TrySwitchAiTargetPage(targetPage))
        {
            message = $"不支持页面 {targetPage}";
            resultJson = "{\"success\":false}";
            return false;
        }

        var diy = ResolveAiLayoutPage(targetPage);
        if (diy == null || !diy.IsCustomPage)
        {
            message = "当前只支持在 自定义 页面保存当前模板";
            resultJson = "{\"success\":false}";
            return false;
        }

        return diy.TrySaveCurrentBoundAiTemplate(out message, out resultJson);
    }

    public bool TryRenameLayoutTemplate(string templateName, string newTemplateName, out string message, out string resultJson)
    {
        return DiyPage.TryRenameAiLayoutTemplate(ProductWorkspace.CreateConfiguration(), templateName, newTemplateName, out message, out resultJson);
    }

    public bool TryDuplicateLayoutTemplate(string templateName, string newTemplateName, out string message, out string resultJson)
    {
        return DiyPage.TryDuplicateAiLayoutTemplate(ProductWorkspace.CreateConfiguration(), templateName, newTemplateName, out message, out resultJson);
    }

    public bool TryDeleteLayoutTemplate(string templateName, out string message, out string resultJson)
    {
        return DiyPage.TryDeleteAiLayoutTemplate(ProductWorkspace.CreateConfiguration(), templateName, out message, out resultJson);
    }

    /// <summary>
    /// Renames the current tab of the custom page; other page kinds are refused before the DiyPage
    /// is reached.
    /// </summary>
    public bool TryRenameLayoutPage(string pageName, string? pageKey, out string message, out string resultJson)
    {
        var targetPage = string.IsNullOrWhiteSpace(pageKey) ? CustomNavKey : pageKey;
        if (!TrySwitchAiTargetPage(targetPage))
        {
            message = $"不支持页面 {targetPage}";
            resultJson = "{\"success\":false}";
            return false;
        }

        var diy = ResolveAiLayoutPage(targetPage);
        if (diy == null || !diy.IsCustomPage)
        {
            message = "当前只支持在 自定义 页面重命名页签";
            resultJson = "{\"success\":false}";
            return false;
        }

        return diy.TryRenameCurrentAiPage(pageName, out message, out resultJson);
    }

    /// <summary>
    /// Same custom-page guard; copies the current tab.
    /// </summary>
    public bool TryDuplicateLayoutPage(string? pageKey, out string message, out string resultJson)
    {
        var targetPage = string.IsNullOrWhiteSpace(pageKey) ? CustomNavKey : pageKey;
        if (!TrySwitchAiTargetPage(targetPage))
        {
            message = $"不支持页面 {targetPage}";
            resultJson = "{\"success\":false}";
            return false;
        }

        var diy = ResolveAiLayoutPage(targetPage);
        if (diy == null || !diy.IsCustomPage)
        {
            message = "当前只支持在 自定义 页面复制页签";
            resultJson = "{\"success\":false}";
            return false;
        }

        return diy.TryDuplicateCurrentAiPage(out message, out resultJson);
    }

    /// <summary>
    /// Same custom-page guard; closes the current tab.
    /// </summary>
    public bool TryCloseLayoutPage(string? pageKey, out string message, out string resultJson)
    {
        var targetPage = string.IsNullOrWhiteSpace(pageKey) ? CustomNavKey : pageKey;
        if (!TrySwitchAiTargetPage(targetPage))
        {
            message = $"不支持页面 {targetPage}";
            resultJson = "{\"success\":false}";
            return false;
        }

        var diy = ResolveAiLayoutPage(targetPage);
        if (diy == null || !diy.IsCustomPage)
        {
            message = "当前只支持在 自定义 页面关闭页签";
            resultJson = "{\"success\":false}";
            return false;
        }

        return diy.TryCloseCurrentAiPage(out message, out resultJson);
    }

    /// <summary>
    /// Same custom-page guard; closes every tab of the page.
    /// </summary>
    public bool TryCloseAllLayoutPages(string? pageKey, out string message, out string resultJson)
    {
        var targetPage = string.IsNullOrWhiteSpace(pageKey) ? CustomNavKey : pageKey;
        if (!TrySwitchAiTargetPage(targetPage))
        {
            message = $"不支持页面 {targetPage}";
            resultJson = "{\"success\":false}";
            return false;
        }

        var diy = ResolveAiLayoutPage(targetPage);
        if (diy == null || !diy.IsCustomPage)
        {
            message = "当前只支持在 自定义 页面关闭全部页签";
            resultJson = "{\"success\":false}";
            return false;
        }

        return diy.TryCloseAllAiPages(out message, out resultJson);
    }

    /// <summary>
    /// Undo does not switch pages; it acts on the page for the key, or on the active page when the
    /// key is blank.
    /// </summary>
    public bool TryUndoLayout(string? pageKey, out string message, out string resultJson)
    {
        var diy = ResolveAiLayoutPage(pageKey);
        if (diy == null)
        {
            message = BuildUnsupportedAiLayoutMessage("撤销布局");
            resultJson = "{\"success\":false}";
            return false;
        }

        return diy.TryUndoAiLayout(out message, out resultJson);
    }

    public string GetActiveWidgetsStateJson(string? pageKey)
    {
        // An empty JSON array stands for "no widgets" when no editable page resolves.
        return ResolveAiLayoutPage(pageKey)?.GetActiveWidgetsStateJson() ?? "[]";
    }

    /// <summary>
    /// Chart-only state: on the market page the market page's active chart workspace is read,
    /// elsewhere the editable page for the active key.
    /// </summary>
    internal string GetActiveChartWidgetsStateJson()
    {
        return ResolveActiveChartWorkspace()?.GetActiveWidgetsStateJson() ?? "[]";
    }

    /// <summary>
    /// Returns false with a message when ResolveActiveChartWorkspace gives null.
    /// </summary>
    internal bool TryRouteActiveChartConfig(string widgetType, string key, string value, string? instanceHint, out string message)
    {
        var workspace = ResolveActiveChartWorkspace();
        if (workspace != null)
        {
            return workspace.TryRouteWidgetConfig(widgetType, key, value, out message, instanceHint);
        }

        message = "当前没有唯一可见的图表工作区";
        return false;
    }

    /// <summary>
    /// Only the market page keys off its own chart workspace; every other page goes through
    /// ResolveAiLayoutPage with the active key.
    /// </summary>
    private DiyPage? ResolveActiveChartWorkspace()
    {
        return _activeNavKey == MarketNavKey
            ? _marketPage?.ActiveChartWorkspace
            : ResolveAiLayoutPage(null);
    }

    public bool TryRouteWidgetConfig(string widgetTypeKey, string configKey, string configValue, string? pageKey, out string message, string? instanceHint = null)
    {
        var diy = ResolveAiLayoutPage(pageKey);
        if (diy == null)
        {
            message = BuildUnsupportedAiLayoutMessage("配置组件");
            return false;
        }

        return diy.TryRouteWidgetConfig(widgetTypeKey, configKey, configValue, out message, instanceHint);
    }

    /// <summary>
    /// A blank key means the active nav key. After mapping, ResolveEditableDiyPage gives null for
    /// pages that are not editable, and every AI entry point turns that null into its unsupported
    /// message.
    /// </summary>
    private DiyPage? ResolveAiLayoutPage(string? pageKey)
    {
        var targetPage = ResolveAiTargetPageKey(string.IsNullOrWhiteSpace(pageKey) ? _activeNavKey : pageKey!);
        return ResolveEditableDiyPage(targetPage);
    }

    /// <summary>
    /// In embedded portal single-page mode a key equal to CustomNavKey, ignoring case, maps to
    /// DiscoveryNavKey. In every other case the key passes through unchanged.
    /// </summary>
    private string ResolveAiTargetPageKey(string targetPage)
    {
        return _embeddedPortalSinglePage
            && string.Equals(targetPage, CustomNavKey, StringComparison.OrdinalIgnoreCase)
            ? DiscoveryNavKey
            : targetPage;
    }

    /// <summary>
    /// Uses the same mapping as ResolveAiLayoutPage, so the page switched to is the page later
    /// resolved.
    /// </summary>
    private bool TrySwitchAiTargetPage(string targetPage)
    {
        return TrySwitchToPage(ResolveAiTargetPageKey(targetPage));
    }

    /// <summary>
    /// Shared text for the plain message and the three JSON fallbacks.
    /// </summary>
    private static string BuildUnsupportedAiLayoutMessage(string action)
    {
        return $"当前只支持在 行情个股/自定义/账户/自选右侧图表区 {action}";
    }

    /// <summary>
    /// Error shape for snapshot reads: {error}.
    /// </summary>
    private static string BuildUnsupportedAiLayoutJson(string action)
    {
        return JsonHelper.SerializeObjectByModel(new
        {
            error = BuildUnsupportedAiLayoutMessage(action)
        });
    }

    /// <summary>
    /// Validation shape: {valid:false, errors:[message]}.
    /// </summary>
    private static string BuildUnsupportedAiValidationJson(string action)
    {
        return JsonHelper.SerializeObjectByModel(new
        {
            valid = false,
            errors = new[] { BuildUnsupportedAiLayoutMessage(action) }
        });
    }

    /// <summary>
    /// Screenshot shape: {success:false, error}.
    /// </summary>
    private static string BuildUnsupportedAiScreenshotJson(string action)
    {
        return JsonHelper.SerializeObjectByModel(new
        {
            success = false,
            error = BuildUnsupportedAiLayoutMessage(action)
        });
    }

    /// <summary>
    /// Disposes only pages that implement IDisposable; null matches no type, so it is skipped.
    /// </summary>
    private static void DisposePageIfNeeded(Control? page)
    {
        if (page is IDisposable disposable)
        {
            disposable.Dispose();
        }
    }

    /// <summary>
    /// Tears down the favorite page parts. The selection handler is removed before Dispose, the
    /// right-hand chart layout is saved before it is disposed, and each field is set to null so the
    /// pages are built anew on next use.
    /// </summary>
    private void DisposeFavoritePage()
    {
        if (_favoritePageContent != null)
        {
            _favoritePageContent.SecuritySelectionChanged -= OnFavoritePageSecuritySelectionChanged;
            _favoritePageContent.Dispose();
            _favoritePageContent = null;
        }

        if (_favoriteRightChartsPage != null)
        {
            _favoriteRightChartsPage.SaveLayout();
            DisposePageIfNeeded(_favoriteRightChartsPage);
            _favoriteRightChartsPage = null;
        }

        DisposePageIfNeeded(_watchListPage);
        _watchListPage = null;
    }

    private static void LogSelectionDebug(string message)
    {
        // No-op unless quote debug logging is on.
        if (!LogHelper.Quote.EnableDebugLog)
        {
            return;
        }

        LogHelper.Quote.LogDebug($"[MainWorkspaceViewSelection] {message}");
    }

    private static string DescribeSecurity(Security? security)
    {
        // Null or bad securities log as "<invalid>" rather than a code.
        return Security.IsNullOrBad(security) ? "<invalid>" : $"{security.Code}";
    }

    /// <summary>
    /// Builds the root grid. Column 0 is the 57-wide nav bar, or 0 wide with no bar in embedded
    /// portal single-page mode. The content slot and the toolbox host share column 1.
    /// </summary>
    private void BuildLayout()
    {
        // Resolving the page may create the market page, so the favorite search context is set
        // only after that and only when a market page exists.
        _mainContentSlot.Child = ResolvePage(_activeNavKey);
        if (_marketPage != null)
        {
            _titleSearchController.SetFavoriteContext(_marketPage);
        }
        ClearPageFrameBackground(_mainContentSlot.Child);
        // Only the account page gets a 12-unit top padding; ApplyPageSwitch applies the same rule
        // on each switch.
        _mainContentSlot.Padding = _activeNavKey == AccountNavKey
            ? new Thickness(0, 12, 0, 0)
            : new Thickness(0);
        _mainContentSlot.Margin = new Thickness(0);
        _mainContentSlot.BorderThickness = new Thickness(0);
        _mainContentSlot.CornerRadius = new CornerRadius(0);
        _mainContentSlot.ClipToBounds = false;
        _mainContentSlot.SetBackgroundKey("Brush.Transparent");
        _mainContentSlot.SetBorderBrushKey("Brush.Transparent");

        var mainGrid = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions(_embeddedPortalSinglePage ? "0,*" : "57,*")
        };
        mainGrid.SetBackgroundKey("Brush.Transparent");
        if (!_embeddedPortalSinglePage)
        {
            var navPanel = BuildLeftNavBar();
            Grid.SetColumn(navPanel, 0);
            mainGrid.Children.Add(navPanel);
        }

        Grid.SetColumn(_mainContentSlot, 1);
        mainGrid.Children.Add(_mainContentSlot);

        // Added after the content slot in the same column, so the toolbox host is drawn over the
        // page.
        Grid.SetColumn(_toolboxHost, 1);
        mainGrid.Children.Add(_toolboxHost);

        Content = mainGrid;
    }

    public void ResetStockDetailLayout()
    {
        _marketPage?.ResetDetailLayout();
    }

        /// <summary>
        /// Unsupported keys return false. With RecordHistory, if the history refuses the entry, no
        /// switch happens and the result is true only when that key is already active. Other modes
        /// bypass history. A switch applies the page and then raises the navigation events.
        /// </summary>
        private bool SwitchPage(string key, NavigationSwitchMode switchMode = NavigationSwitchMode.RecordHistory)
        {
            if (!IsSupportedPageKey(key))
            {
                return false;
            }

            if (switchMode == NavigationSwitchMode.RecordHistory && !_navigationHistory.TryRecordNavigation(key))
            {
                return string.Equals(_activeNavKey, key, StringComparison.Ordinal);
            }

            ApplyPageSwitch(key);
            RaiseNavigationStateChanged();
            return true;
        }

        /// <summary>
        /// Dictionary keys are unique, so at most one nav button ends up checked.
        /// </summary>
        private void UpdateNavStyles()
        {
            foreach (var (key, btn) in _navItems)
            {
                btn.IsChecked = key == _activeNavKey;
            }
        }

    /// <summary>
    /// Maps a key to its page, creating market, account, custom and favorite pages through their
    /// GetOrCreate methods. Discovery gives the portal's active page in embedded single-page mode.
    /// Feedback is cached in _feedbackPage, and any other key gets a new placeholder on each call.
    /// </summary>
    private Control ResolvePage(string key)
    {
        return key switch
        {
            FavoriteNavKey => GetOrCreateFavoritePage(),
            CustomNavKey => GetOrCreateCustomPage(),
            MarketNavKey => GetOrCreateMarketPage(),
            AccountNavKey => GetOrCreateAccountPage(),
            DiscoveryNavKey when !_embeddedPortalSinglePage => GetOrCreateDiscoveryPage(),
            DiscoveryNavKey => GetActivePortalPageForDisplay(),
            FeedbackNavKey => _feedbackPage ??= new AiFeedbackPage(),
            _ => new PlaceholderWidget(key)
        };
    }

    /// <summary>
    /// Sets the active key first, then updates the toolbox, nav buttons and content slot, then runs
    /// the follow-up for the specific page.
    /// </summary>
    private void ApplyPageSwitch(string key)
    {
        _activeNavKey = key;
        // The toolbox popup stays open only when the new page is an editable DiyPage.
        if (ResolveEditableDiyPage(key) == null)
        {
            CloseToolboxPopup();
        }
        // Settings and feedback are never stored as the last page, so a restart does not reopen on
        // them.
        if (key is not (SystemSettingsNavKey or FeedbackNavKey))
        {
            WorkspaceStateManager.LastNavPageKey = key;
        }
        UpdateNavStyles();
        _toolboxOverlay?.SetResetEnabled(CanResetActiveDiyPage());
        // Detaches the old page before the new one is resolved and attached, since an Avalonia
        // control can have only one parent.
        _mainContentSlot.Child = null;
        var page = ResolvePage(key);
        ClearPageFrameBackground(page);
        _mainContentSlot.Padding = key == AccountNavKey
            ? new Thickness(0, 12, 0, 0)
            : new Thickness(0);
        _mainContentSlot.Child = page;
        // Page-specific follow-ups: market resets the search favorite context, favorite refreshes
        // chart preferences, account queues trade data loading.
        if (key == MarketNavKey)
        {
            _titleSearchController.SetFavoriteContext(GetOrCreateMarketPage());
        }
        else if (key == FavoriteNavKey)
        {
            RefreshVisibleWidgetPreferences(page);
        }
        else if (key == AccountNavKey)
        {
            QueueTradeDataInitialization();
        }
    }

    /// <summary>
    /// Walks down nested ContentControls through their Content. Each AiPageFrame whose content is a
    /// Border gets a transparent background, and the walk stops at the first node that is not a
    /// ContentControl holding a Control.
    /// </summary>
    private static void ClearPageFrameBackground(Control? page)
    {
        Control? current = page;
        while (current is ContentControl { Content: Control content })
        {
            if (current is AiPageFrame { Content: Border content_border })
            {
                content_border.BindBackgroundBrush("Brush.Transparent");
            }
            current = content;
        }
    }

    private static void RefreshVisibleWidgetPreferences(Control page)
    {
        // Every visual descendant that implements IChartPreferenceRefreshable reloads its
        // preferences, picking up changes made while the page was hidden.
        foreach (var chart in page.GetVisualDescendants().OfType<IChartPreferenceRefreshable>())
        {
            chart.RefreshChartPreferences();
        }
    }

    /// <summary>
    /// Opens on the stored last page. Market is used instead when the stored key is empty,
    /// settings, feedback, favorite, or not a supported key. A stored favorite key, for example,
    /// starts on market.
    /// </summary>
    private static string ResolveInitialNavKey()
    {
        var stored = WorkspaceStateManager.LastNavPageKey;
        return string.IsNullOrEmpty(stored)
               || stored == SystemSettingsNavKey
               || stored == FeedbackNavKey
               || stored == FavoriteNavKey
               || !IsSupportedPageKey(stored)
            ? MarketNavKey
            : stored;
    }

    /// <summary>
    /// The seven keys SwitchPage accepts; any other key is refused before history or UI changes.
    /// </summary>
    private static bool IsSupportedPageKey(string key)
    {
        return key == FavoriteNavKey
               || key == MarketNavKey
               || key == CustomNavKey
               || key == AccountNavKey
               || key == DiscoveryNavKey
               || key == SystemSettingsNavKey
               || key == FeedbackNavKey;
    }

    /// <summary>
    /// The toolbox context is refreshed before outside listeners hear about the new history state
    /// and active page.
    /// </summary>
    private void RaiseNavigationStateChanged()
    {
        RefreshToolboxContext();
        QueueToolboxAvailabilityRefresh();
        NavigationStateChanged?.Invoke(_navigationHistory.State);
        CurrentPageChanged?.Invoke(_activeNavKey);
    }

    /// <summary>
    /// Keeps a handler on at most one detail workspace. Passing the same instance again is a no-op,
    /// which prevents a double subscription; passing null only unsubscribes the old one.
    /// </summary>
    private void ObserveDetailWorkspaceSecuritySelection(DiyPage? detail)
    {
        if (ReferenceEquals(_observedDetailWorkspace, detail))
        {
            return;
        }

        if (_observedDetailWorkspace != null)
        {
            _observedDetailWorkspace.SecuritySelectionChanged -= OnDetailWorkspaceSecuritySelectionChanged;
        }

        _observedDetailWorkspace = detail;
        if (detail != null)
        {
            detail.SecuritySelectionChanged += OnDetailWorkspaceSecuritySelectionChanged;
        }
    }

    private void OnDetailWorkspaceSecuritySelectionChanged(Security security)
    {
        // Invalid securities are dropped and do not replace _currentSecurity.
        if (Security.IsNullOrBad(security))
        {
            return;
        }

        // The current security is updated before subscribers run, so they read the new value.
        _currentSecurity = security;
        try
        {
            SecuritySelectionChanged?.Invoke(security);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[MainWorkspaceView] Security selection subscriber failed: security={security}, error={ex}");
        }
    }
}

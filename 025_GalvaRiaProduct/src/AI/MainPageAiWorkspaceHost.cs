/*
 * Connects the AI tool layer to the single MainWorkspaceView that is currently attached,
 * forwarding composition, navigation, security selection, widget, chart, custom page and layout
 * requests to it. Attach and Detach set and clear the one shared _mainPage field, and every
 * operation first checks that field, returning a "not initialized" message, empty list or failure
 * JSON when no view is attached. The async entry points queue their work on the Avalonia UI thread
 * and check the cancellation token before queuing and again after the UI work returns, so
 * cancellation is seen at those points but does not interrupt a view call already running. The
 * synchronous Try and snapshot members call the view directly on the caller's thread. Reference
 * and security page navigation also poll the view for up to about two seconds until the target
 * becomes visible.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Interactivity;
using Avalonia.Threading;
using GalvaRia.Business.Chart;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.SensitiveWords;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Product.Shell;
using GalvaRia.Util;
using GalvaRia.Workspace;
using GalvaRia.Workspace.DiyPage;

namespace GalvaRia.Product.AI;

/// <summary>
/// 主页面 AI 工作区宿主——绑定 MainWorkspaceView 实例，实现 IAIWorkspaceHost 全部接口。
/// </summary>
public sealed class MainPageAiWorkspaceHost : IWorkspaceWorkbenchPort, IWorkspaceCompositionPort,
    IWorkspaceWidgetDragPort, IAIWorkspaceHost, IAIChartWorkspaceHost, IAIPortalModuleHost,
    IAIWorkspacePagePathHost, IWorkbenchPageHost, IWorkspaceNavigationPort, IWorkspaceSecuritySelectionPort,
    IWorkspaceReferenceNavigationPort, IWorkspaceWidgetPort, IWorkspaceChartInsertionPort,
    IWorkspaceLayoutPort, IWorkspaceLayoutPagePort, IWorkspaceCustomPagePort
{
    /// <summary>
    /// The one view that all requests go to; null until Attach and again after a matching Detach,
    /// and read afresh by every call instead of being cached by callers.
    /// </summary>
    private MainWorkspaceView? _mainPage;
    /// <summary>
    /// Delay between visibility checks after a navigation; with 40 attempts the polling waits at
    /// most about 40 × 50 = 2000 ms, plus the time each UI dispatch takes.
    /// </summary>
    private const int ReferenceRevealPollIntervalMs = 50;
    /// <summary>
    /// Upper bound on visibility checks per navigation, after which the unrevealed result is
    /// returned as it is.
    /// </summary>
    private const int ReferenceRevealPollAttempts = 40;
    private const string NotInitializedMessage = "主页面尚未初始化";
    /// <summary>
    /// One shared failure result returned by every async layout mutation when no view is attached,
    /// so those calls allocate nothing in that case.
    /// </summary>
    private static readonly WorkspaceLayoutMutationResult NotInitializedResult =
        new(false, NotInitializedMessage, "{\"success\":false}");

    /// <summary>
    /// Dispatched through the composition helper, so it throws InvalidOperationException if no view
    /// is attached or the view changes before the queued work runs, instead of returning a failure
    /// result.
    /// </summary>
    public Task<WorkspaceLayoutMutationResult> ApplyWorkbenchAsync(
        Guid? pageId,
        string? pageName,
        string templateJson,
        string? expectedBaseHash,
        CancellationToken token)
        => InvokeCompositionOnUiThreadAsync(
            () => _mainPage!.ApplyWorkbench(pageId, pageName, templateJson, expectedBaseHash),
            token);

    /// <summary>
    /// Runs the view's preflight check on the UI thread through the same owner-checked helper as
    /// CreateCompositionAsync.
    /// </summary>
    public Task<WorkspaceCompositionResult> PreflightCompositionAsync(
        WorkspaceCompositionDocument document,
        CancellationToken cancellationToken = default)
        => InvokeCompositionOnUiThreadAsync(
            () => _mainPage?.PreflightComposition(document) ?? CompositionNotInitialized(),
            cancellationToken);

    public Task<WorkspaceCompositionResult> CreateCompositionAsync(
        WorkspaceCompositionDocument document,
        CancellationToken cancellationToken = default)
        => InvokeCompositionOnUiThreadAsync(
            () => _mainPage?.CreateComposition(document) ?? CompositionNotInitialized(),
            cancellationToken);

    /// <summary>
    /// Runs on a thread pool thread through the shared ProductWorkspace.Composition services and
    /// does not touch _mainPage, so it works even when no view is attached; the token only cancels
    /// the task if it is signalled before the work starts.
    /// </summary>
    public Task<WorkspaceCompositionResult> ImportCompositionHtmlAsync(
        string contentHash,
        string html,
        CancellationToken cancellationToken = default)
    {
        // The services reference is taken before Task.Run so the background work uses the instance
        // present at call time.
        var services = ProductWorkspace.Composition;
        return Task.Run(() => services.ImportHtml(contentHash, html), cancellationToken);
    }

    /// <summary>
    /// Failure result for composition calls, carrying the same JSON shape as the layout failure
    /// result.
    /// </summary>
    private static WorkspaceCompositionResult CompositionNotInitialized()
        => new(false, "主页面尚未初始化。", "{\"success\":false}");

    /// <summary>
    /// Captures the attached view before queuing and, once on the UI thread, refuses to run if that
    /// view was detached or replaced in the meantime. For example, if view A is attached at call
    /// time and view B is attached before the work runs, the call throws instead of acting on B.
    /// </summary>
    private async Task<T> InvokeCompositionOnUiThreadAsync<T>(
        Func<T> action,
        CancellationToken token)
    {
        // Cancellation is checked here and again inside the queued delegate, so a token signalled
        // while the work waits in the dispatcher queue also stops it before the view is touched.
        token.ThrowIfCancellationRequested();
        var owner = _mainPage;
        return await Dispatcher.UIThread.InvokeAsync(() =>
        {
            token.ThrowIfCancellationRequested();
            // Compares references, not values: the work runs only if the same instance captured
            // above is still attached.
            if (owner is null || owner != _mainPage)
                throw new InvalidOperationException("组合页面所属工作区已关闭。");
            return action();
        });
    }

    public Task<WorkspaceCompositionResult> RenderComponentAsync(
        WorkspaceComponentRequest request,
        bool previewOnly,
        CancellationToken token = default)
        => InvokeCompositionOnUiThreadAsync(
            () => _mainPage!.RenderComponent(request, previewOnly),
            token);

    /// <summary>
    /// Uses the owner-checked helper, so a drag against a view that has gone away ends in an
    /// exception rather than a result.
    /// </summary>
    public Task<WorkspaceWidgetDragResult> HandleWidgetDragAsync(
        WorkspaceWidgetDragRequest request,
        CancellationToken token = default)
        => InvokeCompositionOnUiThreadAsync(() => _mainPage!.HandleWidgetDrag(request), token);

    /// <summary>
    /// Fire-and-forget cancellation that may be called from any thread; it targets the view
    /// attached at call time even if a different one is attached before the cancel runs.
    /// </summary>
    public void CancelWidgetDrag()
    {
        // Captured now so a posted cancel still reaches the view the drag began on.
        var owner = _mainPage;
        void Cancel()
        {
            // Exceptions are logged and swallowed because a posted action has no caller to receive
            // them.
            try { owner?.CancelWebWidgetDrag(); }
            catch (Exception ex) { LogHelper.Quote.LogError("[Composition] Cancel widget drag failed: " + ex.Message); }
        }

        // Runs inline when already on the UI thread so the cancel takes effect before returning;
        // otherwise it is queued and returns at once.
        if (Dispatcher.UIThread.CheckAccess()) Cancel();
        else Dispatcher.UIThread.Post(Cancel);
    }

    /// <summary>
    /// Falls back to a fixed default page key when no view is attached, so callers always receive a
    /// non-null key.
    /// </summary>
    public string CurrentPageKey => _mainPage?.CurrentPageKey ?? "市场";
    public AIWorkspacePagePathSnapshot? CurrentPagePath => _mainPage?.CurrentPagePath;
    public AIWorkspaceSecuritySnapshot? CurrentSecurity => _mainPage?.CurrentSecurity;
    public AIWorkspaceWorkbenchLayout? CurrentWorkbenchLayout => _mainPage?.CurrentWorkbenchLayout;
    public GalvaRia.Workspace.DiyPage.DiyPage? ForegroundEditablePage => _mainPage?.ForegroundEditablePage;

    /// <summary>
    /// Reports failure with Guid.Empty and a failure JSON when no view is attached; otherwise the
    /// view sets all three out values.
    /// </summary>
    public bool TryEnsureWorkbenchPage(
        string initializationMode,
        out Guid workspacePageId,
        out string message,
        out string resultJson)
    {
        if (_mainPage is null)
        {
            // Guid.Empty marks "no page"; callers should check the return value rather than
            // compare ids.
            workspacePageId = Guid.Empty;
            message = NotInitializedMessage;
            resultJson = "{\"success\":false,\"message\":\"主页面尚未初始化\"}";
            return false;
        }

        return _mainPage.TryEnsureWorkbenchPage(
            initializationMode,
            out workspacePageId,
            out message,
            out resultJson);
    }

    /// <summary>
    /// Same null guard as TryEnsureWorkbenchPage; the page id is passed through to the view
    /// unchanged.
    /// </summary>
    public bool TryActivateWorkbenchPage(Guid workspacePageId, out string message, out string resultJson)
    {
        if (_mainPage is null)
        {
            message = NotInitializedMessage;
            resultJson = "{\"success\":false,\"message\":\"主页面尚未初始化\"}";
            return false;
        }

        return _mainPage.TryActivateWorkbenchPage(workspacePageId, out message, out resultJson);
    }

    /// <summary>
    /// Returns an empty list, never null, when no view is attached.
    /// </summary>
    public IReadOnlyList<AIWorkbenchTabSnapshot> GetFixedTabs()
        => _mainPage?.GetFixedTabs() ?? Array.Empty<AIWorkbenchTabSnapshot>();

    /// <summary>
    /// Replaces any previously attached view without notice; the most recent Attach wins.
    /// </summary>
    public void Attach(MainWorkspaceView mainPage)
    {
        _mainPage = mainPage;
    }

    /// <summary>
    /// Clears the field only if the given view is the one attached, so a late Detach from an older
    /// view cannot drop a newer one that Attach installed after it.
    /// </summary>
    public void Detach(MainWorkspaceView mainPage)
    {
        if (_mainPage == mainPage)
            _mainPage = null;
    }

    /// <summary>
    /// Empty list when no view is attached.
    /// </summary>
    public IReadOnlyList<string> GetAvailablePageKeys()
        => _mainPage?.GetAvailablePageKeys() ?? Array.Empty<string>();

    /// <summary>
    /// Returns false both when no view is attached and when the view rejects the key.
    /// </summary>
    private bool TrySwitchPage(string pageKey)
        => _mainPage is not null && _mainPage.TrySwitchToPage(pageKey);

    /// <summary>
    /// The switch is queued on the UI thread; a token signalled after queuing is observed only once
    /// the switch has run, so the page may have changed even when the call throws.
    /// </summary>
    public async Task<bool> SwitchToPageAsync(string pageKey, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var switched = await Dispatcher.UIThread.InvokeAsync(() => TrySwitchPage(pageKey));
        cancellationToken.ThrowIfCancellationRequested();
        return switched;
    }

    /// <summary>
    /// Same pattern as SwitchToPageAsync, with optional primary and secondary tabs passed to the
    /// view; the null check happens on the UI thread, at the moment the switch runs.
    /// </summary>
    public async Task<bool> SwitchToPagePathAsync(
        string pageKey,
        string? primaryTab,
        string? secondaryTab,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var switched = await Dispatcher.UIThread.InvokeAsync(() =>
            _mainPage is not null && _mainPage.TrySwitchToPagePath(pageKey, primaryTab, secondaryTab));
        cancellationToken.ThrowIfCancellationRequested();
        return switched;
    }

    /// <summary>
    /// Synchronous add on the caller's thread; AddWidgetAsync calls this on the UI thread.
    /// </summary>
    public bool TryAddWidget(string widgetKey, string pageKey, out string message)
    {
        if (_mainPage is null)
        {
            message = NotInitializedMessage;
            return false;
        }
        return _mainPage.TryAddWidget(widgetKey, pageKey, out message);
    }

    /// <summary>
    /// Returns an empty JSON array without dispatching when no view is attached at call time;
    /// GetActiveWidgetsStateJson returns the same value if the view goes away before the queued
    /// work runs.
    /// </summary>
    public async Task<string> GetWidgetStateJsonAsync(string pageKey, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_mainPage is null)
            return "[]";
        var state = await Dispatcher.UIThread.InvokeAsync(() => GetActiveWidgetsStateJson(pageKey));
        cancellationToken.ThrowIfCancellationRequested();
        return state;
    }

    /// <summary>
    /// Wraps TryAddWidget on the UI thread and packs its out message into a result record.
    /// </summary>
    public async Task<WorkspaceWidgetMutationResult> AddWidgetAsync(
        string widgetKey,
        string pageKey,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var result = await Dispatcher.UIThread.InvokeAsync(() =>
        {
            var success = TryAddWidget(widgetKey, pageKey, out var message);
            return new WorkspaceWidgetMutationResult(success, message);
        });
        cancellationToken.ThrowIfCancellationRequested();
        return result;
    }

    /// <summary>
    /// A blank or null pageKey keeps the current page; a non-blank key must first be switched to,
    /// otherwise the security is not applied. The security is then sent to whatever page is current
    /// after that switch.
    /// </summary>
    private bool TrySetCurrentSecurity(Security security, string? pageKey, out string message)
    {
        if (_mainPage is null)
        {
            message = NotInitializedMessage;
            return false;
        }

        // If the page switch fails, no security change is attempted.
        if (!string.IsNullOrWhiteSpace(pageKey) && !_mainPage.TrySwitchToPage(pageKey))
        {
            message = $"不支持页面 {pageKey}";
            return false;
        }

        // The success message uses the security's code, e.g. a security with code 600000 yields a
        // message naming 600000.
        var applied = _mainPage.TryDispatchCurrentPageSecuritySelection(security);
        message = applied ? $"已切换合约到 {security.Code}" : "合约切换失败";
        return applied;
    }

    /// <summary>
    /// Runs the selection on the UI thread and reads back the view's current security and page key
    /// afterwards, so the result reports the state actually in force even when the selection
    /// failed.
    /// </summary>
    public async Task<WorkspaceSecuritySelectionResult> SetCurrentSecurityAsync(
        Security security,
        string? pageKey,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var result = await Dispatcher.UIThread.InvokeAsync(() =>
        {
            var success = TrySetCurrentSecurity(security, pageKey, out var message);
            // Read after the attempt, so on failure this reflects the security that remained
            // selected; all snapshot fields are null when no view is attached.
            var snapshot = _mainPage?.CurrentSecurity;
            return new WorkspaceSecuritySelectionResult(
                success,
                message,
                snapshot?.Code,
                snapshot?.Market,
                snapshot?.AssetClass,
                _mainPage?.CurrentPageKey);
        });
        cancellationToken.ThrowIfCancellationRequested();
        return result;
    }

    /// <summary>
    /// First asks the view on the UI thread to navigate to the referenced security. If that
    /// succeeds but the target is not yet visible, it waits and re-checks visibility up to 40
    /// times. The token is passed to the dispatcher and to each delay, so cancellation during
    /// polling throws.
    /// </summary>
    public async Task<WorkspaceReferenceNavigationResult> NavigateReferenceAsync(
        Security security,
        string assetType,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var result = await Dispatcher.UIThread.InvokeAsync(
            () =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Returns a not-initialized failure result instead of throwing.
                if (_mainPage is null)
                    return new WorkspaceReferenceNavigationResult(
                        false,
                        NotInitializedMessage,
                        null,
                        false);

                // The view returns whether the reference was activated, the security that ended up
                // active, and whether the asset view was switched; only these feed the result.
                var (activated, activeSecurity, assetSwitched) =
                    _mainPage.TryNavigateReferenceSecuritySelection(security, assetType);
                var success = activated;
                var message = activated
                    ? $"已定位到 {activeSecurity?.Code}"
                    : "当前工作区无法接收该标的引用";
                return new WorkspaceReferenceNavigationResult(
                    success,
                    message,
                    activeSecurity,
                    assetSwitched);
            },
            DispatcherPriority.Normal,
            cancellationToken);

        cancellationToken.ThrowIfCancellationRequested();
        // Failures and results already marked visible skip the polling loop.
        if (!result.Success || result.Visible)
            return result;

        // Each round waits 50 ms and then checks visibility at Background priority, so the check
        // runs after pending layout and render work queued at higher priority.
        for (var attempt = 0; attempt < ReferenceRevealPollAttempts; attempt++)
        {
            await Task.Delay(ReferenceRevealPollIntervalMs, cancellationToken);
            var visible = await Dispatcher.UIThread.InvokeAsync(
                () => _mainPage?.IsReferenceNavigationVisible() == true,
                DispatcherPriority.Background,
                cancellationToken);
            // The first visible check returns a copy with Visible set; the other fields are
            // unchanged.
            if (visible)
                return result with { Visible = true };
        }

        // After all attempts fail, the result is still successful but stays not visible.
        return result;
    }

    /// <summary>
    /// Works like NavigateReferenceAsync but opens a security page with a period and an optional
    /// list of source securities, then polls for visibility the same way.
    /// </summary>
    public async Task<WorkspaceReferenceNavigationResult> NavigateSecurityPageAsync(
        Security security,
        string period,
        IReadOnlyList<Security>? sourceSecurities,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var result = await Dispatcher.UIThread.InvokeAsync(
            () =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (_mainPage is null)
                    return new WorkspaceReferenceNavigationResult(
                        false,
                        NotInitializedMessage,
                        null,
                        false);

                var (activated, activeSecurity, assetSwitched) =
                    _mainPage.TryNavigateSecurityPage(security, period, sourceSecurities);
                var success = activated;
                var message = activated
                    ? $"已定位到 {activeSecurity?.Code}"
                    : "无法打开证券页面或应用指定周期";
                var navigation = new WorkspaceReferenceNavigationResult(
                    success,
                    message,
                    activeSecurity,
                    assetSwitched);
                // When navigation succeeds and no source list was given, the view is asked to
                // begin a source update and its ticket is attached to the result;
                // TryUpdateSecurityPageSourceAsync takes a ticket together with the list. In every
                // other case SourceTicket is null.
                return navigation with
                {
                    SourceTicket = activated && sourceSecurities is null
                        ? _mainPage.BeginSecurityPageSourceUpdate(security)
                        : null
                };
            },
            DispatcherPriority.Normal,
            cancellationToken);

        cancellationToken.ThrowIfCancellationRequested();
        if (!result.Success || result.Visible)
            return result;

        // Same bounded visibility polling as in NavigateReferenceAsync: at most 40 checks, 50 ms
        // apart.
        for (var attempt = 0; attempt < ReferenceRevealPollAttempts; attempt++)
        {
            await Task.Delay(ReferenceRevealPollIntervalMs, cancellationToken);
            var visible = await Dispatcher.UIThread.InvokeAsync(
                () => _mainPage?.IsReferenceNavigationVisible() == true,
                DispatcherPriority.Background,
                cancellationToken);
            if (visible)
                return result with { Visible = true };
        }

        return result;
    }

    /// <summary>
    /// Supplies the source list for a security page on the UI thread; returns false when no view is
    /// attached, because the null-conditional call yields null and null == true is false.
    /// </summary>
    public async Task<bool> TryUpdateSecurityPageSourceAsync(
        Guid sourceTicket,
        Security security,
        IReadOnlyList<Security> sourceSecurities,
        CancellationToken cancellationToken = default)
        => await Dispatcher.UIThread.InvokeAsync(
            () =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                return _mainPage?.TryUpdateSecurityPageSource(
                    sourceTicket,
                    security,
                    sourceSecurities) == true;
            },
            DispatcherPriority.Normal,
            cancellationToken);

    /// <summary>
    /// The page id in the result comes from the view, so it is the new page's id only when creation
    /// returns one.
    /// </summary>
    public Task<WorkspaceCustomPageResult> CreateCustomPageAsync(
        string? title,
        CancellationToken cancellationToken = default)
        => RunCustomPageAsync(
            view =>
            {
                var (success, message, pageId) = view.TryCreateCustomPage(title);
                return new WorkspaceCustomPageResult(success, message, pageId);
            },
            cancellationToken);

    /// <summary>
    /// The result always echoes the input pageId, whether or not the rename succeeded; close and
    /// activate below do the same.
    /// </summary>
    public Task<WorkspaceCustomPageResult> RenameCustomPageAsync(
        Guid pageId,
        string title,
        CancellationToken cancellationToken = default)
        => RunCustomPageAsync(
            view =>
            {
                var (success, message) = view.TryRenameCustomPage(pageId, title);
                return new WorkspaceCustomPageResult(success, message, pageId);
            },
            cancellationToken);

    public Task<WorkspaceCustomPageResult> CloseCustomPageAsync(
        Guid pageId,
        CancellationToken cancellationToken = default)
        => RunCustomPageAsync(
            view =>
            {
                var (success, message) = view.TryCloseCustomPage(pageId);
                return new WorkspaceCustomPageResult(success, message, pageId);
            },
            cancellationToken);

    public Task<WorkspaceCustomPageResult> ActivateCustomPageAsync(
        Guid pageId,
        CancellationToken cancellationToken = default)
        => RunCustomPageAsync(
            view =>
            {
                var (success, message) = view.TryActivateCustomPage(pageId);
                return new WorkspaceCustomPageResult(success, message, pageId);
            },
            cancellationToken);

    /// <summary>
    /// Shared runner for custom page actions: it reads the view once on the UI thread and gives the
    /// action a non-null view, or returns a not-initialized result without calling the action.
    /// </summary>
    private async Task<WorkspaceCustomPageResult> RunCustomPageAsync(
        Func<MainWorkspaceView, WorkspaceCustomPageResult> action,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var result = await Dispatcher.UIThread.InvokeAsync(
            () =>
            {
                // Held in a local so the action works on the instance checked here, even if the
                // field changes during the action.
                var view = _mainPage;
                return view is null
                    ? new WorkspaceCustomPageResult(false, NotInitializedMessage, null)
                    : action(view);
            },
            DispatcherPriority.Normal,
            cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        return result;
    }

    /// <summary>
    /// These synchronous snapshot methods return error-shaped JSON instead of throwing when no view
    /// is attached; each has its own JSON shape (error, available=false, or valid=false with an
    /// errors array).
    /// </summary>
    public string GetLayoutSnapshot(string pageKey) => _mainPage?.GetLayoutSnapshot(pageKey) ?? "{\"error\":\"主页面尚未初始化\"}";

    public string GetDisplayedWidgetsSnapshot(string pageKey) => _mainPage?.GetDisplayedWidgetsSnapshot(pageKey) ?? "{\"error\":\"主页面尚未初始化\"}";

    /// <summary>
    /// The fallback marks the screenshot as unavailable, in the same JSON form a caller reads for a
    /// real capture.
    /// </summary>
    public string CaptureLayoutScreenshot(string pageKey) => _mainPage?.CaptureLayoutScreenshot(pageKey) ?? "{\"available\":false,\"error\":\"主页面尚未初始化\"}";

    /// <summary>
    /// Validation and preview share the valid=false/errors fallback, so callers can handle both
    /// with one parser.
    /// </summary>
    public string ValidateLayoutTemplate(string templateJson, string pageKey) => _mainPage?.ValidateLayoutTemplate(templateJson, pageKey) ?? "{\"valid\":false,\"errors\":[\"主页面尚未初始化\"]}";

    public string PreviewLayoutTemplate(string templateJson, string pageKey, bool replace) => _mainPage?.PreviewLayoutTemplate(templateJson, pageKey, replace) ?? "{\"valid\":false,\"errors\":[\"主页面尚未初始化\"]}";

    /// <summary>
    /// The synchronous layout mutators below share one guard: when no view is attached they set
    /// NotInitializedMessage and a minimal failure JSON and return false, and otherwise they
    /// forward every argument and out value to the view unchanged.
    /// </summary>
    public bool TryApplyLayoutTemplate(string templateJson, string pageKey, bool replace, out string message, out string resultJson)
    {
        if (_mainPage is null)
        {
            message = NotInitializedMessage;
            resultJson = "{\"success\":false}";
            return false;
        }
        return _mainPage.TryApplyLayoutTemplate(templateJson, pageKey, replace, out message, out resultJson);
    }

    public bool TryApplyNamedLayoutTemplate(string templateName, string pageKey, bool replace, out string message, out string resultJson)
    {
        if (_mainPage is null)
        {
            message = NotInitializedMessage;
            resultJson = "{\"success\":false}";
            return false;
        }
        return _mainPage.TryApplyNamedLayoutTemplate(templateName, pageKey, replace, out message, out resultJson);
    }

    /// <summary>
    /// Many nullable arguments because one operation name selects which of them the view uses; they
    /// are forwarded as given, including groupName's null default.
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
        if (_mainPage is null)
        {
            message = NotInitializedMessage;
            resultJson = "{\"success\":false}";
            return false;
        }
        return _mainPage.TryEditLayout(operation, pageKey, sourcePanelId, sourceIndex, targetPanelId, targetIndex, widgetKey, position, ratio, tabIndex, out message, out resultJson, groupName);
    }

    /// <summary>
    /// An empty template list in JSON when no view is attached.
    /// </summary>
    public string ListLayoutTemplates() => _mainPage?.ListLayoutTemplates() ?? "{\"templates\":[]}";

    /// <summary>
    /// Saves a template from JSON that the caller supplies; TrySaveLayoutTemplateAs below saves
    /// from an existing page instead.
    /// </summary>
    public bool TrySaveLayoutTemplate(string templateName, string templateJson, out string message, out string resultJson)
    {
        if (_mainPage is null)
        {
            message = NotInitializedMessage;
            resultJson = "{\"success\":false}";
            return false;
        }

        return _mainPage.TrySaveLayoutTemplate(templateName, templateJson, out message, out resultJson);
    }

    public bool TrySaveLayoutTemplateAs(string templateName, string pageKey, out string message, out string resultJson)
    {
        if (_mainPage is null)
        {
            message = NotInitializedMessage;
            resultJson = "{\"success\":false}";
            return false;
        }
        return _mainPage.TrySaveLayoutTemplateAs(templateName, pageKey, out message, out resultJson);
    }

    public bool TrySaveCurrentLayoutTemplate(string pageKey, out string message, out string resultJson)
    {
        if (_mainPage is null)
        {
            message = NotInitializedMessage;
            resultJson = "{\"success\":false}";
            return false;
        }

        return _mainPage.TrySaveCurrentLayoutTemplate(pageKey, out message, out resultJson);
    }

    public bool TryRenameLayoutTemplate(string templateName, string newTemplateName, out string message, out string resultJson)
    {
        if (_mainPage is null)
        {
            message = NotInitializedMessage;
            resultJson = "{\"success\":false}";
            return false;
        }

        return _mainPage.TryRenameLayoutTemplate(templateName, newTemplateName, out message, out resultJson);
    }

    public bool TryDuplicateLayoutTemplate(string templateName, string newTemplateName, out string message, out string resultJson)
    {
        if (_mainPage is null)
        {
            message = NotInitializedMessage;
            resultJson = "{\"success\":false}";
            return false;
        }

        return _mainPage.TryDuplicateLayoutTemplate(templateName, newTemplateName, out message, out resultJson);
    }

    public bool TryDeleteLayoutTemplate(string templateName, out string message, out string resultJson)
    {
        if (_mainPage is null)
        {
            message = NotInitializedMessage;
            resultJson = "{\"success\":false}";
            return false;
        }

        return _mainPage.TryDeleteLayoutTemplate(templateName, out message, out resultJson);
    }

    /// <summary>
    /// The public form renames without a target page name; it passes null to the private overload.
    /// </summary>
    public bool TryRenameLayoutPage(string pageName, string pageKey, out string message, out string resultJson)
    {
        return TryRenameLayoutPage(pageName, pageKey, null, out message, out resultJson);
    }

    /// <summary>
    /// Overload that also carries an optional target page name; RenameLayoutPageAsync calls the
    /// view directly with that argument instead of using this method.
    /// </summary>
    private bool TryRenameLayoutPage(string pageName, string pageKey, string? targetPageName, out string message, out string resultJson)
    {
        if (_mainPage is null)
        {
            message = NotInitializedMessage;
            resultJson = "{\"success\":false}";
            return false;
        }

        return _mainPage.TryRenameLayoutPage(pageName, pageKey, targetPageName, out message, out resultJson);
    }

    /// <summary>
    /// Public duplicate without a target name; forwards null.
    /// </summary>
    public bool TryDuplicateLayoutPage(string pageKey, out string message, out string resultJson)
    {
        return TryDuplicateLayoutPage(pageKey, null, out message, out resultJson);
    }

    private bool TryDuplicateLayoutPage(string pageKey, string? targetPageName, out string message, out string resultJson)
    {
        if (_mainPage is null)
        {
            message = NotInitializedMessage;
            resultJson = "{\"success\":false}";
            return false;
        }

        return _mainPage.TryDuplicateLayoutPage(pageKey, targetPageName, out message, out resultJson);
    }

    /// <summary>
    /// Public close without a target name; forwards null to the private overload.
    /// </summary>
    public bool TryCloseLayoutPage(string pageKey, out string message, out string resultJson)
    {
        return TryCloseLayoutPage(pageKey, null, out message, out resultJson);
    }

    private bool TryCloseLayoutPage(string pageKey, string? targetPageName, out string message, out string resultJson)
    {
        if (_mainPage is null)
        {
            message = NotInitializedMessage;
            resultJson = "{\"success\":false}";
            return false;
        }

        return _mainPage.TryCloseLayoutPage(pageKey, targetPageName, out message, out resultJson);
    }

    /// <summary>
    /// Closes all layout pages through the view; pageKey identifies the page context the view works
    /// on.
    /// </summary>
    public bool TryCloseAllLayoutPages(string pageKey, out string message, out string resultJson)
    {
        if (_mainPage is null)
        {
            message = NotInitializedMessage;
            resultJson = "{\"success\":false}";
            return false;
        }

        return _mainPage.TryCloseAllLayoutPages(pageKey, out message, out resultJson);
    }

    /// <summary>
    /// Undo on the given page; with no view attached it fails like the other mutators.
    /// </summary>
    public bool TryUndoLayout(string pageKey, out string message, out string resultJson)
    {
        if (_mainPage is null)
        {
            message = NotInitializedMessage;
            resultJson = "{\"success\":false}";
            return false;
        }
        return _mainPage.TryUndoLayout(pageKey, out message, out resultJson);
    }

    /// <summary>
    /// The empty JSON array also serves as the "no widgets" answer; GetWidgetStateJsonAsync and the
    /// drawing target check depend on this string.
    /// </summary>
    public string GetActiveWidgetsStateJson(string pageKey) => _mainPage?.GetActiveWidgetsStateJson(pageKey) ?? "[]";

    /// <summary>
    /// Chart widget state across the view, with the same empty-array fallback.
    /// </summary>
    public string GetActiveChartWidgetsStateJson() => _mainPage?.GetActiveChartWidgetsStateJson() ?? "[]";

    /// <summary>
    /// Projects each portal tab to its page id and title; ToArray produces a fixed array so the
    /// caller does not re-enumerate the view's tabs later.
    /// </summary>
    public IReadOnlyList<(Guid PageId, string Title)> GetPortalModules()
        => _mainPage is null
            ? Array.Empty<(Guid, string)>()
            : _mainPage.GetPortalModuleTabs()
                .Select(module => (module.WorkspacePageId, module.Title))
                .ToArray();

    /// <summary>
    /// Comparing with true turns a missing view (null) into false.
    /// </summary>
    public bool TryActivatePortalModule(Guid pageId)
        => _mainPage?.TryActivatePortalModule(pageId) == true;

    /// <summary>
    /// Routes a setting to the active chart; when no view is attached it reports
    /// NotInitializedMessage and false.
    /// </summary>
    public bool TryRouteActiveChartConfig(string widgetType, string key, string value, string? instanceHint, out string message)
    {
        if (_mainPage is not null)
            return _mainPage.TryRouteActiveChartConfig(widgetType, key, value, instanceHint, out message);
        message = NotInitializedMessage;
        return false;
    }

    /// <summary>
    /// Routes a setting to a widget on the given page; instanceHint is optional and forwarded as
    /// given.
    /// </summary>
    public bool TryRouteWidgetConfig(
        string widgetTypeKey,
        string configKey,
        string configValue,
        string pageKey,
        out string message,
        string? instanceHint = null)
    {
        if (_mainPage is null)
        {
            message = NotInitializedMessage;
            return false;
        }
        return _mainPage.TryRouteWidgetConfig(widgetTypeKey, configKey, configValue, pageKey, out message, instanceHint);
    }

    /// <summary>
    /// Routes a widget setting on the UI thread. The "drawing.add" key (any casing) gets extra
    /// steps: the target is captured on the UI thread, the drawing text is validated and the
    /// drawing defaults are loaded off the UI thread, and the target is checked again on the UI
    /// thread before anything is applied.
    /// </summary>
    public async Task<WorkspaceWidgetMutationResult> SetWidgetConfigAsync(
        string widgetTypeKey,
        string configKey,
        string configValue,
        string pageKey,
        CancellationToken cancellationToken = default,
        string? instanceHint = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        (MainWorkspaceView View, string PageKey, string Dock, string? UserId)? drawingTarget = null;
        DrawingDefaultSnapshot? drawingDefaults = null;
        // Only this key triggers the capture and validation steps; other keys go straight to
        // routing.
        if (string.Equals(configKey, "drawing.add", StringComparison.OrdinalIgnoreCase))
        {
            // Records the view, the current page key, the widget state JSON for pageKey, and the
            // resolved user id (null if none resolves), so any change during the awaits below can
            // be detected.
            drawingTarget = await Dispatcher.UIThread.InvokeAsync(() =>
                (_mainPage!,
                 CurrentPageKey,
                 GetActiveWidgetsStateJson(pageKey),
                 CurrentUserStorageIdentity.TryResolve(out var userId) ? userId : null));
            // Validation failure returns before any UI work, so no drawing is added.
            if (!await DrawingTextValidation.ValidateAsync(configValue, cancellationToken).ConfigureAwait(false))
                return new WorkspaceWidgetMutationResult(false, "画线文字校验失败");
            // Defaults are loaded after validation and only for drawing adds; drawingDefaults
            // stays null for all other keys.
            drawingDefaults = await DrawingDefaultSnapshot.LoadAsync(cancellationToken).ConfigureAwait(false);
        }
        var result = await Dispatcher.UIThread.InvokeAsync(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The drawing is rejected if the defaults no longer belong to the current user, the
            // user id changed, another view was attached, the current page changed, or the page's
            // widget state JSON differs from the captured copy. For example, if a widget is added
            // between capture and apply, the JSON differs and "target changed" is returned.
            if (drawingTarget is { } expected
                && (drawingDefaults?.IsCurrentUser() != true
                    || expected.UserId != (CurrentUserStorageIdentity.TryResolve(out var userId) ? userId : null)
                    || expected.View != _mainPage
                    || expected.PageKey != CurrentPageKey
                    || expected.Dock != GetActiveWidgetsStateJson(pageKey)))
                return new WorkspaceWidgetMutationResult(false, "画线目标已变化");

            // Enters the loaded defaults for the duration of the routing call and disposes them at
            // the end of the delegate; for keys other than drawing.add this is null and the using
            // does nothing.
            using var binding = drawingDefaults?.Enter();
            var success = TryRouteWidgetConfig(
                widgetTypeKey,
                configKey,
                configValue,
                pageKey,
                out var message,
                instanceHint);
            return new WorkspaceWidgetMutationResult(success, message);
        });
        cancellationToken.ThrowIfCancellationRequested();
        return result;
    }

    /// <summary>
    /// Inserts a chart on the UI thread and returns the security's code and market as strings on
    /// success, or empty strings on failure.
    /// </summary>
    public async Task<WorkspaceChartInsertionResult> InsertChartAsync(
        Security security,
        string period,
        string position,
        string? pageKey,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var result = await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (_mainPage is null)
                return new WorkspaceChartInsertionResult(
                    false,
                    NotInitializedMessage,
                    string.Empty,
                    string.Empty);

            // A blank or null pageKey means the current page. For example, with no key and current
            // page K, the chart goes into K and the message names K.
            var resolvedPageKey = string.IsNullOrWhiteSpace(pageKey) ? _mainPage.CurrentPageKey : pageKey;
            if (!_mainPage.TryInsertChart(resolvedPageKey, position, period, security, out var message))
                return new WorkspaceChartInsertionResult(false, message, string.Empty, string.Empty);

            var display = $"已在{resolvedPageKey}页面{position}插入 {security.Code} 的 {period} 图表";
            // Code and Market are converted with ToString, so the result holds their text form.
            return new WorkspaceChartInsertionResult(
                true,
                display,
                security.Code.ToString(),
                security.Market.ToString());
        });
        cancellationToken.ThrowIfCancellationRequested();
        return result;
    }

    /// <summary>
    /// General UI-thread runner for the layout methods below: the token is checked before queuing
    /// and after completion. Unlike the composition helper, it does not check whether the attached
    /// view changed; each delegate does its own null check.
    /// </summary>
    private async Task<T> InvokeOnUiThreadAsync<T>(Func<T> action, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var result = await Dispatcher.UIThread.InvokeAsync(action);
        cancellationToken.ThrowIfCancellationRequested();
        return result;
    }

    public Task<string> GetLayoutSnapshotAsync(string pageKey, CancellationToken cancellationToken = default)
        => InvokeOnUiThreadAsync(() => GetLayoutSnapshot(pageKey), cancellationToken);

    /// <summary>
    /// Snapshot, displayed widgets and screenshot are gathered in one UI dispatch, so all three
    /// describe the same state.
    /// </summary>
    public Task<WorkspaceLayoutInspectResult> InspectLayoutAsync(string pageKey, CancellationToken cancellationToken = default)
        => InvokeOnUiThreadAsync(() => new WorkspaceLayoutInspectResult(
            GetLayoutSnapshot(pageKey),
            GetDisplayedWidgetsSnapshot(pageKey),
            CaptureLayoutScreenshot(pageKey)), cancellationToken);

    public Task<string> ValidateLayoutTemplateAsync(string templateJson, string pageKey, CancellationToken cancellationToken = default)
        => InvokeOnUiThreadAsync(() => ValidateLayoutTemplate(templateJson, pageKey), cancellationToken);

    public Task<string> PreviewLayoutTemplateAsync(string templateJson, string pageKey, bool replace, CancellationToken cancellationToken = default)
        => InvokeOnUiThreadAsync(() => PreviewLayoutTemplate(templateJson, pageKey, replace), cancellationToken);

    /// <summary>
    /// The call fills message and resultJson before the constructor reads them, because arguments
    /// are evaluated left to right; the not-initialized case returns the shared result.
    /// </summary>
    public Task<WorkspaceLayoutMutationResult> ApplyLayoutTemplateAsync(string templateJson, string pageKey, bool replace, CancellationToken cancellationToken = default)
        => InvokeOnUiThreadAsync(() => _mainPage is null
            ? NotInitializedResult
            : new WorkspaceLayoutMutationResult(
                _mainPage.TryApplyLayoutTemplate(templateJson, pageKey, replace, out var message, out var resultJson),
                message, resultJson), cancellationToken);

    /// <summary>
    /// Same shape as ApplyLayoutTemplateAsync, but the template is selected by name.
    /// </summary>
    public Task<WorkspaceLayoutMutationResult> ApplyNamedLayoutTemplateAsync(string templateName, string pageKey, bool replace, CancellationToken cancellationToken = default)
        => InvokeOnUiThreadAsync(() => _mainPage is null
            ? NotInitializedResult
            : new WorkspaceLayoutMutationResult(
                _mainPage.TryApplyNamedLayoutTemplate(templateName, pageKey, replace, out var message, out var resultJson),
                message, resultJson), cancellationToken);

    /// <summary>
    /// Runs the edit on the UI thread; the token sits before groupName, so callers passing
    /// groupName must name it or pass a token first.
    /// </summary>
    public Task<WorkspaceLayoutMutationResult> EditLayoutAsync(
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
        string? groupName = null)
        => InvokeOnUiThreadAsync(() => _mainPage is null
            ? NotInitializedResult
            : new WorkspaceLayoutMutationResult(
                _mainPage.TryEditLayout(operation, pageKey, sourcePanelId, sourceIndex, targetPanelId, targetIndex, widgetKey, position, ratio, tabIndex, out var message, out var resultJson, groupName),
                message, resultJson), cancellationToken);

    /// <summary>
    /// Template listing on the UI thread; the empty-list JSON fallback comes from
    /// ListLayoutTemplates.
    /// </summary>
    public Task<string> ListLayoutTemplatesAsync(CancellationToken cancellationToken = default)
        => InvokeOnUiThreadAsync(() => ListLayoutTemplates(), cancellationToken);

    /// <summary>
    /// The template save methods below follow the same pattern: a null check on the UI thread, then
    /// the view's Try method with its out values packed into a mutation result.
    /// </summary>
    public Task<WorkspaceLayoutMutationResult> SaveLayoutTemplateAsync(string templateName, string templateJson, CancellationToken cancellationToken = default)
        => InvokeOnUiThreadAsync(() => _mainPage is null
            ? NotInitializedResult
            : new WorkspaceLayoutMutationResult(
                _mainPage.TrySaveLayoutTemplate(templateName, templateJson, out var message, out var resultJson),
                message, resultJson), cancellationToken);

    public Task<WorkspaceLayoutMutationResult> SaveLayoutTemplateAsAsync(string templateName, string pageKey, CancellationToken cancellationToken = default)
        => InvokeOnUiThreadAsync(() => _mainPage is null
            ? NotInitializedResult
            : new WorkspaceLayoutMutationResult(
                _mainPage.TrySaveLayoutTemplateAs(templateName, pageKey, out var message, out var resultJson),
                message, resultJson), cancellationToken);

    public Task<WorkspaceLayoutMutationResult> SaveCurrentLayoutTemplateAsync(string pageKey, CancellationToken cancellationToken = default)
        => InvokeOnUiThreadAsync(() => _mainPage is null
            ? NotInitializedResult
            : new WorkspaceLayoutMutationResult(
                _mainPage.TrySaveCurrentLayoutTemplate(pageKey, out var message, out var resultJson),
                message, resultJson), cancellationToken);

    public Task<WorkspaceLayoutMutationResult> RenameLayoutTemplateAsync(string templateName, string newTemplateName, CancellationToken cancellationToken = default)
        => InvokeOnUiThreadAsync(() => _mainPage is null
            ? NotInitializedResult
            : new WorkspaceLayoutMutationResult(
                _mainPage.TryRenameLayoutTemplate(templateName, newTemplateName, out var message, out var resultJson),
                message, resultJson), cancellationToken);

    public Task<WorkspaceLayoutMutationResult> DuplicateLayoutTemplateAsync(string templateName, string newTemplateName, CancellationToken cancellationToken = default)
        => InvokeOnUiThreadAsync(() => _mainPage is null
            ? NotInitializedResult
            : new WorkspaceLayoutMutationResult(
                _mainPage.TryDuplicateLayoutTemplate(templateName, newTemplateName, out var message, out var resultJson),
                message, resultJson), cancellationToken);

    public Task<WorkspaceLayoutMutationResult> DeleteLayoutTemplateAsync(string templateName, CancellationToken cancellationToken = default)
        => InvokeOnUiThreadAsync(() => _mainPage is null
            ? NotInitializedResult
            : new WorkspaceLayoutMutationResult(
                _mainPage.TryDeleteLayoutTemplate(templateName, out var message, out var resultJson),
                message, resultJson), cancellationToken);

    public Task<WorkspaceLayoutMutationResult> UndoLayoutAsync(string pageKey, CancellationToken cancellationToken = default)
        => InvokeOnUiThreadAsync(() => _mainPage is null
            ? NotInitializedResult
            : new WorkspaceLayoutMutationResult(
                _mainPage.TryUndoLayout(pageKey, out var message, out var resultJson),
                message, resultJson), cancellationToken);

    /// <summary>
    /// Unlike the synchronous overload, this passes targetPageName straight to the view.
    /// </summary>
    public Task<WorkspaceLayoutMutationResult> RenameLayoutPageAsync(string pageName, string pageKey, string? targetPageName, CancellationToken cancellationToken = default)
        => InvokeOnUiThreadAsync(() => _mainPage is null
            ? NotInitializedResult
            : new WorkspaceLayoutMutationResult(
                _mainPage.TryRenameLayoutPage(pageName, pageKey, targetPageName, out var message, out var resultJson),
                message, resultJson), cancellationToken);

    public Task<WorkspaceLayoutMutationResult> DuplicateLayoutPageAsync(string pageKey, string? targetPageName, CancellationToken cancellationToken = default)
        => InvokeOnUiThreadAsync(() => _mainPage is null
            ? NotInitializedResult
            : new WorkspaceLayoutMutationResult(
                _mainPage.TryDuplicateLayoutPage(pageKey, targetPageName, out var message, out var resultJson),
                message, resultJson), cancellationToken);

    public Task<WorkspaceLayoutMutationResult> CloseLayoutPageAsync(string pageKey, string? targetPageName, CancellationToken cancellationToken = default)
        => InvokeOnUiThreadAsync(() => _mainPage is null
            ? NotInitializedResult
            : new WorkspaceLayoutMutationResult(
                _mainPage.TryCloseLayoutPage(pageKey, targetPageName, out var message, out var resultJson),
                message, resultJson), cancellationToken);

    /// <summary>
    /// The last of the async page mutators; all of them return the shared failure result when no
    /// view is attached.
    /// </summary>
    public Task<WorkspaceLayoutMutationResult> CloseAllLayoutPagesAsync(string pageKey, CancellationToken cancellationToken = default)
        => InvokeOnUiThreadAsync(() => _mainPage is null
            ? NotInitializedResult
            : new WorkspaceLayoutMutationResult(
                _mainPage.TryCloseAllLayoutPages(pageKey, out var message, out var resultJson),
                message, resultJson), cancellationToken);

    // The DIY page lays panels out as a split tree, not as a grid of cells, so the grid-cell tools
    // have no cell to act on here and report that instead of changing the layout.
    private const string NoGridCellsMessage = "当前布局没有网格单元格";

    /// <summary>
    /// All four grid-cell operations ignore their arguments and return the same failure.
    /// </summary>
    public WorkspaceLayoutMutationResult Split(string direction, int grid, int row, int column) => NoGridCellsResult();

    public WorkspaceLayoutMutationResult Expand(string direction, int grid, int row, int column) => NoGridCellsResult();

    public WorkspaceLayoutMutationResult Merge(string direction, int grid, int row, int column) => NoGridCellsResult();

    public WorkspaceLayoutMutationResult InsertPreset(string Name, string scope, int grid) => NoGridCellsResult();

    /// <summary>
    /// A missing view takes precedence, so callers see the not-initialized message before the
    /// no-grid-cells message.
    /// </summary>
    private WorkspaceLayoutMutationResult NoGridCellsResult()
        => _mainPage is null ? NotInitializedResult : new(false, NoGridCellsMessage, "{\"success\":false}");
}

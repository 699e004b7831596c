/*
 * Exposes the attached main workspace view to the AI layer through navigation, security selection,
 * widget, chart, layout and layout page ports, forwarding each request to that view. Attach must
 * run first. Until then the properties return defaults, and each operation returns a fallback such
 * as false, an empty list, or a fixed message or JSON rather than failing on the missing view.
 * Synchronous Try methods run on the caller's thread. Each async method checks its token, runs its
 * work through Dispatcher.UIThread.InvokeAsync, then checks the token again. Because the token is
 * never passed to the dispatcher, cancellation can only stop a call before dispatch or discard its
 * outcome afterward; UI work that has already started still completes.
 */
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Capabilities.Ports;
using Avalonia.Threading;

namespace GalvaRia.Product.AI
{
    /// <summary>
    /// One object implements all these ports, so whichever port a caller is handed, they all share
    /// the single attached view.
    /// </summary>
    public sealed class MainPageAiWorkspaceHost
        : IAIWorkspaceHost,
          IWorkspaceNavigationPort,
          IWorkspaceSecuritySelectionPort,
          IWorkspaceWidgetPort,
          IWorkspaceChartInsertionPort,
          IWorkspaceLayoutPort,
          IWorkspaceLayoutPagePort
    {
        /// <summary>
        /// Shared failure result for every async layout mutation when no view is attached; its JSON
        /// matches the resultJson the synchronous Try methods set in the same case. It can use
        /// NotInitializedMessage even though that is declared below, because a const is a
        /// compile-time value with no initialization order.
        /// </summary>
        private static readonly WorkspaceLayoutMutationResult NotInitializedResult =
            new(false, NotInitializedMessage, "{\"success\":false}");

        /// <summary>
        /// The only state this host keeps. It is null until Attach, and every member tests it
        /// before forwarding. Attach can replace it, but nothing here sets it back to null.
        /// </summary>
        private Shell.MainWorkspaceView? _mainPage;
        private const string NotInitializedMessage = "主页面尚未初始化";

        /// <summary>
        /// Falls back to the literal page key 合约 while no view is attached, whereas the security
        /// code and name fall back to null.
        /// </summary>
        public string CurrentPageKey => _mainPage?.CurrentPageKey ?? "合约";
        public string? CurrentSecurityCode => _mainPage?.CurrentSecurityCode;
        public string? CurrentSecurityName => _mainPage?.CurrentSecurityName;

        /// <summary>
        /// Stores the view that all later calls forward to; calling it again redirects them to the
        /// new view.
        /// </summary>
        public void Attach(Shell.MainWorkspaceView mainPage)
        {
            _mainPage = mainPage;
        }

        /// <summary>
        /// Returns an empty array rather than null when nothing is attached, so callers can
        /// enumerate without a check.
        /// </summary>
        public IReadOnlyList<string> GetAvailablePageKeys()
        {
            return _mainPage?.GetAvailablePageKeys() ?? Array.Empty<string>();
        }

        /// <summary>
        /// Comparing with true folds the null produced by a missing view into false, so an
        /// unattached host reports that the switch failed.
        /// </summary>
        private bool TrySwitchPage(string pageKey)
        {
            return _mainPage?.TrySwitchToPage(pageKey) == true;
        }

        /// <summary>
        /// The switch is dispatched to the UI thread. If the token is cancelled while the switch
        /// runs, the page still changes, but the caller gets OperationCanceledException instead of
        /// the result.
        /// </summary>
        public async Task<bool> SwitchToPageAsync(string pageKey, CancellationToken cancellationToken = default)
        {
            // Checking before dispatch keeps an already cancelled request from queuing any UI
            // work.
            cancellationToken.ThrowIfCancellationRequested();
            bool switched = await Dispatcher.UIThread.InvokeAsync(() => TrySwitchPage(pageKey));
            cancellationToken.ThrowIfCancellationRequested();
            return switched;
        }

        /// <summary>
        /// Runs on the calling thread; AddWidgetAsync wraps it in a UI-thread dispatch. Without a
        /// view it sets the not-initialized message and returns false.
        /// </summary>
        public bool TryAddWidget(string widgetKey, string pageKey, out string message)
        {
            if (_mainPage == null)
            {
                message = NotInitializedMessage;
                return false;
            }
            return _mainPage.TryAddWidget(widgetKey, pageKey, out message);
        }

        /// <summary>
        /// Reads widget state on the UI thread through GetActiveWidgetsStateJson, which yields []
        /// when no view is attached.
        /// </summary>
        public async Task<string> GetWidgetStateJsonAsync(string pageKey, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var json = await Dispatcher.UIThread.InvokeAsync(() => GetActiveWidgetsStateJson(pageKey));
            cancellationToken.ThrowIfCancellationRequested();
            return json;
        }

        /// <summary>
        /// Async methods cannot have out parameters, so the flag and message from TryAddWidget come
        /// back packed in a WorkspaceWidgetMutationResult.
        /// </summary>
        public async Task<WorkspaceWidgetMutationResult> AddWidgetAsync(
            string widgetKey,
            string pageKey,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = await Dispatcher.UIThread.InvokeAsync(() =>
            {
                var added = TryAddWidget(widgetKey, pageKey, out var message);
                return new WorkspaceWidgetMutationResult(added, message);
            });
            cancellationToken.ThrowIfCancellationRequested();
            return result;
        }

        /// <summary>
        /// Selects a security, optionally after switching pages. A blank or whitespace pageKey
        /// skips the switch and targets whatever page is current. A nonblank key that the view
        /// refuses stops here with a message naming that key, so the selection is never sent to a
        /// page the caller did not ask for.
        /// </summary>
        private bool TrySetCurrentSecurity(Model.Security security, string pageKey, out string message)
        {
            if (_mainPage == null)
            {
                message = NotInitializedMessage;
                return false;
            }

            if (!string.IsNullOrWhiteSpace(pageKey) && !_mainPage.TrySwitchToPage(pageKey))
            {
                message = $"不支持页面 {pageKey}";
                return false;
            }

            // Only the outcome of this dispatch decides success; on success the message reads
            // security.Code, so a null security would throw there.
            var success = _mainPage.TryDispatchCurrentPageSecuritySelection(security);
            message = success ? $"已切换合约到 {security.Code}" : "合约切换失败";
            return success;
        }

        /// <summary>
        /// Same dispatch-and-check pattern as AddWidgetAsync, with TrySetCurrentSecurity doing the
        /// page switch and the selection in one UI-thread call.
        /// </summary>
        public async Task<WorkspaceSecuritySelectionResult> SetCurrentSecurityAsync(
            Model.Security security,
            string pageKey,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = await Dispatcher.UIThread.InvokeAsync(() =>
            {
                var success = TrySetCurrentSecurity(security, pageKey, out var message);
                return new WorkspaceSecuritySelectionResult(success, message);
            });
            cancellationToken.ThrowIfCancellationRequested();
            return result;
        }

        /// <summary>
        /// The unattached fallbacks differ per method. The two snapshots return an error object,
        /// the screenshot adds available false, and validation and preview return valid false with
        /// an errors array, so callers parsing the JSON must expect each shape.
        /// </summary>
        public string GetLayoutSnapshot(string pageKey)
        {
            return _mainPage?.GetLayoutSnapshot(pageKey) ?? "{\"error\":\"主页面尚未初始化\"}";
        }

        public string GetDisplayedWidgetsSnapshot(string pageKey)
        {
            return _mainPage?.GetDisplayedWidgetsSnapshot(pageKey) ?? "{\"error\":\"主页面尚未初始化\"}";
        }

        public string CaptureLayoutScreenshot(string pageKey)
            => _mainPage?.CaptureLayoutScreenshot(pageKey) ?? "{\"available\":false,\"error\":\"主页面尚未初始化\"}";

        public string ValidateLayoutTemplate(string templateJson, string pageKey)
            => _mainPage?.ValidateLayoutTemplate(templateJson, pageKey) ?? "{\"valid\":false,\"errors\":[\"主页面尚未初始化\"]}";

        public string PreviewLayoutTemplate(string templateJson, string pageKey, bool replace)
            => _mainPage?.PreviewLayoutTemplate(templateJson, pageKey, replace) ?? "{\"valid\":false,\"errors\":[\"主页面尚未初始化\"]}";

        /// <summary>
        /// Every synchronous method with a resultJson out parameter follows one guard: without a
        /// view it sets the not-initialized message and resultJson {"success":false} and returns
        /// false; otherwise it returns the view's own flag, message and JSON untouched.
        /// </summary>
        public bool TryApplyLayoutTemplate(string templateJson, string pageKey, bool replace, out string message, out string resultJson)
        {
            if (_mainPage == null)
            {
                message = NotInitializedMessage;
                resultJson = "{\"success\":false}";
                return false;
            }
            return _mainPage.TryApplyLayoutTemplate(templateJson, pageKey, replace, out message, out resultJson);
        }

        public bool TryApplyNamedLayoutTemplate(string templateName, string pageKey, bool replace, out string message, out string resultJson)
        {
            if (_mainPage == null)
            {
                message = NotInitializedMessage;
                resultJson = "{\"success\":false}";
                return false;
            }
            return _mainPage.TryApplyNamedLayoutTemplate(templateName, pageKey, replace, out message, out resultJson);
        }

        /// <summary>
        /// Passes every optional argument through as given, nulls included; which of them matter
        /// for a given operation is left to the view. groupName sits last with a default, so
        /// positional calls need not supply it.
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
            if (_mainPage == null)
            {
                message = NotInitializedMessage;
                resultJson = "{\"success\":false}";
                return false;
            }
            return _mainPage.TryEditLayout(operation, pageKey, sourcePanelId, sourceIndex, targetPanelId, targetIndex, widgetKey, position, ratio, tabIndex, out message, out resultJson, groupName);
        }

        /// <summary>
        /// An empty templates array stands in for the list while no view is attached.
        /// </summary>
        public string ListLayoutTemplates()
            => _mainPage?.ListLayoutTemplates() ?? "{\"templates\":[]}";

        public bool TrySaveLayoutTemplate(string templateName, string templateJson, out string message, out string resultJson)
        {
            if (_mainPage == null)
            {
                message = NotInitializedMessage;
                resultJson = "{\"success\":false}";
                return false;
            }
            return _mainPage.TrySaveLayoutTemplate(templateName, templateJson, out message, out resultJson);
        }

        public bool TrySaveLayoutTemplateAs(string templateName, string pageKey, out string message, out string resultJson)
        {
            if (_mainPage == null)
            {
                message = NotInitializedMessage;
                resultJson = "{\"success\":false}";
                return false;
            }
            return _mainPage.TrySaveLayoutTemplateAs(templateName, pageKey, out message, out resultJson);
        }

        public bool TrySaveCurrentLayoutTemplate(string pageKey, out string message, out string resultJson)
        {
            if (_mainPage == null)
            {
                message = NotInitializedMessage;
                resultJson = "{\"success\":false}";
                return false;
            }
            return _mainPage.TrySaveCurrentLayoutTemplate(pageKey, out message, out resultJson);
        }

        public bool TryRenameLayoutTemplate(string templateName, string newTemplateName, out string message, out string resultJson)
        {
            if (_mainPage == null)
            {
                message = NotInitializedMessage;
                resultJson = "{\"success\":false}";
                return false;
            }
            return _mainPage.TryRenameLayoutTemplate(templateName, newTemplateName, out message, out resultJson);
        }

        public bool TryDuplicateLayoutTemplate(string templateName, string newTemplateName, out string message, out string resultJson)
        {
            if (_mainPage == null)
            {
                message = NotInitializedMessage;
                resultJson = "{\"success\":false}";
                return false;
            }
            return _mainPage.TryDuplicateLayoutTemplate(templateName, newTemplateName, out message, out resultJson);
        }

        public bool TryDeleteLayoutTemplate(string templateName, out string message, out string resultJson)
        {
            if (_mainPage == null)
            {
                message = NotInitializedMessage;
                resultJson = "{\"success\":false}";
                return false;
            }
            return _mainPage.TryDeleteLayoutTemplate(templateName, out message, out resultJson);
        }

        public bool TryRenameLayoutPage(string pageName, string pageKey, out string message, out string resultJson)
        {
            if (_mainPage == null)
            {
                message = NotInitializedMessage;
                resultJson = "{\"success\":false}";
                return false;
            }
            return _mainPage.TryRenameLayoutPage(pageName, pageKey, out message, out resultJson);
        }

        /// <summary>
        /// A null pageKey is forwarded unchanged for duplicate, close and close-all, unlike rename
        /// and undo, which take a non-nullable key.
        /// </summary>
        public bool TryDuplicateLayoutPage(string? pageKey, out string message, out string resultJson)
        {
            if (_mainPage is null)
            {
                message = NotInitializedMessage;
                resultJson = "{\"success\":false}";
                return false;
            }
            return _mainPage.TryDuplicateLayoutPage(pageKey, out message, out resultJson);
        }

        public bool TryCloseLayoutPage(string? pageKey, out string message, out string resultJson)
        {
            if (_mainPage is null)
            {
                message = NotInitializedMessage;
                resultJson = "{\"success\":false}";
                return false;
            }
            return _mainPage.TryCloseLayoutPage(pageKey, out message, out resultJson);
        }

        public bool TryCloseAllLayoutPages(string? pageKey, out string message, out string resultJson)
        {
            if (_mainPage is null)
            {
                message = NotInitializedMessage;
                resultJson = "{\"success\":false}";
                return false;
            }
            return _mainPage.TryCloseAllLayoutPages(pageKey, out message, out resultJson);
        }

        public bool TryUndoLayout(string pageKey, out string message, out string resultJson)
        {
            if (_mainPage == null)
            {
                message = NotInitializedMessage;
                resultJson = "{\"success\":false}";
                return false;
            }
            return _mainPage.TryUndoLayout(pageKey, out message, out resultJson);
        }

        /// <summary>
        /// Returns an empty JSON array when nothing is attached; GetWidgetStateJsonAsync calls this
        /// same method on the UI thread.
        /// </summary>
        public string GetActiveWidgetsStateJson(string pageKey)
        {
            return _mainPage?.GetActiveWidgetsStateJson(pageKey) ?? "[]";
        }

        /// <summary>
        /// instanceHint is optional and passed on unchanged to the view.
        /// </summary>
        public bool TryRouteWidgetConfig(string widgetTypeKey, string configKey, string configValue, string pageKey, out string message, string? instanceHint = null)
        {
            if (_mainPage == null)
            {
                message = NotInitializedMessage;
                return false;
            }
            return _mainPage.TryRouteWidgetConfig(widgetTypeKey, configKey, configValue, pageKey, out message, instanceHint);
        }

        /// <summary>
        /// The token comes before instanceHint in this signature, so a caller must either pass a
        /// token positionally or use a named argument to reach the hint.
        /// </summary>
        public async Task<WorkspaceWidgetMutationResult> SetWidgetConfigAsync(string widgetTypeKey, string configKey, string configValue, string pageKey, CancellationToken cancellationToken = default, string? instanceHint = null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = await Dispatcher.UIThread.InvokeAsync(() =>
            {
                var success = TryRouteWidgetConfig(widgetTypeKey, configKey, configValue, pageKey, out var message, instanceHint);
                return new WorkspaceWidgetMutationResult(success, message);
            });
            cancellationToken.ThrowIfCancellationRequested();
            return result;
        }

        /// <summary>
        /// Inserts a chart and, on success, reports the security's code and market as strings;
        /// every failure, including a missing view, carries empty strings for both.
        /// </summary>
        public async Task<WorkspaceChartInsertionResult> InsertChartAsync(
            Model.Security security,
            string period,
            string position,
            string pageKey,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_mainPage == null)
                {
                    return new WorkspaceChartInsertionResult(false, NotInitializedMessage, string.Empty, string.Empty);
                }

                // A blank or whitespace pageKey means the current page, and the chosen key is also
                // the one the success message names.
                var normalizedPageKey = string.IsNullOrWhiteSpace(pageKey) ? _mainPage.CurrentPageKey : pageKey;
                // The view takes position before period, the reverse of this method's parameter
                // order, so keep the two arguments in this order when editing the call.
                var success = _mainPage.TryInsertChart(normalizedPageKey, position, period, security, out var message);
                if (!success)
                {
                    // The view's failure message is passed back as is.
                    return new WorkspaceChartInsertionResult(false, message, string.Empty, string.Empty);
                }

                // For example, with pageKey empty, current page 合约, position right, code A1 and
                // period 1m, the message reads 已在合约页面right插入 A1 的 1m 图表.
                var resultMessage = $"已在{normalizedPageKey}页面{position}插入 {security.Code} 的 {period} 图表";
                return new WorkspaceChartInsertionResult(
                    true,
                    resultMessage,
                    security.Code.ToString(),
                    security.Market.ToString());
            });
            cancellationToken.ThrowIfCancellationRequested();
            return result;
        }

        /// <summary>
        /// Shared form of the check, dispatch, check sequence that the earlier async methods spell
        /// out by hand; every method below goes through it.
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
        /// Takes the layout snapshot, the displayed widgets and the screenshot in one UI-thread
        /// callback so all three describe the same layout; each falls back to its own
        /// not-initialized JSON when no view is attached.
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
        /// Each async mutation method from here on tests the view inside the UI-thread lambda and
        /// returns the shared NotInitializedResult when it is missing. It calls the view directly
        /// rather than the synchronous wrapper. It then passes message and resultJson as later
        /// constructor arguments, which works because C# evaluates arguments left to right, so the
        /// Try call assigns both out variables first.
        /// </summary>
        public Task<WorkspaceLayoutMutationResult> ApplyLayoutTemplateAsync(string templateJson, string pageKey, bool replace, CancellationToken cancellationToken = default)
            => InvokeOnUiThreadAsync(() => _mainPage == null
                ? NotInitializedResult
                : new WorkspaceLayoutMutationResult(
                    _mainPage.TryApplyLayoutTemplate(templateJson, pageKey, replace, out var message, out var resultJson),
                    message,
                    resultJson), cancellationToken);

        public Task<WorkspaceLayoutMutationResult> ApplyNamedLayoutTemplateAsync(string templateName, string pageKey, bool replace, CancellationToken cancellationToken = default)
            => InvokeOnUiThreadAsync(() => _mainPage == null
                ? NotInitializedResult
                : new WorkspaceLayoutMutationResult(
                    _mainPage.TryApplyNamedLayoutTemplate(templateName, pageKey, replace, out var message, out var resultJson),
                    message,
                    resultJson), cancellationToken);

        /// <summary>
        /// Mirrors TryEditLayout, but the token comes before groupName, so a caller that wants a
        /// group name without a token should pass it by name.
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
            => InvokeOnUiThreadAsync(() => _mainPage == null
                ? NotInitializedResult
                : new WorkspaceLayoutMutationResult(
                    _mainPage.TryEditLayout(operation, pageKey, sourcePanelId, sourceIndex, targetPanelId, targetIndex, widgetKey, position, ratio, tabIndex, out var message, out var resultJson, groupName),
                    message,
                    resultJson), cancellationToken);

        public Task<string> ListLayoutTemplatesAsync(CancellationToken cancellationToken = default)
            => InvokeOnUiThreadAsync(() => ListLayoutTemplates(), cancellationToken);

        /// <summary>
        /// This stores caller-supplied template JSON under a name, whereas
        /// SaveLayoutTemplateAsAsync and SaveCurrentLayoutTemplateAsync take a page key instead;
        /// all three go to the view's matching Try method.
        /// </summary>
        public Task<WorkspaceLayoutMutationResult> SaveLayoutTemplateAsync(string templateName, string templateJson, CancellationToken cancellationToken = default)
            => InvokeOnUiThreadAsync(() => _mainPage == null
                ? NotInitializedResult
                : new WorkspaceLayoutMutationResult(
                    _mainPage.TrySaveLayoutTemplate(templateName, templateJson, out var message, out var resultJson),
                    message,
                    resultJson), cancellationToken);

        public Task<WorkspaceLayoutMutationResult> SaveLayoutTemplateAsAsync(string templateName, string pageKey, CancellationToken cancellationToken = default)
            => InvokeOnUiThreadAsync(() => _mainPage == null
                ? NotInitializedResult
                : new WorkspaceLayoutMutationResult(
                    _mainPage.TrySaveLayoutTemplateAs(templateName, pageKey, out var message, out var resultJson),
                    message,
                    resultJson), cancellationToken);

        public Task<WorkspaceLayoutMutationResult> SaveCurrentLayoutTemplateAsync(string pageKey, CancellationToken cancellationToken = default)
            => InvokeOnUiThreadAsync(() => _mainPage == null
                ? NotInitializedResult
                : new WorkspaceLayoutMutationResult(
                    _mainPage.TrySaveCurrentLayoutTemplate(pageKey, out var message, out var resultJson),
                    message,
                    resultJson), cancellationToken);

        /// <summary>
        /// Rename and duplicate both take the existing name first and the new name second, the same
        /// order the view receives them.
        /// </summary>
        public Task<WorkspaceLayoutMutationResult> RenameLayoutTemplateAsync(string templateName, string newTemplateName, CancellationToken cancellationToken = default)
            => InvokeOnUiThreadAsync(() => _mainPage == null
                ? NotInitializedResult
                : new WorkspaceLayoutMutationResult(
                    _mainPage.TryRenameLayoutTemplate(templateName, newTemplateName, out var message, out var resultJson),
                    message,
                    resultJson), cancellationToken);

        public Task<WorkspaceLayoutMutationResult> DuplicateLayoutTemplateAsync(string templateName, string newTemplateName, CancellationToken cancellationToken = default)
            => InvokeOnUiThreadAsync(() => _mainPage == null
                ? NotInitializedResult
                : new WorkspaceLayoutMutationResult(
                    _mainPage.TryDuplicateLayoutTemplate(templateName, newTemplateName, out var message, out var resultJson),
                    message,
                    resultJson), cancellationToken);

        public Task<WorkspaceLayoutMutationResult> DeleteLayoutTemplateAsync(string templateName, CancellationToken cancellationToken = default)
            => InvokeOnUiThreadAsync(() => _mainPage == null
                ? NotInitializedResult
                : new WorkspaceLayoutMutationResult(
                    _mainPage.TryDeleteLayoutTemplate(templateName, out var message, out var resultJson),
                    message,
                    resultJson), cancellationToken);

        public Task<WorkspaceLayoutMutationResult> UndoLayoutAsync(string pageKey, CancellationToken cancellationToken = default)
            => InvokeOnUiThreadAsync(() => _mainPage == null
                ? NotInitializedResult
                : new WorkspaceLayoutMutationResult(
                    _mainPage.TryUndoLayout(pageKey, out var message, out var resultJson),
                    message,
                    resultJson), cancellationToken);

        public Task<WorkspaceLayoutMutationResult> RenameLayoutPageAsync(string pageName, string pageKey, CancellationToken cancellationToken = default)
            => InvokeOnUiThreadAsync(() => _mainPage == null
                ? NotInitializedResult
                : new WorkspaceLayoutMutationResult(
                    _mainPage.TryRenameLayoutPage(pageName, pageKey, out var message, out var resultJson),
                    message,
                    resultJson), cancellationToken);

        public Task<WorkspaceLayoutMutationResult> DuplicateLayoutPageAsync(string? pageKey, CancellationToken cancellationToken = default)
            => InvokeOnUiThreadAsync(() => _mainPage == null
                ? NotInitializedResult
                : new WorkspaceLayoutMutationResult(
                    _mainPage.TryDuplicateLayoutPage(pageKey, out var message, out var resultJson),
                    message,
                    resultJson), cancellationToken);

        /// <summary>
        /// Close and close-all keep the nullable page key of their synchronous forms.
        /// </summary>
        public Task<WorkspaceLayoutMutationResult> CloseLayoutPageAsync(string? pageKey, CancellationToken cancellationToken = default)
            => InvokeOnUiThreadAsync(() => _mainPage == null
                ? NotInitializedResult
                : new WorkspaceLayoutMutationResult(
                    _mainPage.TryCloseLayoutPage(pageKey, out var message, out var resultJson),
                    message,
                    resultJson), cancellationToken);

        public Task<WorkspaceLayoutMutationResult> CloseAllLayoutPagesAsync(string? pageKey, CancellationToken cancellationToken = default)
            => InvokeOnUiThreadAsync(() => _mainPage == null
                ? NotInitializedResult
                : new WorkspaceLayoutMutationResult(
                    _mainPage.TryCloseAllLayoutPages(pageKey, out var message, out var resultJson),
                    message,
                    resultJson), cancellationToken);
    }
}

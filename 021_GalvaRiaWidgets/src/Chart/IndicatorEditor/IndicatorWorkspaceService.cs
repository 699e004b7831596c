/*
 * Exposes the indicator editor window and the web pages around it (publish, detail, backtest and
 * square) as direct calls. Each public entry point first moves itself onto the UI thread by
 * posting or invoking the same method. It then checks browser support and builds a URL from the
 * theme and escaped ids. One editor window is tracked in _editorWindow: OpenEditor reuses it while
 * it is visible and gives it this service's publish, backtest and detail methods as callbacks, and
 * OnEditorWindowClosed clears the reference. Closing the publish page or the square refreshes the
 * registered indicator catalog; the square does so only if the account and session are unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Controls;
using GalvaRia.Business.Authentication;
using GalvaRia.CompositeControl;
using GalvaRia.Http;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;
using GalvaRia.Util;
using Avalonia.Threading;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using Security = GalvaRia.Model.Security;

namespace GalvaRia.Widgets.Chart.IndicatorEditor;

/// <summary>
/// HasResponse false means no reply was obtained; true with an empty BackId means a reply came but
/// held no usable record.
/// </summary>
internal readonly record struct IndicatorSquareBacktestLookupResult(
    bool HasResponse,
    string BackId);

/// <summary>
/// 把指标编辑窗口封装成非 MVVM 服务能力，供当前旧布局直接调用。
/// </summary>
public sealed class IndicatorWorkspaceService : IIndicatorWorkspaceService
{
    /// <summary>指标回测窗口的复用键。</summary>
    private const string IndicatorBacktestDetailReuseKey = "IndicatorBacktestDetail";

    /// <summary>当前指标编辑窗口。</summary>
    private IndicatorEditorWindow? _editorWindow;

    /// <inheritdoc />
    public void OpenEditor(IndicatorWorkspaceOpenRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Calls from other threads are re-posted to the UI thread and return at once, so the
        // window opens later and the caller cannot see the outcome.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OpenEditor(request));
            return;
        }

        // Only a visible window is reused, and the new request replaces what it showed; a hidden
        // or closed window falls through and a new one is created.
        if (_editorWindow is { IsVisible: true } editorWindow)
        {
            editorWindow.Open(request);
            editorWindow.Activate();
            return;
        }

        // The catalog service may be null when it is not registered; the three callbacks route the
        // editor's actions back into this service.
        IndicatorEditorWindow window = new(
            ServiceLocator.TryGetService<IIndicatorCatalogService>(),
            OpenPublishPage,
            OpenBacktestAsync,
            OpenIndicatorDetail);
        // The handler is attached before the window is shown, so every close clears or releases
        // the reference.
        window.Closed += OnEditorWindowClosed;
        window.Open(request);
        // Stored so the next OpenEditor call can reuse this window while it stays visible.
        _editorWindow = window;
        Window? owner = request.Owner;
        // The owner is used only when it is present and visible; otherwise the editor opens on its
        // own, centred on the screen.
        if (owner is { IsVisible: true })
        {
            window.Show(owner);
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            window.Show();
        }
        window.Activate();
    }

    /// <summary>
    /// 打开指标发布 WebView。
    /// </summary>
    /// <param name="indicatorId">要发布、修改或重新发布的指标 ID。</param>
    /// <param name="editExisting">是否进入已有指标修改模式。</param>
    private void OpenPublishPage(string indicatorId, bool editExisting)
    {
        // The editor's flag becomes the type string OpenIndicatorPublish expects, and no owner is
        // passed, so the page is not parented to the editor.
        OpenIndicatorPublish(null, indicatorId, editExisting ? "edit" : "publish");
    }

    /// <summary>
    /// 打开指标发布 WebView。
    /// </summary>
    /// <param name="owner">WebView 所属的业务窗口。</param>
    /// <param name="indicatorId">指标 ID。</param>
    /// <param name="type">"edit" 表示编辑已有指标；其他值表示发布新指标。</param>
    /// <param name="title">可选窗口标题。</param>
    public void OpenIndicatorPublish(Window? owner, string indicatorId, string type, string? title = null)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OpenIndicatorPublish(owner, indicatorId, type, title));
            return;
        }

        // A blank id and missing browser support both end here with the same warning and no
        // window.
        if (string.IsNullOrWhiteSpace(indicatorId)
            || !GalvaRiaBrowserService.IsAvailable)
        {
            LogHelper.Quote.LogWarn("[IndicatorWorkspaceService] 当前平台不具备指标发布 WebView 能力。");
            return;
        }

        // Light themes are sent to the page as "white"; every other theme is sent as "dark".
        string theme = ThemeNameIds.IsLightTheme(ThemeManager.Current.CurrentThemeId) ? "white" : "dark";
        // Only a case-insensitive "edit" stays edit; anything else, including null, becomes
        // "publish". For example, "EDIT" becomes "edit" and "republish" becomes "publish".
        string normalizedType = string.Equals(type, "edit", StringComparison.OrdinalIgnoreCase) ? "edit" : "publish";
        // Only the id needs escaping; type and theme are always one of the fixed values chosen
        // above.
        string url = HttpEndpoints.Resolve(
            UrlType.IndicatorPublishToSquareUrl,
            Uri.EscapeDataString(indicatorId),
            normalizedType,
            theme);
        // A blank title falls back to the default label; otherwise it is trimmed.
        GalvaRiaBrowserService.Open(owner, new GalvaRiaBrowserOptions(
            url,
            string.IsNullOrWhiteSpace(title) ? "发布指标" : title.Trim(),
            "IndicatorWorkspace",
            "IndicatorPublish",
            600 + 346,
            540 + 241,
            600 + 120,
            540));
    }

    /// <summary>
    /// 发布 WebView 关闭后通过已注册的指标目录服务刷新缓存。
    /// </summary>
    public async Task NotifyIndicatorPublishClosedAsync(string indicatorId)
    {
        IIndicatorCatalogService? catalog = ServiceLocator.TryGetService<IIndicatorCatalogService>();
        // Without a registered catalog there is nothing to refresh, so the method logs a warning
        // and returns.
        if (catalog is null)
        {
            LogHelper.Quote.LogWarn("[IndicatorWorkspaceService] 发布页关闭后无法刷新指标目录：服务未注册。");
            return;
        }

        // Nothing after the refresh touches the UI, so the continuation does not need the UI
        // thread.
        await catalog.RefreshAsync("indicator-publish-closed").ConfigureAwait(false);
    }

    /// <summary>
    /// 查询当前打开的指标编辑窗口内核心已保存的 Chart 原生回测数据。
    /// </summary>
    /// <param name="indicatorId">指标 ID；为空时返回当前编辑指标的数据。</param>
    /// <returns>回测数据；窗口不可用或无数据时返回 null。</returns>
    public async Task<IndicatorBacktestNativeData?> GetBacktestNativeDataAsync(string? indicatorId)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // The editor is read only on the UI thread; callers on other threads await the
            // marshalled call and get its result.
            return await Dispatcher.UIThread.InvokeAsync(() => GetBacktestNativeDataCore(indicatorId));
        }
        return GetBacktestNativeDataCore(indicatorId);
    }

    /// <summary>
    /// 直接从当前编辑器内核读取原生回测数据。
    /// </summary>
    private IndicatorBacktestNativeData? GetBacktestNativeDataCore(string? indicatorId)
    {
        // A missing or hidden editor gives null without asking the window for data.
        if (_editorWindow is not { IsVisible: true })
        {
            return null;
        }
        return _editorWindow.GetBacktestNativeData(indicatorId);
    }

    /// <summary>
    /// 打开指标详情页。
    /// </summary>
    /// <param name="owner">当前指标编辑窗口。</param>
    /// <param name="indicatorId">广场指标 ID。</param>
    /// <param name="indicatorType">指标类型。</param>
    public void OpenIndicatorDetail(Window? owner, string indicatorId, string indicatorType)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OpenIndicatorDetail(owner, indicatorId, indicatorType));
            return;
        }

        if (string.IsNullOrWhiteSpace(indicatorId)
            || !GalvaRiaBrowserService.IsAvailable)
        {
            LogHelper.Quote.LogWarn("[IndicatorWorkspaceService] 指标详情页不可用或缺少指标 ID。");
            return;
        }

        string theme = ThemeNameIds.IsLightTheme(ThemeManager.Current.CurrentThemeId) ? "white" : "dark";
        // The type is normalized and then escaped. For example, " custom " becomes CUSTOM, and a
        // blank value also becomes CUSTOM.
        string safeType = NormalizeIndicatorDetailType(indicatorType);
        string url = HttpEndpoints.Resolve(
            UrlType.IndicatorDetailUrl,
            Uri.EscapeDataString(indicatorId),
            theme,
            Uri.EscapeDataString(safeType));
        // The detail page opens at a fixed size and cannot be resized.
        GalvaRiaBrowserService.Open(owner, new GalvaRiaBrowserOptions(
            url,
            "指标详情页",
            "IndicatorWorkspace",
            "IndicatorDetail",
            750,
            700,
            750,
            700,
            AllowResize: false));
    }

    /// <summary>
    /// 将指标详情页类型规范成广场接口补充参数。
    /// </summary>
    /// <param name="indicatorType">广场或编辑器传入的指标类型。</param>
    /// <returns>非空指标类型；缺失时回退 CUSTOM。</returns>
    private static string NormalizeIndicatorDetailType(string? indicatorType)
    {
        // Trims and upper-cases the type, so "square" becomes "SQUARE"; null or whitespace gives
        // CUSTOM.
        return string.IsNullOrWhiteSpace(indicatorType)
            ? "CUSTOM"
            : indicatorType.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// 打开指标回测 WebView；广场指标先查询已有回测记录。
    /// </summary>
    /// <param name="request">回测打开请求。</param>
    public async Task OpenBacktestAsync(IndicatorBacktestOpenRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // Unlike the Post-based methods, a call from another thread waits for the whole
            // UI-thread run, including the square lookup, before it returns.
            await Dispatcher.UIThread.InvokeAsync(async () => await OpenBacktestAsync(request).ConfigureAwait(true));
            return;
        }

        if (!GalvaRiaBrowserService.IsAvailable)
        {
            LogHelper.Quote.LogWarn("[IndicatorWorkspaceService] 当前平台不具备指标回测 WebView 能力。");
            return;
        }

        Security? security = request.Security;
        // A null or bad security stops the backtest, because code, name and market all come from
        // it.
        if (security is null || Security.IsNullOrBad(security))
        {
            LogHelper.Quote.LogWarn("[IndicatorWorkspaceService] 指标回测缺少有效的当前合约。");
            return;
        }

        string code = security.Code.ToString()!;
        // When the name lookup comes back blank, the code is used as the display name.
        string name = CodeDBManager.GetSecurityName(code, security.Market);
        if (string.IsNullOrWhiteSpace(name))
        {
            name = code;
        }
        string market = MarketEx.GetOldIdOrNewMarket(security.Market);
        string theme = ThemeNameIds.IsLightTheme(ThemeManager.Current.CurrentThemeId) ? "white" : "dark";
        // A blank type becomes CUSTOM; any other value is passed as given, without trimming or
        // upper-casing.
        string indicatorType = string.IsNullOrWhiteSpace(request.IndicatorType)
            ? "CUSTOM"
            : request.IndicatorType;
        string url;
        if (request.IsSquare)
        {
            // ConfigureAwait(true) keeps the rest of the method on the UI thread, where the
            // browser window is opened.
            IndicatorSquareBacktestLookupResult lookup = await QuerySquareBacktestResultAsync(request.IndicatorId).ConfigureAwait(true);
            if (!lookup.HasResponse)
            {
                LogHelper.Quote.LogWarn($"[IndicatorWorkspaceService] 指标广场回测查询无响应: indicator={request.IndicatorId}");
                return;
            }
            // Opening a square backtest needs both a reply and a non-empty back_id; either one
            // missing logs the indicator id and opens nothing.
            if (string.IsNullOrWhiteSpace(lookup.BackId))
            {
                LogHelper.Quote.LogWarn($"[IndicatorWorkspaceService] 指标广场回测响应未包含 back_id: indicator={request.IndicatorId}");
                return;
            }
            // Takes the same values as the regular URL, with the escaped back_id added last;
            // Version is passed as it stands.
            url = HttpEndpoints.Resolve(
                UrlType.StrategyBacktestingSquareDetailUrl,
                Uri.EscapeDataString(code),
                Uri.EscapeDataString(name),
                Uri.EscapeDataString(market),
                theme,
                Uri.EscapeDataString(request.IndicatorId),
                request.Version,
                Uri.EscapeDataString(indicatorType),
                Uri.EscapeDataString(request.From),
                Uri.EscapeDataString(lookup.BackId));
        }
        else
        {
            url = HttpEndpoints.Resolve(
                UrlType.StrategyBacktestingDetailUrl,
                Uri.EscapeDataString(code),
                Uri.EscapeDataString(name),
                Uri.EscapeDataString(market),
                theme,
                Uri.EscapeDataString(request.IndicatorId),
                request.Version,
                Uri.EscapeDataString(indicatorType),
                Uri.EscapeDataString(request.From));
        }

        // The reuse key makes every backtest share one window, and square backtests use a smaller
        // size. If OpenOrActivate returns false, a three-second warning is shown over the owner
        // instead.
        if (!GalvaRiaBrowserService.OpenOrActivate(
            request.Owner,
            new GalvaRiaBrowserOptions(
                url,
                "策略回测",
                "IndicatorWorkspace",
                "IndicatorBacktest",
                request.IsSquare ? 800 + 50 : 930 + 190,
                700,
                request.IsSquare ? 620 + 100 : 930 + 190,
                request.IsSquare ? 540 : 700),
            IndicatorBacktestDetailReuseKey))
        {
            GalvaRiaGlobalPromptService.ShowWarning(
                "回测窗口",
                "回测窗口暂时无法打开，请关闭已有回测窗口后重试。",
                null,
                null,
                TimeSpan.FromSeconds(3),
                request.Owner,
                false);
        }
    }

    /// <summary>
    /// 查询广场指标已有的回测记录。
    /// </summary>
    /// <param name="indicatorId">指标 ID。</param>
    private static readonly UrlType? SquareBacktestQueryUrlType = null;

    /// <summary>
    /// Fetches a cookie, then sends a GET with a four-second timeout and the square header. Any
    /// exception is logged and turns into the no-response result.
    /// </summary>
    private static async Task<IndicatorSquareBacktestLookupResult> QuerySquareBacktestResultAsync(string indicatorId)
    {
        // 018's UrlType holds no address for the square backtest query, so SquareBacktestQueryUrlType
        // stays null and the lookup gives the no-response result.
        if (SquareBacktestQueryUrlType is not { } squareBacktestQueryUrlType)
        {
            return new IndicatorSquareBacktestLookupResult(false, string.Empty);
        }

        try
        {
            string cookie = await CookieManager.ForceGetCookie().ConfigureAwait(false);
            string response = await HttpHelper.GetStringAsync(
                HttpEndpoints.Resolve(squareBacktestQueryUrlType, Uri.EscapeDataString(indicatorId)),
                "application/x-www-form-urlencoded",
                timeout: 4_000,
                cookie: cookie,
                headers: CreateSquareBacktestHeaders()).ConfigureAwait(false);
            // The parser decides HasResponse and BackId from the raw text.
            return ParseSquareBacktestResponse(response);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[IndicatorWorkspaceService] 查询指标广场回测结果失败: indicator={indicatorId}, error={ex.Message}");
        }

        // Reached only after an exception, so failures look the same as having no reply.
        return new IndicatorSquareBacktestLookupResult(false, string.Empty);
    }

    /// <summary>
    /// 构造广场回测查询请求头。
    /// </summary>
    internal static Dictionary<string, string> CreateSquareBacktestHeaders()
    {
        // Keys compare case-insensitively, so later lookups or merges with other casings still
        // match.
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Business-Type"] = "FUTURES"
        };
    }

    /// <summary>
    /// 解析广场回测查询响应：回测记录可能是 JsonObject 或已序列化字符串。
    /// </summary>
    /// <param name="response">原始 JSON 响应。</param>
    /// <returns>是否有响应；仅在有记录时返回要打开的 back_id。</returns>
    internal static IndicatorSquareBacktestLookupResult ParseSquareBacktestResponse(string? response)
    {
        // Only a null or empty string counts as no reply; any other text is treated as a response.
        if (string.IsNullOrEmpty(response))
        {
            return new IndicatorSquareBacktestLookupResult(false, string.Empty);
        }

        string backId = string.Empty;
        // When the root has no data object, BackId stays empty but HasResponse is still true,
        // which the caller reports as a missing back_id.
        JsonObject? root = JsonHelper.ParseObject(response);
        if (root?["data"] is JsonObject data)
        {
            JsonNode? record = data["back_test_result"];
            if (record is JsonObject recordObject)
            {
                // Both record forms give the same result:
                // {"data":{"back_test_result":{"back_id":"7"}}} and a back_test_result string
                // holding {"back_id":"7"} each return (true, "7").
                backId = recordObject["back_id"]?.ToString() ?? string.Empty;
            }
            else if (record is JsonValue value
                && value.TryGetValue<string>(out string? recordText)
                && JsonHelper.ParseObject(recordText) is { } serializedRecord)
            {
                backId = serializedRecord["back_id"]?.ToString() ?? string.Empty;
            }
        }

        return new IndicatorSquareBacktestLookupResult(true, backId);
    }

    /// <summary>
    /// 打开指标广场 WebView，关闭后按当时的账户与会话刷新指标目录。
    /// </summary>
    /// <param name="owner">父窗口，可为空。</param>
    public void OpenSquare(Window? owner)
    {
        // Calls from other threads are posted to the UI thread and return at once.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OpenSquare(owner));
            return;
        }

        if (!GalvaRiaBrowserService.IsAvailable)
        {
            LogHelper.Quote.LogWarn("[IndicatorWorkspaceService] 当前平台不具备指标广场 WebView 能力。");
            return;
        }

        string theme = ThemeNameIds.IsLightTheme(ThemeManager.Current.CurrentThemeId) ? "white" : "dark";
        string url = HttpEndpoints.Resolve(UrlType.IndicatorSquareUrl, theme);
        // 记录打开时的账户与会话，关闭后仅在身份未变时刷新指标目录。
        string? account = GalvaRia.Business.Authentication.CurrentUserStorageIdentity.TryResolve(out string resolvedAccount) ? resolvedAccount : null;
        string sessionId = GalvaRia.Business.Authentication.CurrentUser.SessionId;
        // OpenWindow can return null, in which case no close handler is attached and no refresh
        // follows.
        Window? window = GalvaRiaBrowserService.OpenWindow(owner, new GalvaRiaBrowserOptions(
            url,
            "指标广场",
            "IndicatorWorkspace",
            "IndicatorSquare",
            946,
            781,
            720,
            540));
        if (window is not null)
        {
            window.Closed += OnSquareClosed;
        }

        // 关闭广场时解除订阅并刷新目录。
        void OnSquareClosed(object? _, EventArgs __)
        {
            // The window is non-null here, because the handler is attached only in that case.
            // Unsubscribing makes the refresh run once per window.
            window!.Closed -= OnSquareClosed;
            // The task is not awaited; RefreshAfterSquareClosedAsync catches its own exceptions.
            _ = RefreshAfterSquareClosedAsync(account, sessionId);
        }
    }

    /// <summary>
    /// 广场关闭时刷新指标目录。
    /// </summary>
    private static async Task RefreshAfterSquareClosedAsync(string? account, string sessionId)
    {
        try
        {
            // The refresh is skipped if no account was known at open, none resolves now, the
            // account differs (ignoring case), or the session id changed (exact compare).
            if (account is null
                || !GalvaRia.Business.Authentication.CurrentUserStorageIdentity.TryResolve(out string uid)
                || !string.Equals(account, uid, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(sessionId, GalvaRia.Business.Authentication.CurrentUser.SessionId, StringComparison.Ordinal))
            {
                return;
            }
            IIndicatorCatalogService? catalog = ServiceLocator.TryGetService<IIndicatorCatalogService>();
            if (catalog is not null)
            {
                // A missing catalog service means nothing to refresh; this is skipped silently.
                await catalog.RefreshAsync("square-window-closed").ConfigureAwait(false);
            }
        }
        catch (ObjectDisposedException)
        {
            // 服务已释放时忽略。
        }
        catch (Exception ex)
        {
            // Any other failure is only logged, since nothing awaits this task.
            LogHelper.Quote.LogWarn($"[IndicatorWorkspaceService] 关闭指标广场后刷新目录失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 指标编辑窗口关闭后，若它仍是当前引用则清空。
    /// </summary>
    private void OnEditorWindowClosed(object? sender, EventArgs e)
    {
        // Senders other than editor windows are ignored and nothing is unsubscribed.
        if (sender is not IndicatorEditorWindow window)
        {
            return;
        }

        window.Closed -= OnEditorWindowClosed;
        // A window that was already replaced by a newer one does not clear the reference to its
        // successor.
        if (ReferenceEquals(_editorWindow, window))
        {
            _editorWindow = null;
        }
    }
}

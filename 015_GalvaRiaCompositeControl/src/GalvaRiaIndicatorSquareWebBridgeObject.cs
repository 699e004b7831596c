/*
 * Connects the indicator square and strategy backtest web pages to desktop features: it admits
 * only HTTPS pages on two fixed hosts and paths, and maps page calls to handlers that open login,
 * editor, publish, feedback and browser windows. Calls that touch UI run through
 * RunOnUiThreadAsync; argument checks happen before that hop, so bad input surfaces as an
 * exception from the handler. Backtest source data travels in two steps:
 * registerLocalIndicatorData fetches it, keeps it in _backtestData and pushes it into the page,
 * then openStrategyRunWindow attaches the same data to the result window's options. The
 * constructor records the account and session so that subscription changes are refused once either
 * differs.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using GalvaRia.Business.Authentication;
using GalvaRia.CompositeControl.Community;
using GalvaRia.Http;
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl
{
    /// <summary>
    /// 指标广场及策略回测页面的网页桥。
    /// </summary>
    internal sealed class GalvaRiaIndicatorSquareWebBridgeObject : GalvaRiaWebBridgeObjectBase
    {
        private const string IndicatorHost = "indicator.example";
        private const string FuturesPageHost = "fupage.example";
        private const string IndicatorPagePath = "/indicator-square-front/";
        private const string BacktestPagePath = "/back-calculate/";
        private const string StrategyRunWindowKeyPrefix = "IndicatorStrategyRun:";
        private const string IndicatorLinkedPageReuseKey = "IndicatorLinkedPage";
        /// <summary>
        /// Cap on strategy result windows open at once; windows are counted by
        /// StrategyRunWindowKeyPrefix, and the cap is also quoted in the warning text.
        /// </summary>
        private const int MaxStrategyRunWindows = 5;
        /// <summary>
        /// Web defaults give camelCase property names, so getInnerVersion returns text of the form
        /// {"version":"..."}.
        /// </summary>
        private static readonly JsonSerializerOptions WebJsonOptions = new(JsonSerializerDefaults.Web);
        private static readonly IReadOnlyCollection<string> AllowedHostsList = new[] { IndicatorHost, FuturesPageHost };
        /// <summary>
        /// Fixed at construction; the base class reads it through the Patches property.
        /// </summary>
        private readonly CalreVioWebPagePatch[] _patches;
        /// <summary>
        /// Account name captured at construction, or null when none resolves; compared against the
        /// live account before subscription changes are allowed.
        /// </summary>
        private readonly string _squareAccount;
        private readonly string _squareSessionId;
        /// <summary>
        /// Only the most recent registerLocalIndicatorData result is kept, so each new registration
        /// replaces the previous indicator's data.
        /// </summary>
        private IndicatorBacktestBridgeData? _backtestData;

        /// <summary>
        /// Default bridge for the indicator square page itself, with no backtest data attached, so
        /// only the three standard patches are built.
        /// </summary>
        internal GalvaRiaIndicatorSquareWebBridgeObject() : this(new GalvaRiaBrowserOptions(
            "https://indicator.example/indicator-square-front/fu-pc-page.html",
            null, null, "IndicatorSquare", 0, 0, 0, 0,
            GalvaRiaBrowserSurfaceStyle.Default, GalvaRiaDiscoverySkinMode.Auto, GalvaRiaWebBridgeMode.IndicatorSquare,
            true, true, null, null))
        {
        }

        internal GalvaRiaIndicatorSquareWebBridgeObject(GalvaRiaBrowserOptions options)
        {
            // Account and session are read here, once, so later handlers can detect a logout or
            // account switch that happened while the page stayed open.
            _squareAccount = CurrentUserStorageIdentity.TryResolve(out string accountName) ? accountName : null;
            _squareSessionId = CurrentUser.SessionId;
            ArgumentNullException.ThrowIfNull(options);
            // The host patch gets a login flag, user id and executable version; the subscription
            // and diagnostics patches take no arguments.
            var patches = new List<CalreVioWebPagePatch>
            {
                new IndicatorSquareHostPatch(!IsGuestAccount(), GetCurrentUserId(), GetSafeExeVersion()),
                new IndicatorSquareSubscriptionPatch(),
                new IndicatorBacktestDiagnosticsPatch()
            };
            var data = options.IndicatorBacktestData;
            // The native data patch is added only when all three checks pass: the scenario is
            // IndicatorBacktestResult, the URL carries a non-blank id query value, and the
            // attached data belongs to that id (ordinal, case-sensitive). For example, ?id=A12
            // with data for a12 adds no patch.
            if (string.Equals(options.Scenario, "IndicatorBacktestResult", StringComparison.OrdinalIgnoreCase) &&
                TryReadQueryParameter(options.Url, "id", out string indicatorId) &&
                data != null && string.Equals(data.IndicatorId, indicatorId, StringComparison.Ordinal))
            {
                patches.Add(new IndicatorBacktestNativeDataPatch(data.Payload, indicatorId));
                LogHelper.Quote.LogInfo(
                    $"GalvaRiaIndicatorWebBridge.BacktestNativeDataPrepared: indicator={indicatorId}, scenario={options.Scenario}");
            }
            _patches = patches.ToArray();
        }

        public override string Name => "IndicatorWeb";

        protected override IReadOnlyCollection<string> AllowedRootHosts => AllowedHostsList;

        /// <summary>
        /// showLoginWindow is also exposed under the external prefix, which matches the
        /// external.showLoginWindow handler registered below.
        /// </summary>
        protected override IEnumerable<string> AdditionalExternalMethodNames => ["showLoginWindow"];

        protected override IEnumerable<string> AdditionalUtilMethodNames => IndicatorUtilMethodNames;

        protected override IEnumerable<CalreVioWebPagePatch> Patches => _patches;

        /// <summary>
        /// Maps each page method name to its handler; the base class dispatches page requests
        /// through these pairs.
        /// </summary>
        protected override IEnumerable<KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>> ExtraHandlers
        {
            get
            {
                yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                    "indicator.squareInstallChanged",
                    HandleSquareInstallChangedAsync);
                // The same login handler is registered under both the Util and external names, so
                // either call style starts the same flow.
                yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                    "Util.showLoginWindow",
                    HandleShowLoginWindowAsync);
                yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                    "external.showLoginWindow",
                    HandleShowLoginWindowAsync);
                yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                    "Util.showReLoginWindow",
                    HandleShowReLoginAsync);
                yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                    "Util.showGuestRegisterDlg",
                    HandleShowGuestRegisterAsync);
                yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                    "Util.openBindMobilePhoneNumberUrl",
                    HandleOpenBindMobileAsync);
                yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                    "Util.showCommunityWindow",
                    HandleShowCommunityWindowAsync);
                // The lambda drops the request and context, because closing the post window needs
                // neither.
                yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                    "Util.closePostWindowRightNow",
                    (_, _) => HandleClosePostWindowAsync());
                yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                    "Util.showIndicatorEditor",
                    HandleShowIndicatorEditorAsync);
                yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                    "Util.createNewIndicator",
                    HandleCreateNewIndicatorAsync);
                yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                    "Util.showIndicatorPublishSquareWindow",
                    HandleShowIndicatorPublishAsync);
                yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                    "Util.closeIndicatorPublishSquareWindow",
                    HandleCloseIndicatorPublishAsync);
                yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                    "Util.openIndicatorSquareWindow",
                    HandleOpenIndicatorSquareAsync);
                yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                    "Util.openStrategyRunWindow",
                    HandleOpenStrategyRunWindowAsync);
                yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                    "Util.closeStrategyRunWindow",
                    HandleCloseStrategyRunWindowAsync);
                yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                    "Util.closeStrategyDetailWindow",
                    HandleCloseStrategyDetailWindowAsync);
                yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                    "Util.openFeedbackWindow",
                    HandleOpenFeedbackWindowAsync);
                yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                    "Util.registerLocalIndicatorData",
                    HandleRegisterLocalIndicatorDataAsync);
                yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                    "Util.showNotification",
                    HandleShowNotificationAsync);
                yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                    "Util.getInnerVersion",
                    HandleGetInnerVersionAsync);
                yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                    "Util.openURL",
                    HandleOpenUrlAsync);
            }
        }

        internal override bool IsAllowed(Uri? uri)
        {
            return IsAllowedIndicatorUri(uri);
        }

        private static bool IsAllowedIndicatorUri(Uri? uri)
        {
            if (uri == null || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (uri.Host.Equals(IndicatorHost, StringComparison.OrdinalIgnoreCase))
            {
                return uri.AbsolutePath.StartsWith(IndicatorPagePath, StringComparison.OrdinalIgnoreCase);
            }
            return uri.Host.Equals(FuturesPageHost, StringComparison.OrdinalIgnoreCase) &&
                (uri.AbsolutePath.StartsWith(IndicatorPagePath, StringComparison.OrdinalIgnoreCase) ||
                 uri.AbsolutePath.StartsWith(BacktestPagePath, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Bare names without the Util prefix, handed to the base class through
        /// AdditionalUtilMethodNames.
        /// </summary>
        private static IEnumerable<string> IndicatorUtilMethodNames =>
        [
            "showLoginWindow",
            "showReLoginWindow",
            "showGuestRegisterDlg",
            "openBindMobilePhoneNumberUrl",
            "showCommunityWindow",
            "closePostWindowRightNow",
            "showIndicatorEditor",
            "createNewIndicator",
            "showIndicatorPublishSquareWindow",
            "closeIndicatorPublishSquareWindow",
            "openIndicatorSquareWindow",
            "openStrategyRunWindow",
            "closeStrategyRunWindow",
            "closeStrategyDetailWindow",
            "openFeedbackWindow",
            "registerLocalIndicatorData",
            "showNotification",
            "getInnerVersion"
        ];

        /// <summary>
        /// Forwards a subscription change from the square to the indicator catalog service and
        /// returns an object whose success member holds the service result.
        /// </summary>
        private async Task<object?> HandleSquareInstallChangedAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            JsonElement idElement = default;
            JsonElement installedElement = default;
            // Requires an object with a non-blank string indicatorId and a true or false installed
            // value; a string such as "true" is rejected.
            if (request.Parameters is not { ValueKind: JsonValueKind.Object } parameters ||
                !parameters.TryGetProperty("indicatorId", out idElement) ||
                idElement.ValueKind != JsonValueKind.String ||
                string.IsNullOrWhiteSpace(idElement.GetString()) ||
                !parameters.TryGetProperty("installed", out installedElement) ||
                (installedElement.ValueKind != JsonValueKind.True && installedElement.ValueKind != JsonValueKind.False))
            {
                throw new ArgumentException("订阅通知需要非空 indicatorId 和布尔值 installed。");
            }
            // Refuses guests, and refuses any change once the current account (case-insensitive)
            // or session id (exact) differs from the values captured at construction, so a page
            // opened by one login cannot change another's subscriptions.
            if (IsGuestAccount() || _squareAccount == null ||
                !CurrentUserStorageIdentity.TryResolve(out string currentAccount) ||
                !string.Equals(_squareAccount, currentAccount, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(_squareSessionId, CurrentUser.SessionId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("指标广场所属登录状态已变更，请重新打开页面。");
            }
            // Throws when the catalog service is not registered; the id is trimmed before the
            // call.
            return new
            {
                success = await (ServiceLocator.TryGetService<IIndicatorCatalogService>() ??
                    throw new InvalidOperationException("指标目录服务未注册。"))
                    .SynchronizeSquareSubscriptionAsync(
                        idElement.GetString()!.Trim(),
                        installedElement.GetBoolean())
                    .ConfigureAwait(false)
            };
        }

        private static Task<object?> HandleShowLoginWindowAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            return RunOnUiThreadAsync(() =>
            {
                LogHelper.Quote.LogInfo("GalvaRiaIndicatorWebBridge.showLoginWindow: request login flow.");
                // Login is handled by asking the community manager to switch accounts; the handler
                // reports true without waiting for the outcome.
                GalvaRiaCommunityManager.RequestSwitchAccount();
                return true;
            });
        }

        private static Task<object?> HandleShowReLoginAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            return RunOnUiThreadAsync(() =>
            {
                // The owner is passed only when it is a GalvaRiaBrowserView, otherwise null; the
                // first string parameter is forwarded as given.
                GalvaRiaCommunityManager.Instance.ShowReLoginDialog(context.Owner as GalvaRiaBrowserView, ReadFirstString(request.Parameters));
                return true;
            });
        }

        private static Task<object?> HandleShowGuestRegisterAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            return RunOnUiThreadAsync(() =>
            {
                GalvaRiaBrowserService.Open(context.OwnerWindow,
                    GalvaRiaRegisterPageUrlHelper.CreateCommunityRegisterOptions("GalvaRiaIndicatorWebBridge"));
                return true;
            });
        }

        private static Task<object?> HandleOpenBindMobileAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            // Resolved and checked off the UI thread, and opened in the system browser instead of
            // an in-app window.
            string url = HttpEndpoints.Resolve(UrlType.RegisterAndBind);
            if (string.IsNullOrWhiteSpace(url))
            {
                throw new InvalidOperationException("绑定手机号地址为空。");
            }
            ExplorerHelper.OpenUrl(url);
            return Task.FromResult<object?>(true);
        }

        /// <summary>
        /// Parameters are unwrapped before the UI hop so the element can be read inside the lambda.
        /// </summary>
        private static Task<object?> HandleShowCommunityWindowAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            JsonElement parameters = UnwrapObjectParameters(request.Parameters);
            return RunOnUiThreadAsync(() =>
            {
                GalvaRiaCommunityManager.Instance.ShowCommunity(
                    context.Owner as GalvaRiaBrowserView,
                    ReadString(parameters, "title"),
                    NormalizeProtocolRelativeUrl(FirstNonEmpty(
                        ReadString(parameters, "url"),
                        ReadString(parameters, "Url"))),
                    GalvaRiaCommunityWindowTypeParser.Parse(FirstNonEmpty(
                        ReadString(parameters, "windowtype"),
                        ReadString(parameters, "windowType"),
                        ReadString(parameters, "type"))));
                return true;
            });
        }

        private static Task<object?> HandleClosePostWindowAsync()
        {
            return RunOnUiThreadAsync(() =>
            {
                GalvaRiaCommunityManager.Instance.HidePostWindow();
                return true;
            });
        }

        private static Task<object?> HandleShowIndicatorEditorAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            var parameters = UnwrapObjectParameters(request.Parameters);
            // The indicator may be named by id or indicatorId; a blank result is passed on as
            // null.
            string indicatorId = FirstNonEmpty(
                ReadString(parameters, "id"),
                ReadString(parameters, "indicatorId"));
            string fromType = ReadString(parameters, "fromType");
            return RunOnUiThreadAsync(() =>
            {
                GetWorkspaceService().OpenEditor(new IndicatorWorkspaceOpenRequest(
                    context.OwnerWindow,
                    string.IsNullOrWhiteSpace(indicatorId) ? null : indicatorId,
                    string.Equals(fromType, "indicatorWarn", StringComparison.OrdinalIgnoreCase)
                        ? "IndicatorNoticePage"
                        : "IndicatorSquarePage",
                    CreateDefaultSecurity()));
                return true;
            });
        }

        /// <summary>
        /// Opens the editor on a new indicator built from page-supplied source and parameters.
        /// </summary>
        private static Task<object?> HandleCreateNewIndicatorAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            var parameters = UnwrapObjectParameters(request.Parameters);
            // sourceCode arrives as a JSON string literal and must be decoded; paramJson is
            // forwarded untouched.
            string sourceJson = ReadString(parameters, "sourceCode");
            string paramJson = ReadString(parameters, "paramJson");
            if (string.IsNullOrWhiteSpace(sourceJson) || string.IsNullOrWhiteSpace(paramJson))
            {
                throw new InvalidOperationException("新建指标缺少源码或参数。");
            }

            string sourceCode;
            try
            {
                // For example, the text "\"plot(close)\"" decodes to plot(close); a JSON null
                // decodes to empty and is rejected by the blank check below.
                sourceCode = JsonSerializer.Deserialize<string>(sourceJson) ?? string.Empty;
            }
            catch (JsonException exception)
            {
                throw new InvalidOperationException("新建指标的源码不是 WPF 协议要求的 JSON 字符串。", exception);
            }
            if (string.IsNullOrWhiteSpace(sourceCode))
            {
                throw new InvalidOperationException("新建指标的源码为空。");
            }

            // Both the source and the parameters are validated before the UI hop, so invalid input
            // never opens an editor.
            return RunOnUiThreadAsync(() =>
            {
                GetWorkspaceService().OpenEditor(new IndicatorWorkspaceOpenRequest(
                    context.OwnerWindow,
                    null,
                    "IndicatorBacktestPage",
                    CreateDefaultSecurity(),
                    true,
                    sourceCode,
                    paramJson));
                return true;
            });
        }

        private static Task<object?> HandleShowIndicatorPublishAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            JsonElement parameters = UnwrapObjectParameters(request.Parameters);
            string indicatorId = ReadString(parameters, "indicatorId");
            if (string.IsNullOrWhiteSpace(indicatorId))
            {
                throw new InvalidOperationException("发布页缺少指标 ID。");
            }
            return RunOnUiThreadAsync(() =>
            {
                // Type and title are optional and forwarded as read; only the indicator id is
                // required.
                GetWorkspaceService().OpenIndicatorPublish(
                    context.OwnerWindow,
                    indicatorId,
                    ReadString(parameters, "type"),
                    ReadString(parameters, "titleName"));
                return true;
            });
        }

        private static async Task<object?> HandleCloseIndicatorPublishAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            JsonElement parameters = UnwrapObjectParameters(request.Parameters);
            string indicatorId = ReadString(parameters, "indicatorId");
            // The refresh starts before the window closes and is awaited afterwards, so both run
            // together; with no indicator id there is nothing to refresh.
            Task refreshTask = string.IsNullOrWhiteSpace(indicatorId)
                ? Task.CompletedTask
                : GetWorkspaceService().NotifyIndicatorPublishClosedAsync(indicatorId);
            // The close result is what the page receives; an exception from the refresh still
            // propagates once the window has closed.
            object? closeResult = await RunOnUiThreadAsync(() => CloseWindow(context)).ConfigureAwait(false);
            await refreshTask.ConfigureAwait(false);
            return closeResult;
        }

        private static Task<object?> HandleOpenIndicatorSquareAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            return RunOnUiThreadAsync(() =>
            {
                GetWorkspaceService().OpenSquare(context.OwnerWindow);
                return true;
            });
        }

        /// <summary>
        /// Opens a backtest result window, or activates the one already open for the same id.
        /// </summary>
        private Task<object?> HandleOpenStrategyRunWindowAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            JsonElement parameters = UnwrapObjectParameters(request.Parameters);
            string url = NormalizeProtocolRelativeUrl(ReadString(parameters, "url"));
            string id = ReadString(parameters, "id");
            string title = ReadString(parameters, "title");
            double width = ReadDouble(parameters, "width");
            double height = ReadDouble(parameters, "height");
            // The URL must be an HTTPS backtest page on the futures page host, and id and title
            // must be non-blank.
            if (!IsAllowedBacktestUrl(url) || string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(title))
            {
                throw new InvalidOperationException("回测结果窗口参数无效。");
            }
            return RunOnUiThreadAsync(() =>
            {
                // Result windows hang off the main window when one exists, so they are not tied to
                // the detail window that requested them.
                Window owner = ResolveStrategyRunWindowOwner(context.OwnerWindow);
                var options = new GalvaRiaBrowserOptions(
                    url,
                    title,
                    "IndicatorBacktestWeb",
                    "IndicatorBacktestResult",
                    width > 0 ? width : 1120,
                    height > 0 ? height : 700,
                    720,
                    540,
                    GalvaRiaBrowserSurfaceStyle.Default,
                    GalvaRiaDiscoverySkinMode.Auto,
                    GalvaRiaWebBridgeMode.IndicatorSquare,
                    true,
                    true)
                {
                    IndicatorBacktestData = ResolveBacktestDataForResult(url)
                };
                // The key is the prefix plus the trimmed id, so the same id activates the existing
                // window; a new id is refused once the prefix already has the maximum number of
                // windows.
                bool opened = GalvaRiaBrowserService.OpenOrActivate(
                    owner,
                    options,
                    BuildStrategyRunWindowKey(id),
                    MaxStrategyRunWindows,
                    StrategyRunWindowKeyPrefix);
                // A refusal shows a warning over the owner, and false goes back to the page.
                if (!opened)
                {
                    GalvaRiaGlobalPromptService.ShowWarning("策略回测", $"最多可同时执行{MaxStrategyRunWindows}条策略", anchorWindow: owner);
                }
                return opened;
            });
        }

        internal static Window ResolveStrategyRunWindowOwner(Window detailWindow)
        {
            return ResolveStrategyRunWindowOwner(
                detailWindow,
                (Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow);
        }

        /// <summary>
        /// Prefers the main window, then the detail window's owner, and finally the detail window
        /// itself.
        /// </summary>
        internal static Window ResolveStrategyRunWindowOwner(Window detailWindow, Window? mainWindow)
        {
            return mainWindow ?? detailWindow?.Owner as Window ?? detailWindow;
        }

        private static Task<object?> HandleCloseStrategyRunWindowAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            // When the window has debug options, the close is skipped but still reported as true,
            // so the page behaves as if the close succeeded.
            if (ShouldSuppressStrategyWindowClose(context.Options))
            {
                LogHelper.Quote.LogInfo("GalvaRiaIndicatorWebBridge.closeStrategyRunWindow: suppressed for protocol debug session.");
                return Task.FromResult<object?>(true);
            }
            string id = ReadString(UnwrapObjectParameters(request.Parameters), "id");
            // A blank id returns false without touching any window; otherwise the result reports
            // whether a window under that key was closed.
            return RunOnUiThreadAsync(() =>
                !string.IsNullOrWhiteSpace(id) && GalvaRiaBrowserService.CloseReusableWindow(BuildStrategyRunWindowKey(id)));
        }

        private static Task<object?> HandleCloseStrategyDetailWindowAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            if (ShouldSuppressStrategyWindowClose(context.Options))
            {
                LogHelper.Quote.LogInfo("GalvaRiaIndicatorWebBridge.closeStrategyDetailWindow: suppressed for protocol debug session.");
                return Task.FromResult<object?>(true);
            }
            return RunOnUiThreadAsync(() => CloseWindow(context));
        }

        /// <summary>
        /// Any non-null debug options count as a protocol debug session.
        /// </summary>
        internal static bool ShouldSuppressStrategyWindowClose(GalvaRiaBrowserOptions options) =>
            options.DebugOptions != null;

        private static Task<object?> HandleOpenFeedbackWindowAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            return RunOnUiThreadAsync(() =>
            {
                // Feedback opens in a white-surface window whose bridge runs in feedback mode
                // instead of indicator mode.
                GalvaRiaBrowserService.Open(context.OwnerWindow, new GalvaRiaBrowserOptions(
                    HttpEndpoints.Resolve(UrlType.FeedBackUrl),
                    "用户反馈",
                    "IndicatorBacktestWeb",
                    "UserFeedback",
                    450,
                    500,
                    420,
                    460,
                    GalvaRiaBrowserSurfaceStyle.White,
                    GalvaRiaDiscoverySkinMode.Auto,
                    GalvaRiaWebBridgeMode.Feedback,
                    true,
                    true));
                return true;
            });
        }

        /// <summary>
        /// Fetches the editable backtest source for an indicator, stores it for later result
        /// windows, and pushes it into the current page.
        /// </summary>
        private async Task<object?> HandleRegisterLocalIndicatorDataAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            JsonElement parameters = UnwrapObjectParameters(request.Parameters);
            string indicatorId = ReadString(parameters, "indicatorId");
            if (string.IsNullOrWhiteSpace(indicatorId))
            {
                throw new InvalidOperationException("回测页请求本地数据时未提供指标 ID。");
            }

            // A null result means there is no editable source; the page receives false, and the
            // stored data is left unchanged.
            var nativeData = await GetWorkspaceService().GetBacktestNativeDataAsync(indicatorId).ConfigureAwait(false);
            if (nativeData == null)
            {
                LogHelper.Quote.LogWarn($"GalvaRiaIndicatorWebBridge.registerLocalIndicatorData: no editable source, indicator={indicatorId}");
                return false;
            }
            string payload = BuildBacktestNativeDataPayload(nativeData);
            // Stored before the script runs, so a result window opened right afterwards finds the
            // data even if the page script fails.
            _backtestData = new IndicatorBacktestBridgeData(indicatorId, payload);
            LogHelper.Quote.LogInfo(
                $"GalvaRiaIndicatorWebBridge.BacktestNativeDataRegistered: indicator={indicatorId}, " +
                $"sourceLength={nativeData.SourceData.Length}, paramLength={nativeData.ParamData.Length}");

            string script = BuildSetNativeDataScript(payload, indicatorId);
            // A GalvaRiaBrowserView runs the script with a label and arguments; any other owner
            // falls back to the raw WebView call.
            if (context.Owner is GalvaRiaBrowserView browserView)
            {
                await browserView.ExecuteScriptAsync(script, "window.setNativeData", new { indicatorId }).ConfigureAwait(false);
            }
            else
            {
                await context.WebView.InvokeScript(script).ConfigureAwait(false);
            }
            return true;
        }

        /// <summary>
        /// Builds an immediately invoked script that hands the payload to window.setNativeData and,
        /// when diagnostics are on, posts a diagnostic log back through the bridge.
        /// </summary>
        private static string BuildSetNativeDataScript(string payload, string indicatorId)
        {
            // The payload is JSON-serialized again, so it reaches the page as a JavaScript string
            // literal rather than as an object.
            string jsonPayload = JsonSerializer.Serialize(payload);
            string jsonIndicatorId = JsonSerializer.Serialize(indicatorId);
            // The $$ raw string keeps single braces as literal JavaScript; only the doubled-brace
            // holes are filled from C#. The script does nothing without setNativeData, posts
            // diagnostics only when the flag and poster both exist, and swallows any error from
            // the diagnostic step.
            return $$"""
                (function () {
                  if (typeof window.setNativeData !== 'function') { return; }
                  var payload = {{jsonPayload}};
                  window.setNativeData(payload);
                  try {
                    if (window.__galvariaDiagEnabled !== true
                        || !window.__galvariaBridge
                        || typeof window.__galvariaBridge.__nativePoster !== 'function') {
                      return;
                    }
                    var sourceMatch = payload.match(/"sourceData":"([^"]*)"/);
                    var paramMatch = payload.match(/"paramData":"([^"]*)"/);
                    window.__galvariaBridge.__nativePoster({
                      id: 'galvaria_backtest_native_' + Date.now(),
                      method: 'GalvaRia.diagnosticLog',
                      params: {
                        kind: 'indicator-backtest-native-data',
                        stage: 'set-native-data',
                        url: location.origin + location.pathname,
                        ok: String(window.nativeData === payload),
                        message: JSON.stringify({
                          indicatorId: {{jsonIndicatorId}},
                          payloadType: typeof window.nativeData,
                          sourceLength: sourceMatch && sourceMatch[1] ? sourceMatch[1].length : 0,
                          paramLength: paramMatch && paramMatch[1] ? paramMatch[1].length : 0
                        })
                      }
                    });
                  } catch (error) {}
                })();
                """;
        }

        /// <summary>
        /// Wraps four fields in literal quotes with no escaping. For example, the values a, b, c
        /// and d give the text "{"sourceData":"a", "paramData":"b", "sourceId":"c",
        /// "sourceCodeLang":"d"}", including the outer quote characters; the page-side regexes in
        /// the script read the sourceData and paramData lengths from this layout.
        /// </summary>
        internal static string BuildBacktestNativeDataPayload(IndicatorBacktestNativeData data)
        {
            return "\"{\"sourceData\":\"" + data.SourceData +
                "\", \"paramData\":\"" + data.ParamData +
                "\", \"sourceId\":\"" + data.SourceId +
                "\", \"sourceCodeLang\":\"" + data.SourceCodeLang +
                "\"}\"";
        }

        /// <summary>
        /// A message is required; the type only chooses the style.
        /// </summary>
        private static Task<object?> HandleShowNotificationAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            JsonElement parameters = UnwrapObjectParameters(request.Parameters);
            string message = ReadString(parameters, "message");
            string type = ReadString(parameters, "type");
            if (string.IsNullOrWhiteSpace(message))
            {
                throw new InvalidOperationException("通知内容为空。");
            }
            return RunOnUiThreadAsync(() =>
            {
                // Only type failed, in any case, shows an error; any other type, including empty,
                // shows a success prompt.
                if (string.Equals(type, "failed", StringComparison.OrdinalIgnoreCase))
                {
                    GalvaRiaGlobalPromptService.ShowError(message, anchorWindow: context.OwnerWindow);
                }
                else
                {
                    GalvaRiaGlobalPromptService.ShowSuccess(message, anchorWindow: context.OwnerWindow);
                }
                return true;
            });
        }

        private static Task<object?> HandleGetInnerVersionAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            // Returned as serialized text rather than an object, so the page receives a JSON
            // string.
            string payload = JsonSerializer.Serialize(new { version = GetSafeExeVersion() }, WebJsonOptions);
            return Task.FromResult<object?>(payload);
        }

        /// <summary>
        /// Opens a link in the system browser or in an in-app window, depending on the mode.
        /// </summary>
        private static Task<object?> HandleOpenUrlAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            var (url, mode) = ExtractOpenUrlArgs(request.Parameters);
            // Anything that is not an http or https URL is rejected before any window or browser
            // opens.
            if (!IsHttpUrl(url))
            {
                throw new InvalidOperationException("只允许打开 http/https 链接。");
            }
            // Mode 0 sends the link to the system browser, and nothing in the app opens.
            if (string.Equals(mode, "0", StringComparison.OrdinalIgnoreCase))
            {
                ExplorerHelper.OpenUrl(url);
                return Task.FromResult<object?>(true);
            }
            return RunOnUiThreadAsync(() =>
            {
                var options = new GalvaRiaBrowserOptions(
                    url,
                    "指标详情",
                    "IndicatorWebLink",
                    IndicatorLinkedPageReuseKey,
                    950,
                    700,
                    720,
                    540,
                    GalvaRiaBrowserSurfaceStyle.Default,
                    GalvaRiaDiscoverySkinMode.Auto,
                    IsAllowedIndicatorUrl(url) ? GalvaRiaWebBridgeMode.IndicatorSquare : GalvaRiaWebBridgeMode.None,
                    true,
                    true);
                // NoRepeat keeps a single linked-page window under a fixed key with a limit of 1;
                // any other mode opens a new window every time.
                if (string.Equals(mode, "NoRepeat", StringComparison.OrdinalIgnoreCase))
                {
                    return GalvaRiaBrowserService.OpenOrActivate(
                        context.OwnerWindow,
                        options,
                        IndicatorLinkedPageReuseKey,
                        1,
                        IndicatorLinkedPageReuseKey);
                }
                GalvaRiaBrowserService.Open(context.OwnerWindow, options);
                return true;
            });
        }

        private static IIndicatorWorkspaceService GetWorkspaceService()
        {
            // Throws when the service is missing, so handlers fail loudly instead of quietly doing
            // nothing.
            return ServiceLocator.TryGetService<IIndicatorWorkspaceService>() ??
                throw new InvalidOperationException("指标工作区服务未注册。");
        }

        /// <summary>
        /// A fixed instrument used as the initial security for every editor opened from this
        /// bridge.
        /// </summary>
        private static GalvaRia.Model.Security CreateDefaultSecurity()
        {
            return new GalvaRia.Model.Security(Markets.ShangHaiFutures, new Code("au9999"));
        }

        /// <summary>
        /// Trimming makes " 42 " and "42" map to the same window key.
        /// </summary>
        private static string BuildStrategyRunWindowKey(string id) => StrategyRunWindowKeyPrefix + id.Trim();

        /// <summary>
        /// Returns the stored data only when it exists and its id exactly matches the URL's id
        /// query value; otherwise it logs the id seen and whether any data was registered, then
        /// returns null.
        /// </summary>
        private IndicatorBacktestBridgeData? ResolveBacktestDataForResult(string url)
        {
            IndicatorBacktestBridgeData? data = _backtestData;
            string indicatorId = string.Empty;
            if (data == null || !TryReadQueryParameter(url, "id", out indicatorId) ||
                !string.Equals(data.IndicatorId, indicatorId, StringComparison.Ordinal))
            {
                LogHelper.Quote.LogWarn(
                    $"GalvaRiaIndicatorWebBridge.BacktestNativeDataMissing: indicator={indicatorId}, registered={data != null}");
                return null;
            }
            return data;
        }

        /// <summary>
        /// Scans the query for the first key equal to parameterName, ignoring case, with both key
        /// and value unescaped. For example, ?ID=42&amp;x with id returns 42 and true. The first
        /// match decides: an empty value, or a key with no equals sign, returns false without
        /// looking at later pairs.
        /// </summary>
        internal static bool TryReadQueryParameter(string? url, string parameterName, out string value)
        {
            value = string.Empty;
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(parameterName) ||
                !Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
            {
                return false;
            }
            // RemoveEmptyEntries skips empty pieces such as the one between && in a query.
            foreach (string pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int separator = pair.IndexOf('=');
                string key = Uri.UnescapeDataString(separator >= 0 ? pair[..separator] : pair);
                if (!string.Equals(key, parameterName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                value = Uri.UnescapeDataString(separator >= 0 ? pair[(separator + 1)..] : string.Empty);
                return !string.IsNullOrWhiteSpace(value);
            }
            return false;
        }

        internal static string BuildSetNativeDataScriptForTest(string payload, string indicatorId) =>
            BuildSetNativeDataScript(payload, indicatorId);

        /// <summary>
        /// Stricter than the general check: only the futures page host with the backtest path is
        /// accepted.
        /// </summary>
        private static bool IsAllowedBacktestUrl(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) &&
                uri.Scheme == Uri.UriSchemeHttps &&
                uri.Host.Equals(FuturesPageHost, StringComparison.OrdinalIgnoreCase) &&
                uri.AbsolutePath.StartsWith(BacktestPagePath, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsAllowedIndicatorUrl(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && IsAllowedIndicatorUri(uri);
        }

        /// <summary>
        /// A missing value gives a default element; an object is returned as is; an array yields
        /// its first object element; anything else gives a default element.
        /// </summary>
        private static JsonElement UnwrapObjectParameters(JsonElement? parameters)
        {
            if (parameters is not { } value)
            {
                return default;
            }
            if (value.ValueKind == JsonValueKind.Object)
            {
                return value;
            }
            if (value.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in value.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.Object)
                    {
                        return item;
                    }
                }
            }
            return default;
        }

        /// <summary>
        /// Accepts several argument shapes: an object with url and mode, an object with a cefparams
        /// pair, an array, or a bare value.
        /// </summary>
        private static (string Url, string Mode) ExtractOpenUrlArgs(JsonElement? parameters)
        {
            if (parameters is not { } value)
            {
                return (string.Empty, string.Empty);
            }
            if (value.ValueKind == JsonValueKind.Object)
            {
                string directUrl = ReadUrlFromParameters(value);
                // A non-blank URL from cefparams wins over the direct one, and the mode comes only
                // from cefparams. For example, {"url":"x","cefparams":["","NoRepeat"]} yields x
                // with NoRepeat.
                if (value.TryGetProperty("cefparams", out JsonElement cefParams))
                {
                    var (url, mode) = ReadStringPair(cefParams);
                    return (FirstNonEmpty(url, directUrl), mode);
                }
                return (directUrl, ReadString(value, "mode"));
            }
            if (value.ValueKind == JsonValueKind.Array)
            {
                // The first object element in an array is parsed recursively; an array without any
                // object is read as a url-and-mode pair.
                foreach (JsonElement item in value.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.Object)
                    {
                        return ExtractOpenUrlArgs(item);
                    }
                }
                return ReadStringPair(value);
            }
            return (ReadFirstString(value), string.Empty);
        }

        private static (string Url, string Mode) ReadStringPair(JsonElement value)
        {
            if (value.ValueKind != JsonValueKind.Array)
            {
                return (ReadFirstString(value), string.Empty);
            }
            string url = string.Empty;
            string mode = string.Empty;
            int index = 0;
            foreach (JsonElement item in value.EnumerateArray())
            {
                string text = item.ValueKind switch
                {
                    JsonValueKind.String => item.GetString() ?? string.Empty,
                    JsonValueKind.Number => item.ToString(),
                    _ => string.Empty
                };
                if (index == 0) url = text;
                else if (index == 1)
                {
                    mode = text;
                    // Stops after the second element, so any further elements are ignored.
                    break;
                }
                index++;
            }
            return (url, mode);
        }

        private static string NormalizeProtocolRelativeUrl(string url)
        {
            return url.StartsWith("//", StringComparison.Ordinal) ? "https:" + url : url;
        }

        /// <summary>
        /// Whitespace-only values count as empty, and the value that is returned is not trimmed.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
            return string.Empty;
        }

        private static string GetCurrentUserId()
        {
            // Falls back from the authentication service's user id to CurrentUser, and then to an
            // empty string.
            return ServiceLocator.TryGetService<IAuthenticationService>()?.UserId ?? CurrentUser.UserId ?? string.Empty;
        }
    }
}

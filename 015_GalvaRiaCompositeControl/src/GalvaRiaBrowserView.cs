/*
 * Hosts a NativeWebView inside an Avalonia Grid and runs its whole lifecycle. The constructor
 * wires the web view events and creates a bridge session. Navigation requests are held back until
 * the native adapter exists, then replayed from the last known URL. Adapter creation installs the
 * platform pieces (DoH proxy on macOS, feedback file picker, strict navigation guard,
 * document-start scripts) before it posts the first navigation. A navigation start clears
 * per-document state; a successful completion marks the document ready, syncs cookies, pushes the
 * client theme and runs page patches. Attaching, detaching and DoH route changes tear down or
 * rebuild the session and adapter flags but keep the last known URL for restoring, while a counted
 * suppression keeps the native view from taking focus.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Business.Paths;
using GalvaRia.CompositeControl.Community;
using GalvaRia.Http.Proxy;
using GalvaRia.Interface.Network;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl;

/// <summary>
/// GalvaRia 内嵌浏览器视图，封装 NativeWebView 并预留桥接脚本扩展点
/// </summary>
public sealed partial class GalvaRiaBrowserView : Grid
{
    /// <summary>
    /// Minimum gap between two script-failure warnings. Failures that arrive inside the gap are
    /// only counted, and the count is reported with the next warning (see LogScriptFailure).
    /// </summary>
    private static readonly TimeSpan ScriptFailureLogInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Patches for matching pages that do not depend on the bridge session. Their document-start
    /// script is injected when an adapter is created, and their completion script runs after every
    /// successful navigation.
    /// </summary>
    private static readonly CalreVioWebPagePatch[] BridgelessPagePatches =
    [
        new CloudServiceRiskDisclosurePatch()
    ];

    private readonly NativeWebView _webView;
    private readonly IWebViewDohService? _dohService;
    /// <summary>
    /// Random per-view id in the "N" format (32 hex digits without dashes), used to tie the DoH log
    /// lines of one view together.
    /// </summary>
    private readonly string _dohLogId;
    private GalvaRiaWebBridgeSession? _bridgeSession;
    private GalvaRiaMacWebFilePicker? _macFilePicker;
    private GalvaRiaMacNavigationGuard? _navigationGuard;
    private readonly GalvaRiaBrowserOptions _options;
    private readonly string _initialUrl;
    /// <summary>
    /// The URL this view means to show. Navigate, successful completions and restores update it,
    /// and it is replayed when a new adapter is created. It starts as options.Url.
    /// </summary>
    private string _lastKnownUrl;
    /// <summary>
    /// Number of live focus suppressions. The web view is kept non-focusable while this is above
    /// zero.
    /// </summary>
    private int _nativeFocusSuppressionCount;
    /// <summary>
    /// Set once the first navigation after the first adapter has run. Later adapters take the
    /// pending-restore path instead.
    /// </summary>
    private bool _hasNavigatedInitialUrl;
    /// <summary>
    /// Token taken at construction in focus-sensitive login scenarios. It is disposed once, by
    /// whichever comes first of adapter creation, navigation start or detach.
    /// </summary>
    private IDisposable? _initialNativeFocusSuppression;
    /// <summary>
    /// Token held while the host window is inactive in guarded scenarios. Null means no suppression
    /// is in place for that cycle.
    /// </summary>
    private IDisposable? _hostWindowInactiveFocusSuppression;
    private Window? _hostWindow;
    /// <summary>
    /// Incremented on every host activation, so a release posted for an older activation can tell
    /// that it is stale.
    /// </summary>
    private int _hostWindowActivationVersion;
    private const string InitialLoginPopupFocusSuppressionReason = "login-popup-initial-activation";
    private const string HostWindowReactivationFocusSuppressionReason = "host-window-reactivation";
    /// <summary>
    /// Document-start script that cancels every contextmenu event in the capture phase. It is
    /// injected on macOS only.
    /// </summary>
    internal const string MacContextMenuSuppressionScript = "window.addEventListener('contextmenu', function (event) {\n" +
                                                            "    event.preventDefault();\n" +
                                                            "}, true);";

    private readonly bool _isDevToolsAutoOpenEnabled;
    private bool _hasAttachedToVisualTree;
    private bool _hasNativeAdapterCreated;
    /// <summary>
    /// True while a URL is waiting for a native adapter. It is set by a deferred Navigate, by
    /// detach and by DoH suspension, and cleared when a navigation is actually issued.
    /// </summary>
    private bool _hasPendingNavigateAfterAdapterCreated;
    private bool _isThemeNotificationBound;
    /// <summary>
    /// True from a successful completion (or a reattach) until the next navigation start, failure
    /// or detach. Theme scripts are pushed only while it is set.
    /// </summary>
    private bool _isDocumentReadyForScript;
    /// <summary>
    /// Bumped each time document scripts are invalidated, so a theme sync queued for an earlier
    /// document is dropped.
    /// </summary>
    private int _themeSyncGeneration;
    /// <summary>
    /// 0 or 1, swapped atomically, so at most one theme sync is queued at any time.
    /// </summary>
    private int _themeSyncQueued;
    /// <summary>
    /// Time of the last script-failure warning that was actually written. Together with the counter
    /// below, it is guarded by _scriptFailureSync.
    /// </summary>
    private DateTime? _lastScriptFailureLogUtc;
    private int _suppressedScriptFailureCount;
    private readonly object _scriptFailureSync = new();
    /// <summary>
    /// Proxy port last applied to the WebView2 environment or to the live WKWebView adapter. 0
    /// means no local forwarder.
    /// </summary>
    internal int AppliedDohProxyPort { get; private set; }
    internal GalvaRia.Http.Proxy.ProxyType AppliedUserProxyType { get; private set; }
    internal bool HasDohAdapter => _hasNativeAdapterCreated;

    /// <summary>
    /// 浏览器当前地址
    /// </summary>
    public string? CurrentUrl
    {
        // Read by property name through the helper. Callers treat a null or blank result as "no
        // page".
        get { return GalvaRiaNativeWebViewHelper.ReadStringProperty(_webView, "Source"); }
    }

    /// <summary>
    /// 浏览器是否可后退
    /// </summary>
    public bool CanGoBack
    {
        get { return GalvaRiaNativeWebViewHelper.ReadBoolProperty(_webView, "CanGoBack"); }
    }

    /// <summary>
    /// 浏览器是否可前进
    /// </summary>
    public bool CanGoForward
    {
        get { return GalvaRiaNativeWebViewHelper.ReadBoolProperty(_webView, "CanGoForward"); }
    }

    /// <summary>
    /// 浏览器导航状态变化事件
    /// 由宿主页面的工具栏消费，让 Back/Forward/Refresh 等控件在内部导航、重定向后也能及时刷新可用状态
    /// </summary>
    public event EventHandler? NavigationStateChanged;

    /// <summary>
    /// 浏览器导航完成事件
    /// </summary>
    public event EventHandler? NavigationCompleted;

    /// <summary>
    /// 浏览器页面 DocumentReady 事件
    /// </summary>
    public event EventHandler? DocumentReady;

    /// <summary>
    /// 浏览器控件重新挂载到可视树事件
    /// 浮动恢复或宿主重建会在此时间之后重新注入桥接脚本
    /// </summary>
    public event EventHandler? ReattachedToVisualTree;

    /// <summary>
    /// Raised on the UI thread after the bridge session has prepared an allowed page (scripts
    /// injected after navigation completed).
    /// </summary>
    public event EventHandler? PagePrepared;

    /// <summary>
    /// Counts native adapter creations, so diagnostics can tell whether a script result still
    /// belongs to the current adapter.
    /// </summary>
    internal int DiagnosticAdapterVersion { get; private set; }

    /// <summary>
    /// Raises PagePrepared for the view's subscribers. Handlers run on the calling thread.
    /// </summary>
    internal void NotifyPagePrepared() => PagePrepared?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// 构造函数
    /// </summary>
    public GalvaRiaBrowserView(GalvaRiaBrowserOptions options)
    {
        _webView = new NativeWebView();
        // Per-instance log id created once; it never changes across adapter recreations.
        _dohLogId = Guid.NewGuid().ToString("N");
        _lastKnownUrl = string.Empty;
        // The DoH service is optional. When it is null, DoH registration and initialization are
        // skipped and proxy ports fall back to 0.
        _dohService = ServiceLocator.TryGetService<IWebViewDohService>();
        _options = options;
        _session = CreateSession(options);
        // DevTools auto-open is on if either the top-level flag or the debug-options flag is set.
        // A null DebugOptions counts as off.
        _isDevToolsAutoOpenEnabled = options.AutoOpenDevTools || options.DebugOptions?.AutoOpenDevTools == true;
        _webView.EnvironmentRequested += OnWebViewEnvironmentRequested;
        _webView.WebResourceRequested += OnWebViewWebResourceRequested;
        _webView.NavigationCompleted += OnWebViewNavigationCompleted;
        _webView.NavigationStarted += OnWebViewNavigationStarted;
        // New-window interception is subscribed through a "Try" helper, so the view still works if
        // the web view exposes no such event.
        GalvaRiaNativeWebViewHelper.TrySubscribeNewWindowRequested(_webView, OnWebViewNewWindowRequested);
        // May produce null when the bridge is not enabled for these options. Every later use goes
        // through a null check.
        _bridgeSession = GalvaRiaWebBridgeSession.CreateIfEnabled(_webView, this, options);
        _webView.AdapterCreated += OnWebViewAdapterCreated;

        if (!string.IsNullOrWhiteSpace(options.UserAgent))
        {
            // The user agent is set only when one is given, so a blank option keeps the platform
            // default.
            _webView.UserAgent = options.UserAgent;
        }

        _initialUrl = options.Url;
        // Both fields start from the same URL. _lastKnownUrl moves with navigation, while
        // _initialUrl stays as the fallback for ResolveInitialNavigateUrl.
        _lastKnownUrl = options.Url;

        BuildLayout(options);
        // Taken before the view is attached, so in SmsLogin/ScanLogin scenarios the web view is
        // non-focusable from the very start.
        SuppressInitialNativeFocusIfNeeded(options);

        AttachedToVisualTree += OnAttachedToVisualTree;
        DetachedFromVisualTree += OnDetachedFromVisualTree;
    }

    /// <summary>
    /// 导航到指定地址
    /// </summary>
    public void Navigate(string? url)
    {
        // Blank input clears the remembered URL without navigating, so a later adapter recreation
        // has nothing to restore.
        if (string.IsNullOrWhiteSpace(url))
        {
            _lastKnownUrl = string.Empty;
            return;
        }

        var requestedUrl = url.Trim();
        // A string that is not an absolute URI is remembered but not loaded.
        // ResolveInitialNavigateUrl will then fall back to _initialUrl because it rejects the
        // value.
        if (!Uri.TryCreate(requestedUrl, UriKind.Absolute, out _))
        {
            _lastKnownUrl = requestedUrl;
            LogHelper.Quote.LogError($"GalvaRiaBrowserView.Navigate: invalid url={GalvaRiaWebLogSanitizer.SafeUrl(requestedUrl)}");
            return;
        }

        try
        {
            // Before the first adapter exists the URL is only stored and flagged.
            // OnWebViewAdapterCreated later replays it through NavigateInitialUrl or
            // NavigatePendingUrlAfterAdapterCreated.
            if (ShouldDeferNavigateUntilAdapter())
            {
                _lastKnownUrl = requestedUrl;
                _hasPendingNavigateAfterAdapterCreated = true;
                LogHelper.Quote.LogWarn(
                    $"GalvaRiaBrowserView.NavigateDeferredBeforeAdapter: scenario={_options.Scenario}, source={_options.Source}, target={GalvaRiaWebLogSanitizer.SafeUrl(requestedUrl)}, current={GalvaRiaWebLogSanitizer.SafeUrl(CurrentUrl)}, lastKnown={GalvaRiaWebLogSanitizer.SafeUrl(_lastKnownUrl)}");
                RaiseNavigationStateChanged();
                return;
            }

            // With a Human session the session navigates back here once its cookies are confirmed.
            if (TryRouteNavigationThroughSession(requestedUrl))
            {
                _lastKnownUrl = requestedUrl;
                return;
            }

            // A direct navigation replaces any deferred one, so the pending flag is cleared before
            // Source is set.
            _hasPendingNavigateAfterAdapterCreated = false;
            // Cookie warm-up is started without being awaited, so loading does not wait for it.
            GalvaRiaWebCookieSync.WarmUpAsync(requestedUrl);
            GalvaRiaNativeWebViewHelper.SetSource(_webView, requestedUrl);
            // Updated only after SetSource returns. If SetSource throws, the catch below leaves
            // _lastKnownUrl at its previous value.
            _lastKnownUrl = requestedUrl;
            RaiseNavigationStateChanged();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"GalvaRiaBrowserView.Navigate: failed, url={GalvaRiaWebLogSanitizer.SafeUrl(requestedUrl)}, error={ex.Message}");
        }
    }

    /// <summary>
    /// 当前导航地址可直接设置；Native WebView 首次真正创建前设置 Source 会触发缺少 WebView 实例的初始化异常。
    /// </summary>
    private bool ShouldDeferNavigateUntilAdapter()
    {
        return !_hasNativeAdapterCreated;
    }

    /// <summary>
    /// 刷新当前页面
    /// </summary>
    public void Reload()
    {
        // If the Refresh member cannot be invoked, the view re-navigates to the current URL, or to
        // the last known one when the current URL is blank. That path goes through Navigate's
        // validation and deferral.
        if (!GalvaRiaNativeWebViewHelper.Invoke(_webView, "Refresh"))
        {
            Navigate(!string.IsNullOrWhiteSpace(CurrentUrl) ? CurrentUrl : _lastKnownUrl);
            return;
        }

        RaiseNavigationStateChanged();
    }

    /// <summary>
    /// 后退到上一页
    /// </summary>
    public void GoBack()
    {
        // CanGoBack is checked first. The state-change event is raised only when the native call
        // was actually made.
        if (!CanGoBack || !GalvaRiaNativeWebViewHelper.Invoke(_webView, "GoBack"))
        {
            return;
        }

        RaiseNavigationStateChanged();
    }

    /// <summary>
    /// 前进到下一页
    /// </summary>
    public void GoForward()
    {
        // Mirrors GoBack: the event fires only after a successful GoForward invocation.
        if (!CanGoForward || !GalvaRiaNativeWebViewHelper.Invoke(_webView, "GoForward"))
        {
            return;
        }

        RaiseNavigationStateChanged();
    }

    /// <summary>
    /// 执行 JavaScript 脚本；执行失败时只记录日志，避免把桥接可用性问题升级为未处理异常。
    /// </summary>
    public async Task ExecuteScriptAsync(string script)
    {
        await ExecuteScriptAsync(script, traceMethod: null, tracePayload: null);
    }

    /// <summary>
    /// 执行通知脚本；脚本本体成功后按调用方提供的 traceMethod 记录 Push 埋点。
    /// </summary>
    public async Task ExecuteScriptAsync(string? script, string? traceMethod, object? tracePayload)
    {
        // Null or empty scripts are a no-op. A whitespace-only script is still sent to the web
        // view.
        if (string.IsNullOrEmpty(script))
        {
            return;
        }

        try
        {
            await _webView.InvokeScript(script);
            // The push trace is recorded only after the script completes without throwing. A null
            // session skips tracing.
            if (!string.IsNullOrWhiteSpace(traceMethod))
            {
                _bridgeSession?.TraceClientPush(traceMethod!, tracePayload);
            }
        }
        catch (Exception ex)
        {
            // Exceptions never reach the caller. They are passed to the throttled logger, so
            // callers may fire and forget.
            LogScriptFailure(ex);
        }
    }

    /// <summary>
    /// Throttles warnings. The first failure is logged and later ones inside the 5 s window are
    /// only counted. Example: failures at 0 s, 1 s, 2 s and 6 s produce a warning at 0 s
    /// (suppressedSinceLastLog=0), count two, then warn at 6 s with suppressedSinceLastLog=2.
    /// </summary>
    private void LogScriptFailure(Exception exception)
    {
        var now = DateTime.UtcNow;
        int suppressedLogs;
        // The lock keeps the timestamp and counter consistent when scripts fail on several
        // threads. The log call itself runs outside the lock.
        lock (_scriptFailureSync)
        {
            if (_lastScriptFailureLogUtc.HasValue && now - _lastScriptFailureLogUtc.Value < ScriptFailureLogInterval)
            {
                _suppressedScriptFailureCount++;
                return;
            }

            suppressedLogs = _suppressedScriptFailureCount;
            _suppressedScriptFailureCount = 0;
            _lastScriptFailureLogUtc = now;
        }

        LogHelper.Quote.LogWarn(
            $"GalvaRiaBrowserView.ExecuteScriptAsync: failed, scenario={_options.Scenario}, source={_options.Source}, " +
            $"url={GalvaRiaWebLogSanitizer.SafeUrl(CurrentUrl)}, suppressedSinceLastLog={suppressedLogs}, error={exception.Message}");
    }

    /// <summary>
    /// 调试模式下以宿主原生入口调用已注册的脚本桥职能对象。
    /// 该入口没有脚本调用者，不能继承任何 page 身份。
    /// </summary>
    public Task<GalvaRiaWebBridgeDebugInvocationResult> InvokeBridgeForDebugAsync(string method, string? parametersJson)
    {
        // Without a session, the method returns an already-completed TransportUnavailable result
        // instead of throwing, so debug tooling always gets a result.
        if (_bridgeSession == null)
        {
            return Task.FromResult(new GalvaRiaWebBridgeDebugInvocationResult(
                GalvaRiaWebBridgeTraceStatus.TransportUnavailable,
                string.Empty,
                "transport_unavailable",
                "当前页面没有可用的 BridgeSession。",
                0L,
                GalvaRiaWebBridgeEmptyKind.None));
        }

        return _bridgeSession.InvokeForDebugAsync(method, parametersJson);
    }

    /// <summary>
    /// 创建一个临时抑制原生 WebView 抢焦点的对象；抑制期间 WebView 不可聚焦，释放后恢复聚焦。
    /// </summary>
    public IDisposable SuppressNativeFocus(string reason)
    {
        // Only the 0→1 transition changes Focusable. Nested suppressions just add to the count.
        _nativeFocusSuppressionCount++;
        if (_nativeFocusSuppressionCount == 1)
        {
            _webView.Focusable = false;
        }

        // The returned token releases exactly one count when disposed, on the UI thread at
        // background priority.
        return new NativeFocusSuppression(this, reason);
    }

    /// <summary>
    /// 释放一次原生焦点抑制，全部释放后恢复可聚焦
    /// </summary>
    private void ReleaseNativeFocus(string reason)
    {
        // The guard keeps the count from going negative. Example: two suppressions, then one
        // release leaves 1 (still non-focusable); the second release reaches 0 and restores focus.
        if (_nativeFocusSuppressionCount <= 0)
        {
            return;
        }

        _nativeFocusSuppressionCount--;
        if (_nativeFocusSuppressionCount == 0)
        {
            _webView.Focusable = true;
        }
    }

    private void BuildLayout(GalvaRiaBrowserOptions options)
    {
        // The background is set before the web view is added, so the grid and the view share a
        // surface colour from the first frame.
        ApplySurfaceStyle(options.SurfaceStyle);
        Children.Add(_webView);
    }

    public void ApplySurfaceStyle(GalvaRiaBrowserSurfaceStyle surfaceStyle)
    {
        // Maps the style to a resource key. White uses a fixed white brush in feedback and the
        // listed login scenarios, and the theme surface otherwise. FollowClientTheme picks the
        // primary surface only for the "light" scheme. Any other value yields null and leaves the
        // background unchanged.
        var backgroundKey = surfaceStyle switch
        {
            GalvaRiaBrowserSurfaceStyle.White => ShouldUseFixedWhiteSurface(_options.Scenario, _options.BridgeMode)
                ? "Brush.White1"
                : "Brush.SurfacePrimary",
            GalvaRiaBrowserSurfaceStyle.Black => "Brush.SurfaceSecondary",
            GalvaRiaBrowserSurfaceStyle.FollowClientTheme => GalvaRiaWebThemeProtocol.GetCurrent().ColorScheme == "light"
                ? "Brush.SurfacePrimary"
                : "Brush.SurfaceSecondary",
            _ => (string?)null
        };

        if (string.IsNullOrWhiteSpace(backgroundKey))
        {
            return;
        }

        // Both the grid and the web view get the key, so no different colour shows around or
        // behind the page while it loads.
        this.SetBackgroundKey(backgroundKey);
        _webView.SetBackgroundKey(backgroundKey);
    }

    private static bool ShouldUseFixedWhiteSurface(string scenario, GalvaRiaWebBridgeMode bridgeMode)
    {
        // Matches the Feedback bridge mode or one of the listed scenario names, compared
        // case-insensitively.
        return
            bridgeMode == GalvaRiaWebBridgeMode.Feedback ||
            string.Equals(scenario, "UserFeedback", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(scenario, "WechatLogin", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(scenario, "微信登录", StringComparison.OrdinalIgnoreCase);
    }

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // A synchronous host transfer kept the adapter and bridge across the move; only the host
        // window binding follows the new parent.
        if (_synchronousHostTransferCount > 0 && _hasAttachedToVisualTree)
        {
            BindHostWindowActivation();
            return;
        }

        // The view registers with the DoH coordinator on every full attach, and again when an
        // adapter is created.
        if (_dohService != null)
        {
            GalvaRiaWebViewDohCoordinator.Register(this, _dohService);
        }

        // wasAttached tells the first attach from a reattach. Only a reattach reinjects the
        // current page and raises ReattachedToVisualTree.
        var wasAttached = _hasAttachedToVisualTree;
        _hasAttachedToVisualTree = true;
        BindThemeNotifications();
        EnsureBridgeSession(wasAttached, notifyAfterRebind: wasAttached);
        BindHostWindowActivation();
    }

    private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // During a synchronous host transfer only the window-level bindings are released. The
        // adapter, bridge session and scripts stay in place for the matching attach.
        if (_synchronousHostTransferCount > 0)
        {
            ReleaseHostWindowInactiveFocusSuppression("detached");
            UnbindHostWindowActivation();
            return;
        }

        // A full detach unregisters from DoH and disposes the macOS picker and guard. It also
        // drops theme and focus bindings and invalidates document scripts.
        GalvaRiaWebViewDohCoordinator.Unregister(this);
        _macFilePicker?.Dispose();
        _macFilePicker = null;
        _navigationGuard?.Dispose();
        _navigationGuard = null;
        UnbindThemeNotifications();
        InvalidateDocumentScripts();
        ReleaseHostWindowInactiveFocusSuppression("detached");
        UnbindHostWindowActivation();
        ReleaseInitialNativeFocus("detached");
        // The adapter is treated as gone. The pending flag is set only when the last known URL is
        // absolute, so the next adapter restores that page.
        _hasNativeAdapterCreated = false;
        _hasPendingNavigateAfterAdapterCreated = Uri.TryCreate(_lastKnownUrl, UriKind.Absolute, out _);
        // The session is disposed last and set to null, so the next attach's EnsureBridgeSession
        // creates a fresh one.
        _bridgeSession?.Dispose();
        _bridgeSession = null;
    }

    private void EnsureBridgeSession(bool reinjectCurrentPage, bool notifyAfterRebind = false)
    {
        // An existing session is kept as it is. Each early return below still raises
        // ReattachedToVisualTree when asked, so subscribers see the reattach whether or not a
        // rebind runs.
        if (_bridgeSession != null)
        {
            if (notifyAfterRebind)
            {
                RaiseReattachedToVisualTree();
            }
            return;
        }

        // CreateIfEnabled may return null. When it does, or when reinjection was not requested,
        // there is nothing to rebind.
        _bridgeSession = GalvaRiaWebBridgeSession.CreateIfEnabled(_webView, this, _options);
        if (reinjectCurrentPage == false || _bridgeSession == null)
        {
            if (notifyAfterRebind)
            {
                RaiseReattachedToVisualTree();
            }
            return;
        }

        // A blank page or about:blank has no page to rebind into.
        var currentUrl = CurrentUrl;
        if (string.IsNullOrWhiteSpace(currentUrl) ||
            string.Equals(currentUrl, "about:blank", StringComparison.OrdinalIgnoreCase))
        {
            if (notifyAfterRebind)
            {
                RaiseReattachedToVisualTree();
            }
            return;
        }

        // Without a live adapter there is no native page to inject into, so the rebind is skipped.
        if (_hasNativeAdapterCreated == false)
        {
            if (notifyAfterRebind)
            {
                RaiseReattachedToVisualTree();
            }
            return;
        }

        // Captured in a local so the posted callback uses this exact session, even if the field is
        // replaced before the callback runs.
        var session = _bridgeSession;
        // Posted at background priority. The reattach notification is raised in finally, after the
        // rebind whether it succeeded or failed.
        Dispatcher.UIThread.Post(
            async () =>
            {
                try
                {
                    await session!.RebindCurrentPageAsync("reattached");
                }
                catch (Exception ex)
                {
                    LogHelper.Quote.LogWarn(
                        $"GalvaRiaBrowserView.ReattachBridge failed: scenario={_options.Scenario}, source={_options.Source}, url={GalvaRiaWebLogSanitizer.SafeUrl(currentUrl)}, error={ex.Message}");
                }
                finally
                {
                    if (notifyAfterRebind)
                    {
                        RaiseReattachedToVisualTree();
                    }
                }
            },
            DispatcherPriority.Background);
    }

    private void RaiseReattachedToVisualTree()
    {
        // The document is marked ready first; otherwise ApplyCurrentThemeToWeb would return early
        // on the readiness check.
        MarkDocumentReady();
        ApplyCurrentThemeToWeb("reattached");
        ReattachedToVisualTree?.Invoke(this, EventArgs.Empty);
    }

    private void BindThemeNotifications()
    {
        // The flag stops double subscription to the process-wide ThemeManager event.
        // UnbindThemeNotifications is the matching removal on detach.
        if (_isThemeNotificationBound)
        {
            return;
        }

        _isThemeNotificationBound = true;
        ThemeManager.Current.ThemeChanged += OnClientThemeChanged;
    }

    private void UnbindThemeNotifications()
    {
        if (_isThemeNotificationBound == false)
        {
            return;
        }

        _isThemeNotificationBound = false;
        ThemeManager.Current.ThemeChanged -= OnClientThemeChanged;
    }

    private void OnClientThemeChanged(object? sender, EventArgs e)
    {
        ScheduleThemeSync("client-theme-changed");
    }

    /// <summary>
    /// 主题广播可能被连续触发，合并到同一 UI 帧；页面切换后丢弃旧的同步请求。
    /// </summary>
    private void ScheduleThemeSync(string reason)
    {
        if (!_isThemeNotificationBound)
        {
            return;
        }

        // Exchange returns the previous value. A non-zero value means a sync is already queued, so
        // a burst of theme changes collapses into one UI-thread apply.
        if (Interlocked.Exchange(ref _themeSyncQueued, 1) != 0)
        {
            return;
        }

        // The generation is captured now. If InvalidateDocumentScripts runs before the callback,
        // the values differ and the stale sync is dropped.
        var generation = Volatile.Read(ref _themeSyncGeneration);
        Dispatcher.UIThread.Post(() =>
        {
            // The queued flag is cleared first, so a theme change that arrives while this apply
            // runs can queue another sync.
            Interlocked.Exchange(ref _themeSyncQueued, 0);
            if (generation != Volatile.Read(ref _themeSyncGeneration))
            {
                return;
            }

            ApplyCurrentThemeToWeb(reason);
        }, DispatcherPriority.Background);
    }

    private void ApplyCurrentThemeToWeb(string reason)
    {
        // Needs both a theme subscription and a document marked ready. Either one missing skips
        // the whole update.
        if (!_isThemeNotificationBound ||
            !_isDocumentReadyForScript)
        {
            return;
        }

        // The native background is refreshed only for FollowClientTheme, because the other styles
        // map to fixed keys.
        if (_options.SurfaceStyle == GalvaRiaBrowserSurfaceStyle.FollowClientTheme)
        {
            ApplySurfaceStyle(GalvaRiaBrowserSurfaceStyle.FollowClientTheme);
        }

        var currentUrl = CurrentUrl;
        if (string.IsNullOrWhiteSpace(currentUrl) ||
            string.Equals(currentUrl, "about:blank", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var snapshot = GalvaRiaWebThemeProtocol.GetCurrent();
        var script = GalvaRiaWebThemeProtocol.BuildThemeChangedScript(snapshot);
        // Fire-and-forget: failures go to the throttled logger. After success, the
        // "GalvaRia.themeChanged" trace is recorded with the reason and the theme snapshot.
        _ = ExecuteScriptAsync(script, "GalvaRia.themeChanged", new
        {
            reason,
            themeId = snapshot.ThemeId,
            colorScheme = snapshot.ColorScheme,
            skinName = snapshot.SkinName
        });
    }

    private void OnWebViewAdapterCreated(object? sender, WebViewAdapterEventArgs e)
    {
        // Captured before anything else, because NavigateInitialUrl later sets
        // _hasNavigatedInitialUrl.
        var initialNavigate = _hasNavigatedInitialUrl == false;
        _hasNativeAdapterCreated = true;
        // Bumped per adapter, so script results from an earlier adapter can be told apart.
        DiagnosticAdapterVersion++;
        if (OperatingSystem.IsMacOS())
        {
            // Applied without refresh because no page is loaded in the new adapter yet. Without a
            // DoH service the port is 0.
            ApplyDohProxyToLiveAdapter(_dohService?.ProxyPort ?? 0, refresh: false);
        }

        LogHelper.Quote.LogDebug(
            $"[WebView.DoH] event=adapter.created view={_dohLogId} " +
            $"platform={(OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "WKWebView" : "Other")} " +
            $"appliedProxyPort={AppliedDohProxyPort} targetProxyPort={_dohService?.ProxyPort ?? 0} initial={initialNavigate}");
        if (_dohService != null)
        {
            GalvaRiaWebViewDohCoordinator.Register(this, _dohService);
        }
        _macFilePicker?.Dispose();
        // The picker exists only in Feedback mode. The previous picker is disposed first, so a
        // recreated adapter never keeps the old one.
        _macFilePicker = _options.BridgeMode == GalvaRiaWebBridgeMode.Feedback
            ? GalvaRiaMacWebFilePicker.TryAttach(e.TryGetPlatformHandle(), PickFeedbackImagesAsync)
            : null;
        // A strict policy is enforced on macOS by the guard, attached after the file picker so its
        // delegate checks see the final configuration and before the initial navigation is posted.
        // Only the first navigation may pass through about:blank. A view that cannot be guarded
        // must not load: it stops counting as ready at once and is torn down, as a failed session
        // would be, after this handler returns.
        _navigationGuard?.Dispose();
        _navigationGuard = null;
        if (OperatingSystem.IsMacOS() && _options.NavigationPolicy is { IsStrict: true } strictPolicy)
        {
            try
            {
                // The two lambdas let the guard check, at decision time, whether the view is still
                // live and whether the initial navigation is still pending.
                _navigationGuard = GalvaRiaMacNavigationGuard.Attach(e.TryGetPlatformHandle()!, strictPolicy,
                    () => !_isDisposed && _hasNativeAdapterCreated, () => !_hasNavigatedInitialUrl);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogWarn($"GalvaRiaBrowserView.NavigationGuard: attach failed, source={_options.Source}, errorType={ex.GetType().Name}");
                _hasNativeAdapterCreated = false;
                Dispatcher.UIThread.Post(DestroyNativeView);
                return;
            }
        }
        // Context-menu suppression is injected without the flag used for user and patch scripts.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            GalvaRiaWebBridgeNativeInjector.TryInjectDocumentStartScript(
                e.TryGetPlatformHandle(),
                MacContextMenuSuppressionScript,
                "browser-context-menu",
                false);
        }
        if (_options.UserScript is { } userScript)
        {
            // The caller's script runs at document start of every main-frame document (macOS only).
            GalvaRiaWebBridgeNativeInjector.TryInjectDocumentStartScript(
                e.TryGetPlatformHandle(), userScript.Script, userScript.MessageHandlerName, true);
        }
        GalvaRiaNativeWebViewHelper.SynchronizeLayoutAfterAdapterCreated(_webView);
        if (_isDevToolsAutoOpenEnabled && RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            GalvaRiaWebDeveloperToolsInterop.TryEnableMacDeveloperInspector(e.TryGetPlatformHandle());
        }
        // Page patches are matched against the URL that is about to load, because CurrentUrl does
        // not point at it yet.
        InjectBridgelessDocumentStartScripts(e.TryGetPlatformHandle());
        ReleaseInitialNativeFocus("adapter-created");
        // Only the first adapter prepares the session; later adapters are ignored by the session.
        StartSessionPreparation();

        // The first adapter runs NavigateInitialUrl; later adapters restore only a flagged pending
        // URL. Both are posted at background priority, so they run after this handler and the
        // setup above.
        if (initialNavigate)
        {
            Dispatcher.UIThread.Post(NavigateInitialUrl, DispatcherPriority.Background);
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            NavigatePendingUrlAfterAdapterCreated("adapter-recreated");
        }, DispatcherPriority.Background);
    }

    private async Task<IReadOnlyList<IStorageFile>> PickFeedbackImagesAsync(bool allowMultiple)
    {
        // Returns an empty list when the view has no top level or the storage provider cannot open
        // files. The dialog offers images only.
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.StorageProvider.CanOpen != true)
        {
            return Array.Empty<IStorageFile>();
        }

        return await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "选择反馈图片",
            AllowMultiple = allowMultiple,
            FileTypeFilter = [FilePickerFileTypes.ImageAll]
        });
    }

    private void NavigateInitialUrl()
    {
        if (_hasNavigatedInitialUrl)
        {
            return;
        }

        // The flag is set before Navigate, so a second posted call, or a reentrant one, does
        // nothing.
        _hasNavigatedInitialUrl = true;
        var navigateUrl = ResolveInitialNavigateUrl();
        Navigate(navigateUrl);
    }

    private string ResolveInitialNavigateUrl()
    {
        // Prefers the last known URL when it is absolute (for example one deferred by Navigate)
        // and falls back to the constructor URL. If both are invalid, Navigate logs the error.
        return Uri.TryCreate(_lastKnownUrl, UriKind.Absolute, out _)
            ? _lastKnownUrl
            : _initialUrl;
    }

    private void NavigatePendingUrlAfterAdapterCreated(string reason)
    {
        if (!_hasPendingNavigateAfterAdapterCreated)
        {
            return;
        }

        var target = ResolveInitialNavigateUrl();
        // An invalid target clears the flag, because there is nothing worth retrying.
        if (!Uri.TryCreate(target, UriKind.Absolute, out _))
        {
            _hasPendingNavigateAfterAdapterCreated = false;
            return;
        }

        // The flag is cleared before the attempt and set again in catch, so a failed restore is
        // retried by the next adapter.
        _hasPendingNavigateAfterAdapterCreated = false;
        try
        {
            GalvaRiaWebCookieSync.WarmUpAsync(target);
            // The helper's native navigate is tried first; if it returns false, the view falls
            // back to setting Source. This path skips Navigate, so there is no session routing or
            // deferral check.
            if (GalvaRiaNativeWebViewHelper.Navigate(_webView, target))
            {
                _lastKnownUrl = target;
                LogHelper.Quote.LogInfo(
                    $"GalvaRiaBrowserView.RestoreAfterAdapter: scenario={_options.Scenario}, source={_options.Source}, action=native-navigate, reason={reason}");
                RaiseNavigationStateChanged();
                return;
            }

            LogHelper.Quote.LogWarn(
                $"GalvaRiaBrowserView.RestoreAfterAdapter: scenario={_options.Scenario}, source={_options.Source}, action=source-fallback, reason={reason}");
            GalvaRiaNativeWebViewHelper.SetSource(_webView, target);
            _lastKnownUrl = target;
            RaiseNavigationStateChanged();
        }
        catch (Exception ex)
        {
            _hasPendingNavigateAfterAdapterCreated = true;
            LogHelper.Quote.LogError(
                $"GalvaRiaBrowserView.RestoreAfterAdapter failed: scenario={_options.Scenario}, source={_options.Source}, reason={reason}, error={ex.Message}");
        }
    }

    /// <summary>
    /// 拦截 webview 的新窗口请求（如 target="_blank" 链接）：
    /// 发现页域名在当前视图内导航；社区页面转发给 GalvaRiaCommunityManager 弹出社区窗口；
    /// 其他地址交给系统浏览器打开
    /// </summary>
    private void OnWebViewNewWindowRequested(object? args)
    {
        string? url;
        try
        {
            url = GalvaRiaNativeWebViewHelper.ReadNewWindowRequestUrl(args);
            // Once the URL has been read, the request is marked handled before any check, so the
            // web view does not open a window of its own even when capture is off or the URL is
            // blank.
            GalvaRiaNativeWebViewHelper.SetEventArgsHandled(args, true);
            LogHelper.Quote.LogInfo(
                $"GalvaRiaBrowserView.NewWindowRequested intercepted, url={GalvaRiaWebLogSanitizer.SafeUrl(url)}");
            if (string.IsNullOrWhiteSpace(url) || !_options.CapturePopupWindows) return;

            // The order decides the target: discovery hosts load inline, community pages open a
            // community window, and any other URL goes to the system browser. The first two are
            // posted to the UI thread and run outside this native callback.
            if (ShouldHandleDiscoveryInline(_options, url))
            {
                Dispatcher.UIThread.Post(() =>
                {
                    try
                    {
                        Navigate(url);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Quote.LogError(
                            $"GalvaRiaBrowserView.NewWindowRequested: inline discovery navigate failed, url={GalvaRiaWebLogSanitizer.SafeUrl(url)}, error={ex.Message}");
                    }
                });
                return;
            }

            if (TryResolveCommunityWindowType(url, out var windowType))
            {
                var capturedType = windowType;
                Dispatcher.UIThread.Post(() =>
                {
                    try
                    {
                        GalvaRiaCommunityManager.Instance.ShowCommunity(this, null, url, capturedType);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Quote.LogError(
                            $"GalvaRiaBrowserView.NewWindowRequested: forward to community failed, url={GalvaRiaWebLogSanitizer.SafeUrl(url)}, type={capturedType}, error={ex.Message}");
                    }
                });
                return;
            }

            ExplorerHelper.OpenUrl(url);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError(
                $"GalvaRiaBrowserView.NewWindowRequested handler failed, error={ex.Message}");
        }
    }

    /// <summary>
    /// 导航即将开始时释放初始焦点抑制、失效旧页面脚本状态并记录日志
    /// </summary>
    private void OnWebViewNavigationStarted(object? sender, WebViewNavigationStartingEventArgs e)
    {
        try
        {
            // The first navigation ends the creation-time focus suppression. The old document's
            // script state is invalidated before the new one loads.
            ReleaseInitialNativeFocus("navigation-started");
            InvalidateDocumentScripts();
            // Cast to the base args type to reach Request. A null request skips the policy check.
            var navUrl = ((WebViewNavigationEventArgs)e).Request?.ToString();
            // A non-strict policy decides each navigation here; one it refuses may be handed to
            // the host's opener instead. Strict policies are enforced by the macOS guard.
            if (_options.NavigationPolicy is { IsStrict: false } navigationPolicy && navUrl is not null
                && !navigationPolicy.AllowNavigation(navUrl))
            {
                e.Cancel = true;
            }
            LogHelper.Quote.LogInfo(
                $"GalvaRiaBrowserView.NavigationStarted: url={GalvaRiaWebLogSanitizer.SafeUrl(navUrl)}, cancel={e.Cancel}");
            // Raised for cancelled navigations too, so toolbars re-read Back/Forward state.
            RaiseNavigationStateChanged();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError(
                $"GalvaRiaBrowserView.NavigationStarted log failed, error={ex.Message}");
        }
    }

    /// <summary>
    /// 登录弹窗场景下，创建期抑制 native WebView 抢焦点；适配器创建或导航开始后释放，再允许用户正常聚焦页面。
    /// </summary>
    private void SuppressInitialNativeFocusIfNeeded(GalvaRiaBrowserOptions options)
    {
        // Only the listed login scenarios take a suppression. Other scenarios leave the web view
        // focusable from the start.
        if (!IsInitialFocusSensitiveLoginScenario(options.Scenario))
        {
            return;
        }

        _initialNativeFocusSuppression = SuppressNativeFocus(InitialLoginPopupFocusSuppressionReason);
    }

    private static bool IsInitialFocusSensitiveLoginScenario(string scenario)
    {
        // Both names are compared case-insensitively.
        return string.Equals(scenario, "SmsLogin", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(scenario, "ScanLogin", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 社区、个股页等主窗口页面在宿主窗口失去激活后，抑制 Native WebView 在重新激活时立即抢焦点。
    /// 宿主恢复激活后释放该抑制。
    /// </summary>
    private bool ShouldGuardHostWindowReactivation()
    {
        // Matched either by scenario name or by bridge mode, so either option alone turns the
        // guard on.
        return string.Equals(_options.Scenario, "Community", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(_options.Scenario, "Basis", StringComparison.OrdinalIgnoreCase) ||
               _options.BridgeMode == GalvaRiaWebBridgeMode.Community ||
               _options.BridgeMode == GalvaRiaWebBridgeMode.Basis;
    }

    private void BindHostWindowActivation()
    {
        if (!ShouldGuardHostWindowReactivation())
        {
            return;
        }

        // When the top level is not a Window, it becomes null here and no activation events are
        // bound.
        var hostWindow = TopLevel.GetTopLevel(this) as Window;
        // The same window needs no rebinding. A different window is unbound first, so moving the
        // view moves the subscriptions.
        if (ReferenceEquals(_hostWindow, hostWindow))
        {
            return;
        }

        UnbindHostWindowActivation();
        _hostWindow = hostWindow;
        if (_hostWindow == null)
        {
            return;
        }

        _hostWindow.Activated += OnHostWindowActivated;
        _hostWindow.Deactivated += OnHostWindowDeactivated;
    }

    private void UnbindHostWindowActivation()
    {
        if (_hostWindow == null)
        {
            return;
        }

        _hostWindow.Activated -= OnHostWindowActivated;
        _hostWindow.Deactivated -= OnHostWindowDeactivated;
        _hostWindow = null;
    }

    private void OnHostWindowDeactivated(object? sender, EventArgs e)
    {
        // Skipped while the view is hidden, and when a suppression is already held, so each
        // inactive period holds at most one.
        if (!ShouldGuardHostWindowReactivation() ||
            !IsVisible ||
            _hostWindowInactiveFocusSuppression != null)
        {
            return;
        }

        _hostWindowInactiveFocusSuppression = SuppressNativeFocus(HostWindowReactivationFocusSuppressionReason);
    }

    private void OnHostWindowActivated(object? sender, EventArgs e)
    {
        if (!ShouldGuardHostWindowReactivation())
        {
            return;
        }

        // The version is bumped even when no suppression is held, so any earlier posted release
        // becomes stale.
        var activationVersion = ++_hostWindowActivationVersion;
        if (_hostWindowInactiveFocusSuppression == null)
        {
            return;
        }

        // The release is deferred to background priority so the window's own activation work runs
        // first. Example: activations v1 and v2 in quick succession; v1's callback sees version 2
        // and returns, and only v2 releases. The token's Dispose posts one more step before focus
        // returns.
        Dispatcher.UIThread.Post(
            () =>
            {
                if (activationVersion != _hostWindowActivationVersion)
                {
                    return;
                }

                ReleaseHostWindowInactiveFocusSuppression("host-window-activated");
            },
            DispatcherPriority.Background);
    }

    private void ReleaseHostWindowInactiveFocusSuppression(string reason)
    {
        var suppression = _hostWindowInactiveFocusSuppression;
        if (suppression == null)
        {
            return;
        }

        // The field is cleared before disposing, so a later deactivation can take a fresh
        // suppression and a second call does nothing.
        _hostWindowInactiveFocusSuppression = null;
        suppression.Dispose();
    }

    private static bool ShouldHandleDiscoveryInline(GalvaRiaBrowserOptions options, string url)
    {
        // Inline handling needs the Discovery bridge mode or the Discovery scenario; the host
        // check then decides.
        if (options.BridgeMode != GalvaRiaWebBridgeMode.Discovery &&
            !string.Equals(options.Scenario, "Discovery", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return GalvaRiaDiscoveryWebBridgeObject.IsDiscoveryHost(url);
    }

    /// <summary>
    /// 判断 URL 是否属于社区功能（社区域名或本地模拟服务器）
    /// 命中时返回 true 且 windowType 由 URL 路径决定（编辑器 / 图片预览 / 详情页）；
    /// 不命中时 windowType 保持 Details
    /// 路径需含 /community/pc/ 前缀，或以 /editor.html、/detail.html、/ucenter.html 结尾，或含图片预览标识
    /// </summary>
    private static bool TryResolveCommunityWindowType(string url, out GalvaRiaCommunityWindowType windowType)
    {
        // Details is the default even when the method returns false, as the out parameter must be
        // set.
        windowType = GalvaRiaCommunityWindowType.Details;

        // Strings that are not absolute URIs fall back to substring matching over the raw text.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return TryResolveCommunityWindowTypeByText(url, out windowType);
        }

        var host = uri.Host;
        var path = uri.AbsolutePath;

        // Only the community host or a loopback host qualifies. Any other host returns false
        // before the path is looked at.
        var communityHostMatched =
            host.Equals("community.example",    StringComparison.OrdinalIgnoreCase) ||
            host.Equals("localhost",            StringComparison.OrdinalIgnoreCase) ||
            host.Equals("127.0.0.1",            StringComparison.OrdinalIgnoreCase);
        if (!communityHostMatched) return false;

        // A path qualifies by the /community/pc/ segment, one of the three page names at the end,
        // or an image-preview marker anywhere in it.
        var pathMatched =
            path.IndexOf("/community/pc/",         StringComparison.OrdinalIgnoreCase) >= 0 ||
            path.EndsWith("/editor.html",          StringComparison.OrdinalIgnoreCase) ||
            path.EndsWith("/detail.html",          StringComparison.OrdinalIgnoreCase)  ||
            path.EndsWith("/ucenter.html",         StringComparison.OrdinalIgnoreCase)  ||
            path.IndexOf("imgPreview",             StringComparison.OrdinalIgnoreCase) >= 0 ||
            path.IndexOf("imagepreview",           StringComparison.OrdinalIgnoreCase) >= 0;
        if (!pathMatched) return false;

        windowType = ResolveCommunityWindowType(path);
        return true;
    }

    private static bool TryResolveCommunityWindowTypeByText(string url, out GalvaRiaCommunityWindowType windowType)
    {
        windowType = GalvaRiaCommunityWindowType.Details;

        // Both the page check and the host check are substring searches over the whole string. The
        // /community/pc/ segment is not accepted on this path.
        var pathMatched =
            url.IndexOf("editor.html", StringComparison.OrdinalIgnoreCase) >= 0 ||
            url.IndexOf("detail.html", StringComparison.OrdinalIgnoreCase) >= 0 ||
            url.IndexOf("ucenter.html", StringComparison.OrdinalIgnoreCase) >= 0 ||
            url.IndexOf("imgPreview", StringComparison.OrdinalIgnoreCase) >= 0 ||
            url.IndexOf("imagepreview", StringComparison.OrdinalIgnoreCase) >= 0;
        if (!pathMatched) return false;

        var hostMatched =
            url.IndexOf("community.example", StringComparison.OrdinalIgnoreCase) >= 0 ||
            url.IndexOf("localhost", StringComparison.OrdinalIgnoreCase) >= 0 ||
            url.IndexOf("127.0.0.1", StringComparison.OrdinalIgnoreCase) >= 0;
        if (!hostMatched) return false;

        windowType = ResolveCommunityWindowType(url);
        return true;
    }

    private static GalvaRiaCommunityWindowType ResolveCommunityWindowType(string text)
    {
        // Precedence is editor, then image preview, then details. Example: "/editor.html" with an
        // imgPreview marker still yields Post.
        if (text.IndexOf("editor.html", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return GalvaRiaCommunityWindowType.Post;
        }

        if (text.IndexOf("imgPreview", StringComparison.OrdinalIgnoreCase) >= 0 ||
            text.IndexOf("imagepreview", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return GalvaRiaCommunityWindowType.ImagePreview;
        }

        return GalvaRiaCommunityWindowType.Details;
    }

    private void RaiseNavigationStateChanged()
    {
        NavigationStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ReleaseInitialNativeFocus(string reason)
    {
        // One-shot: whichever of adapter creation, navigation start or detach runs first disposes
        // the token, and later calls find null.
        var suppression = _initialNativeFocusSuppression;
        if (suppression == null)
        {
            return;
        }

        _initialNativeFocusSuppression = null;
        suppression.Dispose();
    }

    private async void OnWebViewNavigationCompleted(object? sender, WebViewNavigationCompletedEventArgs e)
    {
        try
        {
            // A failed navigation leaves the document not ready, so theme pushes stay off until a
            // later success.
            if (e.IsSuccess == false)
            {
                InvalidateDocumentScripts();
                RaiseNavigationStateChanged();
                RaiseDocumentNavigationFailed();
                return;
            }

            var completedUrl = CurrentUrl;
            // Non-absolute URLs and about:blank do not overwrite the last known URL, so restores
            // go back to a real page.
            if (Uri.TryCreate(completedUrl, UriKind.Absolute, out _) &&
                !string.Equals(completedUrl, "about:blank", StringComparison.OrdinalIgnoreCase))
            {
                _lastKnownUrl = completedUrl!;
            }

            // Ready is marked before DocumentReady fires, so handlers can already push theme
            // scripts. Cookies are injected before the theme and page patches run.
            MarkDocumentReady();
            RaiseDocumentReady();

            await GalvaRiaWebCookieSync.InjectDocumentCookiesAsync(
                _webView,
                CurrentUrl,
                "navigation-completed");
            ApplyCurrentThemeToWeb("navigation-completed");
            await ApplyBridgelessPagePatchesAsync();

            RaiseNavigationStateChanged();
            NavigationCompleted?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // Catches failures from cookie injection, theme and patches alike. In that case
            // NavigationCompleted is not raised; only the state-change event is.
            LogHelper.Quote.LogError(
                $"GalvaRiaBrowserView.NavigationCompleted: cookie sync failed, url={GalvaRiaWebLogSanitizer.SafeUrl(CurrentUrl)}, error={ex.Message}");
            RaiseNavigationStateChanged();
        }
    }

    private void RaiseDocumentReady()
    {
        try
        {
            // Subscriber exceptions are logged and not rethrown, so the rest of the completion
            // sequence still runs.
            DocumentReady?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"GalvaRiaBrowserView.DocumentReady handler failed: {ex.Message}");
        }
    }

    private void InjectBridgelessDocumentStartScripts(IPlatformHandle? platformHandle)
    {
        var navigateUrl = ResolveInitialNavigateUrl();
        // Skipped without a native handle or without an absolute target URL. Each patch is matched
        // and injected on its own, so one failing patch does not block the others.
        if (platformHandle == null || Uri.TryCreate(navigateUrl, UriKind.Absolute, out var uri) == false)
        {
            return;
        }

        foreach (var patch in BridgelessPagePatches)
        {
            if (patch.Matches(uri) == false)
            {
                continue;
            }

            var script = patch.BuildDocumentStartScript();
            if (string.IsNullOrWhiteSpace(script))
            {
                continue;
            }

            try
            {
                var injected = GalvaRiaWebBridgeNativeInjector.TryInjectDocumentStartScript(
                    platformHandle,
                    script,
                    patch.Name,
                    true);
                LogHelper.Quote.LogInfo(
                    $"GalvaRiaBrowserView.PagePatch: patch={patch.Name}, earlyInjected={injected}, " +
                    $"url={GalvaRiaWebLogSanitizer.SafeUrl(navigateUrl)}");
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError(
                    $"GalvaRiaBrowserView.PagePatch: patch={patch.Name} early inject failed, " +
                    $"url={GalvaRiaWebLogSanitizer.SafeUrl(navigateUrl)}, error={ex.Message}");
            }
        }
    }

    private async Task ApplyBridgelessPagePatchesAsync()
    {
        // Patches are matched against the URL the web view reports after completion and run one
        // after another, each awaited.
        if (Uri.TryCreate(CurrentUrl, UriKind.Absolute, out var uri) == false)
        {
            return;
        }

        foreach (var patch in BridgelessPagePatches)
        {
            if (patch.Matches(uri) == false)
            {
                continue;
            }

            var script = patch.BuildNavigationCompletedScript();
            if (string.IsNullOrWhiteSpace(script))
            {
                continue;
            }

            try
            {
                await ExecuteScriptAsync(script, null, null);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError(
                    $"GalvaRiaBrowserView.PagePatch: patch={patch.Name} failed, " +
                    $"url={GalvaRiaWebLogSanitizer.SafeUrl(CurrentUrl)}, error={ex.Message}");
            }
        }
    }

    private void InvalidateDocumentScripts()
    {
        // An atomic increment, because queued theme syncs read the generation with Volatile.Read.
        Interlocked.Increment(ref _themeSyncGeneration);
        _isDocumentReadyForScript = false;
    }

    private void MarkDocumentReady()
    {
        if (_isDocumentReadyForScript)
        {
            return;
        }

        _isDocumentReadyForScript = true;
    }

    private void OnWebViewWebResourceRequested(object? sender, WebResourceRequestedEventArgs e)
    {
        try
        {
            // Cookies are applied per request. A failure is logged and the request goes ahead
            // without them.
            GalvaRiaWebCookieSync.TryApplyRequestCookies(e);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError(
                $"GalvaRiaBrowserView.WebResourceRequested: cookie sync failed, url={GalvaRiaWebLogSanitizer.SafeUrl(e.Request.Uri?.ToString())}, error={ex.Message}");
        }
    }

    private void OnWebViewEnvironmentRequested(object? sender, WebViewEnvironmentRequestedEventArgs e)
    {
        // The bridge session configures the environment first; the platform-specific settings
        // follow.
        _bridgeSession?.ConfigureEnvironment(e);

        if (e is WindowsWebView2EnvironmentRequestedEventArgs windowsArgs)
        {
            var dataRoot = GetWebViewDataRoot();
            try
            {
                // The data folder must exist. If creating it fails, the handler returns without
                // setting the folder, the DevTools switch or the DoH proxy.
                Directory.CreateDirectory(dataRoot);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"GalvaRiaBrowserView.WebViewEnvironment: failed to prepare DataRoot={dataRoot}, error={ex}");
                return;
            }

            windowsArgs.UserDataFolder = dataRoot;
            LogHelper.Quote.LogInfo("GalvaRiaBrowserView.WebView2Environment: UserDataFolder=" + dataRoot);
            if (_isDevToolsAutoOpenEnabled)
            {
                ApplyAdditionalArguments(windowsArgs, "--auto-open-devtools-for-tabs");
                LogHelper.Quote.LogInfo(
                    "GalvaRiaBrowserView.DevTools: platform=WindowsWebView2, requested=true, " +
                    $"mode=auto-open-devtools-for-tabs, scenario={_options.Scenario}, source={_options.Source}");
            }

            // Not awaited here. The method holds the environment deferral itself until its proxy
            // arguments are written.
            ConfigureWindowsDohEnvironmentAsync(windowsArgs);
        }
        else if (e is AppleWKWebViewEnvironmentRequestedEventArgs macArgs)
        {
            // false selects a persistent data store rather than an in-memory one. A strict
            // navigation policy gets its own in-memory store, which its navigation guard requires.
            macArgs.NonPersistentDataStore = _options.NavigationPolicy?.IsStrict == true;
            // Not awaited here. The DoH cache is restored under the environment deferral inside
            // the called method.
            DeferMacDohInitializationAsync(macArgs);
        }
    }

    /// <summary>
    /// 在 WKWebView 环境创建的延迟期间完成 DoH 缓存恢复。
    /// </summary>
    private async Task DeferMacDohInitializationAsync(AppleWKWebViewEnvironmentRequestedEventArgs args)
    {
        try
        {
            // The using scope keeps the deferral until InitializeAsync finishes, so WKWebView
            // environment creation waits for the DoH cache. The deferral is still released when
            // initialization throws.
            using var deferral = args.GetDeferral();
            if (_dohService != null)
            {
                await _dohService.InitializeAsync();
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[WebView.DoH] cache restore failed: {ex.Message}");
        }
    }

    private static string GetWebViewDataRoot()
    {
        return AppPaths.GetWebViewDataDir();
    }

    /// <summary>
    /// 在 WebView2 环境创建阶段配置进程级代理参数：DoH 本地代理端口可用时指向本地转发，
    /// 否则按用户代理设置使用系统代理或直连。
    /// </summary>
    private async Task ConfigureWindowsDohEnvironmentAsync(WindowsWebView2EnvironmentRequestedEventArgs args)
    {
        try
        {
            // The deferral spans both awaits, so WebView2 reads the arguments only after they are
            // appended.
            using var deferral = args.GetDeferral();
            if (_dohService != null)
            {
                await _dohService.InitializeAsync();
            }
            // Waits until the coordinator is ready before asking it which port the environment
            // should use.
            await GalvaRiaWebViewDohCoordinator.Ready;
            var proxyPort = GalvaRiaWebViewDohCoordinator.GetEnvironmentProxyPort(_dohService?.ProxyPort ?? 0);
            var userProxy = ProxyManager.Current;
            // A positive port sends traffic through the local loopback forwarder with QUIC
            // disabled. Otherwise System adds nothing and None adds --no-proxy-server. Any other
            // proxy type throws and is caught below, which leaves the Applied* values unchanged.
            args.AdditionalBrowserArguments = (args.AdditionalBrowserArguments ?? string.Empty) +
                (proxyPort > 0
                    ? $" --disable-quic --proxy-server=http://127.0.0.1:{proxyPort} --proxy-bypass-list=\"<-loopback>\""
                    : userProxy.Type switch
                    {
                        ProxyType.System => string.Empty,
                        // DoH 关闭且用户使用直连时显式清除 WebView2 自动代理发现。
                        ProxyType.None => " --no-proxy-server",
                        _ => throw new InvalidOperationException("WebView custom proxy forwarding is unavailable")
                    });
            // Recorded only after the arguments are written, so diagnostics reflect what the
            // environment actually received.
            AppliedDohProxyPort = proxyPort;
            AppliedUserProxyType = userProxy.Type;
            LogHelper.Quote.LogDebug(
                $"[WebView.DoH] event=environment.configured view={_dohLogId} platform=Windows proxyPort={proxyPort} " +
                $"targetProxyPort={_dohService?.ProxyPort ?? 0} emergency={_dohService?.IsEmergencyActive == true} " +
                $"userProxy={userProxy.Type} mode={(proxyPort > 0 ? "local_forwarder" : userProxy.Type == ProxyType.System ? "system_proxy" : "direct")} " +
                "await=adapter_created");
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[WebView.DoH] event=environment.failed view={_dohLogId} error={ex.GetType().Name}");
        }
    }

    internal int GetDohBrowserProcessId() =>
        GalvaRiaWebViewDohInterop.GetWindowsBrowserProcessId(_webView.TryGetPlatformHandle());

    internal void SuspendForDohRouteChange()
    {
        // Stops the current load, marks the adapter gone and flags the last known absolute URL for
        // restore. It then invalidates scripts and disposes the session.
        _webView.Stop();
        _hasNativeAdapterCreated = false;
        _hasPendingNavigateAfterAdapterCreated = Uri.TryCreate(_lastKnownUrl, UriKind.Absolute, out _);
        InvalidateDocumentScripts();
        _bridgeSession?.Dispose();
        _bridgeSession = null;
        // Removing the web view from the grid takes it out of the layout until
        // ResumeAfterDohRouteChange adds it back.
        Children.Remove(_webView);
    }

    internal void ResumeAfterDohRouteChange()
    {
        if (this.IsAttachedToVisualTree())
        {
            // The session is rebuilt without reinjection, and only while the view is attached.
            // When a new adapter is created, its handler replays the pending URL.
            EnsureBridgeSession(reinjectCurrentPage: false);
        }
        if (!Children.Contains(_webView)) Children.Add(_webView);
    }

    internal void ApplyDohProxyToLiveAdapter(int port, bool refresh = true)
    {
        // Without a live adapter there is nothing to reconfigure. Adapter creation applies the
        // current port itself on macOS.
        if (!_hasNativeAdapterCreated) return;

        try
        {
            // When the native apply returns false, a warning is logged and the previously recorded
            // port and proxy type are kept.
            if (!GalvaRiaWebViewDohInterop.ApplyMac(_webView.TryGetPlatformHandle(), port))
            {
                LogHelper.Quote.LogWarn(
                    $"[WebView.DoH] event=adapter.proxy_unavailable view={_dohLogId} platform=WKWebView targetProxyPort={port} macOS14OrLater={OperatingSystem.IsMacOSVersionAtLeast(14)}");
                return;
            }
            AppliedDohProxyPort = port;
            AppliedUserProxyType = ProxyManager.Current.Type;
            LogHelper.Quote.LogDebug(
                $"[WebView.DoH] event=adapter.proxy_applied view={_dohLogId} platform=WKWebView proxyPort={port} " +
                $"emergency={_dohService?.IsEmergencyActive == true} userProxy={ProxyManager.Current.Type} " +
                $"mode={(port > 0 ? "local_forwarder" : "system_network_settings")} refresh={refresh}");
            // The refresh reloads the page through the new route. Adapter creation passes refresh:
            // false because no page is loaded yet.
            if (refresh) _webView.Refresh();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError(
                $"[WebView.DoH] event=adapter.proxy_failed view={_dohLogId} platform=WKWebView targetProxyPort={port} error={ex.GetType().Name}");
        }
    }

    /// <summary>
    /// 通过反射按属性名探测可写的 AdditionalBrowserArguments 并追加参数，
    /// 失败时记 warning 不阻断窗口启动
    /// </summary>
    private static void ApplyAdditionalArguments(object windowsArgs, string addition)
    {
        try
        {
            var argsType = windowsArgs.GetType();
            // Prefers a string property directly on the args, and falls back to an
            // EnvironmentOptions object that carries the property.
            var envOptionsProp =
                argsType.GetProperty("AdditionalBrowserArguments") ??
                argsType.GetProperty("EnvironmentOptions");
            if (envOptionsProp is null)
            {
                LogHelper.Quote.LogWarn(
                    "GalvaRiaBrowserView.Proxy: cannot locate AdditionalBrowserArguments on " + argsType.FullName + "; webview proxy skipped.");
                return;
            }

            // 参数属性直接位于事件参数上时，直接追加
            if (envOptionsProp.Name == "AdditionalBrowserArguments" &&
                envOptionsProp.PropertyType == typeof(string))
            {
                var current = envOptionsProp.GetValue(windowsArgs) as string;
                // Joined with a single space. Example: current "--a" plus "--b" gives "--a --b";
                // an empty current gives just "--b".
                var combined = string.IsNullOrEmpty(current) ? addition : current + " " + addition;
                envOptionsProp.SetValue(windowsArgs, combined);
                LogHelper.Quote.LogDebug("GalvaRiaBrowserView.Proxy arguments applied.");
                return;
            }

            // 退而求其次：从中获取 EnvironmentOptions，再为可写属性置值。
            // 任一步为空即降级 warning
            var inner = envOptionsProp.GetValue(windowsArgs);
            // A null options object is created when its declared type is concrete. An interface
            // type cannot be created, so the method logs and skips.
            if (inner is null && envOptionsProp.PropertyType is { } t && !t.IsInterface)
            {
                inner = Activator.CreateInstance(t);
            }

            if (inner is null)
            {
                LogHelper.Quote.LogWarn("GalvaRiaBrowserView.Proxy: EnvironmentOptions instance unavailable; skipped.");
                return;
            }

            var writable = inner.GetType().GetProperty("AdditionalBrowserArguments");
            if (writable is null)
            {
                LogHelper.Quote.LogWarn("GalvaRiaBrowserView.Proxy: EnvironmentOptions has no AdditionalBrowserArguments; skipped.");
                return;
            }

            var currentInner     = writable.GetValue(inner) as string;
            var combinedInner    = string.IsNullOrEmpty(currentInner) ? addition : currentInner + " " + addition;
            writable.SetValue(inner, combinedInner);
            // The modified options object is written back to the args, in case the getter did not
            // return the live instance.
            envOptionsProp.SetValue(windowsArgs, inner);
            LogHelper.Quote.LogDebug("GalvaRiaBrowserView.Proxy arguments applied via EnvironmentOptions.");
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError("GalvaRiaBrowserView.Proxy reflection failed: " + ex.Message);
        }
    }

    /// <summary>
    /// One-shot token returned by SuppressNativeFocus. Disposing it gives back exactly one count.
    /// </summary>
    private sealed class NativeFocusSuppression : IDisposable
    {
        private readonly GalvaRiaBrowserView _owner;
        private readonly string _reason;
        private bool _disposed;

        public NativeFocusSuppression(GalvaRiaBrowserView owner, string reason)
        {
            _owner = owner;
            _reason = reason;
        }

        public void Dispose()
        {
            // A second Dispose does nothing, so one token can never decrement the count twice.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // The release is posted at background priority, so focus returns slightly after
            // Dispose rather than inside it.
            Dispatcher.UIThread.Post(
                () => _owner.ReleaseNativeFocus(_reason),
                DispatcherPriority.Background);
        }
    }
}

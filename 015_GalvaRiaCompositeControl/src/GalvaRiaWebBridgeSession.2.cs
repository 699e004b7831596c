/*
 * Connects a native web view to a scenario-specific bridge object, so that page scripts can call
 * host handlers through posted JSON messages and receive replies through injected script. The
 * session subscribes to the view's adapter, navigation and message events. It injects the bridge
 * script early through the native injector and again after each successful navigation, depending
 * on whether the current URL is allowed. Incoming messages are parsed into requests and either
 * dispatched to the bridge object, with optional diagnostics tracing, or matched to pending manual
 * debug invocations. The debug invocations share a token-keyed waiter dictionary with the message
 * handler and with Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl;

internal sealed class GalvaRiaWebBridgeSession : IDisposable
{
    /// <summary>
    /// Method name reserved for completion messages posted back by the script that
    /// InvokeForDebugAsync builds. OnWebMessageReceived routes it to CompleteDebugInvocation before
    /// any allow check, and the match is case-sensitive.
    /// </summary>
    const string DebugInvocationCompletedMethod = "GalvaRia.debugInvocationCompleted";

    /// <summary>
    /// Web defaults give camelCase naming and case-insensitive property matching, and are used both
    /// to read requests and to write responses and debug literals.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

    readonly NativeWebView _webView;
    readonly GalvaRiaWebBridgeContext _context;
    readonly CalreVioWebBridgeObject _bridgeObject;
    readonly GalvaRiaWebBridgeDiagnosticsSession _diagnostics;
    /// <summary>
    /// Pending manual debug calls keyed by a 32-hex-digit token. Entries are added by
    /// InvokeForDebugAsync, completed by CompleteDebugInvocation or Dispose, and removed in
    /// InvokeForDebugAsync's finally block.
    /// </summary>
    readonly ConcurrentDictionary<string, GalvaRiaWebBridgeDebugInvocationWaiter> _debugInvocationWaiters =
        new ConcurrentDictionary<string, GalvaRiaWebBridgeDebugInvocationWaiter>(StringComparer.Ordinal);
    bool _disposed;

    /// <summary>
    /// Private so that sessions come only from CreateIfEnabled, which guarantees a non-null bridge
    /// object. The event subscriptions made here are undone in Dispose.
    /// </summary>
    GalvaRiaWebBridgeSession(
        NativeWebView webView,
        Control owner,
        GalvaRiaBrowserOptions options,
        CalreVioWebBridgeObject bridgeObject)
    {
        _webView = webView;
        _context = new GalvaRiaWebBridgeContext(webView, owner, options);
        _bridgeObject = bridgeObject;
        // Diagnostics exist only when debug options are set, so every later use goes through
        // null-conditional calls.
        _diagnostics = options.DebugOptions == null ? null : new GalvaRiaWebBridgeDiagnosticsSession(_context, _bridgeObject, options.DebugOptions);
        _webView.WebMessageReceived += OnWebMessageReceived;
        _webView.NavigationCompleted += OnNavigationCompleted;
        _webView.AdapterCreated += OnAdapterCreated;

        LogHelper.Quote.LogInfo(
            $"GalvaRiaWebBridge.SessionCreated: bridge={_bridgeObject.Name}, " +
            $"scenario={options.Scenario}, url={GalvaRiaWebLogSanitizer.SafeUrl(options.Url)}, " +
            $"assembly={typeof(GalvaRiaWebBridgeSession).Assembly.GetName().Version}");
    }

    /// <summary>
    /// Returns null when the registry yields nothing for the options or its factory returns no
    /// bridge object, so callers must treat null as "bridge disabled for this view".
    /// </summary>
    public static GalvaRiaWebBridgeSession CreateIfEnabled(
        NativeWebView webView,
        Control owner,
        GalvaRiaBrowserOptions options)
    {
        var bridgeObject = GalvaRiaWebBridgeScenarioRegistry.CreateBridgeObject(options)?.CreateBridgeObject();
        return bridgeObject == null
            ? null
            : new GalvaRiaWebBridgeSession(webView, owner, options, bridgeObject);
    }

    /// <summary>
    /// Lets the bridge object adjust the web view environment before it is created, and logs which
    /// argument type was passed.
    /// </summary>
    public void ConfigureEnvironment(WebViewEnvironmentRequestedEventArgs args)
    {
        LogHelper.Quote.LogInfo(
            $"GalvaRiaWebBridge.Environment: bridge={_bridgeObject.Name}, args={args.GetType().Name}");
        _bridgeObject.ConfigureEnvironment(args);
    }

    /// <summary>
    /// Safe to call more than once because of the disposed flag. Handlers are detached first, so no
    /// message can reach a half-disposed session.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _webView.WebMessageReceived -= OnWebMessageReceived;
        _webView.NavigationCompleted -= OnNavigationCompleted;
        _webView.AdapterCreated -= OnAdapterCreated;

        _diagnostics?.Dispose();
        if (_bridgeObject is IDisposable disposable)
        {
            disposable.Dispose();
        }
        // Completes every pending debug call with a session_disposed result, so awaiting
        // InvokeForDebugAsync callers return at once instead of running to the slow threshold.
        foreach (var waiter in _debugInvocationWaiters.Values)
        {
            waiter.Completion.TrySetResult(new GalvaRiaWebBridgeDebugInvocationResult(
                GalvaRiaWebBridgeTraceStatus.TransportUnavailable,
                string.Empty,
                "session_disposed",
                "Bridge 调试会话已释放。",
                0,
                GalvaRiaWebBridgeEmptyKind.None));
        }
        // Waiters are already completed. Their own finally blocks later call TryRemove on the
        // emptied dictionary, which simply finds nothing.
        _debugInvocationWaiters.Clear();

        LogHelper.Quote.LogInfo(
            $"GalvaRiaWebBridge.SessionDisposed: bridge={_bridgeObject.Name}, url={GalvaRiaWebLogSanitizer.SafeUrl(_context.CurrentUrl)}");
    }

    /// <summary>
    /// Lets owners rerun the same injection logic used after navigation, with their own reason
    /// string for the log.
    /// </summary>
    internal Task RebindCurrentPageAsync(string reason)
    {
        return ReinjectCurrentPageAsync(reason);
    }

    /// <summary>
    /// Fires when the platform adapter exists, before any page loads, so the bridge script can be
    /// registered to run at document start.
    /// </summary>
    void OnAdapterCreated(object sender, WebViewAdapterEventArgs e)
    {
        try
        {
            var script = _bridgeObject.BuildDocumentStartScript();
            var handle = e.TryGetPlatformHandle();
            // runImmediately also runs the script in the current document. The returned flag is
            // only logged, because navigation-completed reinjection covers pages where this early
            // path fails.
            var injected = GalvaRiaWebBridgeNativeInjector.TryInjectDocumentStartScript(
                handle,
                script,
                _bridgeObject.Name,
                runImmediately: true);
            LogHelper.Quote.LogInfo(
                $"GalvaRiaWebBridge.AdapterCreated: bridge={_bridgeObject.Name}, " +
                $"handle={handle?.GetType().FullName ?? "null"}, " +
                $"earlyInjected={injected}");
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, so a failed early injection never breaks adapter
            // creation.
            LogHelper.Quote.LogError(
                $"GalvaRiaWebBridge.AdapterCreated failed: bridge={_bridgeObject.Name}, error={ex}");
        }
    }

    /// <summary>
    /// async void event handler: every exception must be caught here, since nothing awaits it.
    /// </summary>
    async void OnNavigationCompleted(object sender, WebViewNavigationCompletedEventArgs e)
    {
        try
        {
            LogHelper.Quote.LogInfo(
                $"GalvaRiaWebBridge.NavigationCompleted: bridge={_bridgeObject.Name}, " +
                $"isSuccess={e.IsSuccess}, url={GalvaRiaWebLogSanitizer.SafeUrl(_context.CurrentUrl)}");
            // Failed navigations get no reinjection; the bridge stays as the previous page left
            // it.
            if (!e.IsSuccess)
            {
                return;
            }

            await ReinjectCurrentPageAsync("navigation-completed");
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError(
                $"GalvaRiaWebBridge.NavigationCompleted failed: bridge={_bridgeObject.Name}, error={ex}");
        }
    }

    /// <summary>
    /// async void as well, so JSON errors and handler failures are logged here rather than escaping
    /// to the UI thread.
    /// </summary>
    async void OnWebMessageReceived(object sender, WebMessageReceivedEventArgs e)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(e.Body))
            {
                LogHelper.Quote.LogWarn(
                    $"GalvaRiaWebBridge.MessageIgnored: bridge={_bridgeObject.Name}, reason=empty-body");
                return;
            }

            // Throws JsonException on malformed bodies, which the first catch reports by message
            // only.
            var request = JsonHelper.DeserializeObjectByString<GalvaRiaWebBridgeRequest>(e.Body, JsonOptions);
            // Without an id no reply could be correlated, and without a method nothing could be
            // dispatched, so such messages are dropped without a response.
            if (request == null ||
                string.IsNullOrWhiteSpace(request.Id) ||
                string.IsNullOrWhiteSpace(request.Method))
            {
                LogHelper.Quote.LogWarn(
                    $"GalvaRiaWebBridge.MessageInvalid: bridge={_bridgeObject.Name}, " +
                    $"hasId={!string.IsNullOrWhiteSpace(request?.Id)}, " +
                    $"method={GalvaRiaWebBridgeTraceSanitizer.SanitizeText(request?.Method)}");
                return;
            }

            // Debug completions are consumed here and never reach DispatchAsync, so they get no
            // reply and no trace.
            if (string.Equals(request.Method, DebugInvocationCompletedMethod, StringComparison.Ordinal))
            {
                CompleteDebugInvocation(request);
                return;
            }

            await DispatchAsync(request);
        }
        catch (JsonException exception)
        {
            LogHelper.Quote.LogError(
                $"GalvaRiaWebBridge.MessageJsonError: bridge={_bridgeObject.Name}, error={exception.Message}");
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError(
                $"GalvaRiaWebBridge.WebMessageReceived failed: bridge={_bridgeObject.Name}, error={ex}");
        }
    }

    /// <summary>
    /// Times the request, traces it as Pending, lets the diagnostics watch for slowness, applies
    /// the URL allow check, calls the bridge object and replies with success or an error code.
    /// Diagnostic-log requests are handled without any trace or reply.
    /// </summary>
    async Task DispatchAsync(GalvaRiaWebBridgeRequest request)
    {
        var startedAt = DateTimeOffset.UtcNow;
        var stopwatch = Stopwatch.StartNew();
        // Shared with the slow-observer lambda through Interlocked and Volatile, so the observer
        // sees completion set on another thread; 1 means a final status has been reached.
        var completed = 0;
        var isDiagnosticLog = IsDiagnosticLogRequest(request);
        // A slow observer runs only when diagnostics exist and the request is not a diagnostic
        // log.
        var slowObservationCancellation = _diagnostics == null || isDiagnosticLog ? null : new CancellationTokenSource();
        if (!isDiagnosticLog)
        {
            _diagnostics?.TraceRequest(request, startedAt, GalvaRiaWebBridgeTraceStatus.Pending);
        }

        if (slowObservationCancellation != null)
        {
            // Deliberately not awaited: the observer runs beside the handler and is stopped
            // through the cancellation token once the request ends.
            _ = _diagnostics.TraceSlowIfNeededAsync(
                request,
                startedAt,
                stopwatch,
                () => Volatile.Read(ref completed) != 0,
                slowObservationCancellation.Token);
        }

        // Requests named GalvaRia.diagnosticLog skip this check, so the probe injected on
        // non-allowed Login pages can still reach the handler.
        if (!IsBridgeAllowedForCurrentUrl() && !isDiagnosticLog)
        {
            // Denied requests are logged, their slow observer is stopped, they are traced as
            // Denied and the page receives a bridge_not_allowed error.
            LogHelper.Quote.LogWarn(
                $"GalvaRiaWebBridge.RequestDenied: bridge={_bridgeObject.Name}, " +
                $"method={request.Method}, url={GalvaRiaWebLogSanitizer.SafeUrl(_context.CurrentUrl)}");
            Interlocked.Exchange(ref completed, 1);
            // Cancelled and disposed here because this path returns before the finally block
            // below.
            slowObservationCancellation?.Cancel();
            slowObservationCancellation?.Dispose();
            _diagnostics?.TraceRequest(
                request,
                startedAt,
                GalvaRiaWebBridgeTraceStatus.Denied,
                null,
                "bridge_not_allowed",
                "当前页面不允许调用客户端桥接接口。",
                stopwatch.ElapsedMilliseconds);
            await SendErrorAsync(request.Id, "当前页面不允许调用客户端桥接接口。", "bridge_not_allowed");
            return;
        }

        try
        {
            try
            {
                // Handlers signal outcomes by exception type: NotSupportedException,
                // TimeoutException and any other exception each map to their own error code below.
                var result = await _bridgeObject.HandleAsync(request, _context);
                Interlocked.Exchange(ref completed, 1);
                // A result the sanitizer considers empty is traced as NoResult, but it is still
                // sent to the page as a successful reply.
                var status = GalvaRiaWebBridgeTraceSanitizer.IsEmptyResult(result)
                    ? GalvaRiaWebBridgeTraceStatus.NoResult
                    : GalvaRiaWebBridgeTraceStatus.Success;
                if (!isDiagnosticLog)
                {
                    _diagnostics?.TraceRequest(
                        request,
                        startedAt,
                        status,
                        result,
                        string.Empty,
                        string.Empty,
                        stopwatch.ElapsedMilliseconds);
                }
                // Diagnostic-log requests get no reply, since the probe that posts them does not
                // wait for one.
                if (!isDiagnosticLog)
                {
                    await SendSuccessAsync(request.Id, result);
                }
            }
            catch (NotSupportedException exception)
            {
                Interlocked.Exchange(ref completed, 1);
                if (!isDiagnosticLog)
                {
                    _diagnostics?.TraceRequest(
                        request,
                        startedAt,
                        GalvaRiaWebBridgeTraceStatus.Unsupported,
                        null,
                        "method_not_supported",
                        exception.Message,
                        stopwatch.ElapsedMilliseconds);
                }
                // Logged even for diagnostic-log requests, unlike the trace and the reply.
                LogHelper.Quote.LogWarn(
                    $"GalvaRiaWebBridge.MethodUnsupported: bridge={_bridgeObject.Name}, " +
                    $"id={request.Id}, method={request.Method}");
                if (!isDiagnosticLog)
                {
                    await SendErrorAsync(request.Id, exception.Message, "method_not_supported");
                }
            }
            catch (TimeoutException exception)
            {
                Interlocked.Exchange(ref completed, 1);
                if (!isDiagnosticLog)
                {
                    _diagnostics?.TraceRequest(
                        request,
                        startedAt,
                        GalvaRiaWebBridgeTraceStatus.Timeout,
                        null,
                        "timeout",
                        exception.Message,
                        stopwatch.ElapsedMilliseconds);
                }
                LogHelper.Quote.LogError(
                    $"GalvaRiaWebBridge.ResponseTimeout: bridge={_bridgeObject.Name}, " +
                    $"id={request.Id}, method={request.Method}, error={exception}");
                if (!isDiagnosticLog)
                {
                    await SendErrorAsync(request.Id, exception.Message, "timeout");
                }
            }
            catch (Exception exception)
            {
                Interlocked.Exchange(ref completed, 1);
                if (!isDiagnosticLog)
                {
                    _diagnostics?.TraceRequest(
                        request,
                        startedAt,
                        GalvaRiaWebBridgeTraceStatus.Error,
                        null,
                        "handler_error",
                        exception.Message,
                        stopwatch.ElapsedMilliseconds);
                }
                LogHelper.Quote.LogError(
                    $"GalvaRiaWebBridge.ResponseError: bridge={_bridgeObject.Name}, " +
                    $"id={request.Id}, method={request.Method}, error={exception}");
                if (!isDiagnosticLog)
                {
                    await SendErrorAsync(request.Id, exception.Message, "handler_error");
                }
            }
        }
        finally
        {
            // Stops the slow observer on every exit path from the handler call, including when
            // sending the reply throws.
            slowObservationCancellation?.Cancel();
            slowObservationCancellation?.Dispose();
        }
    }

    /// <summary>
    /// Case-insensitive, unlike the debug completion method check, so "galvaria.DIAGNOSTICLOG" also
    /// skips the allow check, tracing and reply.
    /// </summary>
    static bool IsDiagnosticLogRequest(GalvaRiaWebBridgeRequest request)
    {
        return string.Equals(
            request.Method,
            "GalvaRia.diagnosticLog",
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A missing, relative or unparsable current URL always denies. Otherwise the diagnostics
    /// session's answer, when one exists, is used in place of the bridge object's IsAllowed.
    /// </summary>
    bool IsBridgeAllowedForCurrentUrl()
    {
        if (!Uri.TryCreate(_context.CurrentUrl, UriKind.Absolute, out var currentUri))
        {
            return false;
        }

        return _diagnostics?.IsCurrentSourceAllowed()
            ?? _bridgeObject.IsAllowed(currentUri);
    }

    async Task InjectBridgeScriptAsync(string reason)
    {
        // Uses the same script as document-start injection, so a page reached without early
        // injection still gets the bridge.
        await _webView.InvokeScript(_bridgeObject.BuildDocumentStartScript());
        LogHelper.Quote.LogInfo(
            $"GalvaRiaWebBridge.ScriptInjected: bridge={_bridgeObject.Name}, " +
            $"reason={reason}, url={GalvaRiaWebLogSanitizer.SafeUrl(_context.CurrentUrl)}");
    }

    /// <summary>
    /// Has three outcomes. On an allowed page it injects the bridge script and then the
    /// navigation-completed script. On a denied page with a bridge named Login, compared
    /// case-insensitively, it injects the bridge script and then the diagnostic probe. Otherwise it
    /// injects nothing.
    /// </summary>
    async Task ReinjectCurrentPageAsync(string reason)
    {
        var isAllowed = IsBridgeAllowedForCurrentUrl();
        var shouldInjectThirdPartyDiagnostics = !isAllowed &&
                                                string.Equals(_bridgeObject.Name, "Login", StringComparison.OrdinalIgnoreCase);
        if (!isAllowed && !shouldInjectThirdPartyDiagnostics)
        {
            return;
        }

        // For example, the reason "navigation-completed" is logged as
        // "navigation-completed-third-party" on a denied Login page.
        var effectiveReason = shouldInjectThirdPartyDiagnostics
            ? reason + "-third-party"
            : reason;
        // Runs before the probe so the probe can report whether window.__galvariaBridge and its
        // call function now exist.
        await InjectBridgeScriptAsync(effectiveReason);
        if (shouldInjectThirdPartyDiagnostics)
        {
            await InjectThirdPartyDiagnosticProbeAsync();
        }
        if (isAllowed)
        {
            await InjectNavigationCompletedScriptAsync();
        }
    }

    async Task InjectThirdPartyDiagnosticProbeAsync()
    {
        // Posts an GalvaRia.diagnosticLog request, which DispatchAsync lets through on non-allowed
        // pages. Posters are tried in order and the first one found is used. All errors are
        // swallowed inside the page.
        const string diagnosticScript = """
(function () {
  try {
    var state = {
      href: (function () { try { return location.origin + location.pathname; } catch (e) { return ''; } })(),
      readyState: (function () { try { return document.readyState || ''; } catch (e) { return ''; } })(),
      hasBridge: !!window.__galvariaBridge,
      bridgeCall: typeof (window.__galvariaBridge && window.__galvariaBridge.call),
      jsDiagnosticsVersion: (function () { try { return window.__galvariaLoginJsDiagnosticsVersion || ''; } catch (e) { return ''; } })(),
      hasNativePoster: !!window.__galvariaNativePostMessage,
      cefQuery: typeof window.cefQuery,
      apiUse: typeof (window.API && window.API.use),
      utilGetHxProduct: typeof (window.Util && window.Util.getHxProduct),
      utilGetHxVer: typeof (window.Util && window.Util.getHxVer),
      quoteClose: typeof (window.Quote && window.Quote.closeThirdLoginDlg)
    };
    var payload = JSON.stringify({
      id: 'galvaria_probe_' + Date.now(),
      method: 'GalvaRia.diagnosticLog',
      params: {
        kind: 'login-native-probe',
        stage: 'post-third-party-inject',
        url: state.href,
        message: JSON.stringify(state)
      }
    });
    if (window.__galvariaNativePostMessage) {
      window.__galvariaNativePostMessage(payload);
      return;
    }
    if (window.chrome && window.chrome.webview && typeof window.chrome.webview.postMessage === 'function') {
      window.chrome.webview.postMessage(payload);
      return;
    }
    if (window.webkit && window.webkit.messageHandlers) {
      if (window.webkit.messageHandlers.galvariaBridge) {
        window.webkit.messageHandlers.galvariaBridge.postMessage(payload);
        return;
      }
      if (window.webkit.messageHandlers.postAvWebViewMessage) {
        window.webkit.messageHandlers.postAvWebViewMessage.postMessage(payload);
      }
    }
  } catch (error) {
  }
})();
""";

        await _webView.InvokeScript(diagnosticScript);
        LogHelper.Quote.LogInfo(
            $"GalvaRiaWebBridge.ProbeInjected: bridge={_bridgeObject.Name}, " +
            $"url={GalvaRiaWebLogSanitizer.SafeUrl(_context.CurrentUrl)}");
    }

    /// <summary>
    /// The bridge object may return nothing, and in that case no script runs and nothing is logged.
    /// </summary>
    async Task InjectNavigationCompletedScriptAsync()
    {
        var script = await _bridgeObject.BuildNavigationCompletedScriptAsync(_context);
        if (string.IsNullOrWhiteSpace(script))
        {
            return;
        }

        await _webView.InvokeScript(script);
        LogHelper.Quote.LogInfo(
            $"GalvaRiaWebBridge.ScriptInjected: bridge={_bridgeObject.Name}, " +
            $"reason=navigation-completed-runtime, url={GalvaRiaWebLogSanitizer.SafeUrl(_context.CurrentUrl)}");
    }

    /// <summary>
    /// Sends ok=true with the handler result; error fields stay null.
    /// </summary>
    async Task SendSuccessAsync(string id, object result)
    {
        var response = new GalvaRiaWebBridgeResponse
        {
            Id = id,
            Ok = true,
            Result = result
        };

        await SendResponseAsync(response);
    }

    /// <summary>
    /// Sends ok=false; the request id lets the page settle the matching pending call.
    /// </summary>
    async Task SendErrorAsync(string id, string error, string errorCode)
    {
        var response = new GalvaRiaWebBridgeResponse
        {
            Id = id,
            Ok = false,
            Error = error,
            ErrorCode = errorCode
        };

        await SendResponseAsync(response);
    }

    async Task SendResponseAsync(GalvaRiaWebBridgeResponse response)
    {
        // Result is typed object, so the serializer writes the handler result's runtime shape.
        var json = JsonHelper.SerializeObjectByModel(response, JsonOptions);
        // If the page has no window.__galvariaBridge, the response is dropped without error. The
        // JSON text is embedded as a JavaScript object literal, not as a string.
        await _webView.InvokeScript($"window.__galvariaBridge && window.__galvariaBridge.receive({json});");
    }

    /// <summary>
    /// Sends one bridge call from the page side, as the page's own code would, and waits for the
    /// completion message the injected script posts back. The wait is limited to the diagnostics
    /// slow threshold. Validation failures return results with Error or TransportUnavailable status
    /// instead of throwing.
    /// </summary>
    internal async Task<GalvaRiaWebBridgeDebugInvocationResult> InvokeForDebugAsync(
        string method,
        string parametersJson)
    {
        if (_context.Options.DebugOptions == null)
        {
            return new GalvaRiaWebBridgeDebugInvocationResult(
                GalvaRiaWebBridgeTraceStatus.TransportUnavailable,
                string.Empty,
                "debug_not_enabled",
                "当前 WebView 未启用协议调试。",
                0,
                GalvaRiaWebBridgeEmptyKind.None);
        }

        if (string.IsNullOrWhiteSpace(method))
        {
            return new GalvaRiaWebBridgeDebugInvocationResult(
                GalvaRiaWebBridgeTraceStatus.Error,
                string.Empty,
                "method_required",
                "请输入协议方法名。",
                0,
                GalvaRiaWebBridgeEmptyKind.None);
        }

        // A blank argument becomes the literal null. Anything else must parse as JSON, because the
        // text is spliced directly into the script as a JavaScript expression.
        var normalizedParams = string.IsNullOrWhiteSpace(parametersJson) ? "null" : parametersJson.Trim();
        try
        {
            using var _ = JsonHelper.ParseDocument(normalizedParams);
        }
        catch (JsonException exception)
        {
            LogHelper.Quote.LogWarn(
                $"GalvaRiaWebBridge.DebugInvocation invalid JSON: line={exception.LineNumber}, byte={exception.BytePositionInLine}");
            return new GalvaRiaWebBridgeDebugInvocationResult(
                GalvaRiaWebBridgeTraceStatus.Error,
                string.Empty,
                "invalid_json",
                "参数不是合法 JSON，请检查格式。",
                0,
                GalvaRiaWebBridgeEmptyKind.None);
        }

        // The "N" format gives 32 hex digits with no dashes, so the token is safe inside the JSON
        // string literal and the message id.
        var token = Guid.NewGuid().ToString("N");
        var waiter = new GalvaRiaWebBridgeDebugInvocationWaiter(DateTimeOffset.UtcNow);
        // A collision is practically impossible with a new GUID, but it would return
        // debug_token_conflict instead of overwriting another waiter.
        if (!_debugInvocationWaiters.TryAdd(token, waiter))
        {
            return new GalvaRiaWebBridgeDebugInvocationResult(
                GalvaRiaWebBridgeTraceStatus.Error,
                string.Empty,
                "debug_token_conflict",
                "无法创建手动调用标识。",
                0,
                GalvaRiaWebBridgeEmptyKind.None);
        }

        var tokenJson = JsonHelper.SerializeObjectByModel(token, JsonOptions);
        // Serializing gives a quoted, escaped literal, for example " ping " becomes "ping" in
        // quotes, so the method name cannot break out of the script.
        var methodJson = JsonHelper.SerializeObjectByModel(method.Trim(), JsonOptions);
        // The script reports every outcome, whether a missing bridge, a thrown call, a rejected
        // promise or a result, through postCompletion with the token. An undefined result is sent
        // as null, and a rejection without a code becomes handler_error.
        var script = $$"""
(function () {
  var token = {{tokenJson}};
  function postCompletion(payload) {
    var body = JSON.stringify({ id: 'galvaria_debug_' + token, method: '{{DebugInvocationCompletedMethod}}', params: payload });
    try {
      if (window.__galvariaBridge && typeof window.__galvariaBridge.__nativePoster === 'function') {
        window.__galvariaBridge.__nativePoster(body); return;
      }
      if (window.chrome && window.chrome.webview && typeof window.chrome.webview.postMessage === 'function') {
        window.chrome.webview.postMessage(body); return;
      }
      if (window.webkit && window.webkit.messageHandlers && window.webkit.messageHandlers.galvariaBridge) {
        window.webkit.messageHandlers.galvariaBridge.postMessage(body);
      }
    } catch (postError) {}
  }
  try {
    if (!window.__galvariaBridge || typeof window.__galvariaBridge.call !== 'function') {
      postCompletion({ token: token, ok: false, errorCode: 'transport_unavailable', error: 'window.__galvariaBridge.call 不可用。' });
      return;
    }
    Promise.resolve(window.__galvariaBridge.call({{methodJson}}, {{normalizedParams}}))
      .then(function (result) {
        postCompletion({ token: token, ok: true, result: result === undefined ? null : result });
      })
      .catch(function (error) {
        postCompletion({ token: token, ok: false, errorCode: error && error.code ? String(error.code) : 'handler_error', error: error && error.message ? error.message : String(error) });
      });
  } catch (error) {
    postCompletion({ token: token, ok: false, errorCode: 'transport_unavailable', error: error && error.message ? error.message : String(error) });
  }
})();
""";

        try
        {
            await _webView.InvokeScript(script);
            // WaitAsync throws TimeoutException after the threshold even though the page call may
            // still finish; a late completion then finds no waiter and is ignored.
            return await waiter.Completion.Task.WaitAsync(_context.Options.DebugOptions.EffectiveSlowThreshold);
        }
        catch (TimeoutException)
        {
            return new GalvaRiaWebBridgeDebugInvocationResult(
                GalvaRiaWebBridgeTraceStatus.Slow,
                string.Empty,
                "slow_threshold_exceeded",
                "手动协议调用超过诊断慢阈值；真实业务任务仍在继续。",
                (long)(DateTimeOffset.UtcNow - waiter.StartedAt).TotalMilliseconds,
                GalvaRiaWebBridgeEmptyKind.None);
        }
        catch (Exception exception)
        {
            // Covers script invocation failures; the message is sanitized before it is returned.
            return new GalvaRiaWebBridgeDebugInvocationResult(
                GalvaRiaWebBridgeTraceStatus.TransportUnavailable,
                string.Empty,
                "transport_unavailable",
                GalvaRiaWebBridgeTraceSanitizer.SanitizeText(exception.Message),
                (long)(DateTimeOffset.UtcNow - waiter.StartedAt).TotalMilliseconds,
                GalvaRiaWebBridgeEmptyKind.None);
        }
        finally
        {
            // Always removes the waiter, so each token is used at most once and the dictionary
            // does not grow.
            _debugInvocationWaiters.TryRemove(token, out _);
        }
    }

    /// <summary>
    /// Forwards host-to-page pushes to diagnostics only; without debug options nothing is recorded.
    /// </summary>
    internal void TraceClientPush(string method, object payload)
    {
        _diagnostics?.TraceClientPush(method, payload);
    }

    /// <summary>
    /// Matches a completion message to its waiter by token. Unknown, blank or already removed
    /// tokens are dropped without any reply.
    /// </summary>
    void CompleteDebugInvocation(GalvaRiaWebBridgeRequest request)
    {
        var parameters = request.Parameters;
        var token = ReadDebugString(parameters, "token");
        if (string.IsNullOrWhiteSpace(token) || !_debugInvocationWaiters.TryGetValue(token, out var waiter))
        {
            return;
        }

        var ok = ReadDebugBoolean(parameters, "ok");
        var errorCode = ReadDebugString(parameters, "errorCode");
        var error = GalvaRiaWebBridgeTraceSanitizer.SanitizeText(ReadDebugString(parameters, "error"));
        var resultJson = string.Empty;
        // Stays Null when params has no "result" property, so a successful completion without a
        // result counts as NoResult.
        var emptyKind = GalvaRiaWebBridgeEmptyKind.Null;
        if (parameters.HasValue &&
            parameters.Value.ValueKind == JsonValueKind.Object &&
            parameters.Value.TryGetProperty("result", out var resultElement))
        {
            resultJson = GalvaRiaWebBridgeTraceSanitizer.Sanitize(resultElement);
            emptyKind = GalvaRiaWebBridgeTraceSanitizer.GetEmptyKind(resultElement);
        }

        // Success needs ok=true and a non-empty result. Failures map known error codes to
        // statuses, so "timeout" becomes Timeout and an unknown code becomes Error.
        var status = ok
            ? emptyKind == GalvaRiaWebBridgeEmptyKind.None
                ? GalvaRiaWebBridgeTraceStatus.Success
                : GalvaRiaWebBridgeTraceStatus.NoResult
            : errorCode switch
            {
                "method_not_supported" => GalvaRiaWebBridgeTraceStatus.Unsupported,
                "bridge_not_allowed" => GalvaRiaWebBridgeTraceStatus.Denied,
                "timeout" => GalvaRiaWebBridgeTraceStatus.Timeout,
                "transport_unavailable" => GalvaRiaWebBridgeTraceStatus.TransportUnavailable,
                _ => GalvaRiaWebBridgeTraceStatus.Error
            };

        // TrySetResult leaves an already completed waiter untouched, for example one already
        // completed by Dispose.
        waiter.Completion.TrySetResult(new GalvaRiaWebBridgeDebugInvocationResult(
            status,
            resultJson,
            errorCode,
            error,
            (long)(DateTimeOffset.UtcNow - waiter.StartedAt).TotalMilliseconds,
            ok ? emptyKind : GalvaRiaWebBridgeEmptyKind.None));
    }

    /// <summary>
    /// Returns an empty string when params is not an object or lacks the property. Non-string
    /// values come back as raw JSON text, so 42 reads as "42".
    /// </summary>
    static string ReadDebugString(JsonElement? parameters, string propertyName)
    {
        if (parameters is not { ValueKind: JsonValueKind.Object } value ||
            !value.TryGetProperty(propertyName, out var element))
        {
            return string.Empty;
        }

        return element.ValueKind == JsonValueKind.String
            ? element.GetString() ?? string.Empty
            : element.ToString();
    }

    /// <summary>
    /// Only a JSON true counts; the string "true", 1 or a missing property all read as false.
    /// </summary>
    static bool ReadDebugBoolean(JsonElement? parameters, string propertyName)
    {
        return parameters is { ValueKind: JsonValueKind.Object } value &&
               value.TryGetProperty(propertyName, out var element) &&
               element.ValueKind == JsonValueKind.True;
    }
}

/// <summary>
/// Shape of messages posted by page scripts. Params stays a raw, nullable JsonElement so each
/// handler reads only what it needs.
/// </summary>
internal sealed class GalvaRiaWebBridgeRequest
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("method")]
    public string Method { get; set; }

    [JsonPropertyName("params")]
    public JsonElement? Parameters { get; set; }

    [JsonPropertyName("sessionId")]
    public string SessionId { get; set; }
}

/// <summary>
/// Reply passed to window.__galvariaBridge.receive. Id echoes the request id, and either Result or
/// Error with ErrorCode is filled depending on Ok.
/// </summary>
internal sealed class GalvaRiaWebBridgeResponse
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("result")]
    public object Result { get; set; }

    [JsonPropertyName("error")]
    public string Error { get; set; }

    [JsonPropertyName("errorCode")]
    public string ErrorCode { get; set; }
}

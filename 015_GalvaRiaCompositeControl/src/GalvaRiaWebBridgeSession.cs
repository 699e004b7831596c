/*
 * Connects one native WebView to a bridge object so page scripts can call host code and get
 * replies. On construction the session subscribes to the WebView's adapter, navigation and message
 * events. Adapter creation injects the document-start script natively, and a completed navigation
 * reinjects it plus an optional runtime script. Each incoming JSON message is either routed to a
 * pending debug call or dispatched to the bridge object, whose result or error goes back by
 * evaluating a receive call in the page. Every script evaluation passes through one observed path
 * that emits lifecycle diagnostics, and an optional diagnostics session traces requests and can
 * take over the URL allow check.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform;

using GalvaRia.Logging;
using GalvaRia.Util;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl
{
    /// <summary>
    /// WebView 级宿主桥接会话。会话对业务服务无感知，解析结果由具体桥接对象映射后回传。
    /// </summary>
    internal sealed class GalvaRiaWebBridgeSession : IDisposable
    {
        /// <summary>
        /// Method name the injected debug script uses for its completion message;
        /// OnWebMessageReceived compares it ordinally and routes matching messages to
        /// CompleteDebugInvocation instead of the bridge object.
        /// </summary>
        private const string DebugInvocationCompletedMethod = "GalvaRia.debugInvocationCompleted";
        /// <summary>
        /// Web defaults give camelCase names and case-insensitive reading; the request and response
        /// types also pin their JSON names with attributes.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

        private readonly NativeWebView _webView;
        private readonly GalvaRiaWebBridgeContext _context;
        private readonly CalreVioWebBridgeObject _bridgeObject;
        /// <summary>
        /// True when this session created the bridge object and so disposes it; a hosted bridge
        /// passed in by the caller is left alive when the session ends.
        /// </summary>
        private readonly bool _ownsBridgeObject;
        /// <summary>
        /// Null unless the options carry debug options; every use goes through a null-conditional,
        /// so tracing, slow observation and the diagnostics allow check all drop out without it.
        /// </summary>
        private readonly GalvaRiaWebBridgeDiagnosticsSession _diagnostics;
        private readonly GalvaRiaWebDiagnostics.Scope _lifecycleDiagnostics;
        /// <summary>
        /// Debug invocations awaiting their completion message, keyed by a per-call token;
        /// InvokeForDebugAsync removes its entry when the call ends, and Dispose resolves any that
        /// remain.
        /// </summary>
        private readonly ConcurrentDictionary<string, GalvaRiaWebBridgeDebugInvocationWaiter> _debugInvocationWaiters
            = new(StringComparer.Ordinal);
        /// <summary>
        /// Set by Dispose and read after a handler's await, so a result that arrives after disposal
        /// is neither traced nor sent.
        /// </summary>
        private bool _disposed;

        private GalvaRiaWebBridgeSession(
            NativeWebView webView,
            Control owner,
            GalvaRiaBrowserOptions options,
            CalreVioWebBridgeObject bridgeObject,
            bool ownsBridgeObject)
        {
            _webView = webView;
            _context = new GalvaRiaWebBridgeContext(webView, owner, options);
            _bridgeObject = bridgeObject;
            _ownsBridgeObject = ownsBridgeObject;
            // The scope id is the identity hash of this instance in hex, so lifecycle events of
            // one session can be grouped even when several sessions share a bridge name.
            _lifecycleDiagnostics = new GalvaRiaWebDiagnostics.Scope(
                $"session-{RuntimeHelpers.GetHashCode(this):x}");
            _diagnostics = options.DebugOptions == null
                ? null
                : new GalvaRiaWebBridgeDiagnosticsSession(_context, _bridgeObject, options.DebugOptions);

            // These four handlers are detached in Dispose(bool, string); the two lists must stay
            // in step, or a disposed session would still react to WebView events.
            _webView.WebMessageReceived += OnWebMessageReceived;
            _webView.NavigationCompleted += OnNavigationCompleted;
            _webView.NavigationStarted += OnNavigationStarted;
            _webView.AdapterCreated += OnAdapterCreated;

            // A hosted bridge supplied by the caller outlives this session, so its document is
            // reported as preserved; Dispose() computes the same flag.
            var documentPreserved = _bridgeObject is GalvaRiaHostedWebApplicationBridge && !_ownsBridgeObject;
            _lifecycleDiagnostics.TryEmit("session-create",
                $"bridge={_bridgeObject.Name} hostedPreserved={documentPreserved.ToString().ToLowerInvariant()} owner={RuntimeHelpers.GetHashCode(owner):x}");
            LogHelper.Quote.LogInfo(
                $"GalvaRiaWebBridge.SessionCreated: bridge={_bridgeObject.Name}, hostedDocumentPreserved={documentPreserved.ToString().ToLowerInvariant()}, scenario={options.Scenario}, url={GalvaRiaWebLogSanitizer.SafeUrl(options.Url)}, " +
                $"assembly={typeof(GalvaRiaWebBridgeSession).Assembly.GetName().Version}");
        }

        /// <summary>
        /// 根据页面上下文创建桥接会话；未启用时返回 null。
        /// </summary>
        /// <param name="webView">Avalonia WebView 控件。</param>
        /// <param name="owner">Browser 自定义宿主控件，用于解析服务，但不创建宿主业务页或宿主对象。</param>
        /// <param name="options">WebView 页面级启用选项。</param>
        public static GalvaRiaWebBridgeSession CreateIfEnabled(
            NativeWebView webView,
            Control owner,
            GalvaRiaBrowserOptions options,
            GalvaRiaHostedWebApplicationBridge hostedBridge = null)
        {
            // Hosted applications always get a session: a caller-supplied bridge is reused and not
            // owned, otherwise a new hosted bridge is created and owned.
            if (options.HostedApplication != null)
            {
                // Debug options widen the allowed sources; hosted applications and page-bridge
                // pages may not use them, so both combinations throw instead of returning a
                // session.
                if (options.DebugOptions != null)
                {
                    throw new InvalidOperationException("受管应用不能使用调试来源扩展权限。");
                }
                var ownsHostedBridge = hostedBridge == null;
                return new GalvaRiaWebBridgeSession(
                    webView,
                    owner,
                    options,
                    hostedBridge ?? new GalvaRiaHostedWebApplicationBridge(options.HostedApplication),
                    ownsHostedBridge);
            }

            if (options.PageBridgeFactory != null && options.DebugOptions != null)
            {
                throw new InvalidOperationException("宿主页面不能使用调试来源扩展权限。");
            }
            // A page bridge factory takes precedence over the scenario registry; the factory's
            // bridge is wrapped in an adapter that also carries the theme palette switch.
            var bridgeBase = options.PageBridgeFactory != null
                ? new GalvaRiaWebPageBridgeAdapter(
                    options.PageBridgeFactory(),
                    options.EnableThemePalette)
                : GalvaRiaWebBridgeScenarioRegistry.CreateBridgeObject(options);
            // The registry may yield null and CreateBridgeObject may too; in either case no
            // session is created and the caller gets null.
            var bridgeObject = bridgeBase?.CreateBridgeObject();
            if (bridgeObject != null)
            {
                return new GalvaRiaWebBridgeSession(webView, owner, options, bridgeObject, true);
            }
            return null;
        }

        /// <summary>
        /// 根据页面场景配置 WebView2 创建环境参数。
        /// </summary>
        public void ConfigureEnvironment(WebViewEnvironmentRequestedEventArgs args)
        {
            LogHelper.Quote.LogInfo($"GalvaRiaWebBridge.Environment: bridge={_bridgeObject.Name}, args={args.GetType().Name}");
            _bridgeObject.ConfigureEnvironment(args);
        }

        /// <summary>
        /// 处理导航开始；旧文档释放必须先于新文档任何脚本注入。
        /// </summary>
        private void OnNavigationStarted(object sender, WebViewNavigationStartingEventArgs e)
        {
            // Only bridge objects that implement the document lifetime type are told about a
            // navigation start; for all others this handler does nothing.
            if (_bridgeObject is CalreVioWebDocumentLifetime lifetime)
            {
                lifetime.OnNavigationStarted();
            }
        }

        /// <summary>
        /// 释放会话持有的桥接对象和 WebView 事件订阅。
        /// </summary>
        public void Dispose()
        {
            // Example: a hosted application whose bridge was passed into CreateIfEnabled gives
            // true; a bridge that CreateIfEnabled built itself gives false.
            Dispose(_bridgeObject is GalvaRiaHostedWebApplicationBridge && !_ownsBridgeObject, "bridge-dispose");
        }

        internal void Dispose(bool hostedDocumentPreserved, string cause = "browser-release")
        {
            // Once the flag is set, later calls return here, so a second dispose from another
            // release path does not repeat the unhooking or resolve waiters again.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // The cause only picks the call-chain label written to diagnostics: "detach" and
            // "explicit-dispose" get their own chains, while anything else, including the defaults
            // "browser-release" and "bridge-dispose", maps to the session's Dispose.
            var chain = cause switch
            {
                "detach" => "OnDetachedFromVisualTree>ReleaseAttachedResources",
                "explicit-dispose" => "Dispose>ReleaseAttachedResources",
                _ => "GalvaRiaWebBridgeSession.Dispose"
            };
            _lifecycleDiagnostics.TryEmit("session-dispose",
                $"bridge={_bridgeObject.Name} cause={cause} chain={chain} hostedPreserved={hostedDocumentPreserved.ToString().ToLowerInvariant()} owner={RuntimeHelpers.GetHashCode(_context.Owner):x}");
            _lifecycleDiagnostics.EmitDropped();
            _webView.WebMessageReceived -= OnWebMessageReceived;
            _webView.NavigationCompleted -= OnNavigationCompleted;
            _webView.NavigationStarted -= OnNavigationStarted;
            _webView.AdapterCreated -= OnAdapterCreated;
            _diagnostics?.Dispose();
            // A bridge object the session does not own is left alive for whoever supplied it.
            if (_ownsBridgeObject && _bridgeObject is IDisposable disposableObject)
            {
                disposableObject.Dispose();
            }
            // Pending debug calls are resolved with a transport-unavailable result, so
            // InvokeForDebugAsync returns now instead of waiting out its slow threshold;
            // TrySetResult leaves an already completed waiter unchanged.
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
            _debugInvocationWaiters.Clear();
            LogHelper.Quote.LogInfo(
                $"GalvaRiaWebBridge.SessionDisposed: bridge={_bridgeObject.Name}, hostedDocumentPreserved={hostedDocumentPreserved.ToString().ToLowerInvariant()}, url={GalvaRiaWebLogSanitizer.SafeUrl(_context.CurrentUrl)}");
        }

        /// <summary>
        /// 重新注入当前文档的桥接能力，由页面对象负责决定是否需要刷新数据。
        /// </summary>
        /// <param name="reason">重新绑定原因。</param>
        internal Task RebindCurrentPageAsync(string reason)
        {
            // Runs the same allow-checked reinjection as a completed navigation, but without the
            // page-prepared notification to the owner.
            return ReinjectCurrentPageAsync(reason);
        }

        private void OnAdapterCreated(object sender, WebViewAdapterEventArgs e)
        {
            try
            {
                // The document-start script goes to the native injector with the platform handle,
                // which may be null; the injector's result is only logged, and each successful
                // navigation evaluates the same script again through InvokeScript.
                var documentStartScript = _bridgeObject.BuildDocumentStartScript();
                var handle = e.TryGetPlatformHandle();
                var earlyInjected = GalvaRiaWebBridgeNativeInjector.TryInjectDocumentStartScript(handle, documentStartScript, _bridgeObject.Name, true);
                LogHelper.Quote.LogInfo(
                    $"GalvaRiaWebBridge.AdapterCreated: bridge={_bridgeObject.Name}, handle={handle?.GetType().FullName ?? "null"}, earlyInjected={earlyInjected}");
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so they do not propagate into the
                // WebView code that raises the event.
                LogHelper.Quote.LogError(
                    $"GalvaRiaWebBridge.AdapterCreated failed: bridge={_bridgeObject.Name}, error={ex}");
            }
        }

        /// <summary>
        /// async void handler: nothing awaits it, so every exception has to be caught inside the
        /// method body.
        /// </summary>
        private async void OnNavigationCompleted(object sender, WebViewNavigationCompletedEventArgs e)
        {
            try
            {
                LogHelper.Quote.LogInfo(
                    $"GalvaRiaWebBridge.NavigationCompleted: bridge={_bridgeObject.Name}, isSuccess={e.IsSuccess}, url={GalvaRiaWebLogSanitizer.SafeUrl(_context.CurrentUrl)}");
                // A failed navigation gets no reinjection and no page-prepared notification.
                if (!e.IsSuccess)
                {
                    return;
                }

                await ReinjectCurrentPageAsync("navigation-completed");
                // The owner is notified only when the bridge is allowed for the loaded URL; a
                // disallowed Login page that received only the probe is not reported as prepared.
                if (IsBridgeAllowedForCurrentUrl() && _context.Owner is GalvaRiaBrowserView browserView)
                {
                    browserView.NotifyPagePrepared();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError(
                    $"GalvaRiaWebBridge.NavigationCompleted failed: bridge={_bridgeObject.Name}, error={ex}");
            }
        }

        /// <summary>
        /// Also async void, so the whole body is wrapped; each message is expected to be one JSON
        /// request whose reply is sent later through SendResponseAsync.
        /// </summary>
        private async void OnWebMessageReceived(object sender, WebMessageReceivedEventArgs e)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(e.Body))
                {
                    LogHelper.Quote.LogWarn(
                        $"GalvaRiaWebBridge.MessageIgnored: bridge={_bridgeObject.Name}, reason=empty-body");
                    return;
                }

                var request = JsonHelper.DeserializeObjectByString<GalvaRiaWebBridgeRequest>(e.Body, JsonOptions);
                // A request without an id cannot be answered and one without a method cannot be
                // dispatched, so both are logged and dropped with no reply.
                if (request == null || string.IsNullOrWhiteSpace(request.Id) || string.IsNullOrWhiteSpace(request.Method))
                {
                    LogHelper.Quote.LogWarn(
                        $"GalvaRiaWebBridge.MessageInvalid: bridge={_bridgeObject.Name}, hasId={!string.IsNullOrWhiteSpace(request?.Id)}, method={GalvaRiaWebBridgeTraceSanitizer.SanitizeText(request?.Method)}");
                    return;
                }

                // Completion messages from the InvokeForDebugAsync script are consumed here and
                // never reach the allow check or the bridge object.
                if (string.Equals(request.Method, DebugInvocationCompletedMethod, StringComparison.Ordinal))
                {
                    CompleteDebugInvocation(request);
                    return;
                }

                await DispatchAsync(request);
            }
            catch (JsonException ex)
            {
                // Malformed JSON logs only the exception message, not the full exception.
                LogHelper.Quote.LogError(
                    $"GalvaRiaWebBridge.MessageJsonError: bridge={_bridgeObject.Name}, error={ex.Message}");
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError(
                    $"GalvaRiaWebBridge.WebMessageReceived failed: bridge={_bridgeObject.Name}, error={ex}");
            }
        }

        /// <summary>
        /// Runs one request through the bridge object, traces it and replies by id, except for
        /// diagnostic log requests, requests that finish after disposal, and hosted-application
        /// requests whose page lost its allowance while the handler ran.
        /// </summary>
        private async Task DispatchAsync(GalvaRiaWebBridgeRequest request)
        {
            Exception handlerException = null;
            var startedAt = DateTimeOffset.UtcNow;
            var stopwatch = Stopwatch.StartNew();
            // 0 while the request is in flight and 1 once an outcome is known; writes use
            // Interlocked.Exchange and the slow observer reads it with Volatile.Read, because the
            // flag is shared across threads.
            var completed = 0;
            var isDiagnosticLog = IsDiagnosticLogRequest(request);
            // The slow observer exists only with a diagnostics session and never for diagnostic
            // log requests; it is cancelled and disposed on the denied path and in the finally
            // block.
            CancellationTokenSource slowObservationCancellation =
                _diagnostics == null || isDiagnosticLog ? null : new CancellationTokenSource();

            if (!isDiagnosticLog)
            {
                _diagnostics?.TraceRequest(
                    request,
                    startedAt,
                    GalvaRiaWebBridgeTraceStatus.Pending,
                    null,
                    string.Empty,
                    string.Empty,
                    0);
            }
            if (slowObservationCancellation != null)
            {
                // The task is discarded; the observer relies on the completed callback and the
                // token to know when the request has ended.
                _ = _diagnostics.TraceSlowIfNeededAsync(
                    request,
                    startedAt,
                    stopwatch,
                    () => Volatile.Read(ref completed) != 0,
                    slowObservationCancellation.Token);
            }

            // Diagnostic log requests skip the allow check. The third-party probe posts
            // `GalvaRia.diagnosticLog` from pages that are not allowed, so those requests must
            // still reach the handler. They never get a reply on any path.
            if (!IsBridgeAllowedForCurrentUrl() && !isDiagnosticLog)
            {
                LogHelper.Quote.LogWarn(
                    $"GalvaRiaWebBridge.RequestDenied: bridge={_bridgeObject.Name}, method={request.Method}, url={GalvaRiaWebLogSanitizer.SafeUrl(_context.CurrentUrl)}");
                // Marks the request complete and stops the slow observer before tracing Denied and
                // replying with bridge_not_allowed.
                Interlocked.Exchange(ref completed, 1);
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
                object result;
                int handlerExceptionKind = 0;
                // The inner try only classifies: 1 for NotSupportedException, 2 for
                // TimeoutException, 3 for any other exception, 0 when nothing was thrown. Because
                // SendSuccessAsync sits in the same try, an exception from sending the success
                // reply is classified the same way.
                try
                {
                    result = await _bridgeObject.HandleAsync(request, _context);
                    // Example: a hosted page navigates to a disallowed URL while the handler runs,
                    // so the old request gets no trace and no reply; the finally block still stops
                    // the slow observer.
                    if (_disposed || (_context.Options.HostedApplication != null && !IsBridgeAllowedForCurrentUrl()))
                    {
                        return;
                    }
                    Interlocked.Exchange(ref completed, 1);
                    // Results the sanitizer classes as empty are traced as Empty rather than
                    // Success; both still get an ok reply.
                    var effectiveStatus = GalvaRiaWebBridgeTraceSanitizer.IsEmptyResult(result)
                        ? GalvaRiaWebBridgeTraceStatus.Empty
                        : GalvaRiaWebBridgeTraceStatus.Success;
                    if (!isDiagnosticLog)
                    {
                        _diagnostics?.TraceRequest(
                            request,
                            startedAt,
                            effectiveStatus,
                            result,
                            string.Empty,
                            string.Empty,
                            stopwatch.ElapsedMilliseconds);
                    }
                    // Diagnostic log requests are run for the handler's effect only and get no
                    // success reply.
                    if (!isDiagnosticLog)
                    {
                        await SendSuccessAsync(request.Id, result);
                    }
                }
                catch (NotSupportedException ex)
                {
                    handlerException = ex;
                    handlerExceptionKind = 1;
                }
                catch (TimeoutException ex)
                {
                    handlerException = ex;
                    handlerExceptionKind = 2;
                }
                catch (Exception ex)
                {
                    handlerException = ex;
                    handlerExceptionKind = 3;
                }

                // Kind 0 matches no case. Each error kind marks completion, traces its status
                // unless the request is a diagnostic log, logs, and replies with
                // method_not_supported, timeout or handler_error.
                switch (handlerExceptionKind)
                {
                case 1:
                    var unsupportedException = (NotSupportedException)handlerException;
                    Interlocked.Exchange(ref completed, 1);
                    if (!isDiagnosticLog)
                    {
                        _diagnostics?.TraceRequest(
                            request,
                            startedAt,
                            GalvaRiaWebBridgeTraceStatus.Unsupported,
                            null,
                            "method_not_supported",
                            unsupportedException.Message,
                            stopwatch.ElapsedMilliseconds);
                    }
                    // Unsupported methods are logged even for diagnostic log requests, which get
                    // no trace or reply.
                    LogHelper.Quote.LogWarn(
                        $"GalvaRiaWebBridge.MethodUnsupported: bridge={_bridgeObject.Name}, id={request.Id}, method={request.Method}");
                    if (!isDiagnosticLog)
                    {
                        await SendErrorAsync(request.Id, unsupportedException.Message, "method_not_supported");
                    }
                    break;
                case 2:
                    var timeoutException = (TimeoutException)handlerException;
                    Interlocked.Exchange(ref completed, 1);
                    if (!isDiagnosticLog)
                    {
                        _diagnostics?.TraceRequest(
                            request,
                            startedAt,
                            GalvaRiaWebBridgeTraceStatus.Timeout,
                            null,
                            "timeout",
                            timeoutException.Message,
                            stopwatch.ElapsedMilliseconds);
                    }
                    LogHelper.Quote.LogError(
                        $"GalvaRiaWebBridge.ResponseTimeout: bridge={_bridgeObject.Name}, id={request.Id}, method={request.Method}, error={timeoutException}");
                    if (!isDiagnosticLog)
                    {
                        await SendErrorAsync(request.Id, timeoutException.Message, "timeout");
                    }
                    break;
                case 3:
                    var ex = handlerException;
                    Interlocked.Exchange(ref completed, 1);
                    if (!isDiagnosticLog)
                    {
                        _diagnostics?.TraceRequest(
                            request,
                            startedAt,
                            GalvaRiaWebBridgeTraceStatus.Error,
                            null,
                            "handler_error",
                            ex.Message,
                            stopwatch.ElapsedMilliseconds);
                    }
                    LogHelper.Quote.LogError(
                        $"GalvaRiaWebBridge.ResponseError: bridge={_bridgeObject.Name}, id={request.Id}, method={request.Method}, error={ex}");
                    if (!isDiagnosticLog)
                    {
                        await SendErrorAsync(request.Id, ex.Message, "handler_error");
                    }
                    break;
                }
            }
            finally
            {
                // Runs on every path through the try, including the early return after disposal.
                slowObservationCancellation?.Cancel();
                slowObservationCancellation?.Dispose();
            }
        }

        private static bool IsDiagnosticLogRequest(GalvaRiaWebBridgeRequest request)
        {
            // Matched case-insensitively, while the debug completion method is matched ordinally.
            return string.Equals(request.Method, "GalvaRia.diagnosticLog", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsBridgeAllowedForCurrentUrl()
        {
            // A null, relative or unparsable current URL is never allowed.
            if (!Uri.TryCreate(_context.CurrentUrl, UriKind.Absolute, out var currentUri))
            {
                return false;
            }
            // When a diagnostics session exists, its source check decides alone and the bridge
            // object's IsAllowed is not consulted; without one, the bridge object decides from the
            // parsed URI.
            return _diagnostics?.IsCurrentSourceAllowed() ?? _bridgeObject.IsAllowed(currentUri);
        }

        private async Task InjectBridgeScriptAsync(string reason)
        {
            // Evaluates the same document-start script that OnAdapterCreated hands to native
            // injection, this time in the document that is already loaded.
            await InvokeScriptObservedAsync(_bridgeObject.BuildDocumentStartScript(), "bridge-inject");
            LogHelper.Quote.LogInfo(
                $"GalvaRiaWebBridge.ScriptInjected: bridge={_bridgeObject.Name}, reason={reason}, url={GalvaRiaWebLogSanitizer.SafeUrl(_context.CurrentUrl)}");
        }

        private async Task ReinjectCurrentPageAsync(string reason)
        {
            // Three outcomes: an allowed URL gets the bridge script and then the
            // navigation-completed script; a disallowed URL on the bridge named Login gets the
            // bridge script and the diagnostic probe; any other disallowed URL gets nothing.
            // Example: reason navigation-completed on a disallowed Login page is logged as
            // navigation-completed-third-party.
            var isAllowed = IsBridgeAllowedForCurrentUrl();
            var shouldInjectThirdPartyDiagnostics = !isAllowed &&
                                                    string.Equals(_bridgeObject.Name, "Login", StringComparison.OrdinalIgnoreCase);
            if (!isAllowed && !shouldInjectThirdPartyDiagnostics)
            {
                return;
            }

            var injectReason = shouldInjectThirdPartyDiagnostics ? reason + "-third-party" : reason;
            await InjectBridgeScriptAsync(injectReason);
            // The probe runs after the bridge script, so it can report whether that script defined
            // the bridge globals in this document.
            if (shouldInjectThirdPartyDiagnostics)
            {
                await InjectThirdPartyDiagnosticProbeAsync();
            }
            if (isAllowed)
            {
                await InjectNavigationCompletedScriptAsync();
            }
        }

        private async Task InjectThirdPartyDiagnosticProbeAsync()
        {
            // The page-side probe collects the page origin and path, the ready state and which
            // bridge and page globals exist, guarding each read. It posts a GalvaRia.diagnosticLog
            // message through the first transport it finds and swallows any error in the page.
            // DispatchAsync lets that method past the allow check and sends no reply.
            const string script = """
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
            await InvokeScriptObservedAsync(script, "bridge-probe");
            LogHelper.Quote.LogInfo(
                $"GalvaRiaWebBridge.ProbeInjected: bridge={_bridgeObject.Name}, url={GalvaRiaWebLogSanitizer.SafeUrl(_context.CurrentUrl)}");
        }

        private async Task InjectNavigationCompletedScriptAsync()
        {
            // The bridge object may build this script asynchronously from the context; a null or
            // blank script means nothing is run and nothing is logged.
            var script = await _bridgeObject.BuildNavigationCompletedScriptAsync(_context);
            if (string.IsNullOrWhiteSpace(script))
            {
                return;
            }

            await InvokeScriptObservedAsync(script, "navigation-inject");
            LogHelper.Quote.LogInfo(
                $"GalvaRiaWebBridge.ScriptInjected: bridge={_bridgeObject.Name}, reason=navigation-completed-runtime, url={GalvaRiaWebLogSanitizer.SafeUrl(_context.CurrentUrl)}");
        }

        private async Task SendSuccessAsync(string id, object result)
        {
            // Success replies carry the handler's result as is; serialization happens in
            // SendResponseAsync.
            var response = new GalvaRiaWebBridgeResponse
            {
                Id = id,
                Ok = true,
                Result = result
            };
            await SendResponseAsync(response);
        }

        private async Task SendErrorAsync(string id, string error, string errorCode)
        {
            // Error replies carry a readable message plus a machine code such as
            // bridge_not_allowed, method_not_supported, timeout or handler_error.
            var response = new GalvaRiaWebBridgeResponse
            {
                Id = id,
                Ok = false,
                Error = error,
                ErrorCode = errorCode
            };
            await SendResponseAsync(response);
        }

        private async Task SendResponseAsync(GalvaRiaWebBridgeResponse response)
        {
            // The response JSON is embedded directly as an object literal. If the page has no
            // `__galvariaBridge`, the script does nothing.
            var responseJson = JsonHelper.SerializeObjectByModel(response, JsonOptions);
            await InvokeScriptObservedAsync(
                $"window.__galvariaBridge && window.__galvariaBridge.receive({responseJson});",
                "bridge-response");
        }

        /// <summary>
        /// Manual protocol call for debug tooling: runs a page script that calls
        /// window.__galvariaBridge.call, then waits for that script's completion message, matched
        /// by a one-off token. Every failure this method handles is returned as a result rather
        /// than thrown.
        /// </summary>
        internal async Task<GalvaRiaWebBridgeDebugInvocationResult> InvokeForDebugAsync(string method, string parametersJson)
        {
            // Only sessions created with debug options may run manual calls.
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
            // Blank parameters become the JSON literal null. Parsing only validates: the document
            // is disposed at once, and the trimmed text is spliced raw into the script as a
            // JavaScript expression. Example: "{a:1}" returns invalid_json, while " [1,2] " is
            // sent as [1,2].
            var parameters = string.IsNullOrWhiteSpace(parametersJson) ? "null" : parametersJson.Trim();
            try
            {
                using var document = JsonHelper.ParseDocument(parameters);
            }
            catch (JsonException ex)
            {
                LogHelper.Quote.LogWarn(
                    $"GalvaRiaWebBridge.DebugInvocation invalid JSON: line={ex.LineNumber}, byte={ex.BytePositionInLine}");
                return new GalvaRiaWebBridgeDebugInvocationResult(
                    GalvaRiaWebBridgeTraceStatus.Error,
                    string.Empty,
                    "invalid_json",
                    "参数不是合法 JSON，请检查格式。",
                    0,
                    GalvaRiaWebBridgeEmptyKind.None);
            }
            // A 32-digit hex GUID; a clash with a pending token is reported instead of overwriting
            // the other waiter.
            var token = Guid.NewGuid().ToString("N");
            var waiter = new GalvaRiaWebBridgeDebugInvocationWaiter(DateTimeOffset.UtcNow);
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

            // Token and method are serialized as JSON strings, so quotes and backslashes are
            // escaped before they become string literals in the script.
            var escapedToken = JsonHelper.SerializeObjectByModel(token, JsonOptions);
            var escapedMethod = JsonHelper.SerializeObjectByModel(method.Trim(), JsonOptions);
            // The page script posts one completion through the first available transport, using
            // DebugInvocationCompletedMethod and the token in params, which OnWebMessageReceived
            // routes to CompleteDebugInvocation. An undefined result becomes null, and a missing
            // call function or a synchronous throw reports transport_unavailable.
            var clientScript = $$"""
(function () {
  var token = {{escapedToken}};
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
    Promise.resolve(window.__galvariaBridge.call({{escapedMethod}}, {{parameters}}))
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
                await InvokeScriptObservedAsync(clientScript, "debug-invoke");
                // The wait is bounded by the debug slow threshold; when WaitAsync throws
                // TimeoutException the call is reported as Slow with the elapsed time, while the
                // page-side call keeps running.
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
            catch (Exception ex)
            {
                // Any other failure, such as the script evaluation throwing, is reported as
                // transport-unavailable with a sanitized message.
                return new GalvaRiaWebBridgeDebugInvocationResult(
                    GalvaRiaWebBridgeTraceStatus.TransportUnavailable,
                    string.Empty,
                    "transport_unavailable",
                    GalvaRiaWebBridgeTraceSanitizer.SanitizeText(ex.Message),
                    (long)(DateTimeOffset.UtcNow - waiter.StartedAt).TotalMilliseconds,
                    GalvaRiaWebBridgeEmptyKind.None);
            }
            finally
            {
                // The token is removed on every outcome, so a completion that arrives after a
                // timeout finds no waiter and is ignored.
                _debugInvocationWaiters.TryRemove(token, out _);
            }
        }

        private async Task<object> InvokeScriptObservedAsync(string script, string boundary)
        {
            // Each evaluation gets a sequence number so its start and complete events can be
            // paired.
            var invokeId = _lifecycleDiagnostics.NextSequence();
            // -1 marks an owner that is not a browser view and so has no adapter version to
            // compare.
            var adapter = _context.Owner is GalvaRiaBrowserView browserView
                ? browserView.DiagnosticAdapterVersion
                : -1;
            // Example: boundary bridge-inject emits bridge-inject-invoke-start and
            // bridge-inject-invoke-complete, while bridge-response emits bridge-response-start and
            // bridge-response-complete.
            var eventPrefix = boundary == "bridge-response" ? "bridge-response" : $"{boundary}-invoke";
            _lifecycleDiagnostics.TryEmit(
                $"{eventPrefix}-start",
                $"invoke={invokeId} boundary={boundary} adapter={adapter} session={RuntimeHelpers.GetHashCode(this):x} disposed={_disposed.ToString().ToLowerInvariant()}");

            try
            {
                var result = await _webView.InvokeScript(script);
                // current is true when the session is not disposed and either the owner is not a
                // browser view or its adapter version still equals the one captured before the
                // await; false marks a script that completed after disposal or against a replaced
                // adapter.
                _lifecycleDiagnostics.TryEmit(
                    $"{eventPrefix}-complete",
                    $"invoke={invokeId} boundary={boundary} adapter={adapter} current={(!_disposed && (_context.Owner is not GalvaRiaBrowserView currentBrowserView || currentBrowserView.DiagnosticAdapterVersion == adapter)).ToString().ToLowerInvariant()} outcome=resolved");
                return result;
            }
            catch (Exception ex)
            {
                _lifecycleDiagnostics.TryEmit(
                    $"{eventPrefix}-complete",
                    $"invoke={invokeId} boundary={boundary} adapter={adapter} current={(!_disposed && (_context.Owner is not GalvaRiaBrowserView currentBrowserView || currentBrowserView.DiagnosticAdapterVersion == adapter)).ToString().ToLowerInvariant()} outcome={ex.GetType().Name}");
                // Rethrown after the event is emitted, so the caller decides how the failure is
                // handled.
                throw;
            }
        }

        internal void TraceClientPush(string method, object payload)
        {
            // Without a diagnostics session, client pushes are not traced.
            _diagnostics?.TraceClientPush(method, payload);
        }

        private void CompleteDebugInvocation(GalvaRiaWebBridgeRequest request)
        {
            // params is expected to be an object with token, ok, errorCode, error and result, as
            // built by the script in InvokeForDebugAsync.
            var parameters = request.Parameters;
            var token = ReadDebugString(parameters, "token");
            // An empty or unknown token, including one already removed after a timeout, is ignored
            // without a log.
            if (string.IsNullOrWhiteSpace(token) ||
                !_debugInvocationWaiters.TryGetValue(token, out var waiter))
            {
                return;
            }

            // Only a JSON true counts as success.
            var success = ReadDebugBoolean(parameters, "ok");
            var errorCode = ReadDebugString(parameters, "errorCode");
            var error = GalvaRiaWebBridgeTraceSanitizer.SanitizeText(ReadDebugString(parameters, "error"));
            var resultJson = string.Empty;
            // Null is the default, so a successful completion without a result property is
            // reported as Empty; with a result, the sanitizer decides the empty kind, and None
            // means Success.
            var emptyKind = GalvaRiaWebBridgeEmptyKind.Null;
            if (parameters.HasValue &&
                parameters.Value.ValueKind == JsonValueKind.Object &&
                parameters.Value.TryGetProperty("result", out var resultElement))
            {
                resultJson = GalvaRiaWebBridgeTraceSanitizer.Sanitize(resultElement);
                emptyKind = GalvaRiaWebBridgeTraceSanitizer.GetEmptyKind(resultElement);
            }
            // Failure codes map back to trace statuses; any other code, including handler_error or
            // an empty string, becomes Error.
            var status = success
                ? (emptyKind == GalvaRiaWebBridgeEmptyKind.None
                    ? GalvaRiaWebBridgeTraceStatus.Success
                    : GalvaRiaWebBridgeTraceStatus.Empty)
                : errorCode switch
                {
                    "method_not_supported" => GalvaRiaWebBridgeTraceStatus.Unsupported,
                    "bridge_not_allowed" => GalvaRiaWebBridgeTraceStatus.Denied,
                    "timeout" => GalvaRiaWebBridgeTraceStatus.Timeout,
                    "transport_unavailable" => GalvaRiaWebBridgeTraceStatus.TransportUnavailable,
                    _ => GalvaRiaWebBridgeTraceStatus.Error
                };
            // TrySetResult keeps the first outcome if disposal or a duplicate message already
            // completed this waiter; the empty kind is kept only for successes.
            waiter.Completion.TrySetResult(new GalvaRiaWebBridgeDebugInvocationResult(
                status,
                resultJson,
                errorCode,
                error,
                (long)(DateTimeOffset.UtcNow - waiter.StartedAt).TotalMilliseconds,
                success ? emptyKind : GalvaRiaWebBridgeEmptyKind.None));
        }

        /// <summary>
        /// Absent params, params that are not an object, or an absent property give an empty
        /// string; a non-string value gives its JSON text, so the number 42 gives "42".
        /// </summary>
        private static string ReadDebugString(JsonElement? parameters, string propertyName)
        {
            if (!parameters.HasValue ||
                parameters.Value.ValueKind != JsonValueKind.Object ||
                !parameters.Value.TryGetProperty(propertyName, out var value))
            {
                return string.Empty;
            }
            return value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : value.ToString();
        }

        /// <summary>
        /// Anything other than the JSON literal true, such as the string "true" or the number 1,
        /// counts as false.
        /// </summary>
        private static bool ReadDebugBoolean(JsonElement? parameters, string propertyName)
        {
            return parameters.HasValue &&
                   parameters.Value.ValueKind == JsonValueKind.Object &&
                   parameters.Value.TryGetProperty(propertyName, out var value) &&
                   value.ValueKind == JsonValueKind.True;
        }
    }

    /// <summary>
    /// Shape of a page-to-host message; params is nullable, so a message without params leaves it
    /// null.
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
    /// Serialized into the page's receive call; Result is set only on success, while Error and
    /// ErrorCode are set only on failure.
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
}

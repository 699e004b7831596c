/*
 * Connects one embedded web document to a hosted application. The script from
 * BuildDocumentStartScript gives each page load a session id made of the bridge nonce, ":" and a
 * UUID. The same script sets up call/receive promises with per-method timeouts and reports
 * pagehide. HandleAsync accepts ordinary methods only after a handshake from the current session
 * id, and forwards them to the application's InvokeAsync with a token that CloseDocument cancels
 * when the document is replaced, closed or disposed. Diagnostic-log requests skip the handshake
 * and go through a bounded per-document counter that is guarded by a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl
{
    internal sealed partial class GalvaRiaHostedWebApplicationBridge : CalreVioWebBridgeObject, IDisposable
    {
        // Diagnostic-log budget: a managed document's web clients can push lines at most this many
        // times, and at most this many documents are tracked; their payloads are flattened to
        // single-line sanitized text, and markers are allow-listed tokens.
        private const int DiagnosticLogLimitPerDocument = 500;
        /// <summary>
        /// When a 17th document id arrives, the counter registered earliest is evicted.
        /// </summary>
        private const int DiagnosticLogDocumentCapacity = 16;
        // Every session id is the document nonce + ":" + a random UUID. The nonce is the crypto-random
        // hex string picked here, so a method name carrying a long hex run is not logged.
        [GeneratedRegex(@"[A-Fa-f0-9]{8,}", RegexOptions.CultureInvariant)]
        private static partial Regex HexRunPattern { get; }
        // Bridge routing dispatches on plain method identifiers ([A-Za-z][A-Za-z0-9]* for business
        // methods, the reserved GalvaRia.* names), so the rejection log only emits method names matching
        // this pattern; anything else is logged as "redacted".
        [GeneratedRegex("^[A-Za-z0-9._-]+$", RegexOptions.CultureInvariant)]
        private static partial Regex SafeMethodNamePattern { get; }

        /// <summary>
        /// Supplies the protocol, document URI, allow check, command invocation and the
        /// DocumentClosed callback.
        /// </summary>
        private readonly GalvaRiaHostedWebApplication _application;
        /// <summary>
        /// 32 random bytes give a 64-character hex string. It is fixed for the bridge's lifetime
        /// and is embedded in the start script, and every accepted session id must begin with it
        /// followed by ":".
        /// </summary>
        private readonly string _nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        /// <summary>
        /// Used only to configure the WebView environment.
        /// </summary>
        private readonly GalvaRiaGenericWebBridgeObject _environment = new GalvaRiaGenericWebBridgeObject();
        /// <summary>
        /// Lifetime of the current handshaken document. Its token goes to InvokeAsync, so calls
        /// still running for a replaced or closed document are cancelled. It is null after
        /// CloseDocument until the next handshake.
        /// </summary>
        private CancellationTokenSource _documentLifetime = new CancellationTokenSource();
        /// <summary>
        /// Guards only the two diagnostic-log collections below.
        /// </summary>
        private readonly object _diagnosticLogSync = new object();
        private readonly System.Collections.Generic.Dictionary<string, DiagnosticLogCounter> _diagnosticLogCounters = new System.Collections.Generic.Dictionary<string, DiagnosticLogCounter>(StringComparer.Ordinal);
        /// <summary>
        /// Holds ids in first-seen order, and reuse does not move an id, so eviction removes the
        /// oldest registration rather than the least recently used one.
        /// </summary>
        private readonly LinkedList<string> _diagnosticLogCounterOrder = new LinkedList<string>();
        /// <summary>
        /// Anchored with \A and \z, so a trailing newline cannot slip through the way it can with
        /// $.
        /// </summary>
        [GeneratedRegex(@"\A[A-Za-z0-9._-]+\z", RegexOptions.CultureInvariant)]
        private static partial Regex DiagnosticTokenPattern { get; }
        /// <summary>
        /// Session id of the handshaken document; null before the first handshake and after
        /// CloseDocument.
        /// </summary>
        private string _documentId;
        /// <summary>
        /// Last closed session id. It lets rejections say "document-closed" instead of
        /// "not-handshaken" and tags diagnostic lines as phase "closed".
        /// </summary>
        private string _closedDocumentId;
        private bool _disposed;

        public GalvaRiaHostedWebApplicationBridge(GalvaRiaHostedWebApplication application)
        {
            _application = application;
        }

        public string Name => "HostedApplication";

        /// <summary>
        /// Always false once disposed.
        /// </summary>
        public bool IsAllowed(Uri uri) => !_disposed && _application.IsDocumentAllowed(uri);

        public void ConfigureEnvironment(WebViewEnvironmentRequestedEventArgs args)
        {
            _environment.ConfigureEnvironment(args);
        }

        /// <summary>
        /// Always a completed task holding null, so no script runs after navigation.
        /// </summary>
        public Task<string> BuildNavigationCompletedScriptAsync(GalvaRiaWebBridgeContext context)
        {
            return Task.FromResult<string>(null);
        }

        /// <summary>
        /// Every value is JSON-serialized so it is inserted into the script as a literal. Without a
        /// protocol the close method becomes the literal null, and the pagehide post is skipped.
        /// </summary>
        public string BuildDocumentStartScript()
        {
            var origin = JsonHelper.SerializeObjectByModelOrThrow(_application.DocumentUri.GetLeftPart(UriPartial.Authority));
            var path = JsonHelper.SerializeObjectByModelOrThrow(_application.DocumentUri.AbsolutePath);
            var nonce = JsonHelper.SerializeObjectByModelOrThrow(_nonce);
            var documentClosedMethod = _application.Protocol is { } documentProtocol ? JsonHelper.SerializeObjectByModelOrThrow(documentProtocol.DocumentClosedMethod) : "null";
            var timeoutRules = JsonHelper.SerializeObjectByModelOrThrow((_application.Protocol?.Timeouts ?? Array.Empty<GalvaRiaWebRequestTimeout>())
                .Select(rule => new { rule.Method, rule.Parameter, rule.Value, rule.Milliseconds }));
            // The script installs itself only in the top frame, on the exact origin and path with
            // no query string, and only once per page. A call waits 60000 ms unless a rule matches
            // both the method and params[parameter]; for example, a rule (method "x", parameter
            // "mode", value "long", 300000) gives call("x", {mode:"long"}) a 300 s limit. Replies
            // with unknown or expired ids are ignored, and pagehide rejects every pending call.
            return $@"(function () {{
  if (window !== window.top || location.origin !== {origin} || location.pathname !== {path} || location.search) return;
  if (window.__galvariaBridge && window.__galvariaBridge.hostedApplication) return;
  const documentId = {nonce} + ':' + crypto.randomUUID();
  const pending = new Map();
  function post(message) {{
    if (window.chrome && window.chrome.webview) window.chrome.webview.postMessage(message);
    else if (window.webkit && window.webkit.messageHandlers && window.webkit.messageHandlers.galvariaBridge)
      window.webkit.messageHandlers.galvariaBridge.postMessage(message);
    else if (window.webkit && window.webkit.messageHandlers && window.webkit.messageHandlers.postAvWebViewMessage)
      window.webkit.messageHandlers.postAvWebViewMessage.postMessage(message);
    else throw new Error('GalvaRia native channel is unavailable');
  }}
  function call(method, params) {{
    return new Promise((resolve, reject) => {{
      const id = crypto.randomUUID();
      const rule = {timeoutRules}.find(rule => rule.method === method && params && params[rule.parameter] === rule.value);
      const timer = setTimeout(() => {{ pending.delete(id); reject(new Error('GalvaRia bridge request timed out')); }}, rule ? rule.milliseconds : 60000);
      pending.set(id, {{ resolve, reject, timer }});
      const message = JSON.stringify({{ id, method, params: params === undefined ? null : params, sessionId: documentId }});
      try {{
        post(message);
      }} catch (error) {{ clearTimeout(timer); pending.delete(id); reject(error); }}
    }});
  }}
  function receive(response) {{
    const waiter = response && pending.get(response.id);
    if (!waiter) return;
    pending.delete(response.id); clearTimeout(waiter.timer);
    if (response.ok) waiter.resolve(response.result);
    else {{ const error = new Error(response.error || 'GalvaRia bridge request failed'); error.code = response.errorCode; waiter.reject(error); }}
  }}
  window.__galvariaBridge = {{ protocolVersion: '1.0', hostedApplication: true, webSessionId: documentId, call, receive }};
  window.addEventListener('pagehide', () => {{
    for (const waiter of pending.values()) {{ clearTimeout(waiter.timer); waiter.reject(new Error('GalvaRia document closed')); }}
    pending.clear();
    try {{ if ({documentClosedMethod}) post(JSON.stringify({{ id: crypto.randomUUID(), method: {documentClosedMethod}, params: {{}}, sessionId: documentId }})); }} catch (_) {{ }}
  }}, {{ once: true }});
}})();";
        }

        /// <summary>
        /// The checks run in this order: disposal, protocol present, nonce prefix, handshake, close
        /// method, theme, method allow-list. Only a request that passes all of them reaches the
        /// application.
        /// </summary>
        public async Task<object> HandleAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            // The diagnostic-log request carries web-client diagnostics, not a business command —
            // route it before the command handling; only a managed document may write log lines.
            if (string.Equals(request.Method, "GalvaRia.diagnosticLog", StringComparison.Ordinal))
            {
                return WriteDiagnosticLog(request, context);
            }
            if (_disposed)
            {
                LogRejected("document-closed", request.Method, request.SessionId);
                throw new ObjectDisposedException(nameof(GalvaRiaHostedWebApplicationBridge));
            }
            GalvaRiaHostedWebProtocol protocol = _application.Protocol;
            // A missing session id becomes empty, which always fails the nonce check below.
            string id = request.SessionId ?? string.Empty;
            if (protocol == null)
            {
                LogRejected("unsupported-method", request.Method, id);
                throw new NotSupportedException("此文档没有原生命令权限。");
            }
            // A well-formed id is 64 nonce characters, ":" and a 36-character UUID, 101 in all,
            // which fits under the 120 limit.
            if (!id.StartsWith(_nonce + ":", StringComparison.Ordinal) || id.Length > 120)
            {
                LogRejected("foreign-nonce", request.Method, id);
                throw new UnauthorizedAccessException("无效的 Web 文档会话。");
            }
            // A handshake from a new id replaces the current document: the old one is cancelled
            // and reported closed. A handshake from the current id falls through and is forwarded
            // like any method, so it must also appear in protocol.Methods.
            if (request.Method == protocol.HandshakeMethod && id != _documentId)
            {
                CloseDocument("handshake-replaced");
                // A new source is needed because CloseDocument leaves the field null.
                _documentLifetime = new CancellationTokenSource();
                _documentId = id;
                _closedDocumentId = null;
                LogHelper.Quote.LogInfo("GalvaRiaHostedWebApplicationBridge.Handshake doc=" + GalvaRiaWebLogSanitizer.DocumentTag(id));
            }
            // Requests from any id other than the current one are rejected, including the replaced
            // id after a new handshake.
            if (_documentId != id)
            {
                var reason = _closedDocumentId == id ? "document-closed" : "not-handshaken";
                LogRejected(reason, request.Method, id);
                throw new UnauthorizedAccessException("Web 文档尚未与原生宿主握手。");
            }
            // Closing returns null without calling the application. Later requests from this id
            // are rejected as "document-closed".
            if (request.Method == protocol.DocumentClosedMethod)
            {
                CloseDocument("pagehide");
                return null;
            }
            // The host answers the theme itself; this needs a handshake but no entry in
            // protocol.Methods.
            if (request.Method == "GalvaRia.getTheme") return GalvaRiaWebThemeProtocol.GetCurrent();
            if (request.Method == null || !protocol.Methods.Contains(request.Method))
            {
                LogRejected("unsupported-method", request.Method, id);
                throw new NotSupportedException("受管应用不支持此宿主方法。");
            }
            // The source is read once into a local, so this call keeps the token of the document
            // it began under even if a handshake replaces the field meanwhile.
            var lifetime = _documentLifetime;
            if (lifetime == null) throw new UnauthorizedAccessException("Web 文档已关闭。");
            var cancellationToken = lifetime.Token;
            var result = await _application.InvokeAsync(id, request.Method, request.Parameters ?? default, cancellationToken);
            // If the document was closed or replaced while awaiting, the result is dropped and
            // OperationCanceledException is thrown.
            cancellationToken.ThrowIfCancellationRequested();
            return result;
        }

        /// <summary>
        /// Writes web-client diagnostic lines into the host log, per managed document. There is no
        /// handshake on this method, so the check is the document nonce plus, when the current URL
        /// is known, that it is an allowed document; every line is bounded (count, field lengths)
        /// and its token fields are allow-listed.
        /// </summary>
        private object WriteDiagnosticLog(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            string id = request.SessionId ?? string.Empty;
            // After disposal, diagnostic requests are dropped silently instead of throwing.
            if (_disposed)
            {
                LogRejected("document-closed", request.Method, id);
                return null;
            }
            string prefix = _application.Protocol?.DiagnosticLogPrefix;
            if (prefix == null)
            {
                LogRejected("unsupported-method", request.Method, id);
                throw new NotSupportedException("此文档未启用诊断日志。");
            }
            // When the context has no current URL, the origin check is skipped and only the nonce
            // check applies.
            var currentUrl = context?.CurrentUrl;
            if (!string.IsNullOrEmpty(currentUrl))
            {
                if (!Uri.TryCreate(currentUrl, UriKind.Absolute, out var currentUri) || !_application.IsDocumentAllowed(currentUri))
                {
                    LogRejected("document-not-allowed", request.Method, id);
                    throw new UnauthorizedAccessException("此来源不允许写入诊断日志。");
                }
            }
            // No handshake is needed, so ids from before the handshake and closed ids are still
            // accepted.
            if (!id.StartsWith(_nonce + ":", StringComparison.Ordinal) || id.Length > 120)
            {
                LogRejected("foreign-nonce", request.Method, id);
                throw new UnauthorizedAccessException("无效的 Web 文档会话。");
            }
            // The global switch is checked before counting, so lines that are switched off do not
            // use up a document's budget.
            if (!GalvaRiaWebDiagnostics.ShouldEmitDiagnosticLog()) return null;
            // The first 500 lines per id are written. The 501st logs a single drop warning, and
            // later lines are discarded without any log.
            if (!TryCountDiagnosticLog(id, out var writeDroppedLog))
            {
                if (writeDroppedLog)
                {
                    LogHelper.Quote.LogWarn($"[{prefix}] web-diagnostic-dropped limit={DiagnosticLogLimitPerDocument} doc={GalvaRiaWebLogSanitizer.DocumentTag(id)}");
                }
                return null;
            }
            var phase = id == _documentId ? "active" : id == _closedDocumentId ? "closed" : "pre-handshake";
            var parameters = request.Parameters;
            // Token fields are limited to 64 characters and the allow-list; free-text fields are
            // only truncated and flattened.
            var kind = ReadDiagnosticField(parameters, "kind", 64, token: true);
            var stage = ReadDiagnosticField(parameters, "stage", 64, token: true);
            var method = ReadDiagnosticField(parameters, "method", 64, token: true);
            var status = ReadDiagnosticField(parameters, "status", 64, token: true);
            var message = ReadDiagnosticField(parameters, "message", 200);
            var payload = ReadDiagnosticField(parameters, "payload", 300);
            var error = ReadDiagnosticField(parameters, "error", 200);
            LogHelper.Quote.LogInfo($"[{prefix}] web-diagnostic phase={phase} kind={kind} stage={stage} method={method} status={status} message={message} payload={payload} error={error} doc={GalvaRiaWebLogSanitizer.DocumentTag(id)}");
            return null;
        }

        /// <summary>
        /// A token field that is missing, null or an empty string becomes "none". Any other value
        /// is returned only if it has at most maxLength characters and matches the token pattern;
        /// otherwise it becomes "redacted", so "load.start" is kept but "a b" is not. A text field
        /// is cut to maxLength and made into a single line.
        /// </summary>
        private static string ReadDiagnosticField(JsonElement? parameters, string name, int maxLength, bool token = false)
        {
            JsonElement element = default;
            // If parameters is missing or not a JSON object, every field counts as not found.
            bool found = parameters is { ValueKind: JsonValueKind.Object } value && value.TryGetProperty(name, out element);
            if (token && (!found || element.ValueKind == JsonValueKind.Null
                || (element.ValueKind == JsonValueKind.String && string.IsNullOrEmpty(element.GetString()))))
            {
                return "none";
            }
            // A non-string value, such as a number or an object, is logged in the element's text
            // form.
            var text = !found ? string.Empty : element.ValueKind == JsonValueKind.String ? (element.GetString() ?? string.Empty) : element.ToString();
            if (token)
            {
                return text.Length <= maxLength && DiagnosticTokenPattern.IsMatch(text) ? text : "redacted";
            }
            // With maxLength 200, a high surrogate at index 199 followed by a low surrogate at
            // index 200 shortens the cut to 199, so the pair is not split.
            var length = Math.Min(text.Length, maxLength);
            if (length < text.Length && length > 0 && char.IsHighSurrogate(text[length - 1]) && char.IsLowSurrogate(text[length])) length--;
            var builder = new System.Text.StringBuilder(length);
            for (var i = 0; i < length; i++)
            {
                var c = text[i];
                // Control characters such as CR, LF and tab, and the two Unicode line separators,
                // become spaces so each entry stays on one log line.
                if (char.IsControl(c) || c == '\u2028' || c == '\u2029') builder.Append(' ');
                else if (char.IsHighSurrogate(c))
                {
                    // Only complete surrogate pairs are copied; a lone half of a pair becomes a
                    // space.
                    if (i + 1 < length && char.IsLowSurrogate(text[i + 1])) builder.Append(c).Append(text[++i]);
                    else builder.Append(' ');
                }
                else if (char.IsLowSurrogate(c)) builder.Append(' ');
                else builder.Append(c);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Returns true while the id is under its 500-line limit. When the limit is reached it
        /// returns false, and writeDroppedLog is true only the first time.
        /// </summary>
        private bool TryCountDiagnosticLog(string documentId, out bool writeDroppedLog)
        {
            lock (_diagnosticLogSync)
            {
                if (!_diagnosticLogCounters.TryGetValue(documentId, out var counter))
                {
                    // When all 16 slots are full, the id registered earliest is removed. If that
                    // document writes again, its count starts from zero.
                    if (_diagnosticLogCounters.Count == DiagnosticLogDocumentCapacity)
                    {
                        var documentIdToRemove = _diagnosticLogCounterOrder.First.Value;
                        _diagnosticLogCounterOrder.RemoveFirst();
                        _diagnosticLogCounters.Remove(documentIdToRemove);
                    }
                    counter = new DiagnosticLogCounter();
                    _diagnosticLogCounters.Add(documentId, counter);
                    _diagnosticLogCounterOrder.AddLast(documentId);
                }
                if (counter.Count < DiagnosticLogLimitPerDocument)
                {
                    counter.Count++;
                    writeDroppedLog = false;
                    return true;
                }
                writeDroppedLog = !counter.DroppedLogWritten;
                counter.DroppedLogWritten = true;
                return false;
            }
        }

        private void LogRejected(string reason, string method, string id)
        {
            // The method name is logged as "null" when missing. It becomes "redacted" when longer
            // than 128 characters, when it has characters outside the safe set, or when it
            // contains a hex run of 8 or more; for example "getUser" is kept but "load_DEADBEEF"
            // is not.
            var methodForLog = method == null ? "null" : method.Length > 128 || !SafeMethodNamePattern.IsMatch(method)
                || HexRunPattern.IsMatch(method) ? "redacted" : method;
            LogHelper.Quote.LogWarn($"GalvaRiaHostedWebApplicationBridge.Rejected reason={reason} method={methodForLog} doc={GalvaRiaWebLogSanitizer.DocumentTag(id)}");
        }

        /// <summary>
        /// The lifetime is cancelled first, so calls still running fail before DocumentClosed
        /// fires. With no current document this only clears the lifetime and keeps the previous
        /// closed id.
        /// </summary>
        private void CloseDocument(string reason)
        {
            var lifetime = _documentLifetime;
            _documentLifetime = null;
            lifetime?.Cancel();
            lifetime?.Dispose();
            var id = _documentId;
            _documentId = null;
            if (id != null)
            {
                _closedDocumentId = id;
                LogHelper.Quote.LogInfo("GalvaRiaHostedWebApplicationBridge.DocumentClosed reason=" + reason + " doc=" + GalvaRiaWebLogSanitizer.DocumentTag(id));
                // The callback is raised only for a document that had completed a handshake.
                _application.DocumentClosed?.Invoke(id);
            }
        }

        /// <summary>
        /// Safe to call repeatedly. Afterwards IsAllowed is false, HandleAsync throws and
        /// diagnostic lines are dropped.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            CloseDocument("dispose");
        }

        /// <summary>
        /// Mutable per-document state, read and changed only under _diagnosticLogSync.
        /// </summary>
        private sealed class DiagnosticLogCounter
        {
            internal int Count { get; set; }
            internal bool DroppedLogWritten { get; set; }
        }
    }
}

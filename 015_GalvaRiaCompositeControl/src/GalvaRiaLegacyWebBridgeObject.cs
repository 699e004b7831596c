/*
 * Wraps a scenario bridge object and forwards its name, lifetime hooks, URL check, scripts and
 * environment setup to it unchanged, so only request dispatch behaves differently. HandleAsync
 * looks the method up in the scenario's handler table, which is built once on first use. If there
 * is no exact hit and the request has no parameters, it rewrites an inline call such as
 * "Foo.bar(3)" into method "Foo.bar" with a one-element integer array and looks up again. Unknown
 * methods throw, and most handled calls are logged before the handler runs.
 */
namespace GalvaRia.CompositeControl
{
    /// <summary>
    /// 将受测浏览器对象转换为旧版 Web 协议，避免新旧页面直接共享可变 bridge 状态。
    /// </summary>
    internal sealed partial class GalvaRiaLegacyWebBridgeObject : CalreVioWebBridgeObject, CalreVioWebDocumentLifetime, System.IDisposable
    {
        private readonly GalvaRiaWebBridgeObjectBase _scenario;
        /// <summary>
        /// Lazy, so scenario.BuildHandlers runs only on the first HandleAsync and its table is
        /// reused for every later request.
        /// </summary>
        private readonly System.Lazy<System.Collections.Generic.IReadOnlyDictionary<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object>>>> _handlers;
        /// <summary>
        /// Matches a dotted name followed by one integer in parentheses, with spaces allowed inside
        /// them; for example, "A.b( -7 )" yields method "A.b" and value "-7".
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("^(?<method>[A-Za-z0-9_.]+)\\(\\s*(?<value>-?\\d+)\\s*\\)$", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
        private static partial System.Text.RegularExpressions.Regex LegacyInlineMethodPattern { get; }
        public GalvaRiaLegacyWebBridgeObject(GalvaRiaWebBridgeObjectBase scenario)
        {
            _scenario = scenario;
            _handlers = new System.Lazy<System.Collections.Generic.IReadOnlyDictionary<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object>>>>(scenario.BuildHandlers);
        }
        public string Name => _scenario.Name;
        /// <summary>
        /// Forwards only when the scenario implements the lifetime interface; otherwise the call
        /// does nothing.
        /// </summary>
        public void OnNavigationStarted()
        {
            (_scenario as CalreVioWebDocumentLifetime)?.OnNavigationStarted();
        }
        /// <summary>
        /// Disposes the scenario only if it is disposable; the handler table itself is not
        /// released.
        /// </summary>
        public void Dispose()
        {
            (_scenario as System.IDisposable)?.Dispose();
        }
        public bool IsAllowed(System.Uri uri)
        {
            return _scenario.IsAllowed(uri);
        }
        public string BuildDocumentStartScript()
        {
            return _scenario.BuildDocumentStartScript();
        }
        public System.Threading.Tasks.Task<string> BuildNavigationCompletedScriptAsync(GalvaRiaWebBridgeContext context)
        {
            return _scenario.BuildNavigationCompletedScriptAsync(context);
        }
        public void ConfigureEnvironment(Avalonia.Controls.WebViewEnvironmentRequestedEventArgs args)
        {
            _scenario.ConfigureEnvironment(args);
        }
        public System.Threading.Tasks.Task<object> HandleAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
        {
            var method = request.Method ?? string.Empty;
            System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, System.Threading.Tasks.Task<object>>? handler;
            // Normalization runs only when the raw name misses, so a handler registered under the
            // literal inline text wins. On success, method holds the bare name, which the log
            // check below also uses.
            if (!_handlers.Value.TryGetValue(method, out handler) && TryNormalizeLegacyInlineMethod(request, out method))
            {
                _handlers.Value.TryGetValue(method, out handler);
            }
            // Null when both lookups miss or the name could not be normalized; the message quotes
            // the original request.Method.
            if (handler is null)
            {
                throw new System.NotSupportedException("client method not supported: " + request.Method);
            }
            // These two methods, compared ignoring case, skip the info log but are still
            // dispatched.
            if (!System.StringComparer.OrdinalIgnoreCase.Equals(method, "GalvaRia.diagnosticLog")
                && !System.StringComparer.OrdinalIgnoreCase.Equals(method, "OptionMarket.getSnapshot"))
            {
                GalvaRia.Logging.LogHelper.Quote.LogInfo($"GalvaRiaWebBridge[{Name}].Handle: method={method}, url={GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl)}");
            }
            return handler(request, context);
        }
        private static bool TryNormalizeLegacyInlineMethod(GalvaRiaWebBridgeRequest request, out string normalizedMethod)
        {
            // Starts as the raw name, so every false return hands it back unchanged.
            normalizedMethod = request.Method ?? string.Empty;
            // Requests that already carry parameters are never rewritten.
            if (request.Parameters is not null || string.IsNullOrWhiteSpace(normalizedMethod))
            {
                return false;
            }
            var match = LegacyInlineMethodPattern.Match(normalizedMethod);
            if (!match.Success)
            {
                return false;
            }
            var methodName = match.Groups["method"].Value;
            // Fails when the digits overflow int; for example, "A.b(99999999999)" matches the
            // pattern but returns false here.
            if (!int.TryParse(
                    match.Groups["value"].Value,
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var parameter))
            {
                return false;
            }
            // Mutates the request in place, so for "X.y(3)" the handler receives method "X.y" and
            // parameters serialized as [3].
            request.Method = methodName;
            request.Parameters = GalvaRia.Util.JsonHelper.SerializeToElement(new[] { parameter });
            normalizedMethod = methodName;
            return true;
        }
    }
}

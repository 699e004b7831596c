/*
 * Wraps a scenario bridge object and forwards its name, URL check, scripts and environment setup
 * to it unchanged. Requests are dispatched through a handler table that the scenario builds once,
 * on first use. When a method name has no exact entry, a legacy inline form such as "X.y(3)" that
 * arrives without parameters is rewritten to method "X.y" with parameters [3] and looked up again.
 * Unknown methods throw NotSupportedException, and most calls are logged before their handler
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl;

internal sealed partial class GalvaRiaLegacyWebBridgeObject : CalreVioWebBridgeObject
{
    /// <summary>
    /// Anchored at both ends, it matches a name of letters, digits, underscores and dots, then one
    /// optionally negative integer in parentheses with optional surrounding spaces; "a.b(1,2)" or
    /// "a.b(x)" do not match.
    /// </summary>
    private static readonly Regex LegacyInlineMethodPattern = new(
        @"^(?<method>[A-Za-z0-9_.]+)\(\s*(?<value>-?\d+)\s*\)$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private readonly GalvaRiaWebBridgeObjectBase _scenario;
    private readonly Lazy<IReadOnlyDictionary<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>> _handlers;

    public GalvaRiaLegacyWebBridgeObject(GalvaRiaWebBridgeObjectBase scenario)
    {
        _scenario = scenario;
        // Building the table is deferred to the first HandleAsync, and Lazy's default thread-safe
        // mode runs BuildHandlers once even if calls race.
        _handlers = new Lazy<IReadOnlyDictionary<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>>(scenario.BuildHandlers);
    }

    public string Name => _scenario.Name;

    public bool IsAllowed(Uri uri) => _scenario.IsAllowed(uri);

    public string BuildDocumentStartScript() => _scenario.BuildDocumentStartScript();

    public Task<string> BuildNavigationCompletedScriptAsync(GalvaRiaWebBridgeContext context) => _scenario.BuildNavigationCompletedScriptAsync(context);

    public void ConfigureEnvironment(WebViewEnvironmentRequestedEventArgs args) => _scenario.ConfigureEnvironment(args);

    public Task<object?> HandleAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
    {
        var method = request.Method ?? string.Empty;
        // Rewriting is attempted only after the exact lookup fails; on success `method` holds the
        // bare name, and on failure `handler` stays null from the first TryGetValue.
        if (!_handlers.Value.TryGetValue(method, out var handler) && TryNormalizeLegacyInlineMethod(request, out method))
        {
            _handlers.Value.TryGetValue(method, out handler);
        }

        if (handler is null)
        {
            throw new NotSupportedException("client method not supported: " + request.Method);
        }

        // These two names, compared case-insensitively, skip the info log.
        if (!string.Equals(method, "GalvaRia.diagnosticLog", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(method, "OptionMarket.getSnapshot", StringComparison.OrdinalIgnoreCase))
        {
            LogHelper.Quote.LogInfo($"GalvaRiaWebBridge[{Name}].Handle: method={method}, url={GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl)}");
        }

        return handler(request, context);
    }

    private static bool TryNormalizeLegacyInlineMethod(GalvaRiaWebBridgeRequest request, out string normalizedMethod)
    {
        normalizedMethod = request.Method ?? string.Empty;
        if (request.Parameters is not null || string.IsNullOrWhiteSpace(normalizedMethod))
        {
            return false;
        }

        var match = LegacyInlineMethodPattern.Match(normalizedMethod);
        if (!match.Success)
        {
            return false;
        }

        var method = match.Groups["method"].Value;
        // A value outside the Int32 range, such as "(9999999999)", fails here, so the request
        // stays untouched and HandleAsync throws NotSupportedException.
        if (!int.TryParse(match.Groups["value"].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsedValue))
        {
            return false;
        }

        // The request object itself is mutated, so the handler and any later reader see the
        // rewritten method and a JSON array holding the single integer.
        request.Method = method;
        request.Parameters = JsonHelper.SerializeToElement(new[] { parsedValue });
        normalizedMethod = method;
        return true;
    }
}

/*
 * Builds sanitized trace entries for calls between a web page and the client through a bridge
 * object, and hands them to the configured sink, logging and swallowing sink failures.
 * TraceRequest keeps per-call state in a concurrent dictionary keyed by request id. A Pending
 * trace creates it, a Slow trace marks it, and any other status removes it, so the source access
 * and URL captured at the start are reused for later traces of the same call.
 * TraceSlowIfNeededAsync runs beside a call and emits Slow only if the call has not finished when
 * the threshold elapses. Dispose sets a flag that turns every trace method into a no-op.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Logging;
using GalvaRia.Util;
using LogHelper = GalvaRia.Logging.LogHelper;

namespace GalvaRia.CompositeControl;

/// <summary>
/// IsTruncated tells whether Text was cut at the length limit.
/// </summary>
internal readonly record struct GalvaRiaWebBridgeSanitizedPayload(
    string Text,
    bool IsTruncated);

internal static class GalvaRiaWebBridgeTraceSanitizer
{
    /// <summary>
    /// Longer output keeps the first 12000 characters and appends an ellipsis.
    /// </summary>
    private const int MaxPayloadLength = 12000;
    /// <summary>
    /// Matched as case-insensitive substrings of property names after removing underscores and
    /// hyphens, so "user_id", "X-Auth-Token" and "accountNo" are all masked.
    /// </summary>
    private static readonly string[] SensitiveNameFragments =
        ["password", "passwd", "pwd", "token", "authorization", "cookie",
         "sessionid", "signvalid", "thirdsign", "secret", "account", "userid",
         "mobile", "phone"];
    /// <summary>
    /// In free text, a sensitive key followed by ':' or '=' and its value up to a comma, semicolon,
    /// whitespace, brace or quote becomes key=***. For example, "token": "xyz" becomes token=***.
    /// </summary>
    private static readonly Regex SensitiveAssignmentPattern = new(
        @"(?i)[""']?(password|passwd|pwd|token|authorization|cookie|session[_-]?id|signvalid|thirdsign|secret|account|user[_-]?id|mobile|phone)[""']?\s*[:=]\s*[""']?[^,;\s}""']+[""']?",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex BearerPattern = new(
        @"(?i)bearer\s+[a-z0-9._~+\-/]+=*",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex UrlPattern = new(
        @"https?://[^\s<>""]+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    internal static string Sanitize(JsonElement? element)
        => SanitizeWithMetadata(element).Text;

    /// <summary>
    /// Catching every exception means a failure yields a fixed placeholder rather than the
    /// unsanitized payload.
    /// </summary>
    internal static GalvaRiaWebBridgeSanitizedPayload SanitizeWithMetadata(JsonElement? element)
    {
        try
        {
            if (element is not { ValueKind: not JsonValueKind.Undefined and not JsonValueKind.Null })
                return new(string.Empty, false);

            var value = SanitizeElement(element.Value, null);
            // Truncation applies to the reserialized string, so a long payload can be cut in the
            // middle of its JSON.
            return TruncateWithMetadata(JsonHelper.SerializeObjectByModel(value));
        }
        catch
        {
            return new("<负载脱敏失败，内容已隐藏>", false);
        }
    }

    internal static string Sanitize(object? value)
        => SanitizeWithMetadata(value).Text;

    /// <summary>
    /// Arbitrary objects are first serialized to a JsonElement so they take the same masking path
    /// as JSON parameters.
    /// </summary>
    internal static GalvaRiaWebBridgeSanitizedPayload SanitizeWithMetadata(object? value)
    {
        try
        {
            return value is null
                ? new(string.Empty, false)
                : SanitizeWithMetadata(JsonHelper.SerializeToElement<object>(value));
        }
        catch
        {
            return new("<负载脱敏失败，内容已隐藏>", false);
        }
    }

    internal static bool IsEmptyResult(object? result)
        => GetEmptyKind(result) != GalvaRiaWebBridgeEmptyKind.None;

    /// <summary>
    /// Strings are classified directly, with whitespace-only counting as empty. Other objects are
    /// serialized first, and a serialization failure counts as not empty.
    /// </summary>
    internal static GalvaRiaWebBridgeEmptyKind GetEmptyKind(object? result)
    {
        if (result is null)
            return GalvaRiaWebBridgeEmptyKind.Null;

        if (result is string text)
            return string.IsNullOrWhiteSpace(text)
                ? GalvaRiaWebBridgeEmptyKind.EmptyString
                : GalvaRiaWebBridgeEmptyKind.None;

        try
        {
            var element = JsonHelper.SerializeToElement<object>(result);
            return element.ValueKind switch
            {
                JsonValueKind.Undefined or JsonValueKind.Null => GalvaRiaWebBridgeEmptyKind.Null,
                JsonValueKind.String when string.IsNullOrWhiteSpace(element.GetString()) => GalvaRiaWebBridgeEmptyKind.EmptyString,
                JsonValueKind.Array when element.GetArrayLength() == 0 => GalvaRiaWebBridgeEmptyKind.EmptyArray,
                JsonValueKind.Object when !element.EnumerateObject().Any() => GalvaRiaWebBridgeEmptyKind.EmptyObject,
                _ => GalvaRiaWebBridgeEmptyKind.None
            };
        }
        catch
        {
            return GalvaRiaWebBridgeEmptyKind.None;
        }
    }

    /// <summary>
    /// Order matters. Truncating first bounds the regex input. Bearer runs before the assignment
    /// pattern, so "Authorization: Bearer abc" becomes "Authorization: Bearer ***" and then
    /// "Authorization=*** ***". With the order reversed, the assignment pattern would take "Bearer"
    /// as the value and leave "abc" visible.
    /// </summary>
    internal static string SanitizeText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var safe = Truncate(value);
        safe = BearerPattern.Replace(safe, "Bearer ***");
        safe = SensitiveAssignmentPattern.Replace(safe, match => match.Groups[1].Value + "=***");
        safe = UrlPattern.Replace(safe, match => SanitizeUrlInText(match.Value));
        return safe;
    }

    /// <summary>
    /// A sensitive name masks the whole value, including nested objects and arrays. Numbers that
    /// fit neither long nor decimal (e.g. 1e400) fall through to their raw text.
    /// </summary>
    private static object? SanitizeElement(JsonElement element, string? propertyName)
    {
        if (IsSensitiveName(propertyName))
            return "***";

        return element.ValueKind switch
        {
            JsonValueKind.Object => SanitizeObject(element),
            JsonValueKind.Array => element.EnumerateArray().Select(item => SanitizeElement(item, propertyName)).ToList(),
            JsonValueKind.String => SanitizeString(element.GetString() ?? string.Empty),
            JsonValueKind.Number when element.TryGetInt64(out var integer) => integer,
            JsonValueKind.Number when element.TryGetDecimal(out var decimalValue) => decimalValue,
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            _ => element.GetRawText()
        };
    }

    private static bool IsSensitiveName(string? propertyName)
    {
        if (string.IsNullOrWhiteSpace(propertyName))
            return false;

        // For example, "Pass-Word" becomes "PassWord", which contains "password".
        var normalized = propertyName.Replace("_", string.Empty, StringComparison.Ordinal)
                                     .Replace("-", string.Empty, StringComparison.Ordinal);
        return SensitiveNameFragments.Any(fragment => normalized.Contains(fragment, StringComparison.OrdinalIgnoreCase));
    }

    private static string SanitizeString(string value)
    {
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
            (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
             uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
        {
            return uri.GetLeftPart(UriPartial.Path);
        }

        return SanitizeText(value);
    }

    private static Dictionary<string, object?> SanitizeObject(JsonElement element)
    {
        // Names are kept exactly as sent; if a JSON object repeats a name, the later value
        // overwrites the earlier one.
        var values = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
            values[property.Name] = SanitizeElement(property.Value, property.Name);
        return values;
    }

    private static string Truncate(string value)
        => TruncateWithMetadata(value).Text;

    private static GalvaRiaWebBridgeSanitizedPayload TruncateWithMetadata(string value)
        => value.Length <= MaxPayloadLength
            ? new(value, false)
            : new(value[..MaxPayloadLength] + "…", true);

    private static string SanitizeUrlInText(string value)
    {
        if (!Uri.TryCreate(value.TrimEnd('.', ',', ';', ')'), UriKind.Absolute, out var uri))
            return "<URL 已隐藏>";

        return uri.GetLeftPart(UriPartial.Path);
    }
}

internal sealed class GalvaRiaWebBridgeDebugInvocationWaiter
{
    internal GalvaRiaWebBridgeDebugInvocationWaiter(DateTimeOffset startedAt)
    {
        StartedAt = startedAt;
        // RunContinuationsAsynchronously keeps awaiting code from running inline on the thread
        // that sets the result.
        Completion = new TaskCompletionSource<GalvaRiaWebBridgeDebugInvocationResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
    }

    internal DateTimeOffset StartedAt { get; }

    internal TaskCompletionSource<GalvaRiaWebBridgeDebugInvocationResult> Completion { get; }
}

/// <summary>
/// IsAllowed is true when either the bridge object's production check or the debug policy accepts
/// the current URL.
/// </summary>
internal readonly record struct GalvaRiaWebBridgeSourceAccess(
    bool ProductionSourceAllowed,
    bool DebugSourceAllowed,
    bool IsAllowed);

internal sealed class GalvaRiaWebBridgeDiagnosticsSession : IDisposable
{
    private readonly GalvaRiaWebBridgeContext _context;
    private readonly CalreVioWebBridgeObject _bridgeObject;
    private readonly GalvaRiaWebBridgeDebugOptions _options;
    private readonly ConcurrentDictionary<string, InvocationState> _invocations = new(StringComparer.Ordinal);
    /// <summary>
    /// 0 while live and 1 after Dispose; it is set with Interlocked and read with Volatile.
    /// </summary>
    private int _disposed;

    internal GalvaRiaWebBridgeDiagnosticsSession(
        GalvaRiaWebBridgeContext context,
        CalreVioWebBridgeObject bridgeObject,
        GalvaRiaWebBridgeDebugOptions options)
    {
        _context = context;
        _bridgeObject = bridgeObject;
        _options = options;
    }

    internal bool IsCurrentSourceAllowed()
        => EvaluateSourceAccess().IsAllowed;

    /// <summary>
    /// Cancellation of the delay means the caller stopped waiting, so nothing is traced. The Slow
    /// entry records elapsed time at the moment the threshold passes, and the underlying call keeps
    /// running.
    /// </summary>
    internal async Task TraceSlowIfNeededAsync(
        GalvaRiaWebBridgeRequest request,
        DateTimeOffset startedAt,
        Stopwatch stopwatch,
        Func<bool> isCompleted,
        CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(_options.EffectiveSlowThreshold, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (Volatile.Read(ref _disposed) == 0 && !isCompleted())
        {
            TraceRequest(
                request,
                startedAt,
                GalvaRiaWebBridgeTraceStatus.Slow,
                null,
                "slow_threshold_exceeded",
                "调用超过诊断慢阈值；真实业务任务仍在继续。",
                stopwatch.ElapsedMilliseconds);
        }
    }

    internal void TraceRequest(
        GalvaRiaWebBridgeRequest request,
        DateTimeOffset startedAt,
        GalvaRiaWebBridgeTraceStatus status,
        object? result,
        string errorCode,
        string errorMessage,
        long elapsedMilliseconds)
    {
        if (Volatile.Read(ref _disposed) != 0)
            return;

        // A request without an id gets a fresh GUID, so its Pending and final traces do not share
        // state.
        var invocationId = request.Id ?? Guid.NewGuid().ToString("N");
        var state = GetInvocationState(invocationId, status);
        // Marking the shared state makes the later terminal trace of the same id report
        // ExceededSlowThreshold as true.
        if (status == GalvaRiaWebBridgeTraceStatus.Slow)
            state.MarkSlow();

        var requestPayload = GalvaRiaWebBridgeTraceSanitizer.SanitizeWithMetadata(request.Parameters);
        var resultPayload = GalvaRiaWebBridgeTraceSanitizer.SanitizeWithMetadata(result);
        // EmptyKind is computed only for Empty status; every other status reports None.
        var emptyKind = status == GalvaRiaWebBridgeTraceStatus.Empty
            ? GalvaRiaWebBridgeTraceSanitizer.GetEmptyKind(result)
            : GalvaRiaWebBridgeEmptyKind.None;

        SafeTrace(new GalvaRiaWebBridgeTraceEntry(
            invocationId,
            startedAt,
            GalvaRiaWebBridgeTraceDirection.WebToClient,
            status,
            _context.Options.Scenario ?? _bridgeObject.Name,
            request.Method ?? string.Empty,
            requestPayload.Text,
            resultPayload.Text,
            errorCode,
            GalvaRiaWebBridgeTraceSanitizer.SanitizeText(errorMessage),
            elapsedMilliseconds,
            state.SafeUrl)
        {
            DebugSessionId = _options.EffectiveSessionId,
            ExceededSlowThreshold = state.ExceededSlowThreshold,
            ProductionSourceAllowed = state.SourceAccess.ProductionSourceAllowed,
            DebugSourceAllowed = state.SourceAccess.DebugSourceAllowed,
            EmptyKind = emptyKind,
            PayloadTruncated = requestPayload.IsTruncated || resultPayload.IsTruncated
        });

        // Removing on terminal status keeps the dictionary bounded. A terminal trace with no
        // earlier state creates state through GetOrAdd and removes it right after.
        if (IsTerminal(status))
            _invocations.TryRemove(invocationId, out _);
    }

    /// <summary>
    /// Pushes keep no dictionary state: source access and URL are evaluated at call time, elapsed
    /// is 0, and the id is a "push_" GUID.
    /// </summary>
    internal void TraceClientPush(string method, object? payload)
    {
        if (Volatile.Read(ref _disposed) != 0)
            return;

        var sourceAccess = EvaluateSourceAccess();
        var payloadSnapshot = GalvaRiaWebBridgeTraceSanitizer.SanitizeWithMetadata(payload);
        SafeTrace(new GalvaRiaWebBridgeTraceEntry(
            "push_" + Guid.NewGuid().ToString("N"),
            DateTimeOffset.UtcNow,
            GalvaRiaWebBridgeTraceDirection.ClientToWeb,
            GalvaRiaWebBridgeTraceStatus.ClientPush,
            _context.Options.Scenario ?? _bridgeObject.Name,
            method,
            payloadSnapshot.Text,
            string.Empty,
            string.Empty,
            string.Empty,
            0,
            GalvaRiaWebLogSanitizer.SafeUrl(_context.CurrentUrl))
        {
            DebugSessionId = _options.EffectiveSessionId,
            ProductionSourceAllowed = sourceAccess.ProductionSourceAllowed,
            DebugSourceAllowed = sourceAccess.DebugSourceAllowed,
            PayloadTruncated = payloadSnapshot.IsTruncated
        });
    }

    public void Dispose()
    {
        // The flag is set before the dictionary is cleared, so traces that check the flag
        // afterward return early.
        Interlocked.Exchange(ref _disposed, 1);
        _invocations.Clear();
    }

    private InvocationState GetInvocationState(string invocationId, GalvaRiaWebBridgeTraceStatus status)
    {
        // Pending always replaces existing state, so a reused id starts fresh; other statuses
        // reuse existing state or create it.
        if (status == GalvaRiaWebBridgeTraceStatus.Pending)
        {
            var state = CreateInvocationState();
            _invocations[invocationId] = state;
            return state;
        }

        return _invocations.GetOrAdd(invocationId, _ => CreateInvocationState());
    }

    private InvocationState CreateInvocationState()
        => new(EvaluateSourceAccess(), GalvaRiaWebLogSanitizer.SafeUrl(_context.CurrentUrl));

    private GalvaRiaWebBridgeSourceAccess EvaluateSourceAccess()
    {
        // An empty or unparsable current URL yields all three flags false.
        if (!Uri.TryCreate(_context.CurrentUrl, UriKind.Absolute, out var uri))
            return new(false, false, false);

        var productionSourceAllowed = _bridgeObject.IsAllowed(uri);
        var debugSourceAllowed = GalvaRiaWebBridgeDebugAccessPolicy.IsBridgeAllowed(uri);
        return new(
            productionSourceAllowed,
            debugSourceAllowed,
            GalvaRiaWebBridgeDebugAccessPolicy.IsBridgeAllowed(uri, productionSourceAllowed));
    }

    /// <summary>
    /// Sink exceptions are logged with a sanitized message and swallowed, so a tracing failure does
    /// not reach the bridge call.
    /// </summary>
    private void SafeTrace(GalvaRiaWebBridgeTraceEntry entry)
    {
        try
        {
            _options.TraceSink.OnTrace(entry);
        }
        catch (Exception exception)
        {
            LogHelper.Quote.LogWarn(
                "GalvaRiaWebBridge.TraceSink failed: error=" +
                GalvaRiaWebBridgeTraceSanitizer.SanitizeText(exception.Message));
        }
    }

    /// <summary>
    /// For example, Pending and Slow keep the state, while Empty and any other status end the call.
    /// </summary>
    private static bool IsTerminal(GalvaRiaWebBridgeTraceStatus status)
        => status is not GalvaRiaWebBridgeTraceStatus.Pending
            and not GalvaRiaWebBridgeTraceStatus.Slow;

    /// <summary>
    /// Source access and URL are captured once at creation; the slow flag only ever goes from 0 to
    /// 1.
    /// </summary>
    private sealed class InvocationState
    {
        private int _exceededSlowThreshold;

        internal InvocationState(GalvaRiaWebBridgeSourceAccess sourceAccess, string? safeUrl)
        {
            SourceAccess = sourceAccess;
            SafeUrl = safeUrl;
        }

        internal GalvaRiaWebBridgeSourceAccess SourceAccess { get; }

        internal string? SafeUrl { get; }

        internal bool ExceededSlowThreshold => Volatile.Read(ref _exceededSlowThreshold) != 0;

        internal void MarkSlow() => Interlocked.Exchange(ref _exceededSlowThreshold, 1);
    }
}

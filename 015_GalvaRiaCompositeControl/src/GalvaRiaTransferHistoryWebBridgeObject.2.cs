/*
 * Bridge object for the transfer history web page, exposing two methods. getContext sends a
 * "TransferHistory.ContextRequested" event to the host's query callback and returns its answer. It
 * throws when there is no callback or no answer. reportDiagnostic turns API diagnostics posted by
 * the page into a single trade log line, but only when diagnostic logging is enabled, and it
 * answers true either way. Before logging, every field is reduced: enumerated values become
 * "unknown" unless listed, identifiers are trimmed, cut to a length and checked for characters,
 * numbers are clamped, booleans default to false, and the free-text message is flattened and
 * redacted.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GalvaRia.Logging;
using GalvaRia.UI.Controls;

namespace GalvaRia.CompositeControl;

internal sealed class GalvaRiaTransferHistoryWebBridgeObject : GalvaRiaWebBridgeObjectBase
{
    internal const string GetContextMethod = "TransferHistory.getContext";
    internal const string ReportDiagnosticMethod = "TransferHistory.reportDiagnostic";

    public override string Name => "TransferHistory";

    protected override IReadOnlyCollection<string> AllowedRootHosts => NoHardCodedHosts;

    protected override bool IsLegacyProtocolEnabled => false;

    protected override bool AreLegacyHandlersEnabled => false;

    protected override IEnumerable<KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>> ExtraHandlers
    {
        get
        {
            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                GetContextMethod,
                HandleGetContextAsync);
            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                ReportDiagnosticMethod,
                HandleReportDiagnosticAsync);
        }
    }

    internal override bool IsAllowed(Uri uri) =>
        GalvaRiaWebPageSourceSettings.IsUriWithinSourceScope(
            GalvaRiaWebPageSourceSettings.GetSnapshot("transfer-history").ResolvedSource,
            uri);

    private static Task<object?> HandleGetContextAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        // The null-conditional chain means missing callbacks, a missing handler and a null answer
        // all end up as null here.
        var result = context.Options.BridgeCallbacks?.QueryHandler?.Invoke(
            new GalvaRiaBrowserBridgeEvent("TransferHistory.ContextRequested", null));
        if (result is null)
        {
            throw new InvalidOperationException("当前交易账户上下文不可用。");
        }

        return Task.FromResult<object?>(result);
    }

    private static Task<object?> HandleReportDiagnosticAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        // When logging is off, the page gets the same true reply as when it is on, so it cannot
        // tell whether anything was logged.
        if (!GalvaRiaWebDiagnostics.ShouldEmitDiagnosticLog())
        {
            return Task.FromResult<object?>(true);
        }

        // None of these values is passed on raw; each goes through a normalizer that limits its
        // form and length.
        var operation = NormalizeOperation(ReadString(request.Parameters, "operation"));
        var stage = NormalizeStage(ReadString(request.Parameters, "stage"));
        // The length limits differ per field. The character check runs on the already cut text, so
        // a 100-character host is reduced to its first 96 characters before it is checked.
        var endpointHost = NormalizeIdentifier(ReadString(request.Parameters, "endpointHost"), 96);
        var businessCode = NormalizeIdentifier(ReadString(request.Parameters, "businessCode"), 32);
        var errorCode = NormalizeIdentifier(ReadString(request.Parameters, "errorCode"), 48);
        var clientType = NormalizeIdentifier(ReadString(request.Parameters, "clientType"), 24);
        var authMode = NormalizeIdentifier(ReadString(request.Parameters, "authMode"), 24);
        var qsid = NormalizeIdentifier(ReadString(request.Parameters, "qsid"), 32);
        var wtid = NormalizeIdentifier(ReadString(request.Parameters, "wtid"), 32);
        var startDate = NormalizeIdentifier(ReadString(request.Parameters, "startDate"), 10);
        var endDate = NormalizeIdentifier(ReadString(request.Parameters, "endDate"), 10);
        // This is the only free-text field, so it gets redaction instead of a character whitelist.
        var responseMessage = SanitizeDiagnosticMessage(ReadString(request.Parameters, "responseMessage"));
        // A missing or non-numeric value gives the minimum. For example, "700" becomes 599 and
        // "-5" becomes 0.
        var httpStatus = ReadBoundedInt(request.Parameters, "httpStatus", 0, 599);
        var userIdLength = ReadBoundedInt(request.Parameters, "userIdLength", 0, 4096);
        var accountLength = ReadBoundedInt(request.Parameters, "accountLength", 0, 4096);
        var fundKeyLength = ReadBoundedInt(request.Parameters, "fundKeyLength", 0, 4096);
        var pageSize = ReadBoundedInt(request.Parameters, "pageSize", 0, 1000);
        // bool.TryParse ignores case, so "True" counts as true, but "1" or a missing value gives
        // false.
        var ok = ReadBoolean(request.Parameters, "ok");
        var userIdPresent = ReadBoolean(request.Parameters, "userIdPresent");
        var accountPresent = ReadBoolean(request.Parameters, "accountPresent");
        var fundKeyPresent = ReadBoolean(request.Parameters, "fundKeyPresent");
        var cursorPresent = ReadBoolean(request.Parameters, "cursorPresent");

        // Only presence flags and lengths are logged for the user id, account and fund key, never
        // the values themselves.
        LogHelper.Trade.LogInfo(
            $"TransferHistory.ApiDiagnostic: operation={operation}, stage={stage}, endpointHost={endpointHost}, " +
            $"httpStatus={httpStatus}, ok={ok}, businessCode={businessCode}, errorCode={errorCode}, " +
            $"clientType={clientType}, authMode={authMode}, qsid={qsid}, wtid={wtid}, " +
            $"userIdPresent={userIdPresent}, userIdLength={userIdLength}, " +
            $"accountPresent={accountPresent}, accountLength={accountLength}, " +
            $"fundKeyPresent={fundKeyPresent}, fundKeyLength={fundKeyLength}, " +
            $"startDate={startDate}, endDate={endDate}, cursorPresent={cursorPresent}, pageSize={pageSize}, " +
            $"responseMessage={responseMessage}");
        return Task.FromResult<object?>(true);
    }

    /// <summary>
    /// Only these exact, case-sensitive strings pass through unchanged. Anything else, including an
    /// empty string, is logged as "unknown".
    /// </summary>
    private static string NormalizeOperation(string value) => value switch
    {
        "first_upload_date" => value,
        "money_history" => value,
        _ => "unknown",
    };

    private static string NormalizeStage(string value) => value switch
    {
        "request" => value,
        "success" => value,
        "failure" => value,
        _ => "unknown",
    };

    /// <summary>
    /// An empty or whitespace-only input trims to "", the loop never runs, and "" is returned. A
    /// single disallowed character, such as an inner space in "a b", replaces the whole value with
    /// "invalid".
    /// </summary>
    private static string NormalizeIdentifier(string value, int maxLength)
    {
        var normalized = Truncate(value.Trim(), maxLength);
        foreach (var character in normalized)
        {
            if (!char.IsAsciiLetterOrDigit(character) &&
                character != '.' &&
                character != '_' &&
                character != '-' &&
                character != ':')
            {
                return "invalid";
            }
        }
        return normalized;
    }

    private static int ReadBoundedInt(
        JsonElement? parameters,
        string propertyName,
        int minimum,
        int maximum)
    {
        // Because every current caller passes 0 as the minimum, a missing or unparsable field is
        // logged as 0.
        if (!int.TryParse(ReadString(parameters, propertyName), out var value))
        {
            return minimum;
        }

        return Math.Clamp(value, minimum, maximum);
    }

    private static bool ReadBoolean(JsonElement? parameters, string propertyName)
    {
        // The && makes a failed parse return false, whatever value TryParse leaves behind.
        return bool.TryParse(ReadString(parameters, propertyName), out var value) && value;
    }

    private static string SanitizeDiagnosticMessage(string value)
    {
        // Carriage returns and line feeds become spaces, so a message cannot break the log entry
        // into several lines.
        var normalized = value.Replace('\r', ' ').Replace('\n', ' ');
        // The redaction runs on the already truncated text. For example, "order 1234567 failed"
        // becomes "order [redacted] failed".
        return SensitiveDiagnosticValuePattern.Replace(Truncate(normalized, 160), "[redacted]");
    }

    private static readonly IReadOnlyCollection<string> NoHardCodedHosts = Array.Empty<string>();

    /// <summary>
    /// Matches any run of 24 or more characters drawn from letters, digits and + / = _ -, and any
    /// run of 6 or more digits.
    /// </summary>
    private static readonly Regex SensitiveDiagnosticValuePattern = new Regex(
        "[A-Za-z0-9+/=_-]{24,}|\\d{6,}",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
}

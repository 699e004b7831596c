/*
 * Serves two web bridge calls for the transfer history page. One returns the trading account
 * context supplied by the hosting application. The other writes a single trade log line about an
 * API call the page made. Every logged field passes through a normalizer: names are reduced to
 * fixed sets, identifiers are length-capped and limited to a small character set, numbers are
 * clamped, flags default to false, and the free-text message is flattened and masked. Pages are
 * admitted only within the configured transfer-history source.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GalvaRia.CompositeControl;

internal sealed partial class GalvaRiaTransferHistoryWebBridgeObject : GalvaRiaWebBridgeObjectBase
{
    internal const string GetContextMethod = "TransferHistory.getContext";
    internal const string ReportDiagnosticMethod = "TransferHistory.reportDiagnostic";

    /// <summary>
    /// Matches runs of 24 or more base64 or URL-safe characters, or runs of 6 or more digits. For
    /// example, in 'account 12345678 rejected' the digits become [redacted].
    /// </summary>
    [GeneratedRegex(@"[A-Za-z0-9+/=_-]{24,}|\d{6,}", RegexOptions.CultureInvariant | RegexOptions.Compiled)]
    private static partial Regex SensitiveDiagnosticValuePattern { get; }

    private static readonly IReadOnlyCollection<string> NoHardCodedHosts = [];

    public override string Name => "TransferHistory";

    protected override IReadOnlyCollection<string> AllowedRootHosts => NoHardCodedHosts;

    protected override bool IsLegacyProtocolEnabled => false;

    protected override bool AreLegacyHandlersEnabled => false;

    protected override IEnumerable<KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>> ExtraHandlers
    {
        get
        {
            yield return new(GetContextMethod, HandleGetContextAsync);
            yield return new(ReportDiagnosticMethod, HandleReportDiagnosticAsync);
        }
    }

    internal override bool IsAllowed(Uri uri)
        => GalvaRiaWebPageSourceSettings.IsUriWithinSourceScope(
            GalvaRiaWebPageSourceSettings.GetSnapshot(
                "transfer-history").ResolvedSource,
            uri);

    private static Task<object?> HandleGetContextAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        // Asks the host through its query callback. A missing callback set, a missing handler or a
        // null answer each end in InvalidOperationException, so this handler never returns null.
        var raw = context.Options.BridgeCallbacks?.QueryHandler?.Invoke(
            new GalvaRiaBrowserBridgeEvent(
                "TransferHistory.ContextRequested",
                null))
            ?? throw new InvalidOperationException("当前交易账户上下文不可用。");

        return Task.FromResult<object?>(raw);
    }

    private static Task<object?> HandleReportDiagnosticAsync(
        GalvaRiaWebBridgeRequest request,
        GalvaRiaWebBridgeContext context)
    {
        // When diagnostic logging is off, the parameters are not read at all, yet the call still
        // reports success.
        if (!GalvaRiaWebDiagnostics.ShouldEmitDiagnosticLog())
        {
            return Task.FromResult<object?>(true);
        }

        var operation = NormalizeOperation(ReadString(request.Parameters, "operation"));
        var stage = NormalizeStage(ReadString(request.Parameters, "stage"));
        // Each cap is applied before the character check. For example, a 100-character endpoint
        // host is cut to 96, and one containing a space becomes 'invalid'.
        var endpointHost = NormalizeIdentifier(
            ReadString(request.Parameters, "endpointHost"),
            96);
        var businessCode = NormalizeIdentifier(
            ReadString(request.Parameters, "businessCode"),
            32);
        var errorCode = NormalizeIdentifier(
            ReadString(request.Parameters, "errorCode"),
            48);
        var clientType = NormalizeIdentifier(
            ReadString(request.Parameters, "clientType"),
            24);
        var authMode = NormalizeIdentifier(
            ReadString(request.Parameters, "authMode"),
            24);
        var qsid = NormalizeIdentifier(
            ReadString(request.Parameters, "qsid"),
            32);
        var wtid = NormalizeIdentifier(
            ReadString(request.Parameters, "wtid"),
            32);
        var startDate = NormalizeIdentifier(
            ReadString(request.Parameters, "startDate"),
            10);
        var endDate = NormalizeIdentifier(
            ReadString(request.Parameters, "endDate"),
            10);
        var responseMessage = SanitizeDiagnosticMessage(
            ReadString(request.Parameters, "responseMessage"));

        // Out-of-range values are clamped and unparsable ones become the minimum, so a value
        // reading as '700' logs 599 and 'abc' logs 0.
        var httpStatus = ReadBoundedInt(request.Parameters, "httpStatus", 0, 599);
        var userIdLength = ReadBoundedInt(request.Parameters, "userIdLength", 0, 4096);
        var accountLength = ReadBoundedInt(request.Parameters, "accountLength", 0, 4096);
        var fundKeyLength = ReadBoundedInt(request.Parameters, "fundKeyLength", 0, 4096);
        var pageSize = ReadBoundedInt(request.Parameters, "pageSize", 0, 1000);
        // Only a value that parses as true yields true; absent or malformed flags log as false.
        var ok = ReadBoolean(request.Parameters, "ok");
        var userIdPresent = ReadBoolean(request.Parameters, "userIdPresent");
        var accountPresent = ReadBoolean(request.Parameters, "accountPresent");
        var fundKeyPresent = ReadBoolean(request.Parameters, "fundKeyPresent");
        var cursorPresent = ReadBoolean(request.Parameters, "cursorPresent");

        // For the user id, account and fund key, only presence flags and lengths are logged, never
        // the values themselves.
        GalvaRia.Logging.LogHelper.Trade.LogInfo(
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
    /// Any other operation name, including an empty one, is logged as 'unknown', which keeps the
    /// log to a fixed vocabulary.
    /// </summary>
    private static string NormalizeOperation(string value)
        => value is "first_upload_date" or "money_history" ? value : "unknown";

    private static string NormalizeStage(string value)
        => value is "request" or "success" or "failure" ? value : "unknown";

    /// <summary>
    /// Truncates the trimmed value to maxLength, then replaces the whole value with 'invalid' if
    /// any kept character falls outside ASCII letters, digits and . _ - :. An empty value passes
    /// through unchanged, and a bad character beyond the cap is cut off before the check.
    /// </summary>
    private static string NormalizeIdentifier(string value, int maxLength)
    {
        var normalized = Truncate(value.Trim(), maxLength);
        foreach (var character in normalized)
        {
            if (!char.IsAsciiLetterOrDigit(character)
                && character is not ('.' or '_' or '-' or ':'))
            {
                return "invalid";
            }
        }

        return normalized;
    }

    private static int ReadBoundedInt(JsonElement? parameters, string propertyName, int minimum, int maximum)
        => int.TryParse(ReadString(parameters, propertyName), out var value)
            ? Math.Clamp(value, minimum, maximum)
            : minimum;

    private static bool ReadBoolean(JsonElement? parameters, string propertyName)
        => bool.TryParse(ReadString(parameters, propertyName), out var value) && value;

    private static string SanitizeDiagnosticMessage(string value)
    {
        // Line breaks become spaces, so the message cannot start a new log line.
        var singleLine = value.Replace('\r', ' ').Replace('\n', ' ');
        // Masking runs after the 160-character cut, so a masked six-digit run grows to the
        // ten-character marker and the result can exceed 160.
        var truncated = Truncate(singleLine, 160);
        return SensitiveDiagnosticValuePattern.Replace(truncated, "[redacted]");
    }
}

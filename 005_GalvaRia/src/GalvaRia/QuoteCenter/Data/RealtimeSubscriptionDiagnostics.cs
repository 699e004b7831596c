/*
 * Traces one realtime subscription through its stages by logging lines that share a correlation ID
 * held in an AsyncLocal context. Begin installs that context and returns a scope whose Dispose
 * restores the previous one. RecordExpandedFields logs only inside such a scope, while
 * RecordProtocol makes a one-off context when none exists. Codes and shared keys appear only as
 * counts and truncated HMAC-SHA256 fingerprints under a random per-process key, so fingerprints
 * match within one run but not across restarts. Field lists are capped at 100 entries.
 */
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using GalvaRia.Logging;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.QuoteCore.Protocols;

namespace GalvaRia.QuoteCenter.Data;

/// <summary>
/// 行情中心 v2/v3 实时订阅链路的一次诊断上下文。
///
/// 设计约束：
/// 1. 单相关 ID 跨异步边界；
/// 2. 只记录 code 与 sharedKey 的哈希/指纹。
/// </summary>
internal static class RealtimeSubscriptionDiagnostics
{
    /// <summary>
    /// AsyncLocal flows across awaits, so later stages of the same logical call see the context set
    /// by Begin, and concurrent subscriptions each see their own.
    /// </summary>
    private static readonly AsyncLocal<Context?> Current = new();
    private static readonly byte[] CodeHashKey = RandomNumberGenerator.GetBytes(32);

    /// <summary>
    /// Keeps the previous context so nested Begin calls restore the outer one on dispose. Callers
    /// must dispose the scope, or later work on the same flow keeps logging under this correlation
    /// ID.
    /// </summary>
    internal static IDisposable Begin(string market, IEnumerable<string> codes, IEnumerable<uint> requestedFieldIds)
    {
        var previous = Current.Value;
        var context = new Context(
            CorrelationId: Guid.NewGuid().ToString("N"),
            Source: GetSourceComponent(),
            Market: market,
            CodeGroup: HashCodes(codes),
            RequestedFields: FormatValues(requestedFieldIds));

        Current.Value = context;
        Log(context, "logical-subscription", $"requestedFields={context.RequestedFields}");
        return new Scope(previous);
    }

    internal static void RecordExpandedFields(IEnumerable<uint> fieldIds)
    {
        var context = Current.Value;
        if (context is null)
        {
            return;
        }

        Log(context, "expanded-fields", $"fieldIds={FormatValues(fieldIds)}");
    }

    internal static void RecordProtocol(ProtocolRequest request, IEnumerable<string> codes, IEnumerable<uint> fields,
        DataPushJob? job, bool guardPassed)
    {
        // Without an active scope a fresh correlation ID and empty RequestedFields are used, so
        // this line cannot be linked to an earlier logical-subscription line.
        var context = Current.Value ?? new Context(Guid.NewGuid().ToString("N"), GetSourceComponent(),
            request.Market, HashCodes(codes), "");
        var fieldIds = fields.Distinct().ToArray();
        // A missing shared key is fingerprinted as the empty string, so every missing key shows
        // the same fingerprint within a run.
        var sharedKey = job?.Subscription?.PushKey?.SharedKey ?? "";
        var usesActionMerge = job?.Subscription?.UsesActionMerge == true;

        Log(context, "final-protocol",
            $"requestId={request.Operation}, market={request.Market}, codeGroup={HashCodes(codes)}, fieldCount={fieldIds.Length}, fieldIds={FormatValues(fieldIds)}, sharedKeyFingerprint={Fingerprint(sharedKey)}, usesActionMerge={usesActionMerge}, guard={(guardPassed ? "passed" : "rejected")}, dispatch={(job is null ? "not-dispatched" : job.IsBad ? "bad" : "accepted")}");
    }

    /// <summary>
    /// Reports the first caller in an GalvaRia namespace outside GalvaRia.QuoteCenter, skipping this
    /// method's own frame. A nested type is reported as its immediate outer type.
    /// </summary>
    private static string GetSourceComponent()
    {
        foreach (var frame in new StackTrace(1, false).GetFrames() ?? [])
        {
            var declaringType = frame?.GetMethod()?.DeclaringType;
            var ns = declaringType?.Namespace;
            if (declaringType is null || ns is null || !ns.StartsWith("GalvaRia.", StringComparison.Ordinal)
                || ns.StartsWith("GalvaRia.QuoteCenter", StringComparison.Ordinal))
            {
                continue;
            }

            var owner = declaringType.IsNested && declaringType.DeclaringType is not null
                ? declaringType.DeclaringType
                : declaringType;
            return owner.FullName ?? owner.Name;
        }

        return "unknown";
    }

    private static string FormatValues<T>(IEnumerable<T> values, int limit = 100)
    {
        // Takes limit + 1 items to detect overflow without enumerating everything. Example: 150
        // ids give the first 100 joined, followed by ",…".
        var list = values.Take(limit + 1).ToArray();
        var truncated = list.Length > limit;
        return Limit(string.Join(",", list.Take(limit)), limit) + (truncated ? ",…" : "");
    }

    private static string Limit(string value, int limit)
    {
        var items = value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var truncated = items.Length > limit;
        var limited = string.Join(",", items.Take(limit));
        return truncated ? $"{limited},…" : limited;
    }

    private static string HashCodes(IEnumerable<string> codes)
    {
        // Trimming and ordinal sorting make the fingerprint independent of order and surrounding
        // spaces, so ["b ", "a"] and ["a", "b"] hash the same.
        var normalized = codes.Select(code => code.Trim()).OrderBy(code => code, StringComparer.Ordinal).ToArray();
        return HashCodes(string.Join(",", normalized));
    }

    private static string HashCodes(string codes)
    {
        var normalized = (codes ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .OrderBy(code => code, StringComparer.Ordinal)
            .ToArray();
        // The count is taken after empty entries are removed.
        return $"count={normalized.Length}, fingerprint={Fingerprint(string.Join(",", normalized))}";
    }

    private static string Fingerprint(string value)
        => Convert.ToHexString(HMACSHA256.HashData(CodeHashKey, Encoding.UTF8.GetBytes(value))[..8]);

    private static void Log(Context context, string stage, string detail)
        => LogHelper.Quote.LogInfo(
            $"QuoteCenter realtime subscription diagnostic: correlation={context.CorrelationId}, source={context.Source}, stage={stage}, market={context.Market}, codeGroup={context.CodeGroup}, {detail}");

    internal sealed record Context(string CorrelationId, string Source, string Market, string CodeGroup,
        string RequestedFields);

    private sealed class Scope(Context? previous) : IDisposable
    {
        private bool _disposed;

        /// <summary>
        /// Idempotent: only the first call restores the previous context on the flow where Dispose
        /// runs.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            Current.Value = previous;
        }
    }
}

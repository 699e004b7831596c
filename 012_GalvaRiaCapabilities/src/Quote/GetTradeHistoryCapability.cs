/*
 * Gets a security's trade history and adds paging metadata to it. The request is resolved to a
 * security, and the microstructure port then returns an envelope. A null or "unavailable" envelope
 * becomes a failure. Otherwise the paging input is clamped, and the next page, truncation and
 * hints are worked out from the summary's trade count. The result record is returned together with
 * context metadata.
 */
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Quote
{
    /// <summary>
    /// This is the shape of a successful reply. It has the same fields and JSON names as the
    /// generic paged result, fixed to the trade-history summary and detail types.
    /// </summary>
    public sealed record QuoteTradeHistoryCapabilityResult(
        [property: JsonPropertyName("security")] QuoteSecurityContext Security,
        [property: JsonPropertyName("asOf")] System.DateTimeOffset AsOf,
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("source")] string Source,
        [property: JsonPropertyName("summary")] QuoteTradeHistorySummary? Summary,
        [property: JsonPropertyName("collection")] CapabilityCollectionInfo Collection,
        [property: JsonPropertyName("details")] System.Collections.Generic.IReadOnlyList<QuoteTradeHistoryDetail> Details,
        [property: JsonPropertyName("missingFields")] System.Collections.Generic.IReadOnlyList<string> MissingFields,
        [property: JsonPropertyName("warnings")] System.Collections.Generic.IReadOnlyList<string> Warnings);

    public sealed class GetTradeHistoryCapability : ClientCapabilityBase<GetTradeHistoryCapabilityRequest>
    {
        private readonly ISecurityResolverPort _securityResolverPort;
        private readonly IQuoteMicrostructurePort _microstructurePort;

        public override CapabilityDescriptor Descriptor { get; } = QuoteMicrostructureDescriptors.TradeHistory;

        public GetTradeHistoryCapability(ISecurityResolverPort securityResolverPort, IQuoteMicrostructurePort microstructurePort)
        {
            _securityResolverPort = securityResolverPort;
            _microstructurePort = microstructurePort;
        }

        public override async Task<CapabilityResult> ExecuteAsync(
            GetTradeHistoryCapabilityRequest request,
            CapabilityExecutionContext context,
            CancellationToken cancellationToken = default)
        {
            var resolved = await ResolveAsync(request, cancellationToken).ConfigureAwait(false);
            if (!resolved.Success)
            {
                return QuoteMicrostructureCapabilityHelpers.Failure(resolved);
            }

            var envelope = await _microstructurePort
                .GetTradeHistoryAsync(resolved.Security!, QuoteMicrostructureCapabilityHelpers.ToOptions(request), cancellationToken)
                .ConfigureAwait(false);
            // For the failure message, the code tries the first warning, then the first missing
            // field, then a fixed default text.
            if (envelope is null || envelope.Status == "unavailable")
            {
                return CapabilityResult.Fail(
                    "trade_history_unavailable",
                    envelope?.Warnings?.FirstOrDefault() ?? envelope?.MissingFields?.FirstOrDefault() ?? "未能获取成交明细");
            }

            // Paging input outside the allowed range is clamped rather than rejected. Page 0
            // becomes 1, and a page size of 500 becomes 100.
            var page = System.Math.Clamp(request.DetailPage, 1, 10_000);
            var pageSize = System.Math.Clamp(request.DetailPageSize, 1, 100);
            // This is the zero-based offset of the first returned detail. Page 3 with size 20
            // gives 40.
            var detailStart = (page - 1) * pageSize;
            // A next page exists only when details were requested and the rows up to this page
            // fall short of the total. For example, page 2 with size 20, 20 rows returned and 55
            // trades gives 20 + 20 = 40 < 55, so nextPage is 3.
            int? nextPage = request.IncludeDetails && detailStart + envelope.Details.Count < envelope.Summary!.TradeCount
                ? page + 1
                : null;
            // 截断条件：要求看明细但没请求 includeDetails（引导提示），或分页未查完。
            var truncated = (!request.IncludeDetails && envelope.Summary.TradeCount > 0) || nextPage.HasValue;
            // The hint is set_include_details when details were left off but trades exist. It is
            // next_page when more pages remain, and there is no hint otherwise.
            var hints = request.IncludeDetails || envelope.Summary.TradeCount <= 0
                ? (nextPage.HasValue ? new[] { "next_page" } : System.Array.Empty<string>())
                : new[] { "set_include_details" };
            // Page and page size are reported only when details were requested, so a summary-only
            // reply has nulls for them.
            var collection = new CapabilityCollectionInfo(
                envelope.Summary.TradeCount,
                envelope.Details.Count,
                truncated,
                hints,
                request.IncludeDetails ? page : null,
                request.IncludeDetails ? pageSize : null,
                nextPage);
            // Status drops to partial when the reply is truncated or the envelope itself is not
            // complete. The Coverage value below uses the same rule.
            var result = new QuoteTradeHistoryCapabilityResult(
                envelope.Security,
                envelope.AsOf,
                truncated || envelope.Status != "complete" ? "partial" : "complete",
                envelope.Source,
                envelope.Summary,
                collection,
                envelope.Details,
                envelope.MissingFields,
                envelope.Warnings);
            // The context metadata expires 300000 ms, which is five minutes, after the envelope's
            // AsOf time.
            return CapabilityResult.Ok(
                $"已获取成交摘要：共 {envelope.Summary.TradeCount} 笔，返回 {envelope.Details.Count} 条明细",
                result,
                new CapabilityContextMetadata
                {
                    StateKind = "market.trade_history",
                    ScopeId = resolved.ScopeId,
                    ObservedAtMs = envelope.AsOf.ToUnixTimeMilliseconds(),
                    Source = "origin_query",
                    Freshness = "fresh",
                    Coverage = truncated || envelope.Status != "complete" ? "partial" : "complete",
                    ReturnedCount = (ulong)envelope.Details.Count,
                    TotalCount = (ulong)envelope.Summary.TradeCount,
                    ExpiresAtMs = envelope.AsOf.ToUnixTimeMilliseconds() + 300_000
                });
        }

        private Task<SecurityResolveResult> ResolveAsync(GetTradeHistoryCapabilityRequest request, CancellationToken cancellationToken)
        {
            return _securityResolverPort.ResolveAsync(
                new SecurityResolveRequest(request.Keyword, request.Code, request.Market, RequireFullCode: true),
                cancellationToken);
        }
    }
}

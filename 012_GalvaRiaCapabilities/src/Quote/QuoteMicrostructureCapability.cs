/*
 * Holds the pieces shared by the quote microstructure capabilities: a common request shape for
 * target and paging input, the descriptors with their output schemas, and helpers for both
 * directions of a query. One helper turns a request into port query options; the other turns a
 * port envelope into a paged result. ToOptions and CreatePagedResult clamp page and page size the
 * same way, so the offset sent to the port agrees with the page arithmetic on the way back.
 */
using System.ComponentModel.DataAnnotations;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Quote;

public abstract class QuoteMicrostructureCapabilityRequestBase
{
    public string Keyword { get; set; } = string.Empty;

    public string Code { get; set; } = string.Empty;

    /// <summary>
    /// Market may be empty or one of the listed codes, matched case-insensitively through the
    /// inline (?i) flag; the literal ".." is also accepted.
    /// </summary>
    [RegularExpression("^(?i)(sh|sz|cf|hk|us|bjex|cffex|shfe|gfex|czce|dce|ine|mof|sop|\\.\\.|hhmf|xxmf|ylmf|stj)?$")]
    public string Market { get; set; } = string.Empty;

    public long? StartTime { get; set; }

    public long? EndTime { get; set; }

    public int? WindowMinutes { get; set; }

    public bool IncludeDetails { get; set; }

    /// <summary>
    /// These ranges mirror the clamps in the helpers, so an out-of-range value that bypasses
    /// annotation checks is still forced into range there.
    /// </summary>
    [Range(1, 10000)]
    public int DetailPage { get; set; } = 1;

    [Range(1, 100)]
    public int DetailPageSize { get; set; } = 20;
}

/// <summary>
/// Each descriptor is built once by a static property initializer, so every read returns the same
/// instance.
/// </summary>
internal static class QuoteMicrostructureDescriptors
{
    private const string EnvelopeOutputSchema = """
        {"type":"object","properties":{"security":{"type":"object"},"asOf":{"type":"string"},"status":{"type":"string"},"source":{"type":"string"},"summary":{"type":"object"},"collection":{"type":"object","properties":{"totalCount":{"type":["integer","null"]},"returnedCount":{"type":"integer"},"truncated":{"type":"boolean"},"continuation":{"type":"array","items":{"type":"string"}},"page":{"type":["integer","null"]},"pageSize":{"type":["integer","null"]},"nextPage":{"type":["integer","null"]}}},"details":{"type":"array"},"missingFields":{"type":"array"},"warnings":{"type":"array"}}}
        """;
    private const string TradeHistoryOutputSchema = """
        {"type":"object","additionalProperties":false,"required":["security","asOf","status","source","summary","collection","details","missingFields","warnings"],"properties":{"security":{"type":"object"},"asOf":{"type":"string"},"status":{"type":"string"},"source":{"type":"string"},"summary":{"type":"object","properties":{"tradeCount":{"type":"integer"}}},"collection":{"type":"object","properties":{"totalCount":{"type":"integer"},"returnedCount":{"type":"integer"},"truncated":{"type":"boolean"},"continuation":{"type":"array","items":{"type":"string"}},"page":{"type":["integer","null"]},"pageSize":{"type":["integer","null"]},"nextPage":{"type":["integer","null"]}}},"details":{"type":"array"},"missingFields":{"type":"array"},"warnings":{"type":"array"}}}
        """;

    /// <summary>
    /// Only the trade-history id gets the stricter schema with required fields and no extra
    /// properties; every other id uses the general envelope schema.
    /// </summary>
    private static CapabilityDescriptor Create(string id, string name, string description, string example) => new(
        id: id,
        name: name,
        category: "quote",
        risk: CapabilityRisk.ReadOnly,
        requiresConfirmation: false,
        description: description,
        examples: [example],
        outputSchema: id == "quote_get_trade_history" ? TradeHistoryOutputSchema : EnvelopeOutputSchema,
        true);

    public static CapabilityDescriptor BidAsk { get; } = Create(
        "quote_get_bid_ask",
        "买卖盘五档",
        "读取单个合约当前买一至卖五和主动买卖汇总；适用于盘口、买卖压力和价差问题。不包含逐笔成交、历史 K 线或官方资金流。",
        "看一下燃油2609买卖盘");

    public static CapabilityDescriptor TradeHistory { get; } = Create(
        "quote_get_trade_history",
        "成交明细",
        "读取单个合约当前交易时段的成交摘要和可选分页明细；includeDetails=true 后使用 detailPage/detailPageSize 与 collection.nextPage 续读，不再受单次 500 条上限阻断。适用于逐笔成交、主动买卖和短时段成交结构。不用于历史 K 线或全市场排行。",
        "看一下燃油2609成交明细");

    public static CapabilityDescriptor BigOrders { get; } = Create(
        "quote_get_big_orders",
        "大单统计",
        "按 GalvaRia 客户端大单阈值统计单个合约的主买、主卖和散单；这是组件公式代理指标，不等同于交易所官方资金流或机构真实持仓。",
        "看一下燃油2609大单");

    public static CapabilityDescriptor PriceVolumeDistribution { get; } = Create(
        "quote_get_price_volume_distribution",
        "价量分布",
        "按成交价位统计单个合约的多空成交量、成交次数和均价；includeDetails=true 后使用 detailPage/detailPageSize 与 collection.nextPage 续读全部价位，不等同于买卖盘五档或逐笔成交列表。",
        "分析燃油2609多空价量");

    public static CapabilityDescriptor PriceVolumeStatistics { get; } = Create(
        "quote_get_price_volume_statistics",
        "价量统计",
        "统计单个合约的多空均价和多换、空换、双开、双平等开平结构；includeDetails=true 后使用 detailPage/detailPageSize 与 collection.nextPage 续读已分类成交，不用于官方净资金流或历史趋势。",
        "查看燃油2609价量统计");
}

internal static class QuoteMicrostructureCapabilityHelpers
{
    public static QuoteDataQueryOptions ToOptions(QuoteMicrostructureCapabilityRequestBase request)
    {
        // The offset comes from the clamped page: page 3 with size 20 skips 40 rows. Page 0 is
        // raised to 1, and size 500 is lowered to 100.
        var page = Math.Clamp(request.DetailPage, 1, 10_000);
        var pageSize = Math.Clamp(request.DetailPageSize, 1, 100);
        return new QuoteDataQueryOptions(request.StartTime, request.EndTime, request.WindowMinutes, request.IncludeDetails, (page - 1) * pageSize, pageSize);
    }

    public static CapabilityResult Failure(SecurityResolveResult resolved)
    {
        // A missing resolver code or message falls back to security_not_found and a generic
        // not-found message.
        return CapabilityResult.Fail(resolved.ErrorCode ?? "security_not_found", resolved.Message ?? "没有找到目标合约");
    }

    public static CapabilityResult CreatePagedResult<TSummary, TDetail>(
        SecurityResolveResult resolved,
        QuoteMicrostructureCapabilityRequestBase request,
        QuoteDataEnvelope<TSummary, TDetail>? data,
        Func<TSummary, int> totalCountSelector,
        string stateKind,
        string unavailableCode,
        string unavailableMessage,
        string successMessage)
    {
        // A null envelope, or one marked unavailable, fails. Its error text is the first warning,
        // else the first missing field, else the caller's message.
        if (data is null || data.Status == "unavailable")
        {
            var message = (data?.Warnings is { Count: > 0 } warnings ? warnings[0] : null)
                ?? (data?.MissingFields is { Count: > 0 } missingFields ? missingFields[0] : null)
                ?? unavailableMessage;
            return CapabilityResult.Fail(unavailableCode, message);
        }

        // Negative totals from the selector are treated as zero.
        var totalCount = Math.Max(0, totalCountSelector(data.Summary));
        var page = Math.Clamp(request.DetailPage, 1, 10_000);
        var pageSize = Math.Clamp(request.DetailPageSize, 1, 100);
        var skipped = (page - 1) * pageSize;
        // A next page exists only when details were requested and the rows skipped plus rows
        // returned still fall short of the total. For example, 40 skipped plus 20 returned is less
        // than 75, which gives next page 4 from page 3.
        int? nextPage = request.IncludeDetails
            && skipped + data.Details.Count < totalCount
            ? page + 1
            : null;
        // Without details, any non-zero total counts as truncated and the continuation hint asks
        // for details to be enabled. With details, truncation means another page remains.
        var truncated = (!request.IncludeDetails && totalCount > 0) || nextPage.HasValue;

        IReadOnlyList<string> continuation = request.IncludeDetails || totalCount <= 0
            ? nextPage.HasValue ? ["next_page"] : []
            : ["set_include_details"];

        var collection = new CapabilityCollectionInfo(
            totalCount,
            data.Details.Count,
            truncated,
            continuation,
            request.IncludeDetails ? page : null,
            request.IncludeDetails ? pageSize : null,
            nextPage);

        // A complete upstream status is downgraded to partial whenever the collection is
        // truncated.
        var status = truncated || !string.Equals(data.Status, "complete", StringComparison.Ordinal)
            ? "partial"
            : "complete";
        var envelope = new QuoteMicrostructurePagedCapabilityResult<TSummary, TDetail>(
            data.Security,
            data.AsOf,
            status,
            data.Source,
            data.Summary,
            collection,
            data.Details,
            data.MissingFields,
            data.Warnings);

        // Metadata expires 300000 ms, five minutes, after the envelope's AsOf time, and coverage
        // follows the computed status.
        var observedAtMs = data.AsOf.ToUnixTimeMilliseconds();
        var context = new CapabilityContextMetadata
        {
            StateKind = stateKind,
            ScopeId = resolved.ScopeId,
            ObservedAtMs = observedAtMs,
            Source = "origin_query",
            Freshness = "fresh",
            Coverage = status == "complete" ? "complete" : "partial",
            ReturnedCount = (uint)data.Details.Count,
            TotalCount = (uint)totalCount,
            ExpiresAtMs = observedAtMs + 300000
        };

        // The message reports the total and this page's row count, e.g. a total of 75 with 20 rows
        // returned.
        return CapabilityResult.Ok(
            $"{successMessage}：共 {totalCount} 条，本页返回 {data.Details.Count} 条",
            envelope,
            context);
    }
}

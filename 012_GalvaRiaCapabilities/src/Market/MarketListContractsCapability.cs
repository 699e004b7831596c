/*
 * Lists catalog entries of a contract pool, optionally filtered by keyword and exchange, one page
 * at a time, without reading any market data. The universe port returns the filtered list, which
 * is paged in memory. The result carries the page of items, a collection summary with the total
 * and next page, and metadata whose coverage reflects whether more pages remain.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Market;

public sealed class MarketListContractsCapability : ClientCapabilityBase<MarketListContractsCapabilityRequest>
{
    private readonly IMarketUniversePort _marketUniversePort;

    /// <summary>
    /// The output schema string describes the anonymous object built in ExecuteAsync: universe,
    /// collection and items are required at the top level.
    /// </summary>
    public override CapabilityDescriptor Descriptor { get; } = new(
        "market_list_contracts",
        "列出可分析合约池",
        "market",
        CapabilityRisk.ReadOnly,
        false,
        "列出可分析的合约候选池并按 keyword/exchange 过滤；universe 支持 main、futures、options、arbitrage、stockOption、stock、bonds、forex、watchlist、all 等。它只返回合约目录，不读取实时行情，也不替代市场排行；期权到期日排行应使用 option_rank。",
        new[] { "列出主力合约", "列出全部债券", "列出可研究外汇品种", "列出全部期权合约" },
        "{\"type\":\"object\",\"additionalProperties\":false,\"required\":[\"universe\",\"collection\",\"items\"],\"properties\":{\"universe\":{\"type\":\"string\"},\"collection\":{\"type\":\"object\",\"properties\":{\"totalCount\":{\"type\":[\"integer\",\"null\"]},\"returnedCount\":{\"type\":\"integer\"},\"truncated\":{\"type\":\"boolean\"},\"continuation\":{\"type\":\"array\",\"items\":{\"type\":\"string\"}},\"page\":{\"type\":[\"integer\",\"null\"]},\"pageSize\":{\"type\":[\"integer\",\"null\"]},\"nextPage\":{\"type\":[\"integer\",\"null\"]}}},\"items\":{\"type\":\"array\"}}}");

    public MarketListContractsCapability(IMarketUniversePort marketUniversePort)
    {
        _marketUniversePort = marketUniversePort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(
        MarketListContractsCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        var page = MarketCapabilityMath.Clamp(request.Page, 1, 10000);
        // The largest possible offset, (10000 - 1) x 100 = 999,900, stays within int range.
        var pageSize = MarketCapabilityMath.Clamp(request.PageSize, 1, 100);
        var offset = (page - 1) * pageSize;
        // Passes 0 as the limit where the movers capability passes a positive cap; the paging and
        // TotalCount below treat the returned list as the whole filtered pool.
        var universe = await _marketUniversePort.ResolveUniverseAsync(
            request.Universe,
            0,
            request.Keyword,
            request.Exchange,
            cancellationToken).ConfigureAwait(false);
        var items = universe
            .Skip(offset)
            .Take(pageSize)
            .Select(item => new
            {
                code = item.Security.Code.ToString(),
                name = item.Name,
                market = item.Security.Market.ToString(),
                marketCode = item.MarketCode,
                productClass = item.ProductClassDisplayName,
                productClassKey = item.ProductClass,
                varietyCode = item.VarietyCode,
                isMainContract = item.IsMainContract,
                displayCode = item.DisplayCode,
                tradeCode = item.TradeCode
            })
            .ToArray();
        // Example: 250 contracts, page 3 of 100: offset 200 plus 50 items is not below 250, so
        // there is no next page. A page past the end yields zero items, no next page, and complete
        // coverage.
        int? nextPage = offset + items.Length < universe.Count ? page + 1 : null;
        var truncated = nextPage.HasValue;
        // Unlike the movers result, the total is always reported here, because the whole list was
        // retrieved.
        var collection = new CapabilityCollectionInfo(
            universe.Count,
            items.Length,
            truncated,
            truncated ? new[] { "next_page" } : Array.Empty<string>(),
            page,
            pageSize,
            nextPage);
        var observedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The message names the page number only when further pages exist.
        return CapabilityResult.Ok(
            truncated
                ? $"合约池 {request.Universe} 共 {universe.Count} 个，返回第 {page} 页 {items.Length} 个"
                : $"合约池 {request.Universe} 共 {universe.Count} 个，本页返回 {items.Length} 个",
            new
            {
                universe = request.Universe,
                collection,
                items
            },
            new CapabilityContextMetadata
            {
                ResultClass = "ephemeral_evidence",
                StateKind = "market.contracts",
                ObservedAtMs = observedAtMs,
                Source = "origin_query",
                Freshness = "unknown",
                Coverage = truncated ? "partial" : "complete",
                ReturnedCount = (ulong)items.Length,
                TotalCount = (ulong)universe.Count
            });
    }
}

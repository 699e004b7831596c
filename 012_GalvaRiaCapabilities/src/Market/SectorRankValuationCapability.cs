/*
 * Ranks stock industry indices by price-to-book ratio and returns one page of that ranking.
 * ExecuteAsync reads the full valuation set from ISectorQueryPort and validates sortOrder. It
 * drops entries without a positive PB, sorts the rest, and slices the requested page in memory. It
 * also compares the port's candidate industry count with the number of valued entries; when some
 * are missing, the total is withheld and a retry continuation is offered.
 */
namespace GalvaRia.Capabilities.Market;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

public sealed class SectorRankValuationCapability : ClientCapabilityBase<SectorRankValuationCapabilityRequest>
{
    /// <summary>
    /// One minute (60,000 ms), added to observedAtMs to give ExpiresAtMs.
    /// </summary>
    private const long ValuationEvidenceLifetimeMs = 60_000;
    private readonly ISectorQueryPort _sectorQueryPort;

    public override CapabilityDescriptor Descriptor { get; } = new(
        Id: "sector_rank_valuation",
        DisplayName: "股票行业板块市净率横截面排行",
        Category: "sector",
        Risk: CapabilityRisk.ReadOnly,
        RequiresConfirmation: false,
        Description: "按实时市净率分页返回股票行业指数横截面排行，sortOrder=asc 可看低 PB，desc 可看高 PB；使用 collection.nextPage 继续读取。这只是当前 PB 横截面对比，不是历史分位或内在价值判断。当前行情 provider 没有可验证的 URFI 行业指数动态 PE，本工具不用成分股均值或其他口径伪造 PE。无需先调用 sector_list、market_rank_securities 或逐个查询 F10。",
        Examples: ["哪些老登板块市净率较低", "当前哪些传统行业 PB 较低", "行业板块市净率最低的是哪些"],
        OutputSchema: """{"type":"object","properties":{"taxonomy":{"type":"string"},"valuationMetric":{"type":"string"},"sortOrder":{"type":"string"},"observedAtMs":{"type":"integer"},"coverage":{"type":"object"},"collection":{"type":"object","properties":{"totalCount":{"type":["integer","null"]},"returnedCount":{"type":"integer"},"truncated":{"type":"boolean"},"continuation":{"type":"array","items":{"type":"string"}},"page":{"type":["integer","null"]},"pageSize":{"type":["integer","null"]},"nextPage":{"type":["integer","null"]}}},"items":{"type":"array"},"evidenceBoundary":{"type":"object"}}}""");

    public SectorRankValuationCapability(ISectorQueryPort sectorQueryPort)
    {
        _sectorQueryPort = sectorQueryPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(
        SectorRankValuationCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // The port returns every industry at once, and sorting and paging below work on this
        // in-memory list. Each page request therefore reads the whole set again.
        var valuation = await _sectorQueryPort.GetStockIndustryValuationsAsync(cancellationToken).ConfigureAwait(false);
        var candidates = valuation.Items;
        if (candidates.Count == 0)
        {
            return CapabilityResult.Fail("sector_valuation_unavailable", "当前没有可用的股票行业指数 PB 估值数据");
        }

        // There is no default order. A null, blank or any value other than asc or desc
        // (case-insensitive, surrounding spaces ignored) returns invalid_sort_order.
        bool ascending;
        if (string.Equals(request.SortOrder?.Trim(), "asc", StringComparison.OrdinalIgnoreCase))
        {
            ascending = true;
        }
        else if (string.Equals(request.SortOrder?.Trim(), "desc", StringComparison.OrdinalIgnoreCase))
        {
            ascending = false;
        }
        else
        {
            return CapabilityResult.Fail("invalid_sort_order", "sortOrder 仅支持 asc 或 desc");
        }

        // Pages are capped at 50 items here, against 100 in the constituents capability.
        var page = MarketCapabilityMath.Clamp(request.Page, 1, 10_000);
        var pageSize = MarketCapabilityMath.Clamp(request.PageSize, 1, 50);
        var offset = (page - 1) * pageSize;
        // Entries with a PB of zero or below count as having no valuation and never enter the
        // ranking; they count toward omittedForValuation below.
        var valued = candidates.Where(item => item.PriceToBookRatio > 0);
        // Ties on PB are broken by ordinal name order. This keeps the order fixed across calls, so
        // when the data is unchanged, consecutive pages neither repeat nor skip an entry.
        var ordered = (ascending
            ? valued.OrderBy(item => item.PriceToBookRatio)
            : valued.OrderByDescending(item => item.PriceToBookRatio))
            .ThenBy(item => item.Name, StringComparer.Ordinal)
            .ToArray();
        var pageItems = ordered.Skip(offset).Take(pageSize).ToArray();
        // Failure comes only when nothing at all has a valid PB. A page past the end of a
        // non-empty ranking still returns Ok, with an empty items array and no next page.
        if (pageItems.Length == 0 && ordered.Length == 0)
        {
            return CapabilityResult.Fail("sector_valuation_unavailable", "当前股票行业指数的 PB 估值字段不可用");
        }
        // Ranks are global rather than per page: on page 2 with pageSize 10, the first item is
        // rank 11.
        var items = pageItems
            .Select((item, index) => new
            {
                rank = offset + index + 1,
                name = item.Name,
                code = item.Security.Code.ToString(),
                market = item.Security.Market.ToString(),
                priceToBookRatio = item.PriceToBookRatio
            })
            .ToArray();

        // This counts industries the port expected but that are absent from the ranking, whether
        // missing from Items or dropped for a non-positive PB. For example, CandidateIndustryCount
        // 90 with 84 ranked gives 6. Math.Max keeps the count at zero if more are ranked than
        // expected.
        var omittedForValuation = Math.Max(0, valuation.CandidateIndustryCount - ordered.Length);
        var hasOmittedValuation = omittedForValuation > 0;
        var furtherPage = offset + items.Length < ordered.Length ? page + 1 : (int?)null;
        var continuation = new List<string>(2);
        if (hasOmittedValuation)
        {
            continuation.Add("retry_missing_valuations");
        }
        if (furtherPage.HasValue)
        {
            continuation.Add("next_page");
        }
        // When any valuation is omitted, TotalCount is null rather than the ranked count.
        // Truncated is then true even on the last page, because the retry continuation is present.
        var collection = new CapabilityCollectionInfo(
            TotalCount: hasOmittedValuation ? null : ordered.Length,
            ReturnedCount: items.Length,
            Truncated: continuation.Count > 0,
            Continuation: continuation,
            Page: page,
            PageSize: pageSize,
            NextPage: furtherPage);
        var observedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var message = $"股票行业市净率横截面第 {page} 页：返回 {items.Length} 个";

        // The fixed flags in evidenceBoundary do not change with the data; only coverage and
        // collection vary from call to call.
        return CapabilityResult.Ok(
            message,
            new
            {
                taxonomy = "stockIndustry",
                valuationMetric = "priceToBook",
                sortOrder = ascending ? "asc" : "desc",
                observedAtMs,
                coverage = new
                {
                    candidateIndustryCount = valuation.CandidateIndustryCount,
                    readIndustryCount = candidates.Count,
                    returnedValuedCount = ordered.Length,
                    omittedForValuationCount = omittedForValuation,
                    hasOmittedValuation
                },
                collection,
                items,
                evidenceBoundary = new
                {
                    authoritativeCrossSectional = true,
                    authoritativeHistoricalPercentile = false,
                    authoritativeIntrinsicValue = false,
                    sufficientForFairValueJudgment = false,
                    valuationReason = "upstream_provider_has_no_verified_industry_index_dynamic_pe",
                    conflictsWithQuoteEvidence = false,
                    executionSafe = true
                }
            },
            new CapabilityContextMetadata
            {
                ResultClass = "ephemeral_evidence",
                StateKind = "sector.valuation-ranking",
                ScopeId = null,
                BaseRevision = null,
                FocusTargetId = null,
                ObservedAtMs = observedAtMs,
                Source = "origin_query",
                Freshness = "fresh",
                Coverage = collection.Truncated ? "partial" : "complete",
                ReturnedCount = (ulong)items.Length,
                TotalCount = hasOmittedValuation ? null : (ulong)ordered.Length,
                SourceId = "galvaria.market-quotes",
                ProvenanceKind = "authority",
                SourceTimeMs = observedAtMs,
                IngestedAtMs = observedAtMs,
                ExpiresAtMs = observedAtMs + ValuationEvidenceLifetimeMs,
                MutationEventId = null,
                TimelineCursor = null
            });
    }
}

/*
 * Serves one page of a sector's or industry's constituent contracts through ISectorQueryPort.
 * ExecuteAsync checks the name, turns page and pageSize into an offset, and asks the port for that
 * slice together with the total count. It then flattens each item into a code, name and market
 * record. A zero total hands off to BuildNotFoundAsync, which makes one extra category lookup to
 * tell an unknown name from an ambiguous one. Every Ok result carries paging info and context
 * metadata, marked partial whenever more pages remain.
 */
namespace GalvaRia.Capabilities.Market;

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// 读取板块或行业成分合约的能力。行业板块返回覆盖的期货合约，股票板块返回板块成分股；只返回合约目录，不拼接行情快照。
/// </summary>
public sealed class SectorGetConstituentsCapability : ClientCapabilityBase<SectorGetConstituentsCapabilityRequest>
{
    /// <summary>
    /// One port serves both calls: the constituent slice, and the category lookup that runs only on
    /// the empty path.
    /// </summary>
    private readonly ISectorQueryPort _sectorQueryPort;

    /// <summary>
    /// The Description tells callers to follow collection.nextPage, which ExecuteAsync fills only
    /// when items remain beyond the current page.
    /// </summary>
    public override CapabilityDescriptor Descriptor { get; } = new(
        Id: "sector_get_constituents",
        DisplayName: "读取板块/行业成分合约",
        Category: "sector",
        Risk: CapabilityRisk.ReadOnly,
        RequiresConfirmation: false,
        Description: "按板块或行业名称分页返回完整成分目录，期货行业返回该行业覆盖的期货合约，股票板块返回板块成分股；使用 collection.nextPage 稳定续读，不会把单页数量冒充总数。它只返回合约目录不含行情；要行情排行请把返回的合约交给 market_rank_securities 或 quote_get_security_summary。板块名不确定时先用 sector_list；返回 sector_ambiguous 时说明名字同时命中多个分类，直接从回执给出的候选名里挑一个完整名称重试或补上 taxonomy。",
        Examples: ["黑色板块有哪些期货合约", "半导体板块的成分股", "有色金属行业包含哪些品种"],
        OutputSchema: """{"type":"object","properties":{"sectorName":{"type":"string"},"collection":{"type":"object","properties":{"totalCount":{"type":["integer","null"]},"returnedCount":{"type":"integer"},"truncated":{"type":"boolean"},"continuation":{"type":"array","items":{"type":"string"}},"page":{"type":["integer","null"]},"pageSize":{"type":["integer","null"]},"nextPage":{"type":["integer","null"]}}},"items":{"type":"array"}}}""");

    public SectorGetConstituentsCapability(ISectorQueryPort sectorQueryPort)
    {
        _sectorQueryPort = sectorQueryPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(
        SectorGetConstituentsCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // Blank or whitespace-only names fail before any port call. The constituent query receives
        // the name exactly as given, and only BuildNotFoundAsync trims it.
        if (string.IsNullOrWhiteSpace(request.SectorName))
        {
            return CapabilityResult.Fail("sector_name_required", "请提供板块或行业名称");
        }

        // Page and pageSize go through MarketCapabilityMath.Clamp with bounds 1..10,000 and 1..100
        // before the offset is computed. For example, page 3 with pageSize 20 gives offset 40, the
        // zero-based index of the first item requested.
        var page = MarketCapabilityMath.Clamp(request.Page, 1, 10_000);
        var pageSize = MarketCapabilityMath.Clamp(request.PageSize, 1, 100);
        var offset = (page - 1) * pageSize;
        var snapshot = await _sectorQueryPort.GetConstituentsAsync(request.SectorName, request.Taxonomy, offset, pageSize, cancellationToken)
            .ConfigureAwait(false);
        if (snapshot.TotalCount == 0)
        {
            // 先只读取分类目录区分"确实没有这个板块"和"名字命中了多个分类"，
            // 后者附带可用候选名，让调用方能一步改对重试，而不是退回去从头枚举整个板块目录。
            return await BuildNotFoundAsync(request, cancellationToken).ConfigureAwait(false);
        }
        // Code and market are turned into strings here, so the payload carries plain values rather
        // than the Security types themselves.
        var items = snapshot.Items
            .Select(item => new
            {
                code = item.Security.Code.ToString(),
                name = item.Name,
                market = item.Security.Market.ToString(),
                marketCode = item.MarketCode,
                productClassDisplayName = item.ProductClassDisplayName,
                productClass = item.ProductClass,
                varietyCode = item.VarietyCode,
                isMainContract = item.IsMainContract
            })
            .ToArray();

        // A further page exists only when the items seen so far fall short of the total. With
        // offset 40, 20 items and TotalCount 75, 60 < 75 gives nextPage 4; on page 4, 60 + 15 = 75
        // is not less than 75, so NextPage is null. Truncated and the next_page continuation both
        // follow this one value.
        int? furtherPage = offset + items.Length < snapshot.TotalCount ? page + 1 : null;
        var collection = new CapabilityCollectionInfo(
            TotalCount: snapshot.TotalCount,
            ReturnedCount: items.Length,
            Truncated: furtherPage.HasValue,
            Continuation: furtherPage.HasValue ? ["next_page"] : Array.Empty<string>(),
            Page: page,
            PageSize: pageSize,
            NextPage: furtherPage);
        // The timestamp is taken after the query returns, so it marks when the result was
        // assembled rather than when the request began.
        var observedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // Freshness is reported as unknown here. Coverage follows Truncated, so any page with more
        // after it is marked partial even though TotalCount gives the full size.
        return CapabilityResult.Ok(
            $"{request.SectorName} 成分合约共 {snapshot.TotalCount} 个，返回第 {page} 页 {items.Length} 个",
            new
            {
                sectorName = request.SectorName,
                taxonomy = request.Taxonomy,
                collection,
                items
            },
            new CapabilityContextMetadata
            {
                ResultClass = "ephemeral_evidence",
                StateKind = "sector.constituents",
                ObservedAtMs = observedAtMs,
                Source = "origin_query",
                Freshness = "unknown",
                Coverage = collection.Truncated ? "partial" : "complete",
                ReturnedCount = (ulong)items.Length,
                TotalCount = (ulong)snapshot.TotalCount
            });
    }

    /// <summary>
    /// 板块成分为空时补一次分类目录：名字命中多个分类时那是歧义而不是不存在，带上候选名让模型下一轮直接替换名字重试；
    /// 否则提示"先用 sector_list"。
    /// 仅在已经失败时才会额外查一次目录，不增加正常路径的往返。
    /// </summary>
    private async Task<CapabilityResult> BuildNotFoundAsync(
        SectorGetConstituentsCapabilityRequest request,
        CancellationToken cancellationToken)
    {
        // The lookup uses the trimmed name and the request's taxonomy filter, so supplying a
        // taxonomy can narrow several matches down to one.
        var matched = await _sectorQueryPort.ListCategoriesAsync(request.Taxonomy, request.SectorName.Trim(), cancellationToken)
            .ConfigureAwait(false);
        // Zero matches and one match both end as sector_not_found. With a single match the name
        // does exist as a category, but the constituent query still returned nothing for it.
        if (matched.Count <= 1)
        {
            return CapabilityResult.Fail(
                "sector_not_found",
                $"没有找到板块或行业 {request.SectorName} 的成分合约，可先用 sector_list 确认名称");
        }

        // 只列前 20 个：这是刻意收窄出来的歧义补救路径，再多候选也没有继续枚举下去的意义。
        var candidates = matched.Take(20)
            .Select(item => new { taxonomy = item.Taxonomy, name = item.Name })
            .ToArray();
        // The message states the full match count, while the candidates object holds at most 20
        // entries as name and taxonomy, so the caller can retry with one exact name.
        return CapabilityResult.Fail(
            "sector_ambiguous",
            $"板块名 {request.SectorName} 同时匹配 {matched.Count} 个分类：" +
            string.Join("、", candidates.Select(item => $"{item.name}({item.taxonomy})")) +
            "，请用其中的完整名称重试，或加上 taxonomy 收窄",
            new
            {
                sectorName = request.SectorName,
                candidates
            });
    }
}

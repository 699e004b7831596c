/*
 * Exposes two read-only market capabilities that both start from
 * IMarketUniversePort.ResolveUniverseAsync. The contract lister passes the request's filters
 * straight to the port and projects each returned contract into an anonymous catalogue entry. It
 * reports the full count beside the trimmed list. The history ranker resolves a universe and
 * fetches candle bars for one contract at a time through IMarketDataQueryPort. It turns each pair
 * of adjacent bars into a metric value, groups the values by bar date and returns the most recent
 * days ranked.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalvaRia.Capabilities.Runtime;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model.Codes;
using GalvaRia.Model.Codes.Enums;
using GalvaRia.Model.Security;

namespace GalvaRia.Capabilities.Market;

/// <summary>
/// 列出市场可分析合约池。
/// <para>
/// <b>适用场景：</b>查看自选合约或按主力、期货、期权等合约池范围筛选合约。
/// </para>
/// <para>
/// <b>工作原理：</b>根据 universe、交易所和关键词获取合约池，并返回合约代码、名称、市场和品种类型。
/// </para>
/// <para>
/// <b>数据格式：</b>返回合约列表和合约池数量；它只返回合约目录，不包含完整实时行情字段。
/// </para>
/// </summary>
public sealed class MarketListContractsCapability : ClientCapabilityBase<MarketListContractsCapabilityRequest>
{
    private readonly IMarketUniversePort _marketUniversePort;

    public override CapabilityDescriptor Descriptor { get; } = new(
        "market.list-contracts",
        "列出可分析合约池",
        "market",
        CapabilityRisk.ReadOnly,
        false,
        "列出可分析的合约候选池并按 keyword/exchange 过滤；universe 支持 main、futures、options、arbitrage、stockOption、stock、watchlist 等。它只返回合约目录，不读取实时行情，也不替代市场排行；期权到期日排行应使用 option.rank。",
        [
            "列出主力合约",
            "列出自选里的期货合约",
            "列出全部期权合约"
        ],
        """{"type":"object","properties":{"totalCount":{"type":"integer"},"items":{"type":"array"}}}""");

    public MarketListContractsCapability(IMarketUniversePort marketUniversePort)
    {
        _marketUniversePort = marketUniversePort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(
        MarketListContractsCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // The port receives the raw MaxCount, keyword and exchange, so any keyword or exchange
        // filtering happens there, and contracts.Count is whatever the port returned.
        var contracts = await _marketUniversePort.ResolveUniverseAsync(
            request.Universe,
            request.MaxCount,
            request.Keyword,
            request.Exchange,
            cancellationToken).ConfigureAwait(false);
        // Clamp with bounds 1 and 500 is applied only to the local Take, so the port may have been
        // given a different number than the one used to trim.
        var take = MarketCapabilityMath.Clamp(request.MaxCount, 1, 500);
        var items = contracts.Take(take).Select(item => new
        {
            symbol = item.Security.Code.ToString(),
            name = item.Name,
            market = item.Security.Market.ToString(),
            marketCode = item.MarketCode,
            productClass = item.ProductClassDisplayName,
            productClassCode = item.ProductClass,
            varietyCode = item.VarietyCode,
            isMainContract = item.IsMainContract
        }).ToArray();
        // totalCount comes from the untrimmed result, so it can exceed items.Length when the port
        // returned more contracts than the take limit.
        return CapabilityResult.Ok($"合约池 {request.Universe} 共 {contracts.Count} 个，返回 {items.Length} 个", new
        {
            universe = request.Universe,
            totalCount = contracts.Count,
            items
        });
    }
}

/// <summary>
/// 获取合约历史 K 线后按指标生成日度排行。
/// <para>
/// <b>适用场景：</b>查看多个交易日内成交额、成交量、价格、涨跌幅或持仓量的前后变化趋势。
/// </para>
/// <para>
/// <b>工作原理：</b>分别获取每个合约的历史 K 线，按请求指标计算相邻 K 线的变化后生成日度排行。
/// </para>
/// <para>
/// <b>数据格式：</b>返回各日期的排行列表、指标和排序规则。
/// </para>
/// </summary>
public sealed class MarketRankHistoryCapability : ClientCapabilityBase<MarketRankHistoryCapabilityRequest>
{
    private readonly IMarketUniversePort _marketUniversePort;
    private readonly IMarketDataQueryPort _marketDataQueryPort;

    public override CapabilityDescriptor Descriptor { get; } = MarketCapabilityDescriptors.RankHistory;

    public MarketRankHistoryCapability(
        IMarketUniversePort marketUniversePort,
        IMarketDataQueryPort marketDataQueryPort)
    {
        _marketUniversePort = marketUniversePort;
        _marketDataQueryPort = marketDataQueryPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(
        MarketRankHistoryCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // Days, TopN and MaxContracts pass through Clamp with bounds 1–60, 1–50 and 1–200, and
        // only the clamped values are used afterwards.
        var days = MarketCapabilityMath.Clamp(request.Days, 1, 60);
        var topN = MarketCapabilityMath.Clamp(request.TopN, 1, 50);
        var maxContracts = MarketCapabilityMath.Clamp(request.MaxContracts, 1, 200);
        // Keyword and exchange are passed as null, so the ranking covers the whole universe, and
        // the Take below applies maxContracts again to whatever the port returns.
        var securities = await _marketUniversePort.ResolveUniverseAsync(request.Universe, maxContracts, null, null, cancellationToken).ConfigureAwait(false);
        if (securities.Count == 0)
        {
            return CapabilityResult.Fail("universe_empty", "没有可参与排行的合约池");
        }

        var dayMap = new Dictionary<string, List<MarketRankItem>>(StringComparer.Ordinal);
        foreach (var info in securities.Take(maxContracts))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // One extra bar is requested because each metric needs the bar before it: with days =
            // 10, eleven bars give at most ten adjacent pairs, one per ranked date.
            var bars = await _marketDataQueryPort.GetCandleBarsAsync(
                info.Security,
                request.Period,
                days + 1,
                request.StartDate,
                request.EndDate,
                cancellationToken).ConfigureAwait(false);
            // A contract with null bars or a single bar has no pair to compare, so it is skipped
            // rather than failing the whole request.
            if (bars == null || bars.Count < 2)
            {
                continue;
            }
            for (var i = 1; i < bars.Count; i++)
            {
                var previous = bars[i - 1];
                var current = bars[i];
                var value = MarketCapabilityMath.CalculatePointMetric(request.Metric, current, previous);
                if (!value.HasValue)
                {
                    continue;
                }
                // Items are grouped by the current bar's DateTime string, so every contract's
                // value for the same bar date lands in one list and is ranked against the others.
                if (!dayMap.TryGetValue(current.DateTime, out var list))
                {
                    list = new List<MarketRankItem>();
                    dayMap[current.DateTime] = list;
                }
                list.Add(new MarketRankItem(info, value.Value, request.Metric, current, previous, null));
            }
        }

        var absolute = MarketCapabilityMath.IsAbsoluteRankMode(request.RankMode);
        var ascending = MarketCapabilityMath.IsAscending(request.Direction);
        // Dates are sorted descending to keep the latest days keys, then re-sorted ascending so
        // output runs oldest to newest. Each day is sorted by SortRankItems, cut to topN and
        // numbered from 1.
        var byDay = dayMap
            .OrderByDescending(item => item.Key)
            .Take(days)
            .OrderBy(item => item.Key)
            .Select(day => new
            {
                date = day.Key,
                items = MarketCapabilityMath.SortRankItems(day.Value, ascending, absolute)
                .Take(topN)
                .Select((item, index) => MarketCapabilityMath.ProjectRankItem(item, index + 1))
                .ToArray()
            })
            .ToArray();
        // If every contract was skipped, dayMap is empty and rank_unavailable is returned instead
        // of an empty success.
        if (byDay.Length == 0)
        {
            return CapabilityResult.Fail("rank_unavailable", "没有足够的历史 K 线数据可生成排行");
        }
        return CapabilityResult.Ok($"{request.Universe} {byDay.Length} 个交易日 {request.Metric} Top{topN}", new
        {
            metric = request.Metric,
            universe = request.Universe,
            direction = ascending ? "asc" : "desc",
            rankMode = absolute ? "absolute" : "value",
            contractCount = securities.Count,
            byDay
        });
    }
}

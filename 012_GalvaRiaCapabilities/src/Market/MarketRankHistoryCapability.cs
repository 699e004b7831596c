/*
 * Builds a per-day ranking history for a market universe. It checks the metric, clamps the paging
 * and size inputs, resolves a bounded set of securities, and fetches candle bars for each one. It
 * then computes the metric for each pair of consecutive bars and groups the values by bar date.
 * Finally it keeps the latest days and returns one sorted, paged list per day, together with
 * completeness flags, reasons and context metadata. The universe port is called once, then the
 * data port is called once per security, in order.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Market;

public sealed class MarketRankHistoryCapability : ClientCapabilityBase<MarketRankHistoryCapabilityRequest>
{
    private readonly IMarketUniversePort _marketUniversePort;
    private readonly IMarketDataQueryPort _marketDataQueryPort;
    public override CapabilityDescriptor Descriptor { get; } = MarketCapabilityDescriptors.RankHistory;

    public MarketRankHistoryCapability(IMarketUniversePort marketUniversePort, IMarketDataQueryPort marketDataQueryPort)
    {
        _marketUniversePort = marketUniversePort;
        _marketDataQueryPort = marketDataQueryPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(
        MarketRankHistoryCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // The metric is rejected before any port is called, so an unsupported metric costs no data
        // requests.
        if (!MarketCapabilityMath.IsSupportedRankMetric(request.Metric))
            return CapabilityResult.Fail("unsupported_rank_metric", "不支持该排行指标；可用 changePercent、amplitudePercent、volume、volumeMultiplier、openInterestChange、volatilityPercent，PE/PB 等基本面指标需使用估值数据源");

        var days = MarketCapabilityMath.Clamp(request.Days, 1, 30);
        var page = MarketCapabilityMath.Clamp(request.Page, 1, 10000);
        var pageSize = MarketCapabilityMath.Clamp(request.PageSize, 1, 50);
        // Pages are 1-based, so page 3 with pageSize 20 gives offset 40.
        var offset = (page - 1) * pageSize;
        var maxContracts = MarketCapabilityMath.Clamp(request.MaxContracts, 1, 200);
        var resolved = await _marketUniversePort.ResolveUniverseAsync(request.Universe, maxContracts + 1, null, null, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (resolved.Count == 0)
            return CapabilityResult.Fail("universe_empty", "没有可参与排行的合约池");
        var boundedUniverse = resolved.Count > maxContracts;
        var securities = resolved.Take(maxContracts).ToArray();
        var byDate = new Dictionary<string, List<MarketRankItem>>(StringComparer.Ordinal);
        var failedSymbols = 0;
        foreach (var snapshot in securities)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each value needs a previous bar, so days + 1 bars are requested; with days = 5 that
            // is 6 bars and at most 5 values.
            var bars = await _marketDataQueryPort.GetCandleBarsAsync(snapshot.Security, request.Period, days + 1, request.StartDate, request.EndDate, cancellationToken).ConfigureAwait(false);
            // A security with no bars, or with only one, gives no bar pair, so it is counted as
            // failed and the result is marked incomplete.
            if (bars is null || bars.Count < 2) { failedSymbols += 1; continue; }
            for (var i = 1; i < bars.Count; i++)
            {
                var previous = bars[i - 1];
                var current = bars[i];
                var value = MarketCapabilityMath.CalculatePointMetric(request.Metric, current, previous);
                // A null value only skips that date; it does not count the security as failed.
                if (value is null) continue;
                // Days are keyed by the bar's DateTime string with ordinal comparison, so the day
                // selection below sorts these strings as text.
                if (!byDate.TryGetValue(current.DateTime, out var items)) byDate[current.DateTime] = items = [];
                items.Add(new MarketRankItem(snapshot, value.Value, request.Metric, current, previous));
            }
        }
        var absolute = MarketCapabilityMath.IsAbsoluteRankMode(request.RankMode);
        var ascending = MarketCapabilityMath.IsAscending(request.Direction);
        // This takes the `days` greatest keys, then sorts them again in ascending order so the
        // output runs oldest first.
        var selectedDays = byDate.OrderByDescending(item => item.Key).Take(days).OrderBy(item => item.Key).ToArray();
        // The same offset and page size apply to every day, and rank numbers continue across
        // pages: with offset 40, the first item is rank 41.
        var days2 = selectedDays
            .Select(day => new
            {
                date = day.Key,
                items = MarketCapabilityMath.SortRankItems(day.Value, ascending, absolute)
                    .Skip(offset).Take(pageSize)
                    .Select((item, index) => (object)MarketCapabilityMath.ProjectRankItem(item, offset + index + 1))
                    .ToArray()
            }).ToArray();
        if (days2.Length == 0)
            return CapabilityResult.Fail("rank_unavailable", "没有足够的历史 K 线数据可生成排行");
        var totalResults = selectedDays.Sum(day => day.Value.Count);
        var returnedResults = days2.Sum(day => day.items.Length);
        // A next page exists when any day still has items past this page, even if other days are
        // already exhausted.
        var hasNextPage = selectedDays.Any(day => offset + pageSize < day.Value.Count);
        var incomplete = boundedUniverse || failedSymbols > 0;
        var partial = incomplete || hasNextPage;
        // A total is reported only when the capped universe covered everything and every security
        // returned bars.
        int? totalCount = incomplete ? null : totalResults;
        // Up to three reason codes are listed, always in this order, and the null candidates are
        // filtered out.
        var collection = new CapabilityCollectionInfo(totalCount, returnedResults, partial, [.. ((ReadOnlySpan<string>)[boundedUniverse ? "increase_max_contracts" : null, failedSymbols > 0 ? "retry_missing_observations" : null, hasNextPage ? "next_page" : null]).ToArray().Where(reason => reason is not null)!],
            page, pageSize, hasNextPage ? page + 1 : null);
        var data = new
        {
            metric = request.Metric,
            universe = request.Universe,
            rankMode = ascending ? "asc" : "desc",
            valueMode = absolute ? "absolute" : "value",
            contractCount = boundedUniverse ? (int?)null : securities.Length,
            observedContractCount = securities.Length,
            boundedUniverse,
            failedSymbols,
            days,
            returnedDays = days2.Length,
            collection,
            items = days2
        };
        // Coverage follows `partial`, and TotalCount is null whenever totalCount is null.
        return CapabilityResult.Ok($"{request.Universe} {days2.Length} 个交易日 {request.Metric}，返回 {returnedResults} 条排行记录", data,
            new CapabilityContextMetadata
            {
                ResultClass = "ephemeral_evidence",
                StateKind = "market.rank.history",
                Coverage = partial ? "partial" : "complete",
                ReturnedCount = (ulong)returnedResults,
                TotalCount = totalCount is { } total ? (ulong)total : null,
                ObservedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Source = "derived",
                Freshness = "unknown"
            });
    }
}

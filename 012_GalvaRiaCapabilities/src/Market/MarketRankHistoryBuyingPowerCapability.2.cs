/*
 * Builds a per-day leaderboard over a recent window of bars and attaches a buying-power estimate
 * to every ranked contract. ExecuteAsync resolves a universe through the universe port and pulls
 * bars for each contract from the data query port. It computes a point metric for each consecutive
 * bar pair and files it under the later bar's date key. It then ranks the newest days and collects
 * the distinct contracts that reached any day's top list. All of them go to the buying-power port
 * in one call, and the days are then projected in ascending date order. The universe, the ranked
 * set and the estimate lookup live only for one call.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Market
{
    public sealed class MarketRankHistoryBuyingPowerCapability : ClientCapabilityBase<MarketRankHistoryBuyingPowerCapabilityRequest>
    {
        private readonly IMarketUniversePort _marketUniversePort;
        private readonly IMarketDataQueryPort _marketDataQueryPort;
        private readonly IMarketBuyingPowerPort _marketBuyingPowerPort;

        public override CapabilityDescriptor Descriptor { get; } = MarketCapabilityDescriptors.RankHistoryBuyingPower;

        public MarketRankHistoryBuyingPowerCapability(
            IMarketUniversePort marketUniversePort,
            IMarketDataQueryPort marketDataQueryPort,
            IMarketBuyingPowerPort marketBuyingPowerPort)
        {
            _marketUniversePort = marketUniversePort;
            _marketDataQueryPort = marketDataQueryPort;
            _marketBuyingPowerPort = marketBuyingPowerPort;
        }

        public override async Task<CapabilityResult> ExecuteAsync(
            MarketRankHistoryBuyingPowerCapabilityRequest request,
            CapabilityExecutionContext context,
            CancellationToken cancellationToken = default)
        {
            // Inputs are clamped rather than rejected. Days go to 1..60, topN to 1..50 and
            // maxContracts to 1..200, so a zero or negative request still runs at the lower bound.
            var days = MarketCapabilityMath.Clamp(request.Days, 1, 60);
            var topN = MarketCapabilityMath.Clamp(request.TopN, 1, 50);
            var maxContracts = MarketCapabilityMath.Clamp(request.MaxContracts, 1, 200);
            var securities = await _marketUniversePort.ResolveUniverseAsync(
                request.Universe,
                maxContracts,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            if (securities.Count == 0)
            {
                return CapabilityResult.Fail("universe_empty", "没有可参与排行的合约池");
            }

            // Keys are the bar date strings, compared ordinally. Each list holds one item per
            // contract that had a computable metric on that date.
            var dayMap = new Dictionary<string, List<MarketRankItem>>(StringComparer.Ordinal);

            foreach (var info in securities.Take(maxContracts))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // days + 1 bars are requested because each metric needs a previous bar: with days
                // = 5, six bars give five pairs and so at most five dated entries per contract.
                var bars = await _marketDataQueryPort.GetCandleBarsAsync(
                    info.Security,
                    request.Period,
                    days + 1,
                    request.StartDate,
                    request.EndDate,
                    cancellationToken).ConfigureAwait(false);

                // Contracts with fewer than two bars yield no pair and are skipped silently, as
                // are pairs whose metric comes back null.
                if (bars is null || bars.Count < 2)
                {
                    continue;
                }

                for (var i = 1; i < bars.Count; i++)
                {
                    var previous = bars[i - 1];
                    var current = bars[i];
                    var metric = MarketCapabilityMath.CalculatePointMetric(request.Metric, current, previous);
                    if (metric is null)
                    {
                        continue;
                    }

                    if (!dayMap.TryGetValue(current.DateTime, out var items))
                    {
                        items = new List<MarketRankItem>();
                        dayMap[current.DateTime] = items;
                    }

                    items.Add(new MarketRankItem(info, metric.Value, request.Metric, current, previous));
                }
            }

            var absolute = MarketCapabilityMath.IsAbsoluteRankMode(request.RankMode);
            var ascending = MarketCapabilityMath.IsAscending(request.Direction);
            // Contracts may report different dates, so the map can hold more keys than days; only
            // the newest days keys, by descending string order, are kept. A contract ranked on
            // several days is kept once, matched case-insensitively on its security text. Because
            // days are walked newest first, First() keeps its newest ranked bar, and that bar's
            // close is the price sent for estimation.
            var allRankItems = dayMap
                .OrderByDescending(item => item.Key)
                .Take(days)
                .SelectMany(day => MarketCapabilityMath.SortRankItems(day.Value, ascending, absolute).Take(topN))
                .GroupBy(item => item.Info.Security.ToString(), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
            var buyingPower = await _marketBuyingPowerPort.EstimateAsync(
                request.AccountId,
                allRankItems.Select(item => new MarketBuyingPowerRequest(item.Info.Security, item.Current.Close)).ToArray(),
                request.Side,
                request.HedgeFlag,
                cancellationToken).ConfigureAwait(false);

            // A failed estimate fails the whole capability, substituting a default code and
            // message when the port leaves them null.
            if (!buyingPower.Success)
            {
                return CapabilityResult.Fail(
                    buyingPower.ErrorCode ?? "trade_account_unavailable",
                    buyingPower.Message ?? "当前没有可用交易账号");
            }

            // Each security may appear at most once in Estimates, because ToDictionary throws on a
            // repeated key.
            var estimateBySecurity = buyingPower.Estimates.ToDictionary(
                item => item.Security.ToString(),
                StringComparer.OrdinalIgnoreCase);
            var result = new List<object>();

            // Repeats the same newest-days selection and per-day sort as the estimate step, so the
            // projected items match those that were estimated. It then reorders the kept days
            // oldest first.
            foreach (var day in dayMap.OrderByDescending(item => item.Key).Take(days).OrderBy(item => item.Key))
            {
                var rankItems = new List<object>();
                foreach (var item in MarketCapabilityMath.SortRankItems(day.Value, ascending, absolute).Take(topN))
                {
                    // A ranked contract without an estimate still appears, with a zero estimate
                    // built in place of the missing one.
                    estimateBySecurity.TryGetValue(item.Info.Security.ToString(), out var estimate);
                    // Rank is 1-based within each day, taken from how many items were already
                    // added for that day.
                    rankItems.Add(MarketCapabilityMath.ProjectRankBuyingPowerItem(
                        item,
                        rankItems.Count + 1,
                        estimate ?? new MarketBuyingPowerEstimate(item.Info.Security, 0d, 0, 0d)));
                }

                result.Add(new
                {
                    date = day.Key,
                    items = rankItems.ToArray()
                });
            }

            // An empty result means no contract produced a metric for any kept day.
            return result.Count == 0
                ? CapabilityResult.Fail("rank_unavailable", "没有足够的历史 K 线数据可生成排行")
                : CapabilityResult.Ok(
                    $"{request.Universe} {result.Count} 个交易日 {request.Metric} Top{topN}，已按可用资金估算可买手数",
                    new
                    {
                        accountId = buyingPower.AccountId,
                        available = buyingPower.Available,
                        metric = request.Metric,
                        universe = request.Universe,
                        direction = ascending ? "asc" : "desc",
                        rankMode = absolute ? "absolute" : "value",
                        side = buyingPower.SideDisplayName,
                        hedgeFlag = buyingPower.HedgeFlagDisplayName,
                        scannedCount = securities.Count,
                        days = result.ToArray()
                    });
        }
    }
}

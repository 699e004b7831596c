/*
 * Ranks contracts by a chosen metric on each recent trading day and attaches an estimate of how
 * many lots the account can buy. ExecuteAsync resolves a contract universe, reads candles for each
 * contract and computes one metric per pair of consecutive bars, grouped under the later bar's
 * date. It then keeps the latest days and the top entries of each day. It asks the buying-power
 * port for one estimate per distinct contract at that contract's close. The result lists the days
 * oldest first, each with ranked items joined to their estimates.
 */
#nullable enable
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Market;

public sealed class MarketRankHistoryBuyingPowerCapability : ClientCapabilityBase<MarketRankHistoryBuyingPowerCapabilityRequest>
{
    private readonly IMarketUniversePort _marketUniversePort = null!;
    private readonly IMarketDataQueryPort _marketDataQueryPort = null!;
    private readonly IMarketBuyingPowerPort _marketBuyingPowerPort = null!;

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
        if (!MarketCapabilityMath.IsSupportedRankMetric(request.Metric))
        {
            return CapabilityResult.Fail("unsupported_rank_metric", "不支持该排行指标；可用 changePercent、amplitudePercent、volume、volumeMultiplier、openInterestChange、volatilityPercent，PE/PB 等基本面指标需使用估值数据源");
        }

        // Request values are forced into fixed ranges, so a Days of 0 becomes 1 and 100 becomes
        // 60.
        var days = MarketCapabilityMath.Clamp(request.Days, 1, 60);
        var topN = MarketCapabilityMath.Clamp(request.TopN, 1, 50);
        var maxContracts = MarketCapabilityMath.Clamp(request.MaxContracts, 1, 200);
        var securities = await _marketUniversePort
            .ResolveUniverseAsync(request.Universe, maxContracts, null, null, cancellationToken)
            .ConfigureAwait(false);
        if (securities.Count == 0)
        {
            return CapabilityResult.Fail("universe_empty", "没有可参与排行的合约池");
        }

        var dayMap = new Dictionary<string, List<MarketRankItem>>(StringComparer.Ordinal);
        foreach (var info in securities.Take(maxContracts))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // One extra bar is requested because each metric pairs a bar with the one before it,
            // so 5 days need 6 bars to yield 5 values.
            var candles = await _marketDataQueryPort
                .GetCandleBarsAsync(info.Security, request.Period, days + 1, request.StartDate, request.EndDate, cancellationToken)
                .ConfigureAwait(false);
            // A contract with fewer than two bars has no pair to compare and is left out of every
            // day.
            if (candles == null || candles.Count < 2)
            {
                continue;
            }

            for (var i = 1; i < candles.Count; i++)
            {
                var current = candles[i];
                var previous = candles[i - 1];
                var metric = MarketCapabilityMath.CalculatePointMetric(request.Metric, current, previous);
                if (!metric.HasValue)
                {
                    continue;
                }

                // Days are keyed by the current bar's DateTime string with ordinal comparison, so
                // two bars fall on the same day only if their strings match exactly.
                if (!dayMap.TryGetValue(current.DateTime, out var items))
                {
                    items = new List<MarketRankItem>();
                    dayMap[current.DateTime] = items;
                }

                items.Add(new MarketRankItem(info, metric.Value, request.Metric, current, previous, null));
            }
        }

        var absolute = MarketCapabilityMath.IsAbsoluteRankMode(request.RankMode);
        var ascending = MarketCapabilityMath.IsAscending(request.Direction);
        // Days are ordered by their key strings, newest first. The First call on each group keeps
        // a contract's entry from the most recent day it ranked in. That entry's close is the
        // price sent for the estimate.
        var unique = dayMap
            .OrderByDescending(item => item.Key)
            .Take(days)
            .SelectMany(day => MarketCapabilityMath.SortRankItems(day.Value, ascending, absolute).Take(topN))
            .GroupBy(item => item.Info.Security.ToString(), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
        var buyingPower = await _marketBuyingPowerPort
            .EstimateAsync(
                request.AccountId,
                unique.Select(item => new MarketBuyingPowerRequest(item.Info.Security, item.Current.Close)).ToArray(),
                request.Side,
                request.HedgeFlag,
                cancellationToken)
            .ConfigureAwait(false);
        // A failed estimate fails the whole capability, with fallback code and message when the
        // port gives none.
        if (!buyingPower.Success)
        {
            return CapabilityResult.Fail(buyingPower.ErrorCode ?? "trade_account_unavailable", buyingPower.Message ?? "当前没有可用交易账号");
        }

        // ToDictionary throws if two estimates share a security string under case-insensitive
        // comparison.
        var estimateMap = buyingPower.Estimates.ToDictionary(
            item => item.Security.ToString(),
            StringComparer.OrdinalIgnoreCase);
        var dayItems = new List<object>();
        // This repeats the day and top-N selection used for the estimate request, then reverses it
        // to oldest first. The two selections must stay identical, or items will lack estimates.
        foreach (var day in dayMap.OrderByDescending(item => item.Key).Take(days).OrderBy(item => item.Key))
        {
            var selected = new List<object>();
            foreach (var item in MarketCapabilityMath.SortRankItems(day.Value, ascending, absolute).Take(topN))
            {
                // A contract without an estimate gets a zero-filled placeholder instead of being
                // dropped.
                estimateMap.TryGetValue(item.Info.Security.ToString(), out var estimate);
                selected.Add(MarketCapabilityMath.ProjectRankBuyingPowerItem(
                    item,
                    selected.Count + 1,
                    estimate ?? new MarketBuyingPowerEstimate(item.Info.Security, 0d, 0, 0d)));
            }
            dayItems.Add(new { date = day.Key, items = selected.ToArray() });
        }

        // This happens when no contract produced even one metric value.
        if (dayItems.Count == 0)
        {
            return CapabilityResult.Fail("rank_unavailable", "没有足够的历史 K 线数据可生成排行");
        }

        var data = new
        {
            accountId = buyingPower.AccountId,
            available = buyingPower.Available,
            metric = request.Metric,
            universe = request.Universe,
            direction = ascending ? "asc" : "desc",
            rankMode = absolute ? "absolute" : "value",
            sideDisplayName = buyingPower.SideDisplayName,
            hedgeFlagDisplayName = buyingPower.HedgeFlagDisplayName,
            scannedCount = securities.Count,
            days = dayItems.ToArray()
        };
        return CapabilityResult.Ok(
            $"{request.Universe} {dayItems.Count} 个交易日 {request.Metric} Top{topN}，已按可用资金估算可买手数",
            data);
    }
}

/*
 * Compares how two or more named contracts rank against a whole market universe over recent bars.
 * ExecuteAsync checks the metric, resolves each keyword to a security and loads a capped universe
 * that must contain every target. It then computes the metric from consecutive candle bars for
 * every contract in that universe and ranks all contracts on each bar date. Finally it builds a
 * dated rank series for each target. Resolution, universe loading and bar loading run in that
 * order, and any failing stage returns a Fail result before later ports are called.
 */
namespace GalvaRia.Capabilities.Market;

public sealed class MarketCompareRankHistoryCapability : ClientCapabilityBase<MarketCompareRankHistoryCapabilityRequest>
{
    private readonly Interface.Capabilities.Ports.IMarketUniversePort _marketUniversePort;
    private readonly Interface.Capabilities.Ports.IMarketDataQueryPort _marketDataQueryPort;
    private readonly Interface.Capabilities.Ports.ISecurityResolverPort _securityResolverPort;

    public override Interface.Capabilities.CapabilityDescriptor Descriptor { get; } = MarketCapabilityDescriptors.CompareRankHistory;

    public MarketCompareRankHistoryCapability(
        Interface.Capabilities.Ports.IMarketUniversePort marketUniversePort,
        Interface.Capabilities.Ports.IMarketDataQueryPort marketDataQueryPort,
        Interface.Capabilities.Ports.ISecurityResolverPort securityResolverPort)
    {
        _marketUniversePort = marketUniversePort;
        _marketDataQueryPort = marketDataQueryPort;
        _securityResolverPort = securityResolverPort;
    }

    public override async Task<Interface.Capabilities.CapabilityResult> ExecuteAsync(
        MarketCompareRankHistoryCapabilityRequest request,
        Interface.Capabilities.CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // The metric is checked first, so no port is called for a metric the ranking math cannot
        // compute.
        if (!MarketCapabilityMath.IsSupportedRankMetric(request.Metric))
        {
            return Interface.Capabilities.CapabilityResult.Fail("unsupported_rank_metric", "不支持该排行指标；可用 changePercent、amplitudePercent、volume、volumeMultiplier、openInterestChange、volatilityPercent，PE/PB 等基本面指标需使用估值数据源");
        }

        // Blank entries are dropped and duplicates are removed ignoring case before the cap of 12
        // applies; for example "rb, RB ,hc" yields ["rb","hc"].
        List<string> keywords = request.KeywordsCsv
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(12)
            .ToList();
        if (keywords.Count < 2)
        {
            return Interface.Capabilities.CapabilityResult.Fail("compare_input_invalid", "至少需要两个合约关键词");
        }

        // Keys are Security.ToString() values compared ignoring case. Two keywords that resolve to
        // the same security therefore collapse into one entry, which is why the count is checked
        // again after the loop.
        var resolved = new Dictionary<string, Interface.Capabilities.Ports.MarketSecuritySnapshot>(StringComparer.OrdinalIgnoreCase);
        var unresolved = new List<string>();
        foreach (string keyword in keywords)
        {
            Interface.Capabilities.Ports.SecurityResolveResult result =
                await _securityResolverPort.ResolveAsync(new Interface.Capabilities.Ports.SecurityResolveRequest(keyword, null, null), cancellationToken).ConfigureAwait(false);
            if (!result.Success || GalvaRia.Model.Security.IsNullOrBad(result.Security))
            {
                unresolved.Add(keyword);
                continue;
            }

            // The snapshot is built only from the resolved security with empty text fields. The
            // universe loop below replaces it, and so supplies the name, when the security is
            // found in the ranking pool.
            resolved[result.Security.ToString()] = new Interface.Capabilities.Ports.MarketSecuritySnapshot(
                result.Security,
                result.Security.Code.ToString(),
                result.Security.Market.ToString(),
                result.Security.Code.ToString(),
                string.Empty,
                string.Empty,
                string.Empty,
                false,
                "");
        }
        // A single unresolved keyword fails the whole request, naming each one that failed.
        if (unresolved.Count > 0)
        {
            return Interface.Capabilities.CapabilityResult.Fail("compare_target_unresolved", "以下比较对象无法解析：" + string.Join("、", unresolved));
        }
        if (resolved.Count < 2)
        {
            return Interface.Capabilities.CapabilityResult.Fail("compare_input_invalid", "比较对象解析后不足两个不同合约");
        }

        int days = MarketCapabilityMath.Clamp(request.Days, 1, 60);
        // The lower bound is the number of targets, so the pool limit is never set below the
        // number of contracts being compared.
        int maxContracts = MarketCapabilityMath.Clamp(request.MaxContracts, resolved.Count, 200);
        IReadOnlyList<Interface.Capabilities.Ports.MarketSecuritySnapshot> universe =
            await _marketUniversePort.ResolveUniverseAsync(request.Universe, maxContracts + 1, null, null, cancellationToken).ConfigureAwait(false);
        bool truncated = universe.Count > maxContracts;
        Interface.Capabilities.Ports.MarketSecuritySnapshot[] rankingUniverse = universe.Take(maxContracts).ToArray();
        // Every target must be inside the ranking pool, or it would have no rank. When the pool
        // was truncated, the message says that maxContracts limits the pool and not the number of
        // compared contracts.
        if (resolved.Keys.Where(targetKey => !rankingUniverse.Any(item =>
            string.Equals(item.Security.ToString(), targetKey, StringComparison.OrdinalIgnoreCase))).ToList().Count > 0)
        {
            return Interface.Capabilities.CapabilityResult.Fail(
                "compare_target_outside_universe",
                truncated
                    ? $"目标合约不在当前截断的 {request.Universe} 候选池中；maxContracts={maxContracts} 是排行候选池上限，不是比较对象数量，请提高后重试"
                    : $"目标合约不属于 {request.Universe} 合约池，请调整 universe 后重试");
        }

        foreach (Interface.Capabilities.Ports.MarketSecuritySnapshot item in rankingUniverse)
        {
            string gKey = item.Security.ToString();
            if (resolved.ContainsKey(gKey))
            {
                resolved[gKey] = item;
            }
        }

        // The outer key is the bar's DateTime string and the inner map holds metric values by
        // security key. Contracts are ranked only against others that have a value on the same
        // date.
        var dayMetrics = new Dictionary<string, Dictionary<string, double>>(StringComparer.Ordinal);
        int unavailableContracts = 0;
        foreach (Interface.Capabilities.Ports.MarketSecuritySnapshot item in rankingUniverse)
        {
            IReadOnlyList<Interface.Capabilities.Ports.CandleBarSnapshot>? bars =
                await _marketDataQueryPort.GetCandleBarsAsync(item.Security, request.Period, days + 1, null, null, cancellationToken).ConfigureAwait(false);
            // A contract with fewer than two bars cannot produce any value. It is counted as
            // unavailable, which later marks coverage as partial.
            if (bars is null || bars.Count < 2)
            {
                unavailableContracts++;
                continue;
            }

            for (int index = 1; index < bars.Count; index++)
            {
                double? value = MarketCapabilityMath.CalculatePointMetric(request.Metric, bars[index], bars[index - 1]);
                if (!value.HasValue)
                {
                    // Dates where the metric cannot be computed are skipped, so the contract is
                    // left out of that date's ranking.
                    continue;
                }
                if (!dayMetrics.TryGetValue(bars[index].DateTime, out Dictionary<string, double>? metrics))
                {
                    metrics = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                    dayMetrics[bars[index].DateTime] = metrics;
                }
                metrics[item.Security.ToString()] = value.Value;
            }
        }

        // For each target, dates are sorted by their key string. On each date the target's rank is
        // its position after sorting values in descending order, so rank 1 is the highest value.
        // Dates where the target has no value are dropped.
        var history = resolved.Values.Select(info =>
        {
            var series = dayMetrics
                .OrderBy(item => item.Key)
                .Select(day =>
                {
                    var entry = day.Value
                        .OrderByDescending(item => item.Value)
                        .Select((item, index) => new { Key = item.Key, Value = item.Value, Rank = index + 1 })
                        .ToList()
                        .FirstOrDefault(item => string.Equals(item.Key, info.Security.ToString(), StringComparison.OrdinalIgnoreCase));
                    return new
                    {
                        date = day.Key,
                        rank = (int?)entry?.Rank,
                        value = entry?.Value
                    };
                })
                .Where(item => item.rank.HasValue)
                .ToArray();
            return new
            {
                code = info.Security.Code.ToString(),
                name = info.Name,
                market = info.Security.Market.ToString(),
                history = series,
                earliestRank = series.FirstOrDefault()?.rank,
                latestRank = series.LastOrDefault()?.rank,
                rankChange = series.Length < 2 ? null : series.First().rank - series.Last().rank
            };
        }).ToArray();

        // Any target with an empty series fails the whole comparison instead of returning a
        // partial item list.
        string[] missingHistory = history.Where(item => item.history.Length == 0)
            .Select(item => $"{item.name}({item.code})")
            .ToArray();
        if (missingHistory.Length > 0)
        {
            return Interface.Capabilities.CapabilityResult.Fail(
                "compare_history_unavailable",
                "以下比较对象在当前周期和窗口内没有可用排名历史：" + string.Join("、", missingHistory));
        }

        // Coverage is partial when the pool was cut or some contracts had no usable bars, and
        // TotalCount is then left null.
        bool partial = truncated || unavailableContracts > 0;
        long observedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return Interface.Capabilities.CapabilityResult.Ok(
            $"比较 {history.Length} 个合约排名变化",
            new
            {
                metric = request.Metric,
                days,
                scan = new
                {
                    candidateContractCount = truncated ? (int?)null : rankingUniverse.Length,
                    scannedContractCount = rankingUniverse.Length,
                    truncated,
                    unavailableContractCount = unavailableContracts
                },
                items = history
            },
            new Interface.Capabilities.CapabilityContextMetadata
            {
                StateKind = "market.rank-comparison",
                ObservedAtMs = observedAtMs,
                Source = "derived",
                Freshness = "unknown",
                Coverage = partial ? "partial" : "complete",
                ReturnedCount = (ulong)history.Length,
                TotalCount = partial ? null : (ulong)history.Length
            });
    }
}

/*
 * Ranks a contract universe by a requested metric and returns the top entries, preferring realtime
 * quotes and falling back to historical bars. ExecuteAsync validates and clamps the request, then
 * picks between a server-ranked and a plain universe resolution. When the request calls for
 * realtime ranking, it tries TryExecuteRealtimeAsync first. That helper returns either a finished
 * result or null, and null tells the caller to run the bar-based path instead. So realtime trouble
 * stays silent unless a minimum volume filter was requested. Both paths sort and project through
 * MarketCapabilityMath, and the payload records which source applied the volume filter.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Market
{
    public sealed class MarketRankSecuritiesCapability : ClientCapabilityBase<MarketRankSecuritiesCapabilityRequest>
    {
        private readonly IMarketUniversePort _marketUniversePort;
        private readonly IMarketDataQueryPort _marketDataQueryPort;
        private readonly IMarketRealtimeQuotePort _marketRealtimeQuotePort;

        public override CapabilityDescriptor Descriptor { get; } = MarketCapabilityDescriptors.RankSecurities;

        public MarketRankSecuritiesCapability(
            IMarketUniversePort marketUniversePort,
            IMarketDataQueryPort marketDataQueryPort,
            IMarketRealtimeQuotePort marketRealtimeQuotePort)
        {
            _marketUniversePort = marketUniversePort;
            _marketDataQueryPort = marketDataQueryPort;
            _marketRealtimeQuotePort = marketRealtimeQuotePort;
        }

        public override async Task<CapabilityResult> ExecuteAsync(
            MarketRankSecuritiesCapabilityRequest request,
            CapabilityExecutionContext context,
            CancellationToken cancellationToken = default)
        {
            // Only a negative MinVolume is rejected here; a null MinVolume passes this check.
            if (request.MinVolume is < 0d)
            {
                return CapabilityResult.Fail("invalid_min_volume", "成交量过滤值不能为负数");
            }

            // count is clamped to 2..250 so at least two bars are always requested; topN goes to
            // 1..50 and maxContracts to 1..500.
            var count = MarketCapabilityMath.Clamp(request.Count, 2, 250);
            var topN = MarketCapabilityMath.Clamp(request.TopN, 1, 50);
            var maxContracts = MarketCapabilityMath.Clamp(request.MaxContracts, 1, 500);
            var absolute = MarketCapabilityMath.IsAbsoluteRankMode(request.RankMode);
            var ascending = MarketCapabilityMath.IsAscending(request.Direction);
            // Server-side ranking applies only when the universe names options, realtime ranking
            // applies and the mode is not absolute. The ranked resolution receives the metric and
            // direction, so candidates arrive preordered.
            var useServerRankedOptions = IsOptionsUniverse(request.Universe)
                && MarketCapabilityMath.ShouldUseRealtimeRank(request)
                && !absolute;
            var securities = useServerRankedOptions
                ? await _marketUniversePort.ResolveRankedUniverseAsync(
                    request.Universe,
                    maxContracts,
                    request.Metric,
                    ascending,
                    cancellationToken: cancellationToken).ConfigureAwait(false)
                : await _marketUniversePort.ResolveUniverseAsync(
                    request.Universe,
                    maxContracts,
                    cancellationToken: cancellationToken).ConfigureAwait(false);

            if (securities.Count == 0)
            {
                return CapabilityResult.Fail("universe_empty", "没有可参与排行的合约池");
            }

            // ShouldUseRealtimeRank is checked again because realtime ranking can apply to any
            // universe, not only to options resolved pre-ranked.
            if (MarketCapabilityMath.ShouldUseRealtimeRank(request))
            {
                var realtimeResult = await TryExecuteRealtimeAsync(
                    request,
                    securities,
                    topN,
                    maxContracts,
                    useServerRankedOptions,
                    cancellationToken).ConfigureAwait(false);
                // A null from the helper means realtime produced no ranking and no volume filter
                // forced a failure, so execution continues to the bar-based path below.
                if (realtimeResult is not null)
                {
                    return realtimeResult;
                }
            }

            var ranks = new List<MarketRankItem>();

            foreach (var info in securities.Take(maxContracts))
            {
                var bars = await _marketDataQueryPort.GetCandleBarsAsync(
                    info.Security,
                    request.Period,
                    count,
                    cancellationToken: cancellationToken).ConfigureAwait(false);

                // The volume filter is checked against the last bar only. Contracts with fewer
                // than two bars, or that fail the filter, are dropped before any metric is
                // computed.
                if (bars is null || bars.Count < 2 || !MarketCapabilityMath.PassesMinimumVolume(bars[^1].Volume, request.MinVolume))
                {
                    continue;
                }

                // The metric is computed across the whole fetched series; a null result drops the
                // contract.
                var metric = MarketCapabilityMath.CalculateAggregateMetric(request.Metric, bars);
                if (metric is null)
                {
                    continue;
                }

                ranks.Add(new MarketRankItem(
                    info,
                    metric.Value,
                    request.Metric,
                    bars[^1],
                    bars.Count >= 2 ? bars[^2] : null));
            }

            var absoluteRank = absolute;
            var ascendingRank = ascending;
            // Ranks are 1-based positions after sorting and cutting to topN.
            var selectedItems = MarketCapabilityMath.SortRankItems(ranks, ascendingRank, absoluteRank)
                .Take(topN)
                .Select((item, index) => MarketCapabilityMath.ProjectRankItem(item, index + 1))
                .ToArray();

            return selectedItems.Length == 0
                ? CapabilityResult.Fail("rank_unavailable", "没有足够的 K 线数据可生成排行")
                : CapabilityResult.Ok(
                    $"{request.Universe} {request.Metric} Top{selectedItems.Length}",
                    new
                    {
                        metric = request.Metric,
                        universe = request.Universe,
                        direction = ascendingRank ? "asc" : "desc",
                        rankMode = absoluteRank ? "absolute" : "value",
                        filters = new { minVolume = request.MinVolume },
                        minVolumeSource = "history-bars",
                        scannedCount = securities.Count,
                        items = selectedItems
                    });
        }

        /// <summary>
        /// Ranks live snapshots for at most maxContracts targets. It returns null, asking the
        /// caller to fall back to bars, when no usable snapshot exists and MinVolume is null. With
        /// MinVolume set, those same cases return a failure instead.
        /// </summary>
        private async Task<CapabilityResult?> TryExecuteRealtimeAsync(
            MarketRankSecuritiesCapabilityRequest request,
            IReadOnlyList<MarketSecuritySnapshot> securities,
            int topN,
            int maxContracts,
            bool useServerRankedOptions,
            CancellationToken cancellationToken)
        {
            var targets = securities.Take(maxContracts).ToArray();
            var snapshots = await _marketRealtimeQuotePort.GetSnapshotsAsync(targets, cancellationToken).ConfigureAwait(false);

            if (snapshots.Count == 0)
            {
                return request.MinVolume is not null
                    ? CapabilityResult.Fail("realtime_unavailable", "无法取得包含成交量的实时行情，未执行成交量过滤排行")
                    : null;
            }

            // Snapshots are matched back to the requested targets by case-insensitive security
            // text. A target list with a repeated security makes ToDictionary throw.
            var securityByKey = targets.ToDictionary(
                item => item.Security.ToString(),
                StringComparer.OrdinalIgnoreCase);
            var ranks = new List<MarketRankItem>();

            foreach (var snapshot in snapshots)
            {
                // Snapshots for securities outside the targets are ignored.
                if (!securityByKey.TryGetValue(snapshot.Security.ToString(), out var info))
                {
                    continue;
                }

                // Snapshots without a rise percentage cannot be ranked, so they are dropped along
                // with those that fail the live volume filter.
                if (snapshot.RisePercent is null || !MarketCapabilityMath.PassesMinimumVolume(snapshot.Volume, request.MinVolume))
                {
                    continue;
                }

                // The snapshot's name replaces the resolved name only when it is not blank; the
                // with expression keeps every other field of the resolved record.
                var displayInfo = info with
                {
                    Name = string.IsNullOrWhiteSpace(snapshot.Name) ? info.Name : snapshot.Name
                };
                // The ranking value here is always RisePercent, whatever request.Metric says; the
                // metric name travels only as a label. A one-bar candle is built from the quote,
                // using today's local date as yyyyMMdd and the latest price as close, with no
                // previous bar.
                ranks.Add(new MarketRankItem(
                    displayInfo,
                    snapshot.RisePercent.Value,
                    request.Metric,
                    new CandleBarSnapshot(
                        DateTime.Now.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture),
                        snapshot.Open,
                        snapshot.High,
                        snapshot.Low,
                        snapshot.Latest,
                        snapshot.Volume,
                        snapshot.Position),
                    null,
                    snapshot));
            }

            var absolute = MarketCapabilityMath.IsAbsoluteRankMode(request.RankMode);
            var ascending = MarketCapabilityMath.IsAscending(request.Direction);
            var selectedItems = MarketCapabilityMath.SortRankItems(ranks, ascending, absolute)
                .Take(topN)
                .Select((item, index) => MarketCapabilityMath.ProjectRankItem(item, index + 1))
                .ToArray();

            // An empty selection returns null, falling back to bars, unless MinVolume is set, in
            // which case it fails. candidateMode tells the caller whether candidates came
            // preordered from the server or in plain universe order.
            return selectedItems.Length == 0
                ? request.MinVolume is not null
                    ? CapabilityResult.Fail("rank_unavailable", "没有满足成交量过滤条件且包含涨跌幅的实时行情")
                    : null
                : CapabilityResult.Ok(
                    $"{request.Universe} 实时涨幅 Top{selectedItems.Length}",
                    new
                    {
                        metric = request.Metric,
                        universe = request.Universe,
                        direction = ascending ? "asc" : "desc",
                        rankMode = absolute ? "absolute" : "value",
                        filters = new { minVolume = request.MinVolume },
                        minVolumeSource = "realtime",
                        candidateMode = useServerRankedOptions ? "server-ranked" : "universe-order",
                        scannedCount = securities.Count,
                        realtimeRequestedCount = targets.Length,
                        items = selectedItems
                    });
        }

        /// <summary>
        /// Trims and lowercases with the invariant culture before comparing against three accepted
        /// names; a null or blank universe yields false.
        /// </summary>
        private static bool IsOptionsUniverse(string universe)
        {
            var normalized = universe?.Trim().ToLowerInvariant() ?? string.Empty;
            return normalized is "options" or "option" or "期权";
        }
    }
}

/*
 * Scans a market universe for contracts whose recent candle bars meet the request's thresholds,
 * and returns the matches with coverage details. It asks the universe port for one more contract
 * than the scan limit, then queries bars for each kept candidate in turn. It computes scan metrics
 * for each candidate and keeps those for which at least one reason is built. Counts of extra,
 * skipped and metric-less candidates decide whether the result is marked partial and which
 * continuation hints it carries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Market;

/// <summary>
/// 提供市场扫描能力。
/// </summary>
public sealed class MarketScanCapability : ClientCapabilityBase<MarketScanCapabilityRequest>
{
    private readonly IMarketUniversePort _marketUniversePort;

    private readonly IMarketDataQueryPort _marketDataQueryPort;

    public override CapabilityDescriptor Descriptor { get; } = MarketCapabilityDescriptors.Scan;

    public MarketScanCapability(
        IMarketUniversePort marketUniversePort,
        IMarketDataQueryPort marketDataQueryPort)
    {
        _marketUniversePort = marketUniversePort;
        _marketDataQueryPort = marketDataQueryPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(
        MarketScanCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        // These bounds match the Range attributes on the request: bars per candidate run from 2 to
        // 250, and contracts from 1 to 200.
        var count = MarketCapabilityMath.Clamp(request.Count, 2, 250);
        var maxContracts = MarketCapabilityMath.Clamp(request.MaxContracts, 1, 200);
        // One extra entry is requested so that truncation can be detected later. For example, with
        // maxContracts 50, a reply of 51 entries means more contracts exist, yet only 50 are
        // scanned.
        var universe = await _marketUniversePort
            .ResolveUniverseAsync(request.Universe, maxContracts + 1, null, null, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        // An empty universe fails before any bar query is made.
        if (universe.Count == 0)
        {
            return CapabilityResult.Fail("universe_empty", "没有可扫描的合约池");
        }

        var candidates = universe.Take(maxContracts).ToArray();
        var picks = new List<object>();
        var observedCandidates = 0;
        var metricUnavailable = 0;
        // Bar queries are awaited one after another, so elapsed time grows with the number of
        // candidates.
        foreach (var candidate in candidates)
        {
            var bars = await _marketDataQueryPort
                .GetCandleBarsAsync(candidate.Security, request.Period, count, null, null, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            // A candidate with fewer than two bars is never counted as observed, so it is reported
            // as skipped.
            if (bars is null || bars.Count < 2)
            {
                continue;
            }

            observedCandidates++;
            var metrics = MarketCapabilityMath.CalculateScanMetrics(bars);
            // When a volume filter was requested but the multiplier cannot be computed, the
            // candidate is tallied apart instead of being judged against that filter.
            if (request.MinVolumeMultiplier is not null && metrics.VolumeMultiplier is null)
            {
                metricUnavailable++;
                continue;
            }

            var reasons = MarketCapabilityMath.BuildScanReasons(request, metrics);
            // Only candidates with a non-empty reasons list become picks.
            if (reasons.Count == 0)
            {
                continue;
            }

            // The same last-bar timestamp fills both latest_date and last_date.
            var latest = bars[^1];
            picks.Add(new
            {
                code = candidate.Security.Code.ToString(),
                name = candidate.Name,
                market = candidate.Security.Market.ToString(),
                product_class = candidate.ProductClass,
                is_main_contract = candidate.IsMainContract,
                latest_date = latest.DateTime,
                close = latest.Close,
                first_date = bars[0].DateTime,
                last_date = latest.DateTime,
                bars = bars.Count,
                first_close = bars[0].Close,
                change_percent = metrics.ChangePercent,
                amplitude_percent = metrics.AmplitudePercent,
                volatility_percent = metrics.VolatilityPercent,
                volume_multiplier = metrics.VolumeMultiplier,
                reasons
            });
        }

        var hasMoreCandidates = universe.Count > maxContracts;
        // For example, if 50 candidates are scanned and 47 return at least two bars, 3 are skipped
        // and a retry hint is added.
        var skippedCandidates = candidates.Length - observedCandidates;
        var followUps = new List<string>(3);
        if (hasMoreCandidates)
        {
            followUps.Add("increase_max_contracts");
        }

        if (skippedCandidates > 0)
        {
            followUps.Add("retry_missing_observations");
        }

        if (metricUnavailable > 0)
        {
            followUps.Add("retry_missing_filter_metric");
        }

        // Any continuation hint makes the result partial. TotalCount is then null, because matches
        // among unscanned or skipped candidates are unknown.
        var isPartial = followUps.Count > 0;
        var collection = new CapabilityCollectionInfo(
            TotalCount: isPartial ? null : picks.Count,
            ReturnedCount: picks.Count,
            Truncated: isPartial,
            Continuation: followUps);
        var result = new
        {
            coverage = isPartial ? "partial" : "complete",
            universe = request.Universe,
            period = request.Period,
            bars = count,
            barsSource = "window_first_close",
            candidates = new
            {
                total = hasMoreCandidates ? null : (int?)universe.Count,
                scanned = candidates.Length,
                observed = observedCandidates,
                skipped = skippedCandidates,
                metricUnavailable,
                hasMore = hasMoreCandidates,
                maxContracts
            },
            picks = picks.Count,
            collection,
            elapsedMs = Math.Round(stopwatch.Elapsed.TotalMilliseconds, 2),
            items = picks
        };
        // These metadata mirror the payload's coverage and pick counts, so callers can read
        // completeness without parsing the items.
        var contextMetadata = new CapabilityContextMetadata
        {
            ResultClass = "ephemeral_evidence",
            StateKind = "market.scan",
            ObservedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Source = "derived",
            Freshness = "unknown",
            Coverage = isPartial ? "partial" : "complete",
            ReturnedCount = (ulong)picks.Count,
            TotalCount = isPartial ? null : (ulong)picks.Count
        };
        // The summary counts scanned candidates, not observed ones.
        return CapabilityResult.Ok($"扫描 {candidates.Length} 个候选，命中 {picks.Count} 个合约", result, contextMetadata);
    }
}

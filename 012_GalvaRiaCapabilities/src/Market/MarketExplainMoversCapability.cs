/*
 * Ranks a pool of contracts by how strongly their recent candles moved and returns one page of the
 * ranking with per-contract reasons. The request is clamped, the universe port resolves up to one
 * contract more than the cap to detect truncation, and the data port is queried once per contract
 * for candle bars. Bars become scan metrics, all scored rows are ordered by a composite score, and
 * the page is sliced out of that ordering. Counters for truncation, missing candles and missing
 * metrics feed the degraded flag, the suggested follow-up actions and the coverage reported in
 * metadata.
 */
using System.Runtime.CompilerServices;

using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;

namespace GalvaRia.Capabilities.Market;

public sealed class MarketExplainMoversCapability : ClientCapabilityBase<MarketExplainMoversCapabilityRequest>
{
    private readonly IMarketUniversePort _marketUniversePort;
    private readonly IMarketDataQueryPort _marketDataQueryPort;

    public override CapabilityDescriptor Descriptor { get; } = MarketCapabilityDescriptors.ExplainMovers;

    public MarketExplainMoversCapability(
        IMarketUniversePort marketUniversePort,
        IMarketDataQueryPort marketDataQueryPort)
    {
        _marketUniversePort = marketUniversePort;
        _marketDataQueryPort = marketDataQueryPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(
        MarketExplainMoversCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // Count has no attribute bounds on the request, so these clamps are the only limits; a
        // Count of 0 becomes 2.
        var count = MarketCapabilityMath.Clamp(request.Count, 2, 250);
        var maxContracts = MarketCapabilityMath.Clamp(request.MaxContracts, 1, 200);
        var page = MarketCapabilityMath.Clamp(request.Page, 1, 10000);
        var pageSize = MarketCapabilityMath.Clamp(request.PageSize, 1, 50);
        // Example: page 3 with pageSize 10 gives offset 20, so rows 21 to 30 of the ordering are
        // returned.
        var offset = (page - 1) * pageSize;
        // Asking for maxContracts + 1 lets one surplus snapshot show the pool is larger: with a
        // cap of 80, getting 81 back sets limited and only the first 80 are scanned.
        var snapshots = await _marketUniversePort.ResolveUniverseAsync(request.Universe, maxContracts + 1, null, null, cancellationToken).ConfigureAwait(false);
        var limited = snapshots.Count > maxContracts;
        var resolved = snapshots.Take(maxContracts).ToArray();
        var scans = new List<(MarketSecuritySnapshot Snapshot, ScanMetrics Metrics, CandleBarSnapshot Bar)>();
        var missingCandles = 0;
        var missingMetrics = 0;
        foreach (var snapshot in resolved)
        {
            // Queries run one after another, so up to 200 sequential calls per execution.
            var bars = await _marketDataQueryPort.GetCandleBarsAsync(snapshot.Security, request.Period, count, null, null, cancellationToken).ConfigureAwait(false);
            // Contracts with null or single-bar data are counted and left out of the ranking
            // entirely.
            if (bars is null || bars.Count < 2)
            {
                missingCandles++;
                continue;
            }

            var metrics = MarketCapabilityMath.CalculateScanMetrics(bars);
            // A contract without a volume multiplier stays in the ranking; it is only counted, and
            // scores 0 for that term.
            if (metrics.VolumeMultiplier is null)
            {
                missingMetrics++;
            }

            scans.Add((snapshot, metrics, bars[^1]));
        }
        var observedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // Score = |change| + 0.4 x amplitude + 0.8 x volatility + volume multiplier. Example:
        // change -3, amplitude 5, volatility 2, multiplier 1.5 gives 3 + 2 + 1.6 + 1.5 = 8.1. The
        // case-insensitive security tiebreak keeps equal scores in a fixed order so pages do not
        // overlap.
        var ordered = scans
            .OrderByDescending(item => Math.Abs(item.Metrics.ChangePercent) + item.Metrics.AmplitudePercent * 0.4 + item.Metrics.VolatilityPercent * 0.8 + (item.Metrics.VolumeMultiplier ?? 0))
            .ThenBy(item => item.Snapshot.Security.ToString(), StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var pageItems = ordered
            .Skip(offset)
            .Take(pageSize)
            .Select(item => new
            {
                code = item.Snapshot.Security.Code.ToString(),
                name = item.Snapshot.Name,
                market = item.Snapshot.Security.Market.ToString(),
                observedAt = item.Bar.DateTime,
                price = item.Bar.Close,
                changePercent = item.Metrics.ChangePercent,
                amplitudePercent = item.Metrics.AmplitudePercent,
                volatilityPercent = item.Metrics.VolatilityPercent,
                volumeMultiplier = item.Metrics.VolumeMultiplier,
                reason = MarketCapabilityMath.BuildMoverReasons(item.Metrics)
            })
            .ToArray();
        // Example: 25 ordered rows, page 3 of size 10: offset 20 plus 5 items is not below 25, so
        // there is no next page. A page past the end returns no rows and no next page.
        var nextPage = offset + pageItems.Length < ordered.Length ? page + 1 : (int?)null;
        var degraded = limited || missingCandles > 0 || missingMetrics > 0;
        var suggestedActions = new List<string>(4);
        if (limited)
        {
            suggestedActions.Add("increase_max_contracts");
        }

        if (missingCandles > 0)
        {
            suggestedActions.Add("retry_missing_observations");
        }

        if (missingMetrics > 0)
        {
            suggestedActions.Add("retry_missing_metrics");
        }

        if (nextPage is not null)
        {
            suggestedActions.Add("next_page");
        }

        // Total count is withheld whenever the result is degraded; truncated is true whenever any
        // action is suggested, including only next_page.
        var collection = new CapabilityCollectionInfo(
            degraded ? null : ordered.Length,
            pageItems.Length,
            suggestedActions.Count > 0,
            suggestedActions,
            page,
            pageSize,
            nextPage);
        var fact = new
        {
            universe = request.Universe,
            availability = new
            {
                totalContracts = limited ? null : (int?)resolved.Length,
                resolvedContracts = resolved.Length,
                limited,
                fullyObservedContracts = ordered.Length,
                missingCandles,
                missingMetrics
            },
            collection,
            rows = pageItems
        };

        // Coverage follows the truncated flag above, so partial also covers data gaps and further
        // pages.
        var metadata = new CapabilityContextMetadata
        {
            StateKind = "market.movers",
            ObservedAtMs = observedAtMs,
            Source = "derived",
            Freshness = "unknown",
            Coverage = collection.Truncated ? "partial" : "complete",
            ReturnedCount = (ulong)pageItems.Length,
            TotalCount = collection.TotalCount is null ? null : (ulong)collection.TotalCount.Value
        };
        return CapabilityResult.Ok($"解释异动合约第 {page} 页 {pageItems.Length} 个", fact, metadata);
    }
}

/*
 * Scans a contract universe for contracts whose recent bars meet the request's scan conditions and
 * returns one summary per hit. ExecuteAsync resolves up to maxContracts securities and fetches
 * bars for each from the data query port. It derives scan metrics from those bars and asks
 * MarketCapabilityMath which of the request's conditions each contract meets. Only contracts with
 * at least one such reason are returned, and the timing covers the whole call.
 */
using System.Diagnostics;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Market
{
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
            // Started before universe resolution, so elapsedMilliseconds covers every port call;
            // it is rounded to two decimals at the end.
            var stopwatch = Stopwatch.StartNew();
            // count is clamped to 2..250 bars and maxContracts to 1..200.
            var count = MarketCapabilityMath.Clamp(request.Count, 2, 250);
            var maxContracts = MarketCapabilityMath.Clamp(request.MaxContracts, 1, 200);
            var securities = await _marketUniversePort.ResolveUniverseAsync(
                request.Universe,
                maxContracts,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            if (securities.Count == 0)
            {
                return CapabilityResult.Fail("universe_empty", "没有可扫描的合约池");
            }

            var items = new List<object>();

            foreach (var info in securities.Take(maxContracts))
            {
                var bars = await _marketDataQueryPort.GetCandleBarsAsync(
                    info.Security,
                    request.Period,
                    count,
                    cancellationToken: cancellationToken).ConfigureAwait(false);

                // Contracts with fewer than two bars are skipped and yield no item.
                if (bars is null || bars.Count < 2)
                {
                    continue;
                }

                var metrics = MarketCapabilityMath.CalculateScanMetrics(bars);
                var reasons = MarketCapabilityMath.BuildScanReasons(request, metrics);
                // An empty reason list means the contract met none of the requested conditions, so
                // it is left out.
                if (reasons.Count == 0)
                {
                    continue;
                }

                // The reported date and price come from the last bar of the series.
                var latest = bars[^1];
                items.Add(new
                {
                    code = info.Security.Code.ToString(),
                    name = info.Name,
                    market = info.Security.Market.ToString(),
                    productClass = info.ProductClass,
                    isMainContract = info.IsMainContract,
                    latest = latest.DateTime,
                    price = latest.Close,
                    changePercent = metrics.ChangePercent,
                    amplitudePercent = metrics.AmplitudePercent,
                    volatilityPercent = metrics.VolatilityPercent,
                    volumeMultiplier = metrics.VolumeMultiplier,
                    reasons
                });
            }

            // Zero hits still returns success. evaluatedCount counts contracts taken from the
            // universe, including those skipped for too few bars or no reasons.
            return CapabilityResult.Ok(
                $"扫描命中 {items.Count} 个合约",
                new
                {
                    universe = request.Universe,
                    scannedCount = securities.Count,
                    evaluatedCount = Math.Min(securities.Count, maxContracts),
                    hitCount = items.Count,
                    elapsedMilliseconds = Math.Round(stopwatch.Elapsed.TotalMilliseconds, 2),
                    items
                });
        }
    }
}

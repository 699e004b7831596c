/*
 * Scans a contract universe, derives scan metrics from each contract's recent bars, and returns
 * the topN contracts with the strongest composite movement, each with its latest bar and generated
 * reasons. Contracts with fewer than two bars are left out before scoring.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Market;

public sealed class MarketExplainMoversCapability : ClientCapabilityBase<MarketExplainMoversCapabilityRequest>
{
	private readonly IMarketUniversePort _marketUniversePort;
	private readonly IMarketDataQueryPort _marketDataQueryPort;

	public override CapabilityDescriptor Descriptor { get; } = MarketCapabilityDescriptors.ExplainMovers;

	public MarketExplainMoversCapability(IMarketUniversePort marketUniversePort, IMarketDataQueryPort marketDataQueryPort)
	{
		_marketUniversePort = marketUniversePort;
		_marketDataQueryPort = marketDataQueryPort;
	}

	public override async Task<CapabilityResult> ExecuteAsync(
		MarketExplainMoversCapabilityRequest request,
		CapabilityExecutionContext context,
		CancellationToken cancellationToken = default)
	{
		// Count is the number of bars requested per contract; a lower bound of 2 matches the
		// minimum needed for metrics.
		var count = MarketCapabilityMath.Clamp(request.Count, 2, 250);
		var maxContracts = MarketCapabilityMath.Clamp(request.MaxContracts, 1, 200);
		var topN = MarketCapabilityMath.Clamp(request.TopN, 1, 50);
		var securities = await _marketUniversePort.ResolveUniverseAsync(request.Universe, maxContracts, cancellationToken: cancellationToken)
			.ConfigureAwait(false);
		var candidates = new List<(MarketSecuritySnapshot Info, ScanMetrics Metrics, CandleBarSnapshot Latest)>();
		foreach (var info in securities.Take(maxContracts))
		{
			var bars = await _marketDataQueryPort.GetCandleBarsAsync(info.Security, request.Period, count, cancellationToken: cancellationToken)
				.ConfigureAwait(false);
			if (bars == null || bars.Count < 2)
			{
				continue;
			}

			// bars[^1] is the newest bar, and its time and close are reported.
			candidates.Add((info, MarketCapabilityMath.CalculateScanMetrics(bars), bars[^1]));
		}

		// The score is |change| + 0.4·amplitude + 0.8·volatility + volume multiplier, with a
		// missing multiplier counted as 0; for example, change −3, amplitude 5, volatility 2 and
		// no multiplier gives 3 + 2 + 1.6 = 6.6, so falls and rises weigh the same.
		var movers = candidates
			.OrderByDescending(item => Math.Abs(item.Metrics.ChangePercent)
				+ item.Metrics.AmplitudePercent * 0.4
				+ item.Metrics.VolatilityPercent * 0.8
				+ (item.Metrics.VolumeMultiplier ?? 0))
			.Take(topN)
			.Select(item => new
			{
				code = item.Info.Security.Code.ToString(),
				name = item.Info.Name,
				market = item.Info.Security.Market.ToString(),
				dateTime = item.Latest.DateTime,
				close = item.Latest.Close,
				changePercent = item.Metrics.ChangePercent,
				amplitudePercent = item.Metrics.AmplitudePercent,
				volatilityPercent = item.Metrics.VolatilityPercent,
				volumeMultiplier = item.Metrics.VolumeMultiplier,
				reasons = MarketCapabilityMath.BuildMoverReasons(item.Metrics)
			})
			.ToArray();

		// scannedCount reports how many contracts the universe resolved, not how many had enough
		// bars to be scored.
		return CapabilityResult.Ok(
			$"解释异动合约 {movers.Length} 个",
			new
			{
				universe = request.Universe,
				scannedCount = securities.Count,
				items = movers
			});
	}
}

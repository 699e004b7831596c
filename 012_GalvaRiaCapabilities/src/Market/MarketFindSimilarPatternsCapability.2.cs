/*
 * Finds contracts whose recent price path resembles a target contract's. It resolves the target,
 * converts its last count bars into a return vector, and computes the cosine similarity of that
 * vector with the return vector of every other contract in the universe for the same period and
 * count. The results are sorted by similarity, and the top N are returned.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;

namespace GalvaRia.Capabilities.Market;

public sealed class MarketFindSimilarPatternsCapability : ClientCapabilityBase<MarketFindSimilarPatternsCapabilityRequest>
{
	private readonly IMarketUniversePort _marketUniversePort;
	private readonly IMarketDataQueryPort _marketDataQueryPort;
	private readonly ISecurityResolverPort _securityResolverPort;

	public override CapabilityDescriptor Descriptor { get; } = MarketCapabilityDescriptors.FindSimilarPatterns;

	public MarketFindSimilarPatternsCapability(IMarketUniversePort marketUniversePort, IMarketDataQueryPort marketDataQueryPort, ISecurityResolverPort securityResolverPort)
	{
		_marketUniversePort = marketUniversePort;
		_marketDataQueryPort = marketDataQueryPort;
		_securityResolverPort = securityResolverPort;
	}

	public override async Task<CapabilityResult> ExecuteAsync(
		MarketFindSimilarPatternsCapabilityRequest request,
		CapabilityExecutionContext context,
		CancellationToken cancellationToken = default)
	{
		var resolved = await _securityResolverPort.ResolveAsync(new SecurityResolveRequest(request.Keyword, request.Code, request.Market), cancellationToken)
			.ConfigureAwait(false);
		if (!resolved.Success || Security.IsNullOrBad(resolved.Security))
		{
			return CapabilityResult.Fail("security_not_found", "没有找到用于匹配形态的目标合约");
		}

		// Count must allow at least five bars; the target is rejected below five, even if fewer
		// were requested.
		var count = MarketCapabilityMath.Clamp(request.Count, 5, 120);
		var targetBars = await _marketDataQueryPort.GetCandleBarsAsync(resolved.Security, request.Period, count, cancellationToken: cancellationToken)
			.ConfigureAwait(false);
		if (targetBars == null || targetBars.Count < 5)
		{
			return CapabilityResult.Fail("candle_unavailable", "目标合约 K 线不足");
		}

		var targetReturns = MarketCapabilityMath.CalculateReturnVector(targetBars);
		var universe = await _marketUniversePort.ResolveUniverseAsync(request.Universe, MarketCapabilityMath.Clamp(request.MaxContracts, 1, 200), cancellationToken: cancellationToken)
			.ConfigureAwait(false);
		var items = new List<object>();
		foreach (var info in universe)
		{
			// The target itself is excluded; otherwise it would match itself.
			if (Security.Equals(info.Security, resolved.Security))
			{
				continue;
			}

			var bars = await _marketDataQueryPort.GetCandleBarsAsync(info.Security, request.Period, count, cancellationToken: cancellationToken)
				.ConfigureAwait(false);
			// A peer needs at least one more bar than the target return vector has entries, so
			// shorter histories are skipped rather than compared on mismatched lengths.
			if (bars == null || bars.Count < targetReturns.Length + 1)
			{
				continue;
			}

			var similarity = MarketCapabilityMath.CalculateCosineSimilarity(targetReturns, MarketCapabilityMath.CalculateReturnVector(bars));
			items.Add(new
			{
				code = info.Security.Code.ToString(),
				name = info.Name,
				market = info.Security.Market.ToString(),
				similarity,
				reason = $"近 {count} 根收益率向量相似度 {MarketCapabilityMath.FormatNumber(similarity, 4)}"
			});
		}

		// Items are anonymous objects held as object, so the sort reads "similarity" by
		// reflection; renaming that property breaks the lookup at runtime, and the unboxing cast
		// requires it to hold a double.
		var selected = items.OrderByDescending(item => (double)item.GetType().GetProperty("similarity")!.GetValue(item)!)
			.Take(MarketCapabilityMath.Clamp(request.TopN, 1, 50))
			.ToArray();
		return CapabilityResult.Ok($"找到相似走势合约 {selected.Length} 个", new { target = resolved.Security.ToString(), items = selected });
	}
}

/*
 * Builds a day-by-day rank history for up to 12 requested contracts inside a contract universe.
 * First it fetches bars for each universe member, computes one metric per bar against the previous
 * bar, and buckets the values by bar date into dayMetrics. It then resolves each keyword to a
 * security and records it in targetMap. Last, for every target it sorts each day's bucket by
 * metric and reads the target's position. dayMetrics must be complete before ranking, because each
 * rank is relative to every contract bucketed that day.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;

namespace GalvaRia.Capabilities.Market;

public sealed class MarketCompareRankHistoryCapability : ClientCapabilityBase<MarketCompareRankHistoryCapabilityRequest>
{
	private readonly IMarketUniversePort _marketUniversePort;
	private readonly IMarketDataQueryPort _marketDataQueryPort;
	private readonly ISecurityResolverPort _securityResolverPort;

	public override CapabilityDescriptor Descriptor { get; } = MarketCapabilityDescriptors.CompareRankHistory;

	public MarketCompareRankHistoryCapability(IMarketUniversePort marketUniversePort, IMarketDataQueryPort marketDataQueryPort, ISecurityResolverPort securityResolverPort)
	{
		_marketUniversePort = marketUniversePort;
		_marketDataQueryPort = marketDataQueryPort;
		_securityResolverPort = securityResolverPort;
	}

	public override async Task<CapabilityResult> ExecuteAsync(
		MarketCompareRankHistoryCapabilityRequest request,
		CapabilityExecutionContext context,
		CancellationToken cancellationToken = default)
	{
		// Keywords are split on commas, trimmed, stripped of empties, de-duplicated
		// case-insensitively (first spelling kept) and capped at 12; "RB, rb,,CU" becomes
		// ["RB","CU"].
		var keywords = request.KeywordsCsv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.Take(12)
			.ToList();
		if (keywords.Count == 0)
		{
			return CapabilityResult.Fail("compare_input_invalid", "至少需要一个合约关键词");
		}

		var days = MarketCapabilityMath.Clamp(request.Days, 1, 60);
		// The keyword count is passed to Clamp as the lower bound, so the universe request is
		// never sized below the number of contracts being compared.
		var maxContracts = MarketCapabilityMath.Clamp(request.MaxContracts, keywords.Count, 200);
		var universe = await _marketUniversePort.ResolveUniverseAsync(request.Universe, maxContracts, cancellationToken: cancellationToken)
			.ConfigureAwait(false);
		// Outer key is the bar's DateTime string; inner key is Security.ToString(), matched
		// case-insensitively, with the metric value for that day.
		var dayMetrics = new Dictionary<string, Dictionary<string, double>>(StringComparer.Ordinal);
		var targetMap = new Dictionary<string, MarketSecuritySnapshot>(StringComparer.OrdinalIgnoreCase);
		foreach (var info in universe.Take(maxContracts))
		{
			// One extra bar is fetched because every metric pairs a bar with its predecessor, so
			// days + 1 bars yield up to days values.
			var bars = await _marketDataQueryPort.GetCandleBarsAsync(info.Security, request.Period, days + 1, cancellationToken: cancellationToken)
				.ConfigureAwait(false);
			if (bars == null || bars.Count < 2)
			{
				continue;
			}

			for (var index = 1; index < bars.Count; index++)
			{
				var metric = MarketCapabilityMath.CalculatePointMetric(request.Metric, bars[index], bars[index - 1]);
				if (!metric.HasValue)
				{
					continue;
				}

				if (!dayMetrics.TryGetValue(bars[index].DateTime, out var bucket))
				{
					bucket = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
					dayMetrics[bars[index].DateTime] = bucket;
				}

				// If two bars share a DateTime, the later one overwrites the earlier value for
				// that security.
				bucket[info.Security.ToString()] = metric.Value;
			}
		}

		foreach (var keyword in keywords)
		{
			var resolved = await _securityResolverPort.ResolveAsync(new SecurityResolveRequest(keyword), cancellationToken).ConfigureAwait(false);
			if (!resolved.Success || Security.IsNullOrBad(resolved.Security))
			{
				continue;
			}

			// A keyword that resolves to a contract outside the universe gets a placeholder
			// snapshot; because dayMetrics holds only universe members, its history stays empty
			// and its ranks are null.
			var match = universe.FirstOrDefault(item => Security.Equals(item.Security, resolved.Security))
				?? new MarketSecuritySnapshot(resolved.Security, resolved.Security.Code.ToString(), resolved.Security.Market.ToString(), resolved.Security.Code.ToString(), string.Empty, string.Empty, string.Empty, false);
			// Keywords that resolve to the same security collapse into one entry, with the last
			// one kept.
			targetMap[resolved.Security.ToString()] = match;
		}

		var items = targetMap.Values.Select(info =>
		{
			// Days are ordered by their date string, so the history is chronological only as far
			// as that string sorts that way.
			var ranking = dayMetrics.OrderBy(day => day.Key).Select(day =>
			{
				var ordered = day.Value.OrderByDescending(item => item.Value).ToList();
				// Ranks are 1-based in descending metric order; with values A 3.0, B 1.5 and
				// target 2.0, the target ranks 2.
				var rank = ordered.Select((item, index) => new { item.Key, item.Value, Rank = index + 1 })
					.FirstOrDefault(item => string.Equals(item.Key, info.Security.ToString(), StringComparison.OrdinalIgnoreCase));
				// Days without the target yield a null rank and are dropped by the Where.
				return new { day = day.Key, rank = rank?.Rank, value = rank?.Value };
			}).Where(item => item.rank.HasValue).ToArray();
			// rankChange is first minus latest rank, so moving from 5 to 2 gives +3, an upward
			// move; fewer than two ranked days gives null.
			return new
			{
				code = info.Security.Code.ToString(),
				name = info.Name,
				market = info.Security.Market.ToString(),
				history = ranking,
				firstRank = ranking.FirstOrDefault()?.rank,
				latestRank = ranking.LastOrDefault()?.rank,
				rankChange = ranking.Length < 2 ? null : ranking.First().rank - ranking.Last().rank
			};
		}).ToArray();

		return CapabilityResult.Ok($"比较 {items.Length} 个合约排名变化", new { metric = request.Metric, days, items });
	}
}

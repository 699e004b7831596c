/*
 * Filters and ranks a contract universe using factor values. Each contract starts with metadata
 * factors, then gets period-specific factors added from bars fetched for each requested period
 * into the same dictionary. Contracts with no usable period are skipped, and the rest must pass
 * the parsed conditions before they are scored. Survivors are sorted either by the score formula
 * or by the first period's change percent, and the top N are projected with 1-based ranks. The
 * response also reports the elapsed time.
 */
using System.Diagnostics;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Market;

public sealed class MarketFactorSelectCapability : ClientCapabilityBase<MarketFactorSelectCapabilityRequest>
{
	private readonly IMarketUniversePort _marketUniversePort;
	private readonly IMarketDataQueryPort _marketDataQueryPort;

	public override CapabilityDescriptor Descriptor { get; } = MarketCapabilityDescriptors.FactorSelect;

	public MarketFactorSelectCapability(IMarketUniversePort marketUniversePort, IMarketDataQueryPort marketDataQueryPort)
	{
		_marketUniversePort = marketUniversePort;
		_marketDataQueryPort = marketDataQueryPort;
	}

	public override async Task<CapabilityResult> ExecuteAsync(
		MarketFactorSelectCapabilityRequest request,
		CapabilityExecutionContext context,
		CancellationToken cancellationToken = default)
	{
		var stopwatch = Stopwatch.StartNew();
		var count = MarketCapabilityMath.Clamp(request.Count, 2, 500);
		var topN = MarketCapabilityMath.Clamp(request.TopN, 1, 100);
		var maxContracts = MarketCapabilityMath.Clamp(request.MaxContracts, 1, 300);
		// DefaultIfEmpty runs before Distinct and Take, so at least one period, "1d", always
		// exists, which keeps periods[0] valid below; at most six distinct periods are used.
		var periods = MarketCapabilityMath.ParseCsv(request.PeriodsCsv)
			.DefaultIfEmpty("1d")
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.Take(6)
			.ToArray();
		var conditions = MarketCapabilityMath.ParseFactorConditions(request.ConditionsJson);
		var requestedFields = MarketCapabilityMath.ParseCsv(request.FieldsCsv);
		var securities = await _marketUniversePort.ResolveUniverseAsync(request.Universe, maxContracts, cancellationToken: cancellationToken)
			.ConfigureAwait(false);
		if (securities.Count == 0)
		{
			return CapabilityResult.Fail("universe_empty", "没有可参与选合约的合约池");
		}

		var matched = new List<FactorSelectionItem>();
		foreach (var info in securities.Take(maxContracts))
		{
			var values = MarketCapabilityMath.BuildMetadataFactorValues(info);
			// This flag records whether any period returned at least two bars; metadata factors
			// alone do not qualify a contract.
			var hasPeriodData = false;
			foreach (var period in periods)
			{
				var bars = await _marketDataQueryPort.GetCandleBarsAsync(info.Security, period, count, cancellationToken: cancellationToken)
					.ConfigureAwait(false);
				if (bars == null || bars.Count < 2)
				{
					continue;
				}

				hasPeriodData = true;
				// Each period's factors are written into the shared values dictionary, keyed per
				// period (for example "changePercent.5m" for period "5m").
				MarketCapabilityMath.AddPeriodFactorValues(values, period, bars);
			}

			if (!hasPeriodData)
			{
				continue;
			}

			var missingFactors = new List<string>();
			// The list passed to the condition check is kept on the matched item alongside its
			// values.
			if (!MarketCapabilityMath.EvaluateFactorConditions(conditions, values, missingFactors))
			{
				continue;
			}

			var score = MarketCapabilityMath.EvaluateScoreFormula(request.ScoreFormula, values);
			matched.Add(new FactorSelectionItem(info, values, missingFactors, score));
		}

		var ascending = MarketCapabilityMath.IsAscending(request.SortDirection);
		// Without a score formula, SortDirection is ignored and items sort descending by the first
		// period's change percent, with a missing value treated as 0; with a formula, ascending or
		// descending follows the request.
		var selected = (string.IsNullOrWhiteSpace(request.ScoreFormula)
			? matched.OrderByDescending(item => MarketCapabilityMath.ReadFactorNumber(item.Values, $"changePercent.{periods[0]}") ?? 0d)
			: ascending
				? matched.OrderBy(item => item.Score)
				: matched.OrderByDescending(item => item.Score))
			.Take(topN)
			.ToArray();
		// Field names come only from the returned items, sorted, and are de-duplicated
		// case-insensitively.
		var availableFields = selected
			.SelectMany(item => item.Values.Keys)
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.OrderBy(item => item)
			.ToArray();

		return CapabilityResult.Ok(
			$"多因子选合约命中 {matched.Count} 个，返回 Top{selected.Length}",
			new
			{
				universe = request.Universe,
				periods = periods,
				candidateCount = securities.Count,
				scannedCount = Math.Min(securities.Count, maxContracts),
				matchedCount = matched.Count,
				returnedCount = selected.Length,
				scoreFormula = request.ScoreFormula,
				sortDirection = ascending ? "asc" : "desc",
				availableFields = availableFields,
				elapsedMs = Math.Round(stopwatch.Elapsed.TotalMilliseconds, 2),
				items = selected.Select((item, index) => MarketCapabilityMath.ProjectFactorSelectionItem(item, index + 1, requestedFields)).ToArray()
			});
	}
}

/*
 * Runs a multi-factor scan over a bounded pool of candidate contracts and returns one sorted page
 * of the matches, together with coverage metadata. Candidates come from the universe port. For
 * each candidate, one candle-bar query per period goes through the data port, and the results are
 * turned into factor values by MarketCapabilityMath. Those values are filtered by the parsed
 * conditions, optionally scored, and then ordered and paged. The two injected ports are the only
 * state kept across calls. Each call builds its own counters, and these counters decide whether
 * the result is reported as partial or complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Market
{
    /// <summary>
    /// 把“候选池 + 时间窗口 + 因子条件 + 评分”合成一个高层契约。
    /// 它最大的价值不是执行算法本身，而是把触发条件的语义留在任务参数里，
    /// 如此系统边界就不会再偷偷长出专用工具。
    /// </summary>
    public sealed class MarketFactorSelectCapability : ClientCapabilityBase<MarketFactorSelectCapabilityRequest>
    {
        private readonly IMarketUniversePort _marketUniversePort;
        private readonly IMarketDataQueryPort _marketDataQueryPort;

        /// <summary>
        /// 该能力描述符。
        /// </summary>
        public override CapabilityDescriptor Descriptor { get; } = MarketCapabilityDescriptors.FactorSelect;

        /// <summary>
        /// 初始化选合约能力所依赖的端口。
        /// </summary>
        /// <param name="marketUniversePort">候选合约端口。</param>
        /// <param name="marketDataQueryPort">行情端口。</param>
        public MarketFactorSelectCapability(IMarketUniversePort marketUniversePort, IMarketDataQueryPort marketDataQueryPort)
        {
            _marketUniversePort = marketUniversePort;
            _marketDataQueryPort = marketDataQueryPort;
        }

        /// <summary>
        /// 执行多因子扫描并选出合约。
        /// </summary>
        /// <param name="request">选合约调用参数。</param>
        /// <param name="context">执行上下文。</param>
        /// <param name="cancellationToken">取消流程的信号。</param>
        /// <returns>工具结果。</returns>
        public override async Task<CapabilityResult> ExecuteAsync(MarketFactorSelectCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The lower bound of 2 matches the check further down, which skips any period that
            // returns fewer than two bars.
            var count = MarketCapabilityMath.Clamp(request.Count, 2, 500);
            var page = MarketCapabilityMath.Clamp(request.Page, 1, 10_000);
            var pageSize = MarketCapabilityMath.Clamp(request.PageSize, 1, 100);
            // Converts the 1-based page into a zero-based skip; for example, page 3 with pageSize
            // 20 gives offset 40.
            var offset = (page - 1) * pageSize;
            var maxContracts = MarketCapabilityMath.Clamp(request.MaxContracts, 1, 300);
            // Period names are compared case-insensitively and capped at six. The "1d" default
            // ensures periods[0] always exists for the fallback sort key.
            var periods = MarketCapabilityMath.ParseCsv(request.PeriodsCsv)
                .DefaultIfEmpty("1d")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(6)
                .ToArray();
            var conditions = MarketCapabilityMath.ParseFactorConditions(request.ConditionsJson);
            var requestedFields = MarketCapabilityMath.ParseCsv(request.FieldsCsv);
            // Asks for one contract more than maxContracts, so that receiving 301 when the limit
            // is 300 shows the pool was cut off, without fetching the whole pool.
            var snapshots = await _marketUniversePort.ResolveUniverseAsync(request.Universe, maxContracts + 1, null, null, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            if (snapshots.Count == 0)
                return CapabilityResult.Fail("universe_empty", "没有可参与选合约的合约池");
            // Only the first maxContracts snapshots are scanned; the extra one exists only to
            // detect truncation.
            var scanSnapshots = snapshots.Take(maxContracts).ToArray();
            var selected = new List<FactorSelectionItem>();
            var incompleteCount = 0;
            var missingFilterFieldsCount = 0;
            foreach (var candidate in scanSnapshots)
            {
                var factors = MarketCapabilityMath.BuildMetadataFactorValues(candidate);
                var available = 0;
                foreach (var period in periods)
                {
                    // Queries run one after another, so a full scan can await up to 300 × 6 = 1800
                    // calls.
                    var bars = await _marketDataQueryPort.GetCandleBarsAsync(candidate.Security, period, count, null, null, cancellationToken: cancellationToken)
                        .ConfigureAwait(false);
                    // A null result or a result with fewer than two bars counts as a missing
                    // observation for that period.
                    if (bars is not { Count: >= 2 })
                        continue;
                    available++;
                    MarketCapabilityMath.AddPeriodFactorValues(factors, period, bars);
                }
                // A candidate with some periods missing is still evaluated, but it makes the
                // result incomplete. It is dropped only when no period produced data.
                if (available < periods.Length)
                    incompleteCount++;
                if (available == 0)
                    continue;
                var explanations = new List<string>();
                // The evaluation fills explanations, and that list is stored with the item when
                // the candidate is selected.
                var evaluation = MarketCapabilityMath.EvaluateFactorConditions(conditions, factors, explanations);
                // Conditions that could not be evaluated are counted separately from plain
                // non-matches, because they add their own retry reason.
                if (evaluation == FactorConditionEvaluation.Unevaluable)
                {
                    missingFilterFieldsCount++;
                    continue;
                }
                if (evaluation == FactorConditionEvaluation.NoMatch)
                    continue;
                var score = MarketCapabilityMath.EvaluateScoreFormula(request.ScoreFormula, factors);
                selected.Add(new FactorSelectionItem(candidate, factors, explanations, score));
            }
            var ascending = MarketCapabilityMath.IsAscending(request.SortDirection);
            // Without a score formula, candidates are sorted descending by the first period's
            // changePercent, and a missing value counts as 0. With a formula, SortDirection
            // decides the order of Score.
            var ordered = (string.IsNullOrWhiteSpace(request.ScoreFormula)
                ? selected.OrderByDescending(item => MarketCapabilityMath.ReadFactorNumber(item.Values, "changePercent." + periods[0]).GetValueOrDefault())
                : ascending
                    ? selected.OrderBy(item => item.Score)
                    : selected.OrderByDescending(item => item.Score))
                .ThenBy(item => item.Info.Security.ToString(), StringComparer.OrdinalIgnoreCase)
                .ToArray();
            var items = ordered.Skip(offset).Take(pageSize).ToArray();
            // Lists only the factor keys present in the items on this page, not those of every
            // match.
            var sourceFields = items.SelectMany(item => item.Values.Keys)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(item => item)
                .ToArray();
            var truncated = snapshots.Count > maxContracts;
            // For example, with 45 matches, offset 40 and 5 items returned, 45 is not less than
            // 45, so there is no next page.
            var nextPage = offset + items.Length < ordered.Length ? page + 1 : (int?)null;
            var reasons = new List<string>(4);
            if (truncated) reasons.Add("increase_max_contracts");
            if (incompleteCount > 0) reasons.Add("retry_missing_observations");
            if (missingFilterFieldsCount > 0) reasons.Add("retry_missing_filter_fields");
            if (nextPage.HasValue) reasons.Add("next_page");
            // Any single reason, including only the next page, marks the collection as having more
            // and the coverage as partial.
            var hasMore = reasons.Count > 0;
            // The total is withheld whenever truncation, missing bars or unevaluable conditions
            // could have hidden further matches.
            var totalCount = truncated || incompleteCount > 0 || missingFilterFieldsCount > 0 ? null : (int?)selected.Count;
            var collection = new CapabilityCollectionInfo(
                totalCount,
                items.Length,
                hasMore,
                reasons,
                page,
                pageSize,
                nextPage);
            var observedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var summary = $"多因子扫描 {scanSnapshots.Length} 个候选，命中 {selected.Count} 个，返回第 {page} 页 {items.Length} 个";
            var result = new
            {
                coverage = hasMore ? "partial" : "complete",
                universe = request.Universe,
                periods,
                scan = new
                {
                    universeSize = truncated ? null : (int?)snapshots.Count,
                    attempted = scanSnapshots.Length,
                    evaluated = scanSnapshots.Length - incompleteCount,
                    incompleteObservations = incompleteCount,
                    missingFilterFields = missingFilterFieldsCount,
                    truncated,
                    maxContracts
                },
                selected = selected.Count,
                page = items.Length,
                collection,
                scoreFormula = request.ScoreFormula,
                sort = ascending ? "asc" : "desc",
                sourceFields,
                elapsedMs = Math.Round(sw.Elapsed.TotalMilliseconds, 2),
                items = items.Select((item, index) => MarketCapabilityMath.ProjectFactorSelectionItem(item, offset + index + 1, requestedFields)).ToArray()
            };
            // The metadata repeats the coverage and counts of the collection, with the total
            // converted to unsigned only when it is known.
            var observation = new CapabilityContextMetadata
            {
                ResultClass = "ephemeral_evidence",
                StateKind = "market.factor_selection",
                ObservedAtMs = observedAtMs,
                Source = "derived",
                Freshness = "unknown",
                Coverage = hasMore ? "partial" : "complete",
                ReturnedCount = (ulong?)items.Length,
                TotalCount = totalCount.HasValue ? (ulong?)totalCount.Value : null
            };
            return CapabilityResult.Ok(summary, result, observation);
        }
    }
}

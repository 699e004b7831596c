/*
 * Ranks option contracts by up to eight quote metrics after narrowing them by days left to expiry,
 * by call or put side, and by optional volume, open-position and bid/ask filters. ExecuteAsync
 * validates and normalizes the request, asks the universe port for one more contract than the cap
 * so truncation can be detected, then fetches realtime snapshots with or without order-book
 * liquidity fields. It builds eligible candidates from those snapshots and drops the ones that
 * fail the range filters. Each metric is ranked and paged separately over the same filtered pool.
 * Coverage gaps are counted so totals can be withheld and guidance and warnings attached:
 * truncation, missing snapshots, unparseable expiries, unevaluable filters and missing metric
 * values. The result also carries a SHA-256 scope id derived from the normalized request.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace GalvaRia.Capabilities;

/// <summary>
/// Filters current option contracts by remaining days to expiry, ranks their latest quote
/// observations, and projects paginated rankings for each metric.
/// </summary>
/// <remarks>
/// Creates option ranking capability with required quote and market-universe ports.
/// </remarks>
/// <param name="marketUniversePort">
/// Port that resolves current option contract universes across supported exchanges.
/// </param>
/// <param name="marketRealtimeQuotePort">
/// Port that reads latest option quote and expiry observations.
/// </param>
public sealed class OptionRankCapability(
    IMarketUniversePort marketUniversePort,
    IMarketRealtimeQuotePort marketRealtimeQuotePort)
    : ClientCapabilityBase<OptionRankCapabilityRequest>
{
    /// <summary>
    /// Exact formats that TryParseOptionDate tries first, in invariant culture, before its numeric
    /// and free-form fallbacks.
    /// </summary>
    private static readonly string[] OptionDateFormats =
    [
        "yyyyMMdd",
        "yyyy-MM-dd",
        "yyyy/M/d",
        "yyyy/M/dd",
        "yyyy/MM/dd"
    ];

    private readonly IMarketUniversePort _marketUniversePort = marketUniversePort;
    private readonly IMarketRealtimeQuotePort _marketRealtimeQuotePort = marketRealtimeQuotePort;

    /// <summary>
    /// Gets the capability contract used by local and remote execution surfaces.
    /// </summary>
    public override CapabilityDescriptor Descriptor { get; } = OptionRankDescriptors.Rank;

    /// <summary>
    /// Executes ranking validation, option filtering, exact-date pagination, and per-metric projection.
    /// </summary>
    /// <param name="request">
    /// Validated ranking request supplying remaining-day bounds, metrics, pagination, and sort order.
    /// </param>
    /// <param name="context">
    /// Invocation context of the current execution.
    /// </param>
    /// <param name="cancellationToken">
    /// Token that can cancel universe and snapshot requests.
    /// </param>
    /// <returns>
    /// A successful ranking result, or a failed result when the request, universe, or quote data is invalid.
    /// </returns>
    public override async Task<CapabilityResult> ExecuteAsync(
        OptionRankCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before any port is called; on success optionType, metrics and descending
        // hold the normalized values used for the rest of the method.
        if (!TryValidateRequest(
            request,
            out var optionType,
            out var metrics,
            out var descending,
            out var failure))
        {
            // TryValidateRequest sets failure whenever it returns false, so the null-forgiving
            // operator holds here.
            return failure!;
        }

        // One extra contract is requested so that a full result shows the cap cut the universe.
        // With MaxContracts 200 the port is asked for 201; if 201 rows come back, the selection is
        // marked truncated and only the first 200 are kept. A cap of 0 is passed through as 0, and
        // no Take is applied.
        var queryLimit = request.MaxContracts > 0 ? request.MaxContracts + 1 : 0;
        var securities = await _marketUniversePort
            .ResolveOptionUniverseAsync(
                queryLimit,
                request.Exchange,
                cancellationToken)
            .ConfigureAwait(false);

        // An empty universe fails outright, whereas partial snapshot coverage later only marks the
        // rankings incomplete.
        if (securities.Count == 0)
        {
            return CapabilityResult.Fail(
                "option_universe_empty",
                "行情中心没有返回可筛选的期权合约。");
        }

        var candidateTruncated = request.MaxContracts > 0 &&
            securities.Count > request.MaxContracts;
        var selectedSecurities = request.MaxContracts > 0
            ? securities.Take(request.MaxContracts).ToArray()
            : securities.ToArray();
        var includesLiquidityProjection = request.IncludeLiquidityProjection ||
            request.MaximumBidAskSpreadPercent is not null ||
            request.MinimumBidVolume is not null ||
            request.MinimumAskVolume is not null ||
            metrics.Any(metric =>
                metric is "bidAskSpreadPercent" or "bidVolume" or "askVolume");
        // The liquidity-aware snapshot call is used when the caller asks for it, sets any spread
        // or bid/ask volume filter, or ranks by a spread or bid/ask volume metric. The metric
        // names checked above are the canonical ones produced by TryNormalizeMetric.
        var snapshots = includesLiquidityProjection
            ? await _marketRealtimeQuotePort
                .GetSnapshotsWithLiquidityAsync(
                    selectedSecurities,
                    cancellationToken)
                .ConfigureAwait(false)
            : await _marketRealtimeQuotePort
                .GetSnapshotsAsync(selectedSecurities, cancellationToken)
                .ConfigureAwait(false);

        // Only a fully empty snapshot list fails; contracts missing from a non-empty list are
        // counted below as missing observations.
        if (snapshots.Count == 0)
        {
            return CapabilityResult.Fail(
                "option_realtime_unavailable",
                "无法取得期权的实时行情和到期日。");
        }

        // Remaining days are counted against the local calendar date, so the same expiry yields a
        // smaller day count after midnight.
        var asOf = DateTime.Today;
        var eligible = BuildEligibleCandidates(
            selectedSecurities,
            snapshots,
            optionType,
            request.MinExpireDays,
            request.MaxExpireDays,
            asOf);
        // NoMatch contracts are dropped silently, while Unevaluable ones are dropped and counted,
        // because a missing field means the match is unknown rather than failed.
        var filteredEligible = new List<OptionRankCandidate>(eligible.Count);
        var unevaluableFilterCount = 0;
        foreach (var candidate in eligible)
        {
            var filterResult = EvaluateMetricFilters(candidate.Snapshot, request);
            if (filterResult == MetricFilterMatchResult.Match)
            {
                filteredEligible.Add(candidate);
            }
            else if (filterResult == MetricFilterMatchResult.Unevaluable)
            {
                unevaluableFilterCount++;
            }
        }

        // The universe and snapshot lists are matched by their Security string, compared
        // case-insensitively, which is the same key BuildEligibleCandidates uses.
        var candidateKeys = selectedSecurities
            .Select(item => item.Security.ToString())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var byCandidateKey = snapshots
            .Where(item => candidateKeys.Contains(item.Security.ToString()))
            .Select(item => item.Security.ToString())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Counts selected contracts that received no snapshot at all; snapshots whose key is not
        // in the selection are ignored.
        var missingObservationCount = selectedSecurities.Length - byCandidateKey.Count;
        // Counts distinct selected contracts whose snapshot expiry cannot be parsed. These never
        // become candidates, and they are reported separately from contracts outside the day
        // window.
        var invalidExpiryCount = snapshots
            .Where(item =>
                candidateKeys.Contains(item.Security.ToString()) &&
                !TryParseOptionDate(item.ExpireDate, out _))
            .Select(item => item.Security.ToString())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        // Counted only over the filtered pool and only when liquidity data was fetched; a
        // candidate lacking either best bid or best ask price has no spread value.
        var missingLiquidityCount = includesLiquidityProjection
            ? filteredEligible.Count(item =>
                !HasValue(item.Snapshot.BidPrice) || !HasValue(item.Snapshot.AskPrice))
            : 0;
        // Any one of these gaps means the filtered pool may be smaller than the true answer, so
        // CreateRankingCollection withholds totalCount for every metric.
        var candidateCoverageIncomplete = candidateTruncated ||
            missingObservationCount > 0 ||
            invalidExpiryCount > 0 ||
            unevaluableFilterCount > 0 ||
            missingLiquidityCount > 0;
        // Every metric ranks the same filtered pool independently. Invalid expiries are folded
        // into missing observations when guidance is chosen.
        var rankings = metrics
            .Select(metric => CreateMetricRanking(
                metric,
                filteredEligible,
                request.Page,
                request.PageSize,
                descending,
                candidateCoverageIncomplete,
                candidateTruncated,
                missingCandidateObservations: missingObservationCount > 0 ||
                    invalidExpiryCount > 0,
                filterEvaluationIncomplete: unevaluableFilterCount > 0))
            .ToArray();
        // The overall scope is reported as partial when any metric's collection reports Truncated.
        var anyTruncated = rankings.Any(ranking => ranking.Collection.Truncated);
        var warnings = BuildWarnings(
            request,
            rankings,
            unevaluableFilterCount,
            includesLiquidityProjection,
            missingLiquidityCount);
        // Observation time in Unix milliseconds; the metadata expiry is set 300,000 ms, five
        // minutes, after it.
        var observedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Counts distinct contracts across all returned pages by market and code, so a contract
        // appearing in two metric rankings is counted once.
        var returnedSecurityCount = rankings
            .SelectMany(ranking => ranking.Items)
            .Select(item => $"{item.Market}:{item.Code}")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        var distinctTotalCounts = rankings
            .Select(ranking => ranking.Collection.TotalCount)
            .ToArray();
        // A single TotalCount is published in the metadata only when every ranking has a total and
        // all totals agree. Totals of 40 and 40 give 40, while one null total, or totals of 40 and
        // 38, give null.
        int? sharedAvailableCount = distinctTotalCounts.All(value => value.HasValue) &&
            distinctTotalCounts.Select(value => value!.Value).Distinct().Count() == 1
                ? distinctTotalCounts[0]
                : null;
        var answerText =
            $"已按 {string.Join("、", metrics)} 返回未来 {request.MinExpireDays}-{request.MaxExpireDays} 天到期期权排行第 {request.Page} 页";
        // When the cap cut the universe its real size is unknown, so the exact count is null and
        // only the indicative count of selected contracts is reported.
        int? universeContractCount = candidateTruncated
            ? null
            : selectedSecurities.Length;
        // The payload echoes the normalized filters: option type and sort order appear in
        // canonical form, and a blank exchange is reported as null.
        return CapabilityResult.Ok(answerText, new
        {
            asOf = asOf.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            queryScope = anyTruncated ? "partial" : "complete",
            sourceClass = "options",
            coverage = new
            {
                universeContracts = universeContractCount,
                indicativeUniverseContracts = selectedSecurities.Length,
                observedContracts = byCandidateKey.Count,
                missingObservations = missingObservationCount,
                invalidExpiryContracts = invalidExpiryCount,
                unevaluableFilterContracts = unevaluableFilterCount,
                liquidityProjectionIncludedAllContracts = includesLiquidityProjection,
                missingLiquidityObservations = missingLiquidityCount,
                markedTruncated = candidateTruncated,
                maxContracts = request.MaxContracts
            },
            eligibleContracts = filteredEligible.Count,
            filters = new
            {
                minExpireDays = request.MinExpireDays,
                maxExpireDays = request.MaxExpireDays,
                optionType,
                exchange = string.IsNullOrWhiteSpace(request.Exchange)
                    ? null
                    : request.Exchange.Trim(),
                minimumVolume = request.MinimumVolume,
                maximumVolume = request.MaximumVolume,
                minimumPosition = request.MinimumPosition,
                maximumPosition = request.MaximumPosition,
                maximumBidAskSpreadPercent = request.MaximumBidAskSpreadPercent,
                minimumBidVolume = request.MinimumBidVolume,
                minimumAskVolume = request.MinimumAskVolume,
                sortOrder = descending ? "desc" : "asc"
            },
            rankings,
            warnings
        }, new CapabilityContextMetadata
        {
            StateKind = "market.ranking",
            ScopeId = CreateRankingScopeId(request, metrics, optionType),
            ObservedAtMs = observedAt,
            Source = "origin_query",
            Freshness = "fresh",
            Coverage = anyTruncated ? "partial" : "complete",
            ReturnedCount = (ulong)returnedSecurityCount,
            TotalCount = sharedAvailableCount is { } available
                ? (ulong)available
                : null,
            SourceId = "galvaria.quote",
            ProvenanceKind = "licensed_aggregator",
            ExpiresAtMs = observedAt + 300_000L
        });
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure is returned. The out values get defaults
    /// up front, so every early return leaves them defined. Day bounds must lie in 0–3650 with the
    /// minimum not above the maximum; Page must be 1–10000, PageSize 1–50 and MaxContracts 0–5000.
    /// </summary>
    private static bool TryValidateRequest(
        OptionRankCapabilityRequest request,
        out string optionType,
        out string[] metrics,
        out bool descending,
        out CapabilityResult? failure)
    {
        optionType = string.Empty;
        metrics = Array.Empty<string>();
        descending = true;
        failure = null;

        if (request.MinExpireDays is < 0 or > 3650 ||
            request.MaxExpireDays is < 0 or > 3650 ||
            request.MinExpireDays > request.MaxExpireDays)
        {
            failure = CapabilityResult.Fail(
                "invalid_expire_days",
                "到期剩余天数必须在 0 到 3650 之间，且下限不能大于上限。");
            return false;
        }

        if (request.Page is < 1 or > 10_000 ||
            request.PageSize is < 1 or > 50)
        {
            failure = CapabilityResult.Fail(
                "invalid_page",
                "Page 必须在 1 到 10000 之间，PageSize 必须在 1 到 50 之间。");
            return false;
        }

        if (request.MaxContracts is < 0 or > 5_000)
        {
            failure = CapabilityResult.Fail(
                "invalid_max_contracts",
                "MaxContracts 必须为 0 到 5000；0 表示扫描全部期权。");
            return false;
        }

        if (!TryNormalizeOptionType(request.OptionType, out optionType))
        {
            failure = CapabilityResult.Fail(
                "invalid_option_type",
                "期权方向只支持 all、call、put、认购或认沽。");
            return false;
        }

        // A null sort order defaults to descending; surrounding spaces and letter case are
        // ignored.
        var sortOrder = request.SortOrder?.Trim().ToLowerInvariant() ?? "desc";
        if (sortOrder is not ("asc" or "desc"))
        {
            failure = CapabilityResult.Fail(
                "invalid_sort_order",
                "SortOrder 只支持 asc 或 desc。");
            return false;
        }

        descending = sortOrder == "desc";
        var requestedMetrics = request.Metrics ?? Array.Empty<string>();
        // The 1–8 limit applies to the raw list, before aliases are merged, so eight aliases of
        // one metric still pass.
        if (requestedMetrics.Length is < 1 or > 8)
        {
            failure = CapabilityResult.Fail(
                "ranking_metric_required",
                "Metrics 必须包含 1 到 8 个排行指标。");
            return false;
        }

        var normalizedMetrics = new List<string>(requestedMetrics.Length);
        // Aliases collapse to one canonical name and duplicates are dropped, keeping first-seen
        // order, so ["IV", "impliedVolatility", "volume"] becomes ["impliedVolatility", "volume"].
        // A single unknown name fails the whole request.
        foreach (var metric in requestedMetrics)
        {
            if (!TryNormalizeMetric(metric, out var normalized))
            {
                failure = CapabilityResult.Fail(
                    "unsupported_option_rank_metric",
                    "不支持期权排行指标：" + metric);
                return false;
            }

            if (!normalizedMetrics.Contains(normalized, StringComparer.Ordinal))
            {
                normalizedMetrics.Add(normalized);
            }
        }

        metrics = normalizedMetrics.ToArray();

        // Each filter pair goes through ValidateMetricRange, whose name argument becomes part of
        // the error code, for example invalid_volume_range.
        failure = ValidateMetricRange(
            "volume",
            request.MinimumVolume,
            request.MaximumVolume);
        if (failure is not null)
        {
            return false;
        }

        failure = ValidateMetricRange(
            "position",
            request.MinimumPosition,
            request.MaximumPosition);
        if (failure is not null)
        {
            return false;
        }

        failure = ValidateMetricRange(
            "bid_ask_spread_percent",
            null,
            request.MaximumBidAskSpreadPercent);
        if (failure is not null)
        {
            return false;
        }

        failure = ValidateMetricRange(
            "bid_volume",
            request.MinimumBidVolume,
            null);
        if (failure is not null)
        {
            return false;
        }

        failure = ValidateMetricRange(
            "ask_volume",
            request.MinimumAskVolume,
            null);
        if (failure is not null)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns null when both bounds are acceptable. A bound that is NaN, infinite or negative
    /// fails, and so does a minimum above the maximum. A null bound is not checked, so a one-sided
    /// filter can only fail on its own value.
    /// </summary>
    private static CapabilityResult? ValidateMetricRange(
        string name,
        double? minimum,
        double? maximum)
    {
        if ((minimum is { } minimumValue && (!double.IsFinite(minimumValue) || minimumValue < 0)) ||
            (maximum is { } maximumValue && (!double.IsFinite(maximumValue) || maximumValue < 0)))
        {
            return CapabilityResult.Fail(
                $"invalid_{name}_range",
                $"{name} 过滤值必须是非负有限数。");
        }

        return minimum is { } validMinimum &&
            maximum is { } validMaximum &&
            validMinimum > validMaximum
            ? CapabilityResult.Fail(
                $"invalid_{name}_range",
                $"{name} 最小值不能大于最大值。")
            : null;
    }

    /// <summary>
    /// Walks the snapshots rather than the universe, so every candidate has quote data; the
    /// universe entry only supplies the fallback name. Duplicate universe keys keep their first
    /// entry, and candidates come out in snapshot order.
    /// </summary>
    private static List<OptionRankCandidate> BuildEligibleCandidates(
        IReadOnlyList<MarketSecuritySnapshot> securities,
        IReadOnlyList<MarketRealtimeSnapshot> snapshots,
        string optionType,
        int minExpireDays,
        int maxExpireDays,
        DateTime today)
    {
        var metadataByKey = securities
            .GroupBy(item => item.Security.ToString(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.First(),
                StringComparer.OrdinalIgnoreCase);
        var eligible = new List<OptionRankCandidate>();
        foreach (var snapshot in snapshots)
        {
            // A snapshot is skipped when its contract is not in the selection or its expiry cannot
            // be parsed.
            if (!metadataByKey.TryGetValue(
                    snapshot.Security.ToString(),
                    out var info) ||
                !TryParseOptionDate(snapshot.ExpireDate, out var expireDate))
            {
                continue;
            }

            // Whole days between the expiry date and today. An expiry 30 days ahead gives 30 and
            // an expiry today gives 0; an expired contract gives a negative number that no valid
            // MinExpireDays accepts. Both bounds are inclusive.
            var leftDays = (expireDate.Date - today).Days;
            if (leftDays < minExpireDays || leftDays > maxExpireDays)
            {
                continue;
            }

            // The side is compared case-insensitively against the canonical "call" or "put", so a
            // snapshot must report one of those words to survive a side filter.
            if (optionType != "all" &&
                !string.Equals(
                    snapshot.OptionType,
                    optionType,
                    StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            eligible.Add(new OptionRankCandidate(
                info,
                snapshot,
                expireDate.Date,
                leftDays));
        }

        return eligible;
    }

    /// <summary>
    /// All five filters are evaluated, and any NoMatch outranks any Unevaluable. A contract that
    /// fails the volume filter but lacks a spread is therefore excluded without being counted as
    /// unevaluable.
    /// </summary>
    private static MetricFilterMatchResult EvaluateMetricFilters(
        MarketRealtimeSnapshot snapshot,
        OptionRankCapabilityRequest request)
    {
        var results = new[]
        {
            EvaluateMetricRange(
                snapshot.Volume,
                request.MinimumVolume,
                request.MaximumVolume),
            EvaluateMetricRange(
                snapshot.Position,
                request.MinimumPosition,
                request.MaximumPosition),
            EvaluateMetricRange(
                CalculateBidAskSpreadPercent(snapshot),
                null,
                request.MaximumBidAskSpreadPercent),
            EvaluateMetricRange(snapshot.BidVolume, request.MinimumBidVolume, null),
            EvaluateMetricRange(snapshot.AskVolume, request.MinimumAskVolume, null)
        };
        if (results.Contains(MetricFilterMatchResult.NoMatch))
        {
            return MetricFilterMatchResult.NoMatch;
        }

        return results.Contains(MetricFilterMatchResult.Unevaluable)
            ? MetricFilterMatchResult.Unevaluable
            : MetricFilterMatchResult.Match;
    }

    /// <summary>
    /// A filter with no bounds matches even when the field is missing. Otherwise a null or
    /// non-finite value is Unevaluable, and the bounds are inclusive, so a volume of exactly 100
    /// with minimum 100 matches.
    /// </summary>
    private static MetricFilterMatchResult EvaluateMetricRange(
        double? value,
        double? minimum,
        double? maximum)
    {
        if (minimum is null && maximum is null)
        {
            return MetricFilterMatchResult.Match;
        }

        if (!HasValue(value))
        {
            return MetricFilterMatchResult.Unevaluable;
        }

        return (minimum is null || value >= minimum) &&
            (maximum is null || value <= maximum)
                ? MetricFilterMatchResult.Match
                : MetricFilterMatchResult.NoMatch;
    }

    /// <summary>
    /// Candidates without a finite value for the metric are left out of the ordering and counted as
    /// missing. Ties are broken by the Security string so the order is deterministic and pages do
    /// not shuffle between calls.
    /// </summary>
    private static OptionMetricRanking CreateMetricRanking(
        string metric,
        IReadOnlyList<OptionRankCandidate> eligible,
        int page,
        int pageSize,
        bool descending,
        bool candidateCoverageIncomplete,
        bool candidateTruncated,
        bool missingCandidateObservations,
        bool filterEvaluationIncomplete)
    {
        // The value is recomputed on each call, once for filtering, again while sorting and again
        // for projection.
        double? MetricValue(OptionRankCandidate candidate) =>
            GetMetricValue(candidate, metric);

        var candidates = eligible.Where(item => HasValue(MetricValue(item))).ToArray();
        var ordered = (descending
                ? candidates.OrderByDescending(item => MetricValue(item)!.Value)
                : candidates.OrderBy(item => MetricValue(item)!.Value))
            .ThenBy(item => item.Snapshot.Security.ToString(), StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Ranks are absolute across pages: page 3 with PageSize 20 skips 40 candidates and numbers
        // its items 41 to 60. A page past the end returns no items and no next page.
        var offset = (page - 1) * pageSize;
        var items = ordered
            .Skip(offset)
            .Take(pageSize)
            .Select((candidate, index) => Project(
                candidate,
                metric,
                MetricValue(candidate)!.Value,
                offset + index + 1))
            .ToArray();
        // A next page exists only when ordered candidates remain after this page.
        var hasNextPage = offset + items.Length < ordered.Length;
        var missingMetricCount = eligible.Count - candidates.Length;
        var collection = CreateRankingCollection(
            ordered.Length,
            items.Length,
            candidateCoverageIncomplete,
            missingMetricCount,
            candidateTruncated,
            missingCandidateObservations,
            filterEvaluationIncomplete,
            page,
            pageSize,
            hasNextPage ? page + 1 : null);
        return new OptionMetricRanking(metric, collection, items);
    }

    /// <summary>
    /// Guidance codes are added in a fixed order, and the third argument is true whenever any
    /// guidance exists, including next_page alone. totalCount is given only when candidate coverage
    /// is complete and no candidate lacks the metric; otherwise it is null.
    /// </summary>
    private static CapabilityCollectionInfo CreateRankingCollection(
        int availableCount,
        int returnedCount,
        bool candidateCoverageIncomplete,
        int missingMetricCount,
        bool candidateTruncated,
        bool missingCandidateObservations,
        bool filterEvaluationIncomplete,
        int page,
        int pageSize,
        int? nextPage)
    {
        var guidance = new List<string>(4);
        if (candidateTruncated)
        {
            guidance.Add("increase_max_contracts");
        }

        if (missingCandidateObservations)
        {
            guidance.Add("retry_missing_observations");
        }

        if (filterEvaluationIncomplete)
        {
            guidance.Add("retry_missing_filter_metric");
        }

        if (missingMetricCount > 0)
        {
            guidance.Add("retry_missing_ranking_metric");
        }

        if (nextPage is not null)
        {
            guidance.Add("next_page");
        }

        var totalCount = !candidateCoverageIncomplete && missingMetricCount <= 0
            ? availableCount
            : (int?)null;
        return new CapabilityCollectionInfo(
            totalCount,
            returnedCount,
            guidance.Count > 0,
            guidance,
            page,
            pageSize,
            nextPage);
    }

    /// <summary>
    /// Maps a canonical metric name to the candidate's value; null means the candidate cannot be
    /// ranked on that metric. A latest price or exercise price that is zero or negative counts as
    /// missing. absoluteDelta uses the magnitude, so -0.6 ranks as 0.6, and daysToExpiry comes from
    /// the candidate rather than the snapshot. Unknown names give null.
    /// </summary>
    private static double? GetMetricValue(
        OptionRankCandidate candidate,
        string metric)
    {
        var item = candidate.Snapshot;
        return metric switch
        {
            "changePercent" => item.RisePercent,
            "volume" => item.Volume,
            "position" => item.Position,
            "impliedVolatility" => item.ImpliedVolatility,
            "delta" => item.Delta,
            "absoluteDelta" => item.Delta is { } delta
                ? Math.Abs(delta)
                : null,
            "gamma" => item.Gamma,
            "rho" => item.Rho,
            "theta" => item.Theta,
            "vega" => item.Vega,
            "latest" => item.Latest > 0 ? item.Latest : null,
            "exercisePrice" => item.ExercisePrice is > 0 ? item.ExercisePrice : null,
            "daysToExpiry" => candidate.LeftDays,
            "bidAskSpreadPercent" => CalculateBidAskSpreadPercent(item),
            "bidVolume" => item.BidVolume,
            "askVolume" => item.AskVolume,
            _ => null
        };
    }

    /// <summary>
    /// Builds one output row. The snapshot name is used unless blank, in which case the universe
    /// name is used, and the expiry is printed from the parsed date in yyyy-MM-dd form.
    /// </summary>
    private static OptionRankItem Project(
        OptionRankCandidate candidate,
        string metric,
        double metricValue,
        int rank)
    {
        var item = candidate.Snapshot;
        return new OptionRankItem
        {
            Rank = rank,
            Metric = metric,
            MetricValue = metricValue,
            MetricDisplayValue = FormatMetricValue(metric, metricValue),
            Code = item.Security.Code.ToString(),
            Name = string.IsNullOrWhiteSpace(item.Name)
                ? candidate.Info.Name
                : item.Name,
            Market = item.Security.Market.ToString(),
            OptionType = item.OptionType,
            ExercisePrice = item.ExercisePrice,
            ExpireDate = candidate.ExpireDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            LeftDays = candidate.LeftDays,
            Latest = item.Latest,
            ChangePercent = item.RisePercent,
            ChangeReferenceKind = item.ChangeReferenceKind,
            Volume = item.Volume,
            Position = item.Position,
            ImpliedVolatility = item.ImpliedVolatility,
            Delta = item.Delta,
            Gamma = item.Gamma,
            Rho = item.Rho,
            Theta = item.Theta,
            Vega = item.Vega,
            BidPrice = item.BidPrice,
            AskPrice = item.AskPrice,
            BidVolume = item.BidVolume,
            AskVolume = item.AskVolume,
            BidAskSpreadPercent = CalculateBidAskSpreadPercent(item)
        };
    }

    /// <summary>
    /// Percent metrics carry an explicit sign and two decimals, so 1.5 becomes "+1.50%", -0.234
    /// becomes "-0.23%" and 0 becomes "0.00%". Other metrics keep at most four decimals, so
    /// 0.123456 becomes "0.1235" and 12 becomes "12".
    /// </summary>
    private static string FormatMetricValue(string metric, double value)
        => metric is "changePercent" or "bidAskSpreadPercent"
            ? value.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture) + "%"
            : value.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Produces one warning per metric whose page returned nothing, plus a caveat when the request
    /// sorts ascending or uses any maximum or bid/ask filter. It also adds notes for missing
    /// order-book data and for unevaluable filters.
    /// </summary>
    private static string[] BuildWarnings(
        OptionRankCapabilityRequest request,
        IReadOnlyList<OptionMetricRanking> rankings,
        int unevaluableFilterCount,
        bool includeLiquidity,
        int missingLiquidityCount)
    {
        var warnings = new List<string>();
        foreach (var empty in rankings.Where(item => item.Collection.ReturnedCount == 0))
        {
            warnings.Add("当前筛选条件下没有可返回的 " + empty.Metric + " 排行结果");
        }

        if (string.Equals(request.SortOrder, "asc", StringComparison.OrdinalIgnoreCase) ||
            request.MaximumVolume is not null ||
            request.MaximumPosition is not null ||
            request.MaximumBidAskSpreadPercent is not null ||
            request.MinimumBidVolume is not null ||
            request.MinimumAskVolume is not null)
        {
            // The second half of the caveat depends on whether order-book data was fetched for
            // this request.
            warnings.Add(includeLiquidity
                ? "低成交量或低持仓量不等于可成交性；盘口投影来自同一候选池观察，指标为 0 与字段缺失严格区分。"
                : "低成交量或低持仓量不等于可成交性；需要价差证据时在本工具启用 liquidity projection。");
        }

        if (includeLiquidity && missingLiquidityCount > 0)
        {
            warnings.Add($"有 {missingLiquidityCount} 个候选缺少完整买一/卖一盘口，相关流动性排行与筛选按部分覆盖处理。");
        }

        if (unevaluableFilterCount > 0)
        {
            warnings.Add($"有 {unevaluableFilterCount} 个候选期权因筛选字段缺失而无法判断是否匹配，相关榜单 totalCount 因此为空。");
        }

        return warnings.ToArray();
    }

    /// <summary>
    /// Joins every request field that shapes the result with newline separators, using invariant
    /// formatting and round-trip "R" for doubles so that different filter values give different
    /// text. It then hashes the text with SHA-256 and renders it as lowercase hex. An absent
    /// optional field contributes an empty field, and page and page size are included, so each page
    /// has its own id.
    /// </summary>
    private static string CreateRankingScopeId(
        OptionRankCapabilityRequest request,
        IReadOnlyList<string> metrics,
        string optionType)
    {
        const char fieldSeparator = '\n';
        var identity = string.Join(
            fieldSeparator,
            request.MinExpireDays.ToString(CultureInfo.InvariantCulture),
            request.MaxExpireDays.ToString(CultureInfo.InvariantCulture),
            string.Join(',', metrics),
            request.Page.ToString(CultureInfo.InvariantCulture),
            request.PageSize.ToString(CultureInfo.InvariantCulture),
            request.MaxContracts.ToString(CultureInfo.InvariantCulture),
            request.Exchange?.Trim().ToLowerInvariant() ?? string.Empty,
            optionType,
            request.SortOrder?.Trim().ToLowerInvariant() ?? string.Empty,
            request.MinimumVolume?.ToString("R", CultureInfo.InvariantCulture)
                ?? string.Empty,
            request.MaximumVolume?.ToString("R", CultureInfo.InvariantCulture)
                ?? string.Empty,
            request.MinimumPosition?.ToString("R", CultureInfo.InvariantCulture)
                ?? string.Empty,
            request.MaximumPosition?.ToString("R", CultureInfo.InvariantCulture)
                ?? string.Empty,
            request.IncludeLiquidityProjection.ToString(CultureInfo.InvariantCulture),
            request.MaximumBidAskSpreadPercent?.ToString("R", CultureInfo.InvariantCulture)
                ?? string.Empty,
            request.MinimumBidVolume?.ToString("R", CultureInfo.InvariantCulture)
                ?? string.Empty,
            request.MinimumAskVolume?.ToString("R", CultureInfo.InvariantCulture)
                ?? string.Empty);
        var digest = Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(identity)))
            .ToLowerInvariant();
        return "projection:option.ranking:sha256:" + digest;
    }

    /// <summary>
    /// True only for a present, finite number; null, NaN and infinity all count as missing.
    /// </summary>
    private static bool HasValue(double? value)
        => value is { } number && double.IsFinite(number);

    /// <summary>
    /// Spread as a percentage of the mid price: bid 0.95 and ask 1.05 give a mid of 1.00 and (0.10
    /// / 1.00) × 100 = 10. Missing, non-positive or crossed quotes (ask below bid) give null, and
    /// equal bid and ask give 0.
    /// </summary>
    private static double? CalculateBidAskSpreadPercent(
        MarketRealtimeSnapshot snapshot)
    {
        if (!HasValue(snapshot.BidPrice) ||
            !HasValue(snapshot.AskPrice) ||
            snapshot.BidPrice <= 0 ||
            snapshot.AskPrice <= 0 ||
            snapshot.AskPrice < snapshot.BidPrice)
        {
            return null;
        }

        var ask = snapshot.AskPrice!.Value;
        var bid = snapshot.BidPrice!.Value;
        var mid = (ask + bid) / 2.0;
        var value = (ask - bid) / mid * 100.0;
        return double.IsFinite(value) ? value : null;
    }

    /// <summary>
    /// Trims and lowercases, then maps English words, the single letters c and p, and Chinese
    /// labels to all, call or put; null or empty input means all. An empty result marks the input
    /// as unknown.
    /// </summary>
    private static bool TryNormalizeOptionType(
        string? value,
        out string normalized)
    {
        normalized = value?.Trim().ToLowerInvariant() switch
        {
            null or "" or "all" or "全部" => "all",
            "call" or "认购" or "看涨" or "c" => "call",
            "put" or "认沽" or "看跌" or "p" => "put",
            _ => string.Empty
        };
        return normalized.Length > 0;
    }

    /// <summary>
    /// Input is lowercased before matching, so the aliases are listed in lowercase. The outputs are
    /// the camelCase names that GetMetricValue and the liquidity check in ExecuteAsync expect.
    /// Returns false for null or unknown input.
    /// </summary>
    private static bool TryNormalizeMetric(
        string? value,
        out string normalized)
    {
        normalized = value?.Trim().ToLowerInvariant() switch
        {
            "changepercent" or "risepercent" or "涨跌幅" => "changePercent",
            "成交量" or "volume" => "volume",
            "持仓量" or "position" or "openinterest" => "position",
            "impliedvolatility" or "iv" or "隐含波动率" => "impliedVolatility",
            "delta" => "delta",
            "absolutedelta" or "absdelta" => "absoluteDelta",
            "gamma" => "gamma",
            "rho" => "rho",
            "theta" => "theta",
            "vega" => "vega",
            "最新价" or "latest" or "price" => "latest",
            "exerciseprice" or "行权价" or "strike" => "exercisePrice",
            "leftdays" or "daystoexpiry" or "剩余天数" => "daysToExpiry",
            "spread" or "价差" or "买卖价差" or "bidaskspreadpercent" => "bidAskSpreadPercent",
            "买一量" or "bidvolume" => "bidVolume",
            "卖一量" or "askvolume" => "askVolume",
            _ => string.Empty
        };
        return normalized.Length > 0;
    }

    /// <summary>
    /// Tries the steps in order: reject blanks and dash placeholders, then the exact formats, then
    /// a pure integer whose first eight digits are read as yyyyMMdd, and finally a general
    /// invariant-culture parse.
    /// </summary>
    private static bool TryParseOptionDate(
        string? text,
        out DateTime result)
    {
        result = default;
        var trimmed = text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(trimmed) ||
            trimmed == "--" ||
            trimmed == "-")
        {
            return false;
        }

        if (DateTime.TryParseExact(
                trimmed,
                OptionDateFormats,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out result))
        {
            return true;
        }

        // A longer integer, such as a 14-digit timestamp-style value, is cut to its first eight
        // digits. A negative number keeps its minus sign in the text and fails the exact parse.
        if (long.TryParse(
                trimmed,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var number))
        {
            var digits = number.ToString(CultureInfo.InvariantCulture);
            if (digits.Length >= 8 &&
                DateTime.TryParseExact(
                    digits[..8],
                    "yyyyMMdd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out result))
            {
                return true;
            }
        }

        return DateTime.TryParse(
            trimmed,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AllowWhiteSpaces,
            out result);
    }

    /// <summary>
    /// Carries the universe entry, the snapshot, and the expiry date and day count computed once in
    /// BuildEligibleCandidates, so ranking and projection reuse them.
    /// </summary>
    private sealed record OptionRankCandidate(
        MarketSecuritySnapshot Info,
        MarketRealtimeSnapshot Snapshot,
        DateTime ExpireDate,
        int LeftDays);

    /// <summary>
    /// Three-way result, so a missing field can be told apart from a value outside the filter
    /// bounds.
    /// </summary>
    private enum MetricFilterMatchResult
    {
        NoMatch,
        Match,
        Unevaluable
    }
}

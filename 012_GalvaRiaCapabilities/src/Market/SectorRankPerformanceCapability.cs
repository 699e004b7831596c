/*
 * Builds a same-day performance ranking of futures industry sectors. For each sector it averages
 * the realtime change percent of each variety's main contract, weighting them equally, by volume
 * or by open interest. ExecuteAsync validates the request, lists futuresIndustry categories, reads
 * one constituent page per category and keeps the distinct main contracts. It then fetches their
 * realtime snapshots in a single call and aggregates each sector with AggregateSector. The sectors
 * are split into gainers and losers or ordered in one direction, paged with a shared offset and
 * projected by ProjectRanked, while CreatePerformanceCollection turns coverage gaps into
 * continuation hints and withheld totals.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Market;

/// <summary>
/// Both ports are captured from the primary constructor and used only within ExecuteAsync.
/// </summary>
public sealed class SectorRankPerformanceCapability(
    ISectorQueryPort sectorQueryPort,
    IMarketRealtimeQuotePort marketRealtimeQuotePort)
    : ClientCapabilityBase<SectorRankPerformanceCapabilityRequest>
{
    /// <summary>
    /// 300,000 ms, or five minutes, added to the observation time to form ExpiresAtMs of the
    /// evidence.
    /// </summary>
    private const long PerformanceEvidenceLifetimeMs = 300_000;

    /// <summary>
    /// Descriptor for the read-only "sector_rank_performance" capability; the JSON schema string
    /// describes the result object built at the end of ExecuteAsync, including the three collection
    /// objects filled by CreatePerformanceCollection.
    /// </summary>
    public override CapabilityDescriptor Descriptor { get; } = new(
        "sector_rank_performance",
        "期货行业板块当日表现排行",
        "sector",
        CapabilityRisk.ReadOnly,
        false,
        "按 futuresIndustry 分类确定性聚合各品种当前主力合约的当日实时涨跌幅，支持等权、成交量加权和持仓量加权，并分页返回单边榜或双边榜。每侧 collection 可用 nextPage 续读；板块成分触顶或行情缺失时总量保持未知。无需先调用 sector_list、sector_get_constituents 或 market_rank_securities。它只提供当日横截面，不提供历史板块序列、因果解释或交易建议。",
        ["今天国内期货哪些板块最强", "期货板块涨跌概览", "按持仓量加权看板块表现"],
        """{"type":"object","properties":{"taxonomy":{"type":"string"},"universe":{"type":"string"},"period":{"type":"string"},"weighting":{"type":"string"},"observedAtMs":{"type":"integer"},"coverage":{"type":"object"},"breadth":{"type":"object"},"collection":{"type":["object","null"],"properties":{"totalCount":{"type":["integer","null"]},"returnedCount":{"type":"integer"},"truncated":{"type":"boolean"},"continuation":{"type":"array","items":{"type":"string"}},"page":{"type":["integer","null"]},"pageSize":{"type":["integer","null"]},"nextPage":{"type":["integer","null"]}}},"gainersCollection":{"type":["object","null"],"properties":{"totalCount":{"type":["integer","null"]},"returnedCount":{"type":"integer"},"truncated":{"type":"boolean"},"continuation":{"type":"array","items":{"type":"string"}},"page":{"type":["integer","null"]},"pageSize":{"type":["integer","null"]},"nextPage":{"type":["integer","null"]}}},"losersCollection":{"type":["object","null"],"properties":{"totalCount":{"type":["integer","null"]},"returnedCount":{"type":"integer"},"truncated":{"type":"boolean"},"continuation":{"type":"array","items":{"type":"string"}},"page":{"type":["integer","null"]},"pageSize":{"type":["integer","null"]},"nextPage":{"type":["integer","null"]}}},"gainers":{"type":"array"},"losers":{"type":"array"},"items":{"type":"array"},"evidenceBoundary":{"type":"object"}}}""");

    public override async Task<CapabilityResult> ExecuteAsync(
        SectorRankPerformanceCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before any port call, so an unsupported taxonomy, universe, period,
        // weighting or direction fails without touching sector or quote data; it also guarantees
        // Direction and Weighting are non-null before they are trimmed below.
        var validationError = ValidateRequest(request);
        if (validationError is not null)
            return CapabilityResult.Fail(
                "unsupported_sector_performance_scope",
                validationError);

        // Page and page size are bounded before use; offset is the number of entries skipped on
        // every ranked side, e.g. page 3 with pageSize 20 gives offset 40.
        var page = MarketCapabilityMath.Clamp(request.Page, 1, 10_000);
        var pageSize = MarketCapabilityMath.Clamp(request.PageSize, 1, 20);
        var offset = (page - 1) * pageSize;
        // Bounds both the constituent page requested per sector and the number of main contracts
        // kept from it.
        var maxContractsPerSector = MarketCapabilityMath.Clamp(
            request.MaxContractsPerSector,
            1,
            100);
        // Weighting keeps the camel-cased "openInterest" and lowercases the others, which is the
        // exact spelling AggregateSector switches on; direction is lowercased for the switch and
        // the "both" checks below.
        var weighting = NormalizeWeighting(request.Weighting);
        var direction = request.Direction.Trim().ToLowerInvariant();

        // If no categories come back the capability fails here rather than returning an empty
        // ranking.
        var categories = await sectorQueryPort.ListCategoriesAsync(
            "futuresIndustry",
            null,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        if (categories.Count == 0)
            return CapabilityResult.Fail(
                "sector_performance_unavailable",
                "当前没有可用的期货行业分类");

        var sectorUniverses = new List<SectorUniverse>();
        foreach (var category in categories)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only the first constituent page is read, starting at 0 and sized by
            // maxContractsPerSector, so larger sectors are cut off and flagged below.
            var page0 = await sectorQueryPort.GetConstituentsAsync(
                category.Name,
                "futuresIndustry",
                0,
                maxContractsPerSector,
                cancellationToken).ConfigureAwait(false);
            // Keeps main contracts only and collapses duplicates by case-insensitive security
            // string, the first occurrence winning.
            var mainContracts = page0.Items
                .Where(item => item.IsMainContract)
                .GroupBy(
                    item => item.Security.ToString(),
                    StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .Take(maxContractsPerSector)
                .ToArray();
            // A sector with no main contract on its page is not added, yet it still counts in
            // categories.Count, which later makes observationsIncomplete true. CandidateTruncated
            // compares the reported total with the items returned, e.g. a total of 35 against 20
            // items marks the sector truncated.
            if (mainContracts.Length > 0)
                sectorUniverses.Add(new SectorUniverse(
                    category.Name,
                    mainContracts,
                    page0.TotalCount,
                    page0.TotalCount > page0.Items.Count));
        }

        // A contract listed in several sectors is quoted once here but still contributes to every
        // sector that holds it.
        var securities = sectorUniverses
            .SelectMany(item => item.Contracts)
            .GroupBy(item => item.Security.ToString(), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();
        if (securities.Length == 0)
            return CapabilityResult.Fail(
                "sector_performance_unavailable",
                "当前期货行业分类没有可验证的主力合约映射，未执行板块聚合");

        // All quotes come from one batch request for the deduplicated contracts.
        var snapshots = await marketRealtimeQuotePort.GetSnapshotsAsync(
            securities,
            cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // Only snapshots with a finite change percent enter the lookup, and the first snapshot per
        // security wins, so a contract with a missing or non-finite change is treated as
        // unobserved.
        var snapshotsBySecurity = snapshots
            .Where(item => item.RisePercent.HasValue && double.IsFinite(item.RisePercent.Value))
            .GroupBy(item => item.Security.ToString(), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToDictionary(
                item => item.Security.ToString(),
                StringComparer.OrdinalIgnoreCase);

        // Sectors for which AggregateSector returns null are dropped from the ranking.
        var performances = sectorUniverses
            .Select(item => AggregateSector(item, snapshotsBySecurity, weighting))
            .Where(item => item is not null)
            .Cast<SectorPerformance>()
            .ToList();
        if (performances.Count == 0)
            return CapabilityResult.Fail(
                "sector_performance_unavailable",
                "当前没有足够的主力合约涨跌幅与权重数据可生成板块表现排行");

        // Gainers run from the largest positive change down and losers from the most negative up;
        // ties fall back to ordinal name order, keeping pages stable across calls. A sector with
        // exactly zero change is in neither list, though it still appears in asc or desc rankings
        // and in unchangedCount.
        var allGainers = performances
            .Where(item => item.ChangePercent > 0)
            .OrderByDescending(item => item.ChangePercent)
            .ThenBy(item => item.Name, StringComparer.Ordinal)
            .ToArray();
        var allLosers = performances
            .Where(item => item.ChangePercent < 0)
            .OrderBy(item => item.ChangePercent)
            .ThenBy(item => item.Name, StringComparer.Ordinal)
            .ToArray();
        SectorPerformance[] allPerformances;
        switch (direction)
        {
            case "desc":
                allPerformances = performances
                    .OrderByDescending(item => item.ChangePercent)
                    .ThenBy(item => item.Name, StringComparer.Ordinal)
                    .ToArray();
                break;
            case "asc":
                allPerformances = performances
                    .OrderBy(item => item.ChangePercent)
                    .ThenBy(item => item.Name, StringComparer.Ordinal)
                    .ToArray();
                break;
            default:
                // "both" lands here, leaving the single ranked list empty because that mode
                // returns gainers and losers instead.
                allPerformances = [];
                break;
        }

        // The same offset and page size apply to gainers and losers independently, so page 2 with
        // pageSize 20 returns entries 21 to 40 of each side.
        var gainers = allGainers.Skip(offset).Take(pageSize).ToArray();
        var losers = allLosers.Skip(offset).Take(pageSize).ToArray();
        var ranked = allPerformances.Skip(offset).Take(pageSize).ToArray();
        // Observation time is taken after the quotes arrive and also anchors the evidence expiry.
        var observedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var observedContractCount = securities.Count(item => snapshotsBySecurity.ContainsKey(item.Security.ToString()));
        // Returned count sums both sides for "both", otherwise counts the single ranked page.
        var returnedCount = direction == "both" ? gainers.Length + losers.Length : ranked.Length;
        var candidateTruncated = sectorUniverses.Any(item => item.CandidateTruncated);
        var missingWeights = performances.Any(item => item.MissingWeightCount > 0);
        // Observations count as incomplete when any candidate contract lacks a usable snapshot or
        // any category produced no sector result, including categories with no main contracts.
        var observationsIncomplete = observedContractCount != securities.Length ||
                                     performances.Count != categories.Count;
        // The evidence total is published only when none of the three coverage gaps was found.
        var equalCompletenessProof = !observationsIncomplete &&
                                     !candidateTruncated &&
                                     !missingWeights;
        var gainersCollection = CreatePerformanceCollection(
            allGainers.Length,
            gainers.Length,
            candidateTruncated,
            observationsIncomplete,
            missingWeights,
            page,
            pageSize);
        var losersCollection = CreatePerformanceCollection(
            allLosers.Length,
            losers.Length,
            candidateTruncated,
            observationsIncomplete,
            missingWeights,
            page,
            pageSize);
        var rankedCollection = CreatePerformanceCollection(
            allPerformances.Length,
            ranked.Length,
            candidateTruncated,
            observationsIncomplete,
            missingWeights,
            page,
            pageSize);
        // Truncation comes from the collections actually returned for the chosen direction; it
        // covers both a further page and every coverage gap, and decides whether coverage is
        // reported as partial or complete.
        var isTruncated = direction == "both"
            ? gainersCollection.Truncated || losersCollection.Truncated
            : rankedCollection.Truncated;

        var summary =
            $"期货行业板块当日表现：{performances.Count}/{categories.Count} 个板块可聚合，" +
            $"{observedContractCount}/{securities.Length} 个主力合约有有效涨跌幅";
        // For "both", TotalCount adds gainers and losers, so unchanged sectors are not counted in
        // it.
        var evidence = new CapabilityContextMetadata
        {
            ResultClass = "volatile_state",
            StateKind = "sector.performance",
            ScopeId = CreatePerformanceScopeId(
                weighting,
                direction,
                page,
                pageSize,
                maxContractsPerSector),
            ObservedAtMs = observedAt,
            Source = "origin_query",
            Freshness = "fresh",
            Coverage = isTruncated ? "partial" : "complete",
            ReturnedCount = (ulong)returnedCount,
            TotalCount = equalCompletenessProof
                ? (ulong)(direction == "both"
                    ? allGainers.Length + allLosers.Length
                    : allPerformances.Length)
                : null,
            SourceId = "galvaria.quote",
            ProvenanceKind = "licensed_aggregator",
            ExpiresAtMs = observedAt + PerformanceEvidenceLifetimeMs
        };
        // Exactly one shape is filled: "both" sets gainersCollection, losersCollection, gainers
        // and losers and leaves collection null with empty items, while asc and desc do the
        // reverse.
        return CapabilityResult.Ok(
            summary,
            new
            {
                taxonomy = "futuresIndustry",
                universe = "main",
                period = "1d",
                weighting,
                direction,
                page,
                pageSize,
                observedAtMs = observedAt,
                source = "realtime",
                coverage = new
                {
                    categoryCount = categories.Count,
                    candidateCategoryCount = sectorUniverses.Count,
                    observedCategoryCount = performances.Count,
                    missingCategoryCount = categories.Count - performances.Count,
                    candidateContractCount = securities.Length,
                    observedContractCount,
                    missingContractCount = securities.Length - observedContractCount,
                    truncatedCategoryCount = sectorUniverses.Count(item => item.CandidateTruncated),
                    candidateContractTruncated = candidateTruncated,
                    missingWeightCategoryCount = performances.Count(item => item.MissingWeightCount > 0),
                    weightCoverageIncomplete = missingWeights
                },
                breadth = new
                {
                    weightedCategoryCount = performances.Count,
                    gainerCount = performances.Count(item => item.ChangePercent > 0),
                    loserCount = performances.Count(item => item.ChangePercent < 0),
                    unchangedCount = performances.Count(item => item.ChangePercent == 0)
                },
                gainersCollection = direction == "both" ? gainersCollection : null,
                losersCollection = direction == "both" ? losersCollection : null,
                collection = direction == "both" ? null : rankedCollection,
                gainers = direction == "both" ? ProjectRanked(gainers, offset) : [],
                losers = direction == "both" ? ProjectRanked(losers, offset) : [],
                items = direction == "both" ? [] : ProjectRanked(ranked, offset),
                evidenceBoundary = new
                {
                    scope = "sector",
                    isSnapshot = true,
                    taxonomy = "futuresIndustry",
                    contractUniverse = "one_current_main_contract_per_variety",
                    includesPriceActionDecomposition = true,
                    includesCapitalFlowOrFundaments = false,
                    isExecutableInstruction = false
                }
            },
            evidence);
    }

    /// <summary>
    /// Hashes the fixed taxonomy, universe and period with the normalized request parameters,
    /// joined by newlines, so identical requests yield the same scope id; observation time is not
    /// part of it.
    /// </summary>
    private static string CreatePerformanceScopeId(
        string weighting,
        string direction,
        int page,
        int pageSize,
        int maxContractsPerSector)
    {
        var raw = string.Join(
            "\n",
            "futuresIndustry",
            "main",
            "1d",
            weighting,
            direction,
            page.ToString(CultureInfo.InvariantCulture),
            pageSize.ToString(CultureInfo.InvariantCulture),
            maxContractsPerSector.ToString(CultureInfo.InvariantCulture));
        // SHA-256 over the UTF-8 bytes of the joined text, rendered as lowercase hex.
        var hash = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(raw)))
            .ToLowerInvariant();
        return $"projection:sector.performance:sha256:{hash}";
    }

    /// <summary>
    /// Returns the first failing rule as a message, or null when every field is supported;
    /// comparisons trim and ignore case, and a null field fails its check.
    /// </summary>
    private static string? ValidateRequest(SectorRankPerformanceCapabilityRequest request)
    {
        if (!string.Equals(request.Taxonomy?.Trim(), "futuresIndustry", StringComparison.OrdinalIgnoreCase))
            return "taxonomy 仅支持 futuresIndustry";
        if (!string.Equals(request.Universe?.Trim(), "main", StringComparison.OrdinalIgnoreCase))
            return "universe 仅支持 main";
        if (!string.Equals(request.Period?.Trim(), "1d", StringComparison.OrdinalIgnoreCase))
            return "period 仅支持 1d";
        if (!IsSupportedWeighting(request.Weighting))
            return "weighting 仅支持 equal、volume 或 openInterest";
        if (!string.Equals(request.Direction?.Trim(), "both", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(request.Direction?.Trim(), "desc", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(request.Direction?.Trim(), "asc", StringComparison.OrdinalIgnoreCase))
            return "direction 仅支持 both、desc 或 asc";
        return null;
    }

    /// <summary>
    /// A null weighting becomes an empty string and is rejected.
    /// </summary>
    private static bool IsSupportedWeighting(string? weighting)
    {
        var value = weighting?.Trim() ?? string.Empty;
        return string.Equals(value, "equal", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "volume", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "openInterest", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Called only after validation, so weighting is non-null and one of the three supported values
    /// in some casing.
    /// </summary>
    private static string NormalizeWeighting(string weighting)
        => string.Equals(weighting.Trim(), "openInterest", StringComparison.OrdinalIgnoreCase)
            ? "openInterest"
            : weighting.Trim().ToLowerInvariant();

    /// <summary>
    /// Returns the sector's weighted mean change, or null when no contract has both a usable change
    /// and a positive weight. Example with volume weighting: weights 300 and 100 with changes +2
    /// and -1 give (600 - 100) / 400 = 1.25, with contributions of 1.5 and -0.25 points that sum to
    /// that mean.
    /// </summary>
    private static SectorPerformance? AggregateSector(
        SectorUniverse sector,
        IReadOnlyDictionary<string, MarketRealtimeSnapshot> snapshotsBySecurity,
        string weighting)
    {
        var weighted = new List<WeightedObservation>();
        var observedCount = 0;
        var missingWeightCount = 0;
        var zeroWeightCount = 0;
        foreach (var contract in sector.Contracts)
        {
            // Contracts without a snapshot are skipped and not counted as observed.
            if (!snapshotsBySecurity.TryGetValue(contract.Security.ToString(), out var snapshot))
                continue;
            if (snapshot.RisePercent is not { } changePercent)
                continue;
            observedCount++;
            // Equal weighting gives every observed contract weight 1; volume and openInterest read
            // the snapshot's Volume and Position.
            var weightValue = weighting switch
            {
                "volume" => snapshot.Volume,
                "openInterest" => snapshot.Position,
                _ => 1d
            };
            // A missing, non-finite or negative weight counts as missing and excludes the
            // contract; a zero weight is counted separately and also excluded, so neither can move
            // the mean.
            if (weightValue is not { } concreteWeight ||
                !double.IsFinite(concreteWeight) ||
                concreteWeight < 0)
            {
                missingWeightCount++;
                continue;
            }

            if (concreteWeight == 0)
            {
                zeroWeightCount++;
                continue;
            }

            weighted.Add(new WeightedObservation(contract, snapshot, concreteWeight));
        }

        var totalWeight = weighted.Sum(item => item.Weight);
        // A sum of finite weights can still overflow to infinity, and that case also makes the
        // sector drop out.
        if (weighted.Count == 0 || !double.IsFinite(totalWeight) || totalWeight <= 0)
            return null;

        var changePercentWeighted = weighted.Sum(
            item => item.Snapshot.RisePercent!.Value * item.Weight) / totalWeight;
        // Contributors are the three observations with the largest absolute contribution, so a
        // heavy loser can outrank a small gainer; each contribution is the change times the weight
        // share, and across all weighted contracts they sum to the sector mean.
        var contributors = weighted.Select(item =>
            {
                var share = item.Weight / totalWeight;
                var changePercentValue = item.Snapshot.RisePercent!.Value;
                return new SectorContribution(
                    item.Contract,
                    changePercentValue,
                    item.Weight,
                    share,
                    changePercentValue * item.Weight / totalWeight);
            })
            .OrderByDescending(item => Math.Abs(item.ContributionPercentagePoints))
            .Take(3)
            .ToArray();

        // ScannedContractCount is the number of main contracts kept, while the rising, falling and
        // unchanged counts cover weighted contracts only.
        return new SectorPerformance(
            sector.Name,
            changePercentWeighted,
            sector.TotalContractCount,
            sector.Contracts.Count,
            observedCount,
            weighted.Count,
            missingWeightCount,
            zeroWeightCount,
            weighted.Count(item => item.Snapshot.RisePercent!.Value > 0),
            weighted.Count(item => item.Snapshot.RisePercent!.Value < 0),
            weighted.Count(item => item.Snapshot.RisePercent!.Value == 0),
            contributors);
    }

    /// <summary>
    /// One sector's candidates: Contracts holds its deduplicated main contracts, TotalContractCount
    /// the total reported by the constituent query, and CandidateTruncated whether that total
    /// exceeded the items read.
    /// </summary>
    private sealed record SectorUniverse(
        string Name,
        IReadOnlyList<MarketSecuritySnapshot> Contracts,
        int TotalContractCount,
        bool CandidateTruncated);

    private sealed record WeightedObservation(
        MarketSecuritySnapshot Contract,
        MarketRealtimeSnapshot Snapshot,
        double Weight);

    /// <summary>
    /// One contract's part in a sector result; ContributionPercentagePoints is its change scaled by
    /// WeightShare.
    /// </summary>
    private sealed record SectorContribution(
        MarketSecuritySnapshot Contract,
        double ChangePercent,
        double WeightValue,
        double WeightShare,
        double ContributionPercentagePoints);

    /// <summary>
    /// Aggregated result for one sector, used for ranking, breadth counts and ProjectRanked.
    /// </summary>
    private sealed record SectorPerformance(
        string Name,
        double ChangePercent,
        int CandidateContractCount,
        int ScannedContractCount,
        int ObservedContractCount,
        int WeightedContractCount,
        int MissingWeightCount,
        int ZeroWeightCount,
        int RisingCount,
        int FallingCount,
        int UnchangedCount,
        IReadOnlyList<SectorContribution> Contributors);

    /// <summary>
    /// missingContractCount is the reported total minus the main contracts kept, so it also counts
    /// non-main constituents and those past the page read; weightedShare divides weighted contracts
    /// by that same reported total.
    /// </summary>
    private static object[] ProjectRanked(
        IReadOnlyList<SectorPerformance> performances,
        int rankOffset)
        => performances
            .Select((item, index) => (object)new
            {
                // Ranks are absolute, so with offset 20 the first entry on the page is rank 21.
                rank = rankOffset + index + 1,
                sector = item.Name,
                changePercent = item.ChangePercent,
                coverage = new
                {
                    candidateContractCount = item.CandidateContractCount,
                    scannedContractCount = item.ScannedContractCount,
                    observedContractCount = item.ObservedContractCount,
                    weightedContractCount = item.WeightedContractCount,
                    missingContractCount = item.CandidateContractCount - item.ScannedContractCount,
                    unobservedContractCount = item.ScannedContractCount - item.ObservedContractCount,
                    missingWeightCount = item.MissingWeightCount,
                    zeroWeightCount = item.ZeroWeightCount,
                    weightedShare = (double)item.WeightedContractCount /
                                    item.CandidateContractCount
                },
                breadth = new
                {
                    risingCount = item.RisingCount,
                    fallingCount = item.FallingCount,
                    unchangedCount = item.UnchangedCount
                },
                contributors = item.Contributors.Select(contributor => new
                {
                    security = contributor.Contract.Security.Code.ToString(),
                    name = contributor.Contract.Name,
                    market = contributor.Contract.Security.Market.ToString(),
                    changePercent = contributor.ChangePercent,
                    weightValue = contributor.WeightValue,
                    weightShare = contributor.WeightShare,
                    contributionPercentagePoints = contributor.ContributionPercentagePoints
                }).ToArray()
            })
            .ToArray();

    /// <summary>
    /// Builds paging and completeness info for one ranked side from its full length and its
    /// returned page.
    /// </summary>
    private static CapabilityCollectionInfo CreatePerformanceCollection(
        int availableCount,
        int returnedCount,
        bool constituentCoverageIncomplete,
        bool observationCoverageIncomplete,
        bool weightCoverageIncomplete,
        int page,
        int pageSize)
    {
        // There is no next page once offset plus returned reaches the available count: with 25
        // sectors and pageSize 20, page 1 points to 2 (0 + 20 < 25) and page 2 ends (20 + 5 >=
        // 25).
        int? nextPage = (page - 1) * pageSize + returnedCount >= availableCount
            ? null
            : page + 1;
        // Hints are added in a fixed order, coverage gaps first and next_page last, and any hint
        // sets the truncated flag.
        var continuation = new List<string>(capacity: 4);
        if (constituentCoverageIncomplete)
            continuation.Add("increase_max_contracts_per_sector");
        if (observationCoverageIncomplete)
            continuation.Add("retry_missing_observations");
        if (weightCoverageIncomplete)
            continuation.Add("retry_missing_weight_metrics");
        if (nextPage.HasValue)
            continuation.Add("next_page");
        // The total is nulled whenever any coverage flag is set, since an unread constituent or
        // missing quote could change how many sectors rank.
        return new CapabilityCollectionInfo(
            constituentCoverageIncomplete ||
            observationCoverageIncomplete ||
            weightCoverageIncomplete
                ? null
                : availableCount,
            returnedCount,
            continuation.Count > 0,
            continuation,
            page,
            pageSize,
            nextPage);
    }
}

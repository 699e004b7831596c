/*
 * Groups a set of securities, either the current watch list or an explicit list, into sector
 * buckets for the chosen taxonomies in one call. ExecuteAsync validates the taxonomies first.
 * FreezeTargetsAsync then de-duplicates the targets, caps them and resolves each one, and derives
 * a scope id from the frozen set. Memberships are fetched concurrently with a bounded gate, and
 * each membership's taxonomy comes either from the snapshot or from a name-to-taxonomy map built
 * from the category list. Securities are then bucketed by taxonomy and sector name, and
 * multi-membership, unclassified and per-item failures are reported with a complete, partial or
 * unavailable status.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.WatchList;
using GalvaRia.Model;
using SectorTaxonomy = System.String;

namespace GalvaRia.Capabilities.Market;
using Security = GalvaRia.Model.Security;

public sealed class SectorGroupSecuritiesCapability : ClientCapabilityBase<SectorGroupSecuritiesCapabilityRequest>
{
    /// <summary>
    /// Limit applied after blank filtering and de-duplication; any distinct targets past the first
    /// 100 are dropped without being reported as failures.
    /// </summary>
    private const int MaximumTargetCount = 100;
    /// <summary>
    /// Upper bound on concurrent GetMembershipAsync calls, enforced by the semaphore in
    /// ExecuteAsync.
    /// </summary>
    private const int MaximumParallelism = 8;
    /// <summary>
    /// Canonical spellings; TryNormalizeTaxonomies maps requested names onto these, and an empty
    /// request selects all four.
    /// </summary>
    private static readonly string[] AllTaxonomies =
    [
        "futuresIndustry",
        "stockIndustry",
        "stockConcept",
        "stockRegion"
    ];

    private readonly IWatchListService _watchListService;
    private readonly ISecurityResolverPort _securityResolverPort;
    private readonly ISectorQueryPort _sectorQueryPort;

    public override CapabilityDescriptor Descriptor { get; } = new(
        Id: "sector_group_securities",
        DisplayName: "集合行业与概念分组",
        Category: "sector",
        Risk: CapabilityRisk.ReadOnly,
        RequiresConfirmation: false,
        RequiresExplicitSecurityTarget: false,
        Description: "一次按期货行业、股票行业、概念或地域对当前自选或最多 100 个明确证券分组。保留多重归属、每桶成员、未分类目标、逐项失败和覆盖率；不得逐标的调用 sector_get_membership 后由模型统计。",
        Examples: ["我的自选分布在哪些行业和概念", "按地域分组这 100 只股票"],
        OutputSchema: """{"type":"object","additionalProperties":false,"required":["status","asOf","source","scopeIdentity","coverage","taxonomies","buckets","multiMembershipSecurities","unclassifiedSecurities","itemFailures","warnings"],"properties":{"status":{"type":"string","enum":["complete","partial","unavailable"]},"asOf":{"type":"string"},"source":{"type":"string"},"scopeIdentity":{"type":"object"},"coverage":{"type":"object"},"taxonomies":{"type":"array","maxItems":4},"buckets":{"type":"array"},"multiMembershipSecurities":{"type":"array","maxItems":100},"unclassifiedSecurities":{"type":"array","maxItems":100},"itemFailures":{"type":"array","maxItems":100},"warnings":{"type":"array","items":{"type":"string"}}}}""",
        Evidence: new EvidenceCapabilityDescriptor(
            ["sector.grouping"],
            ["aggregated"],
            ["complete", "partial", "no_match", "unknown"],
            ["CN"],
            ["security", "future"]))
    {
    };

    public SectorGroupSecuritiesCapability(
        IWatchListService watchListService,
        ISecurityResolverPort securityResolverPort,
        ISectorQueryPort sectorQueryPort)
    {
        _watchListService = watchListService;
        _securityResolverPort = securityResolverPort;
        _sectorQueryPort = sectorQueryPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(
        SectorGroupSecuritiesCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // Any unknown, blank or duplicate taxonomy rejects the whole request before any target is
        // looked up.
        if (!TryNormalizeTaxonomies(request.Taxonomies, out var taxonomies))
        {
            return CapabilityResult.Fail("invalid_sector_taxonomy", "taxonomies 只支持 futuresIndustry、stockIndustry、stockConcept、stockRegion");
        }

        // Selector or watch-list problems come back as an Ok result with status unavailable, not
        // as a Fail.
        var frozen = await FreezeTargetsAsync(request.Selector, cancellationToken).ConfigureAwait(false);
        if (frozen.CommonFailure is not null)
        {
            return BuildUnavailable(frozen, taxonomies);
        }

        // The category list is read once per call with no filters; the map lists every distinct
        // taxonomy a sector name appears under, because one name can exist in several taxonomies.
        var categories = await _sectorQueryPort.ListCategoriesAsync(null, null, cancellationToken: cancellationToken).ConfigureAwait(false);
        var taxonomyByName = categories
            .GroupBy(item => item.Name, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group.Select(item => item.Taxonomy).Distinct(StringComparer.Ordinal).ToArray(),
                StringComparer.Ordinal);
        using var gate = new SemaphoreSlim(MaximumParallelism);
        // Every task starts at once, but the gate lets only eight queries run together;
        // Task.WhenAll keeps results in the same order as frozen.Targets.
        var results = await Task.WhenAll(frozen.Targets.Select(async target =>
        {
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var memberships = await _sectorQueryPort.GetMembershipAsync(target.Security, cancellationToken).ConfigureAwait(false);
                return new MembershipResult(target, memberships, null);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so it ends the whole call instead of turning into an
                // item failure.
                throw;
            }
            catch (Exception)
            {
                // Any other exception becomes a per-item failure with no memberships, and the
                // exception detail is discarded.
                return new MembershipResult(target, [], "sector_membership_unavailable");
            }
            finally
            {
                gate.Release();
            }
        }))
        .ConfigureAwait(false);

        // Resolution failures from freezing are listed first, then membership query failures.
        var itemFailures = frozen.Failures.ToList();
        itemFailures.AddRange(results.Where(item => item.ErrorCode is not null).Select(item => new CapabilityCollectionItemFailure(item.Target.Identity, item.ErrorCode!, "板块归属不可用")));
        var grouped = new Dictionary<(SectorTaxonomy Taxonomy, string Name), List<CapabilityCollectionSecurity>>();
        var multi = new List<CapabilityCollectionSecurity>();
        var unclassified = new List<CapabilityCollectionSecurity>();
        // Counts targets whose membership query succeeded, whether or not they end up classified.
        var observed = 0;
        foreach (var result in results.Where(item => item.ErrorCode is null))
        {
            observed++;
            // Each membership is expanded into (taxonomy, name) pairs, kept only for requested
            // taxonomies, then de-duplicated. Example: sector "Banks" with a blank taxonomy, a map
            // entry Banks→[stockIndustry, stockConcept] and a request of [stockIndustry] gives one
            // pair, (stockIndustry, Banks).
            var targetTaxonomies = result.Memberships
                .SelectMany(membership => ResolveMembershipTaxonomies(membership, taxonomyByName)
                    .Select(taxonomy => (Taxonomy: taxonomy, membership.Name)))
                .Where(item => taxonomies.Contains(item.Taxonomy, StringComparer.Ordinal))
                .Distinct()
                .ToArray();
            if (targetTaxonomies.Length == 0)
            {
                unclassified.Add(result.Target.Identity);
                continue;
            }
            // Multi-membership means more than one distinct pair, so one industry plus one concept
            // already counts, even across taxonomies.
            if (targetTaxonomies.Length > 1)
            {
                multi.Add(result.Target.Identity);
            }
            foreach (var membership in targetTaxonomies)
            {
                if (!grouped.TryGetValue(membership, out var targets))
                {
                    targets = [];
                    grouped[membership] = targets;
                }
                targets.Add(result.Target.Identity);
            }
        }

        // Larger buckets come first, and ties are broken by taxonomy then name using ordinal
        // order, so the output order is deterministic.
        var buckets = grouped
            .OrderByDescending(item => item.Value.Count)
            .ThenBy(item => item.Key.Taxonomy, StringComparer.Ordinal)
            .ThenBy(item => item.Key.Name, StringComparer.Ordinal)
            .Select(item => new SectorGroupBucket(item.Key.Taxonomy, item.Key.Name, item.Value.Count, item.Value))
            .ToArray();
        var warnings = itemFailures.Count > 0 || unclassified.Count > 0;
        // Unavailable only when nothing was observed and something failed. An empty target set
        // with no failures is complete with zero buckets. Example: three targets, one resolve
        // failure, two classified gives partial.
        var status = observed == 0 && itemFailures.Count > 0
            ? "unavailable"
            : warnings ? "partial" : "complete";
        var generatedAt = DateTimeOffset.UtcNow;
        // Coverage gets the requested count, the resolved target count, the observed count and the
        // failure count.
        var groupResult = new SectorGroupCapabilityResult(
            status,
            generatedAt,
            "galvaria-sector-grouping",
            new CapabilityCollectionScopeIdentity(frozen.ScopeId, frozen.SelectorKind, frozen.RequestedCount, frozen.FrozenCount),
            new CapabilityCollectionCoverage(frozen.RequestedCount, frozen.Targets.Count, observed, itemFailures.Count, 0),
            taxonomies,
            buckets,
            multi,
            unclassified,
            itemFailures,
            warnings
                ? ["部分目标没有所选 taxonomy 的分类或查询失败；不得强行归入其它桶。"]
                : []);
        // Coverage becomes no_match for a complete run with no buckets. TotalCount is set only
        // when complete, and the result expires 300,000 ms (five minutes) after generation.
        return CapabilityResult.Ok(
            status == "unavailable" ? "集合分类不可用" : $"已将 {observed} 个证券归入 {buckets.Length} 个分类桶",
            groupResult,
            new CapabilityContextMetadata
            {
                ResultClass = "ephemeral_evidence",
                StateKind = "sector.grouping",
                ScopeId = frozen.ScopeId,
                ObservedAtMs = generatedAt.ToUnixTimeMilliseconds(),
                Source = "origin_query",
                Freshness = "fresh",
                Coverage = status == "complete" && buckets.Length == 0 ? "no_match" : status == "complete" ? "complete" : status == "partial" ? "partial" : "unknown",
                ReturnedCount = (ulong)buckets.Length,
                TotalCount = status == "complete" ? (ulong)buckets.Length : null,
                SourceId = "galvaria.sector",
                ProvenanceKind = "licensed_aggregator",
                ExpiresAtMs = generatedAt.ToUnixTimeMilliseconds() + 300_000
            });
    }

    private async Task<FrozenTargets> FreezeTargetsAsync(CapabilityCollectionSelector selector, CancellationToken cancellationToken)
    {
        if (selector is null)
        {
            return FrozenTargets.Unavailable("explicit", "invalid_collection_selector", "selector 不能为空");
        }
        // Trimmed and lower-cased, so the selector kind is matched case-insensitively.
        var kind = selector.Kind.Trim().ToLowerInvariant();
        IReadOnlyList<CapabilityCollectionSecurityTarget> requested;
        if (kind == "watchlist")
        {
            // WaitAsync only stops waiting on cancellation. A stale query result is replaced by
            // the loaded snapshot, and the success check then applies to that snapshot.
            var result = await _watchListService.QueryAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
            if (result.IsStale)
            {
                result = _watchListService.GetLoadedSnapshot();
            }
            if (!result.IsSuccess)
            {
                return FrozenTargets.Unavailable(kind, "watchlist_query_failed", result.ErrorMessage ?? "自选列表不可用");
            }
            requested = result.Securities.Select(item => new CapabilityCollectionSecurityTarget { Code = item.Code.ToString(), Market = item.Market.ToString() }).ToArray();
        }
        else if (kind == "explicit")
        {
            requested = selector.Securities;
        }
        else
        {
            return FrozenTargets.Unavailable(kind, "invalid_collection_selector", "selector.kind 只支持 watchlist 或 explicit");
        }

        // Targets with a blank code or market are dropped. The key is the trimmed market:code
        // compared case-insensitively, and the first occurrence wins, so "SH:600000" and "
        // sh:600000" collapse to one before the cap of 100.
        var unique = requested
            .Where(item => !string.IsNullOrWhiteSpace(item.Code) && !string.IsNullOrWhiteSpace(item.Market))
            .DistinctBy(item => $"{item.Market.Trim()}:{item.Code.Trim()}", StringComparer.OrdinalIgnoreCase)
            .Take(MaximumTargetCount)
            .ToArray();
        var targets = new List<ResolvedTarget>();
        var failures = new List<CapabilityCollectionItemFailure>();
        // Resolution runs one target at a time and outside the semaphore, so its cost grows
        // linearly with the target count.
        foreach (var target in unique)
        {
            var resolved = await _securityResolverPort.ResolveAsync(
                new SecurityResolveRequest(null, target.Code.Trim(), target.Market.Trim()),
                cancellationToken).ConfigureAwait(false);
            // Failures keep the requested trimmed code and market with no canonical id, while
            // successes use the resolver's code, market and canonical id.
            if (!resolved.Success || Security.IsNullOrBad(resolved.Security))
            {
                failures.Add(new CapabilityCollectionItemFailure(
                    new CapabilityCollectionSecurity(target.Code.Trim(), target.Market.Trim(), null),
                    resolved.ErrorCode ?? "security_not_found",
                    resolved.Message ?? "标的无法解析"));
            }
            else
            {
                targets.Add(new ResolvedTarget(
                    resolved.Security!,
                    new CapabilityCollectionSecurity(resolved.Security!.Code.ToString(), resolved.Security.Market.ToString(), resolved.CanonicalSecurityId)));
            }
        }

        // Built from the kind plus the untrimmed market:code of each unique target, sorted
        // case-insensitively, so the same set in a different order yields the same scope id.
        var identityText = kind + "|" + string.Join('|', unique.Select(item => item.Market + ":" + item.Code).OrderBy(item => item, StringComparer.OrdinalIgnoreCase));
        // The uppercase hex SHA-256 digest is cut to its first 24 characters, which is 96 bits.
        var scopeHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identityText))).Substring(0, 24);
        // RequestedCount is taken before filtering; FrozenCount is taken after de-duplication and
        // the cap and still includes targets that failed resolution.
        return new FrozenTargets(
            kind,
            requested.Count,
            unique.Length,
            CapabilityScopeIds.Collection("sector-grouping", scopeHash),
            targets,
            failures,
            null);
    }

    /// <summary>
    /// A non-blank taxonomy on the snapshot wins. Otherwise the sector name is looked up in the
    /// category map, and an unknown name yields nothing, which can leave the target unclassified.
    /// </summary>
    private static IEnumerable<SectorTaxonomy> ResolveMembershipTaxonomies(
        SectorMembershipSnapshot membership,
        IReadOnlyDictionary<string, SectorTaxonomy[]> taxonomyByName)
    {
        if (!string.IsNullOrWhiteSpace(membership.Taxonomy))
        {
            return [membership.Taxonomy];
        }
        return taxonomyByName.TryGetValue(membership.Name, out var taxonomies) ? taxonomies : [];
    }

    /// <summary>
    /// Matching trims and ignores case, and the result uses canonical spelling. Success requires
    /// one valid entry per requested item, so ["stockIndustry", "STOCKINDUSTRY"] collapses to one
    /// entry, and 1 ≠ 2 returns false.
    /// </summary>
    private static bool TryNormalizeTaxonomies(IReadOnlyList<SectorTaxonomy> requested, out string[] taxonomies)
    {
        taxonomies = requested.Count == 0
            ? AllTaxonomies
            : requested
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Select(item => AllTaxonomies.FirstOrDefault(allowed => string.Equals(allowed, item.Trim(), StringComparison.OrdinalIgnoreCase)))
                .Where(item => item is not null)
                .Cast<string>()
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        return taxonomies.Length != 0 && (requested.Count == 0 || taxonomies.Length == requested.Count);
    }

    /// <summary>
    /// Builds a result for a failure that affects the whole selector: all counts are zero, the
    /// single failure and its message are the only failure and warning, and coverage is unknown.
    /// </summary>
    private static CapabilityResult BuildUnavailable(FrozenTargets frozen, IReadOnlyList<string> taxonomies)
    {
        var generatedAt = DateTimeOffset.UtcNow;
        var result = new SectorGroupCapabilityResult(
            "unavailable",
            generatedAt,
            "galvaria-sector-grouping",
            new CapabilityCollectionScopeIdentity(frozen.ScopeId, frozen.SelectorKind, 0, 0),
            new CapabilityCollectionCoverage(0, 0, 0, 1, 0),
            taxonomies,
            [],
            [],
            [],
            [frozen.CommonFailure!],
            [frozen.CommonFailure!.Message]);
        return CapabilityResult.Ok("集合分类不可用", result, new CapabilityContextMetadata
        {
            ResultClass = "ephemeral_evidence",
            StateKind = "sector.grouping",
            ScopeId = frozen.ScopeId,
            ObservedAtMs = generatedAt.ToUnixTimeMilliseconds(),
            Source = "origin_query",
            Freshness = "fresh",
            Coverage = "unknown",
            ReturnedCount = 0,
            SourceId = "galvaria.sector",
            ProvenanceKind = "licensed_aggregator",
            ExpiresAtMs = generatedAt.ToUnixTimeMilliseconds() + 300_000
        });
    }

    /// <summary>
    /// Pairs the resolved security used for queries with the identity echoed back in the output.
    /// </summary>
    private sealed record ResolvedTarget(Security Security, CapabilityCollectionSecurity Identity);
    /// <summary>
    /// ErrorCode is null on success; when set, Memberships is empty.
    /// </summary>
    private sealed record MembershipResult(
        ResolvedTarget Target,
        IReadOnlyList<SectorMembershipSnapshot> Memberships,
        string? ErrorCode);
    /// <summary>
    /// CommonFailure is non-null only for selector-level failures, and ExecuteAsync stops there
    /// before any sector query.
    /// </summary>
    private sealed record FrozenTargets(
        string SelectorKind,
        int RequestedCount,
        int FrozenCount,
        string ScopeId,
        IReadOnlyList<ResolvedTarget> Targets,
        IReadOnlyList<CapabilityCollectionItemFailure> Failures,
        CapabilityCollectionItemFailure? CommonFailure)
    {
        /// <summary>
        /// Every unavailable result shares the fixed "UNAVAILABLE" scope suffix, and its failure
        /// identity has empty code and market.
        /// </summary>
        public static FrozenTargets Unavailable(string selectorKind, string code, string message) => new(
            selectorKind,
            0,
            0,
            CapabilityScopeIds.Collection("sector-grouping", "UNAVAILABLE"),
            [],
            [],
            new CapabilityCollectionItemFailure(new CapabilityCollectionSecurity(string.Empty, string.Empty, null), code, message));
    }
}

/*
 * Finds the securities whose recent price pattern best matches a target security. It resolves the
 * target, turns its candle bars into a return vector, then scans a bounded universe and scores
 * each candidate's return vector against the target by cosine similarity. The scored candidates
 * are ranked, paged and returned with collection info and metadata that flag a cut-off universe,
 * missing bar data and further pages. The three ports are injected once, and each call runs top to
 * bottom without keeping state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;

namespace GalvaRia.Capabilities.Market;
using Security = GalvaRia.Model.Security;

/// <summary>
/// A 股 / 通用市场相似走势搜索能力。
/// </summary>
public sealed class MarketFindSimilarPatternsCapability : ClientCapabilityBase<MarketFindSimilarPatternsCapabilityRequest>
{
    private readonly IMarketUniversePort _marketUniversePort;
    private readonly IMarketDataQueryPort _marketDataQueryPort;
    private readonly ISecurityResolverPort _securityResolverPort;

    public override CapabilityDescriptor Descriptor { get; } = MarketCapabilityDescriptors.FindSimilarPatterns;

    public MarketFindSimilarPatternsCapability(
        IMarketUniversePort marketUniversePort,
        IMarketDataQueryPort marketDataQueryPort,
        ISecurityResolverPort securityResolverPort)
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
        var target = await _securityResolverPort.ResolveAsync(
            new SecurityResolveRequest(request.Keyword, request.Code, request.Market),
            cancellationToken).ConfigureAwait(false);
        // The call stops before fetching any bars if the resolver reports failure or returns a
        // null or bad security.
        if (!target.Success || Security.IsNullOrBad(target.Security))
        {
            return CapabilityResult.Fail("security_not_found", "没有找到用于匹配形态的目标合约");
        }

        // The same count is used for the target and every candidate, so all vectors come from
        // windows of the same length.
        var count = MarketCapabilityMath.Clamp(request.Count, 5, 120);
        var targetBars = await _marketDataQueryPort.GetCandleBarsAsync(
            target.Security,
            request.Period,
            count,
            null,
            null,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        // The port may return fewer bars than requested; a target with, say, four bars fails here
        // with candle_unavailable.
        if (targetBars == null || targetBars.Count < 5)
        {
            return CapabilityResult.Fail("candle_unavailable", "目标合约 K 线不足");
        }

        var targetVector = MarketCapabilityMath.CalculateReturnVector(targetBars);
        var maxContracts = MarketCapabilityMath.Clamp(request.MaxContracts, 1, 200);
        var page = MarketCapabilityMath.Clamp(request.Page, 1, 10000);
        var pageSize = MarketCapabilityMath.Clamp(request.PageSize, 1, 50);
        // For example, page 3 with pageSize 20 gives offset 40, so this page holds ranks 41 to 60.
        var offset = (page - 1) * pageSize;
        // One more than maxContracts is requested so that the extra entry can show the universe
        // was cut: with maxContracts 200, a result of 201 sets universeTruncated, and only 200 are
        // scanned.
        var universe = await _marketUniversePort.ResolveUniverseAsync(
            request.Universe,
            maxContracts + 1,
            null,
            null,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        var universeTruncated = universe.Count > maxContracts;
        var securities = universe.Take(maxContracts).ToArray();

        var results = new List<SimilarPatternItem>();
        var missingObservationCount = 0;
        foreach (var item in securities)
        {
            // The target is skipped so that it is not ranked against itself.
            if (GalvaRia.Model.Security.Equals(item.Security, target.Security))
            {
                continue;
            }

            // Each candidate's bars are awaited one after another, so time grows with the number
            // of securities scanned.
            var bars = await _marketDataQueryPort.GetCandleBarsAsync(
                item.Security,
                request.Period,
                count,
                null,
                null,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            // A candidate needs at least targetVector.Length + 1 bars. A shorter series is counted
            // as missing rather than compared, which marks the result as incomplete.
            if (bars == null || bars.Count < targetVector.Length + 1)
            {
                missingObservationCount++;
                continue;
            }

            var vector = MarketCapabilityMath.CalculateReturnVector(bars);
            var similarity = MarketCapabilityMath.CalculateCosineSimilarity(targetVector, vector);
            results.Add(new SimilarPatternItem(item, similarity));
        }

        // Equal similarities are ordered by the security's string form, ignoring case, so the
        // order across pages is repeatable for the same data.
        var rankedItems = results
            .OrderByDescending(item => item.Similarity)
            .ThenBy(item => item.Info.Security.ToString(), StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var rows = rankedItems
            .Skip(offset)
            .Take(pageSize)
            .Select((item, index) => new
            {
                Rank = offset + index + 1,
                Contract = item.Info.Security.Code.ToString(),
                Name = item.Info.Name,
                Market = item.Info.Security.Market.ToString(),
                Similarity = item.Similarity,
                Summary = $"近 {count} 根收益率向量相似度 {MarketCapabilityMath.FormatNumber(item.Similarity, 4)}"
            })
            .ToArray();
        // A next page is offered only when ranked items remain. With 45 ranked, offset 40 and 5
        // rows, 45 is not below 45, so nextCursor is null.
        var nextCursor = offset + rows.Length < rankedItems.Length
            ? (int?)(page + 1)
            : null;
        // The total is withheld as null when candidates are incomplete, because unscanned or
        // unobserved securities might have ranked.
        var candidatesIncomplete = universeTruncated || missingObservationCount > 0;
        var warningCodes = new List<string>(3);
        if (universeTruncated)
        {
            warningCodes.Add("increase_max_contracts");
        }

        if (missingObservationCount > 0)
        {
            warningCodes.Add("retry_missing_observations");
        }

        if (nextCursor.HasValue)
        {
            warningCodes.Add("next_page");
        }

        // Truncated is true whenever any warning code is present, even next_page alone, so
        // Coverage below becomes partial even after a complete scan.
        var collection = new GalvaRia.Interface.Capabilities.CapabilityCollectionInfo(
            TotalCount: candidatesIncomplete ? null : rankedItems.Length,
            ReturnedCount: rows.Length,
            Truncated: warningCodes.Count > 0,
            Continuation: warningCodes,
            Page: page,
            PageSize: pageSize,
            NextPage: nextCursor);
        var observedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var metadata = new GalvaRia.Interface.Capabilities.CapabilityContextMetadata
        {
            StateKind = "market.similar-patterns",
            Coverage = collection.Truncated ? "partial" : "complete",
            ObservedAtMs = observedAt,
            ReturnedCount = (ulong)rows.Length,
            TotalCount = (ulong?)collection.TotalCount,
            Source = "derived",
            Freshness = "unknown"
        };

        return CapabilityResult.Ok(
            $"找到相似走势合约第 {page} 页 {rows.Length} 个",
            new
            {
                Target = target.Security.ToString(),
                Universe = new
                {
                    TotalCount = universeTruncated ? null : (int?)securities.Length,
                    ScannedCount = securities.Length,
                    Truncated = universeTruncated,
                    MatchedCount = rankedItems.Length,
                    MissingObservationCount = missingObservationCount
                },
                Collection = collection,
                Results = rows
            },
            metadata);
    }

    /// <summary>
    /// Holds a candidate's snapshot with its similarity score for sorting and building rows.
    /// </summary>
    private sealed record SimilarPatternItem(MarketSecuritySnapshot Info, double Similarity);
}

/*
 * Searches for securities by keyword through a chain of lookups and returns each hit as a resolved
 * match with security and scope ids. ExecuteAsync first queries the quote provider with each query
 * variant in turn and ranks the first non-empty response. If no ranked item equals the trimmed
 * keyword and the keyword is a six-digit code starting with "92" or one to five uppercase ASCII
 * letters, it searches the stock catalog and puts exact hits ahead of the provider items.
 * Otherwise it uses the ranked provider items, or an all-market catalog search when the provider
 * returned nothing. Every candidate then goes through CreateSearchMatchesAsync, which keeps only
 * those the resolver maps unambiguously.
 */
using System.Text;
using GalvaRia.Capabilities.Security;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;

namespace GalvaRia.Capabilities.Market;

/// <summary>按品种名或合约代码搜索证券、期货、期权、债券和外汇候选。</summary>
public sealed class SearchSecurityCapability(
    IQuoteDataCore quoteDataCore,
    IMarketUniversePort marketUniversePort,
    ISecurityResolverPort securityResolverPort) :
    ClientCapabilityBase<SearchSecurityCapabilityRequest>
{
    /// <summary>
    /// Row cap for every catalog universe lookup; ranking and the MaxCount trim happen only after
    /// this cap.
    /// </summary>
    private const int SecurityCatalogLimit = 500;
    private readonly IQuoteDataCore _quoteDataCore = quoteDataCore;
    private readonly IMarketUniversePort _marketUniversePort = marketUniversePort;
    private readonly ISecurityResolverPort _securityResolverPort = securityResolverPort;

    /// <inheritdoc/>
    public override CapabilityDescriptor Descriptor { get; } = new(
        "security_search",
        "搜索合约",
        "security",
        CapabilityRisk.ReadOnly,
        false,
        "按品种名、合约代码前缀或完整代码搜索证券、期货、期权、债券和外汇候选，用于把自然语言目标解析成明确 code/market；返回候选而非自动切换当前合约，不用于实时行情、排行或自选修改。",
        [
            "搜索 IF 主力",
            "查找 PVC 主力对应的合约代码",
            "搜索美元指数",
            "搜索国债现券"
        ],
        "{\"type\":\"object\",\"properties\":{\"matches\":{\"type\":\"array\",\"items\":{\"type\":\"object\",\"properties\":{\"code\":{\"type\":\"string\",\"description\":\"GalvaRia 内部路由代码，可能是同花顺专属代码\"},\"name\":{\"type\":\"string\"},\"market\":{\"type\":\"string\",\"description\":\"GalvaRia 内部市场代码\"},\"securityId\":{\"type\":\"string\"},\"scopeId\":{\"type\":\"string\"},\"displayCode\":{\"type\":[\"string\",\"null\"]},\"tradeCode\":{\"type\":[\"string\",\"null\"]}}}}}}",
        false,
        CapabilityExposureKind.AtomicTool,
        new EvidenceCapabilityDescriptor(
            ["security_search"],
            ["aggregated"],
            ["partial", "no_match"],
            ["CN", "GLOBAL"],
            ["security", "fund", "index", "future", "option", "bond", "forex"]),
        CapabilityDataSensitivity.Public);

    /// <inheritdoc/>
    public override async Task<CapabilityResult> ExecuteAsync(
        SearchSecurityCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace keyword fails here, before any provider call.
        if (string.IsNullOrWhiteSpace(request.Keyword))
        {
            return CapabilityResult.Fail("security_keyword_required", "搜索关键词不能为空");
        }

        // rankedItems stays null when no variant returns data. providerResponded lets the final
        // empty case split in two: no response at all gives a failure, while a response with no
        // data gives a successful no_match result.
        IReadOnlyList<ICodeListItem> rankedItems = null;
        var providerResponded = false;
        // Variants are tried in order and the first one with non-empty data wins; later variants
        // are not queried.
        foreach (var queryVariant in SecuritySearchRanker.ExpandQueryVariants(request.Keyword))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var response = await _quoteDataCore.RequestQuerySecuritiesV2(queryVariant).ConfigureAwait(false);
            // The flag is OR-ed, so a single non-null response counts as answered even if its data
            // is empty.
            providerResponded |= response is not null;
            if (response?.Data is null || response.Data.Count == 0)
            {
                continue;
            }

            rankedItems = SecuritySearchRanker.Rank(response.Data, queryVariant);
            break;
        }
        // The trimmed keyword is used for the exact-code checks and format tests below, while the
        // variants were built from the untrimmed keyword.
        var keyword = request.Keyword.Trim();
        // The repair path runs when the provider gave nothing or none of its ranked items equals
        // the keyword by code or display code.
        if (rankedItems is null || !rankedItems.Any(item => IsExactCode(keyword, item.CodeStr, item.CodeDisplay)))
        {
            // HQ/X 资料搜索是交易所代码的权威解析器。松散拉丁猜测会把“华夏...”
            // 之类的品牌词错判为合约，所以只有纯数字或交易所合约格式才允许补搜。
            if ((keyword.Length == 6 && keyword.StartsWith("92", StringComparison.Ordinal) &&
                 keyword.All(char.IsAsciiDigit)) ||
                ((keyword.Length is >= 1 and <= 5) &&
                 keyword.All(char.IsAsciiLetterUpper)))
            {
                // Only exact catalog hits are kept: for keyword "IF", an item coded "if" stays,
                // but "IF2406" is dropped.
                var canonicalMatches = (await _marketUniversePort
                    .ResolveUniverseAsync("stock", SecurityCatalogLimit, keyword, null, cancellationToken: cancellationToken)
                    .ConfigureAwait(false))
                    .Where(item => IsExactCode(keyword, item.Security.Code.ToString(), item.DisplayCode))
                    .Select(item => new SearchCandidate(item.Security.Code.ToString(), item.Name, item.Security.Market.ToString(),
                        item.DisplayCode, item.TradeCode));
                // Catalog hits come first, then provider items in rank order. Take caps the
                // combined list at MaxCount (at least 1) before resolution, so resolver rejections
                // can leave fewer matches.
                var legacyMatches = (rankedItems ?? [])
                    .Select(item => new SearchCandidate(item.CodeStr, item.Name, item.MarketStr, item.CodeDisplay, null));
                var repaired = await CreateSearchMatchesAsync(canonicalMatches.Concat(legacyMatches).Take(Math.Max(1, request.MaxCount)), cancellationToken).ConfigureAwait(false);
                // If nothing survives resolution, control falls through to the normal path below.
                if (repaired.Length > 0)
                {
                    return CreateEvidenceResult(repaired);
                }
            }
        }
        // 上游 HQ/X 可以对粗词 PVC/CU 返回 500 个同质合约，把官方需要的
        // 具体月份挤出去。排序后只转换最相关的一屏。
        SearchSecurityMatch[] localMatches;
        if (rankedItems is { Count: > 0 })
        {
            // A MaxCount of zero or less is raised to 1, so at most one candidate is resolved in
            // that case.
            var maxCount = Math.Max(1, request.MaxCount);
            localMatches = await CreateSearchMatchesAsync(
                rankedItems.Take(maxCount).Select(item => new SearchCandidate(
                    item.CodeStr, item.Name, item.MarketStr, item.CodeDisplay, null)),
                cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // Starts empty so that, if every variant finds no catalog rows, localMatches ends
            // empty and the no-match handling applies.
            IReadOnlyList<MarketSecuritySnapshot> canonicalRanked = [];
            foreach (var queryVariant in SecuritySearchRanker.ExpandQueryVariants(request.Keyword))
            {
                cancellationToken.ThrowIfCancellationRequested();
                canonicalRanked = await _marketUniversePort
                    .ResolveUniverseAsync("all", SecurityCatalogLimit, queryVariant, null, cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
                if (canonicalRanked.Count > 0)
                {
                    // Ranking is applied only to the rows of the first variant that found any.
                    canonicalRanked = SecuritySearchRanker.RankCatalogContracts(canonicalRanked, queryVariant);
                    break;
                }
            }

            var maxLocalCount = Math.Max(1, request.MaxCount);
            localMatches = await CreateSearchMatchesAsync(
                canonicalRanked.Take(maxLocalCount).Select(item => new SearchCandidate(
                    item.Security.Code.ToString(), item.Name, item.Security.Market.ToString(), item.DisplayCode, item.TradeCode)),
                cancellationToken).ConfigureAwait(false);
        }

        // This is also reached when candidates existed but the resolver rejected all of them.
        if (localMatches.Length == 0)
        {
            if (!providerResponded)
            {
                return CapabilityResult.Fail("security_search_unavailable", "证券搜索 Provider 未返回可判定结果");
            }
            // The empty result is still Ok, declaring no_match coverage with zero returned and
            // total counts.
            var coverageObservedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            return CapabilityResult.Ok("未找到匹配合约", new SearchSecurityCapabilityResult([]), new CapabilityContextMetadata
            {
                ResultClass = "ephemeral_evidence",
                StateKind = "security.search",
                ObservedAtMs = coverageObservedAtMs,
                Source = "origin_query",
                Freshness = "unknown",
                Coverage = "no_match",
                ReturnedCount = 0,
                TotalCount = 0,
                SourceId = "galvaria.coverage",
                ProvenanceKind = "coverage_declaration"
            });
        }

        return CreateEvidenceResult(localMatches);
    }

    /// <summary>
    /// Compares ignoring case against both code and display code; a null display code never
    /// matches.
    /// </summary>
    private static bool IsExactCode(string keyword, string code, string displayCode) =>
        string.Equals(keyword, code, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(keyword, displayCode, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The summary text joins each match as code, space, name, separated by " | ": two matches give
    /// "c1 n1 | c2 n2". Coverage is always "partial" and TotalCount is left unset.
    /// </summary>
    private static CapabilityResult CreateEvidenceResult(SearchSecurityMatch[] matches)
    {
        var text = new StringBuilder();
        foreach (var match in matches)
        {
            if (text.Length > 0)
            {
                text.Append(" | ");
            }
            text.Append(match.Code);
            text.Append(' ');
            text.Append(match.Name);
        }
        var observedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return CapabilityResult.Ok(text.ToString(), new SearchSecurityCapabilityResult(matches), new CapabilityContextMetadata
        {
            ResultClass = "ephemeral_evidence",
            StateKind = "security.search",
            ObservedAtMs = observedAtMs,
            Source = "origin_query",
            Freshness = "unknown",
            Coverage = "partial",
            ReturnedCount = (ulong)matches.Length,
            SourceId = "galvaria.security-resolver",
            ProvenanceKind = "canonical_security_resolver"
        });
    }

    /// <summary>
    /// Candidates are resolved one at a time in input order, so the output keeps the ranking order
    /// of the candidates that survive.
    /// </summary>
    private async Task<SearchSecurityMatch[]> CreateSearchMatchesAsync(
        IEnumerable<SearchCandidate> candidates,
        CancellationToken cancellationToken)
    {
        var matches = new List<SearchSecurityMatch>();
        foreach (var candidate in candidates)
        {
            var resolved = await _securityResolverPort.ResolveAsync(new SecurityResolveRequest(
                Keyword: null,
                Code: candidate.Code,
                Market: candidate.Market) { RequireUnambiguousMatch = true }, cancellationToken).ConfigureAwait(false);
            // A candidate is skipped unless the resolver succeeds with both a canonical id and a
            // scope id, so every returned match carries both.
            if (!resolved.Success || resolved.CanonicalSecurityId is null || resolved.ScopeId is null)
            {
                continue;
            }
            // The alias lookup uses the resolved code and market, which may differ from the
            // candidate's. Catalog values are preferred, with the candidate's name and codes as
            // fallback.
            var catalogSnapshot = await _marketUniversePort.ResolveSecurityAliasAsync(
                resolved.Security.Code.ToString(), resolved.Security.Market.ToString(), cancellationToken).ConfigureAwait(false);
            matches.Add(new SearchSecurityMatch(
                resolved.Security.Code.ToString(),
                catalogSnapshot?.Name ?? candidate.Name,
                resolved.Security.Market.ToString(),
                resolved.CanonicalSecurityId,
                resolved.ScopeId,
                FirstNonEmpty(catalogSnapshot?.DisplayCode, candidate.DisplayCode),
                FirstNonEmpty(catalogSnapshot?.TradeCode, candidate.TradeCode)));
        }

        return matches.ToArray();
    }

    /// <summary>
    /// One shape for both provider rows and catalog rows; provider rows always carry a null
    /// TradeCode.
    /// </summary>
    private sealed record SearchCandidate(string Code, string Name, string Market, string DisplayCode, string TradeCode);

    /// <summary>
    /// Returns first unless it is null or whitespace, then second under the same test, otherwise
    /// null: ("", " ") gives null and (" ", "A1") gives "A1".
    /// </summary>
    private static string FirstNonEmpty(string first, string second) =>
        string.IsNullOrWhiteSpace(first) ? (string.IsNullOrWhiteSpace(second) ? null : second) : first;
}

/*
 * Turns a security resolve request into a canonical security identity or a coded failure.
 * ResolveAsync picks one path: an explicit code plus market goes straight to market alias
 * resolution; otherwise a query text is checked in turn for embedded codes, main-contract keywords
 * and main-continuous-contract keywords, and is then resolved either strictly or by best search
 * hit. Each path queries the quote data core search and the market universe catalog in its own
 * order, usually across query variants from SecuritySearchRanker. Every path that finds a
 * candidate ends in CreateResolvedResultAsync, which fixes the instrument type and builds the
 * security id. The class holds no state beyond its four injected ports.
 */
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Quote;

namespace GalvaRia.Capabilities.Security;

public sealed class SecurityResolverPort : ISecurityResolverPort
{
    /// <summary>
    /// Size argument passed to every ResolveUniverseAsync call in this class.
    /// </summary>
    private const int SecurityCatalogLimit = 500;
    private readonly IQuoteDataCore _quoteDataCore;
    private readonly IAIWorkspaceHost _workspaceHost;
    private readonly IMainContractResolverPort _mainContractResolverPort;
    private readonly IMarketUniversePort _marketUniversePort;

    public SecurityResolverPort(IQuoteDataCore quoteDataCore, IAIWorkspaceHost workspaceHost, IMainContractResolverPort mainContractResolverPort, IMarketUniversePort marketUniversePort)
    {
        _quoteDataCore = quoteDataCore;
        _workspaceHost = workspaceHost;
        _mainContractResolverPort = mainContractResolverPort;
        _marketUniversePort = marketUniversePort;
    }

    public async Task<SecurityResolveResult> ResolveAsync(SecurityResolveRequest request, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // With both code and market present, all search is skipped. The market is trimmed but the
        // code is passed as given. Alias lookup always yields a security here, and it must still
        // pass CreateResolvedResultAsync.
        if (!string.IsNullOrWhiteSpace(request.Code) && !string.IsNullOrWhiteSpace(request.Market))
        {
            string market = request.Market!.Trim();
            GalvaRia.Model.Security security = await ResolveExplicitSecurityAliasAsync(request.Code!, market, cancellationToken).ConfigureAwait(false);
            return await CreateResolvedResultAsync(security, cancellationToken).ConfigureAwait(false);
        }

        // Precedence is keyword, then code, then the workspace's current security when the request
        // allows it.
        string query = ResolveQueryText(request);
        if (string.IsNullOrWhiteSpace(query))
        {
            return SecurityResolveResult.Fail("security_not_found", "没有可解析的合约输入");
        }

        // Two or more codes found in the text are rejected before any lookup is made.
        string[] embeddedCodes = SecuritySearchRanker.ExtractEmbeddedSecurityCodes(query).ToArray();
        if (embeddedCodes.Length > 1)
        {
            return SecurityResolveResult.Fail("security_ambiguous", "包含多个证券代码，请明确一个标的");
        }

        // A single code counts as embedded only when the trimmed query is longer than that code. A
        // query that is exactly the code falls through to the keyword checks and general search.
        if (embeddedCodes.Length == 1 && query.Trim() != embeddedCodes[0])
        {
            return await ResolveEmbeddedCodeAsync(embeddedCodes[0], cancellationToken).ConfigureAwait(false);
        }

        // Main-contract keywords are tested before main-continuous ones, so a query matching both
        // takes the main-contract path.
        if (SecuritySearchRanker.TryExtractMainContractProductKeyword(query, out string? productKeyword))
        {
            return await ResolveMainContractAsync(query, productKeyword, cancellationToken).ConfigureAwait(false);
        }

        if (SecuritySearchRanker.TryExtractMainContinuousContractProductKeyword(query, out productKeyword))
        {
            return await ResolveMainContinuousContractAsync(query, productKeyword, cancellationToken).ConfigureAwait(false);
        }

        // The strict path fails whenever more than one candidate survives. The search path returns
        // the first ranked hit.
        return request.RequireUnambiguousMatch
            ? await ResolveUnambiguousAsync(query, cancellationToken).ConfigureAwait(false)
            : await ResolveBySearchAsync(query, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps only quote search items whose code equals the given code case-insensitively,
    /// de-duplicated by security. Exactly one match resolves. None gives security_not_found, and
    /// the same code in two markets gives security_ambiguous.
    /// </summary>
    private async Task<SecurityResolveResult> ResolveEmbeddedCodeAsync(string code, CancellationToken cancellationToken)
    {
        var response = await _quoteDataCore.RequestQuerySecuritiesV2(code).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        GalvaRia.Model.Security[] matches = (response?.Data ?? new System.Collections.Generic.List<GalvaRia.Interface.QuoteResponse.ICodeListItem>())
            .Where(item => string.Equals(item.CodeStr, code, StringComparison.OrdinalIgnoreCase))
            .Select(item => new GalvaRia.Model.Security(item.MarketStr, item.CodeStr))
            .Distinct()
            .ToArray();

        if (matches.Length == 0)
        {
            // Used only when the quote search had no exact match. Unlike the first pass, this code
            // comparison is ordinal and case-sensitive.
            matches = (await _marketUniversePort
                    .ResolveUniverseAsync("all", SecurityCatalogLimit, code, null, cancellationToken).ConfigureAwait(false))
                .Where(item => item.Security.Code.ToString() == code)
                .Select(item => item.Security)
                .Distinct()
                .ToArray();
        }

        return matches.Length != 1
            ? SecurityResolveResult.Fail(matches.Length == 0 ? "security_not_found" : "security_ambiguous", matches.Length == 0 ? "没有找到代码完全匹配的标的" : "代码匹配多个市场，请明确 market 与 code")
            : await CreateResolvedResultAsync(matches[0], cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// SH, SSE and XSHG (any case) expand to a fixed ordered list of candidate markets, and SZ,
    /// SZSE and XSHE to another. Any other market is tried as given. The first alias the catalog
    /// returns wins. With no alias, the result is built from the first candidate market, so "sh"
    /// plus a code becomes that code under "USHA".
    /// </summary>
    private async Task<GalvaRia.Model.Security> ResolveExplicitSecurityAliasAsync(string code, string market, CancellationToken cancellationToken)
    {
        string[] markets = market.ToUpperInvariant() switch
        {
            "SH" or "SSE" or "XSHG" => ["USHA", "USHJ", "USHI", "USHB", "USHT", "USHC", "USHD"],
            "SZ" or "SZSE" or "XSHE" => ["USZA", "USZJ", "USZI", "USZB", "USZC", "USZP", "USZD"],
            _ => [market]
        };
        // The try wraps the whole loop, so an exception on one candidate market ends the search
        // and falls through to the default. Cancellation is rethrown so it is never swallowed.
        try
        {
            foreach (string candidateMarket in markets)
            {
                MarketSecuritySnapshot? alias = await _marketUniversePort.ResolveSecurityAliasAsync(code, candidateMarket, cancellationToken).ConfigureAwait(false);
                if (alias is not null)
                {
                    return alias.Security;
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // 目录解析只用于把 SH 规范化为上交所标准代码；失败时交给调用方的合约详情/主力合约查询给出明确错误。
        }

        return new GalvaRia.Model.Security(markets[0], code);
    }

    /// <summary>
    /// Runs two passes. First, each query variant is tried against the "main" catalog, which must
    /// yield a unique contract. Only if no variant does is the quote search used: ranked candidates
    /// are tried in order, and the first one with a valid main contract wins.
    /// </summary>
    private async Task<SecurityResolveResult> ResolveMainContractAsync(string query, string productKeyword, CancellationToken cancellationToken)
    {
        IReadOnlyList<string> queryVariants = SecuritySearchRanker.ExpandQueryVariants(query);
        foreach (string queryVariant in queryVariants)
        {
            GalvaRia.Model.Security? catalogMainContract = await ResolveFromCatalogAsync("main", queryVariant, cancellationToken).ConfigureAwait(false);
            if (catalogMainContract is not null)
            {
                return await CreateResolvedResultAsync(catalogMainContract, cancellationToken).ConfigureAwait(false);
            }
        }

        foreach (string queryVariant in queryVariants)
        {
            var response = await _quoteDataCore.RequestQuerySecuritiesV2(queryVariant).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (response?.Data is null)
            {
                continue;
            }

            foreach (var candidate in SecuritySearchRanker.Rank(response.Data, queryVariant))
            {
                // Normalizes exchange-style markets through the alias table before asking for the
                // main contract, so the resolver sees catalog market codes.
                GalvaRia.Model.Security explicitSecurity = await ResolveExplicitSecurityAliasAsync(candidate.CodeStr, candidate.MarketStr, cancellationToken).ConfigureAwait(false);
                GalvaRia.Model.Security? mainContract = await _mainContractResolverPort.ResolveMainSecurityAsync(explicitSecurity, cancellationToken).ConfigureAwait(false);
                if (mainContract != null && !GalvaRia.Model.Security.IsNullOrBad(mainContract))
                {
                    return await CreateResolvedResultAsync(mainContract, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        return SecurityResolveResult.Fail("main_contract_not_found", $"没有找到 {productKeyword} 对应的主力合约");
    }

    /// <summary>
    /// The order is the reverse of the main-contract path: quote search first, then the "all"
    /// catalog. In both passes only a futures-market item with a main-continuous code counts.
    /// </summary>
    private async Task<SecurityResolveResult> ResolveMainContinuousContractAsync(string query, string productKeyword, CancellationToken cancellationToken)
    {
        IReadOnlyList<string> queryVariants = SecuritySearchRanker.ExpandQueryVariants(query);
        foreach (string queryVariant in queryVariants)
        {
            var response = await _quoteDataCore.RequestQuerySecuritiesV2(queryVariant).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            var catalogMatch = response?.Data is null
                ? null
                : SecuritySearchRanker.Rank(response.Data, queryVariant)
                    .FirstOrDefault(item => SecuritySearchRanker.IsFuturesMarket(item.MarketStr) && SecuritySearchRanker.IsMainContinuousContract(item.CodeStr));
            if (catalogMatch is not null)
            {
                GalvaRia.Model.Security security = await ResolveExplicitSecurityAliasAsync(catalogMatch.CodeStr, catalogMatch.MarketStr, cancellationToken).ConfigureAwait(false);
                return await CreateResolvedResultAsync(security, cancellationToken).ConfigureAwait(false);
            }
        }

        foreach (string queryVariant in queryVariants)
        {
            MarketSecuritySnapshot? snapshot = (await _marketUniversePort
                    .ResolveUniverseAsync("all", SecurityCatalogLimit, queryVariant, null, cancellationToken).ConfigureAwait(false))
                .FirstOrDefault(item => SecuritySearchRanker.IsFuturesMarket(item.Security.Market.ToString()) && SecuritySearchRanker.IsMainContinuousContract(item.Security.Code.ToString()));
            if (snapshot is not null)
            {
                // The catalog snapshot's security is used directly, without alias normalization.
                return await CreateResolvedResultAsync(snapshot.Security, cancellationToken).ConfigureAwait(false);
            }
        }

        return SecurityResolveResult.Fail("main_continuous_contract_not_found", $"没有找到 {productKeyword} 对应的主连合约");
    }

    /// <summary>
    /// Variants are processed in order. The first variant producing any exact-code or name match
    /// returns, whether that result resolves or is ambiguous. Exact matches compare the code or
    /// display code case-insensitively against the variant.
    /// </summary>
    private async Task<SecurityResolveResult> ResolveUnambiguousAsync(string query, CancellationToken cancellationToken)
    {
        foreach (string variant in SecuritySearchRanker.ExpandQueryVariants(query))
        {
            var response = await _quoteDataCore.RequestQuerySecuritiesV2(variant).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            var candidates = (response?.Data ?? new System.Collections.Generic.List<GalvaRia.Interface.QuoteResponse.ICodeListItem>())
                .Select(item => (Security: new GalvaRia.Model.Security(item.MarketStr, item.CodeStr), DisplayCode: item.CodeDisplay, Name: item.Name))
                .Where(item => !GalvaRia.Model.Security.IsNullOrBad(item.Security))
                .ToList();
            // A local function re-reads candidates each call, so it sees items appended by the
            // catalog lookups below.
            GalvaRia.Model.Security[] FindExactMatches() => candidates.Where(item => string.Equals(item.Security.Code.ToString(), variant, StringComparison.OrdinalIgnoreCase) || string.Equals(item.DisplayCode, variant, StringComparison.OrdinalIgnoreCase)).Select(item => item.Security).Distinct().ToArray();
            GalvaRia.Model.Security[] exactMatches = FindExactMatches();
            // The stock catalog is consulted only for one to five ASCII letters, or six ASCII
            // digits starting with "92". For example, "abcd" qualifies and is upper-cased for the
            // lookup, while "AB1" does not.
            if (exactMatches.Length == 0 && ((variant.Length is >= 1 and <= 5 && variant.All(char.IsAsciiLetter))
                || (variant.Length == 6 && variant.StartsWith("92", StringComparison.Ordinal) && variant.All(char.IsAsciiDigit))))
            {
                var stockCandidates = await _marketUniversePort
                    .ResolveUniverseAsync("stock", SecurityCatalogLimit, variant.ToUpperInvariant(), null, cancellationToken).ConfigureAwait(false);
                // Catalog items are appended without the IsNullOrBad filter applied to quote
                // search items.
                candidates.AddRange(stockCandidates.Select(item => (item.Security, item.DisplayCode, item.Name)));
                exactMatches = FindExactMatches();
            }
            if (exactMatches.Length != 0)
            {
                return await ResolveUniqueMatchAsync(query, exactMatches, cancellationToken).ConfigureAwait(false);
            }

            // The "all" catalog is queried with the variant as given, not upper-cased.
            var catalogMatches = await _marketUniversePort.ResolveUniverseAsync("all", SecurityCatalogLimit, variant, null, cancellationToken).ConfigureAwait(false);
            candidates.AddRange(catalogMatches.Select(item => (item.Security, item.DisplayCode, item.Name)));
            exactMatches = FindExactMatches();
            if (exactMatches.Length != 0)
            {
                return await ResolveUniqueMatchAsync(query, exactMatches, cancellationToken).ConfigureAwait(false);
            }

            // Name prefix matches come last. Exact names sort first, but since more than one match
            // fails as ambiguous, the ordering only changes which candidates the ambiguity message
            // lists.
            GalvaRia.Model.Security[] nameMatches = candidates
                .Where(item => item.Name?.StartsWith(variant, StringComparison.OrdinalIgnoreCase) == true)
                .OrderByDescending(item => string.Equals(item.Name, variant, StringComparison.OrdinalIgnoreCase))
                .Select(item => item.Security)
                .Distinct()
                .ToArray();
            if (nameMatches.Length != 0)
            {
                // When every name match is a futures security and the variant is variety-level, a
                // unique main contract from the catalog is preferred. If there is none, the
                // unique-match check decides.
                bool shouldPreferMainContract = nameMatches.All(item => SecuritySearchRanker.IsFuturesMarket(item.Market.ToString()))
                    && SecuritySearchRanker.IsVarietyLevelQuery(variant);
                GalvaRia.Model.Security? mainContract = shouldPreferMainContract
                    ? await ResolveFromCatalogAsync("main", variant, cancellationToken).ConfigureAwait(false)
                    : null;
                return mainContract is not null
                    ? await CreateResolvedResultAsync(mainContract, cancellationToken).ConfigureAwait(false)
                    : await ResolveUniqueMatchAsync(query, nameMatches, cancellationToken).ConfigureAwait(false);
            }
        }

        // Reached only when no variant produced any exact or name match.
        return SecurityResolveResult.Fail("security_not_found", $"未找到“{query}”的明确标的，请使用代码和市场。");
    }

    /// <summary>
    /// Callers pass only non-empty lists; an empty list would fail at candidates[0]. With seven
    /// candidates, the message lists the first five as code/market joined by "、".
    /// </summary>
    private async Task<SecurityResolveResult> ResolveUniqueMatchAsync(
        string query,
        System.Collections.Generic.IReadOnlyList<GalvaRia.Model.Security> candidates,
        CancellationToken cancellationToken)
    {
        if (candidates.Count > 1)
        {
            string candidateText = string.Join("、", candidates.Take(5).Select(item => $"{item.Code}/{item.Market}"));
            return SecurityResolveResult.Fail("security_ambiguous", $"“{query}”匹配多个标的，请指定代码和市场。候选 {candidateText}");
        }

        GalvaRia.Model.Security candidate = candidates[0];
        // A sole candidate is re-normalized through the alias table before the identity is built.
        GalvaRia.Model.Security explicitSecurity = await ResolveExplicitSecurityAliasAsync(candidate.Code.ToString(), candidate.Market.ToString(), cancellationToken).ConfigureAwait(false);
        return await CreateResolvedResultAsync(explicitSecurity, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs three phases. A variety-level query first tries a unique main contract from the "main"
    /// catalog. Next, quote search takes the top ranked hit of the first variant with any results.
    /// Last, a unique contract from the "all" catalog is tried.
    /// </summary>
    private async Task<SecurityResolveResult> ResolveBySearchAsync(string query, CancellationToken cancellationToken)
    {
        bool preferMainContract = SecuritySearchRanker.IsVarietyLevelQuery(query);
        IReadOnlyList<string> queryVariants = SecuritySearchRanker.ExpandQueryVariants(query);

        if (preferMainContract)
        {
            // “沪银/黄金/螺纹钢”这类自然语言：品类本身就是用户要的对象，答案是它的主力合约。
            foreach (string queryVariant in queryVariants)
            {
                GalvaRia.Model.Security? mainContract = await ResolveFromCatalogAsync("main", queryVariant, cancellationToken).ConfigureAwait(false);
                if (mainContract is not null)
                {
                    return await CreateResolvedResultAsync(mainContract, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        // Returns on the first variant whose quote search yields a ranked hit, so later variants
        // are never tried once one hits.
        foreach (string queryVariant in queryVariants)
        {
            var response = await _quoteDataCore.RequestQuerySecuritiesV2(queryVariant).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            var catalogMatch = response?.Data is null ? null : SecuritySearchRanker.Rank(response.Data, queryVariant).FirstOrDefault();
            if (catalogMatch is not null)
            {
                GalvaRia.Model.Security hit = await ResolveExplicitSecurityAliasAsync(catalogMatch.CodeStr, catalogMatch.MarketStr, cancellationToken).ConfigureAwait(false);
                // For variety-level queries, the hit's main contract replaces the hit when the
                // resolver returns a valid one. Otherwise the hit itself is returned.
                if (preferMainContract)
                {
                    GalvaRia.Model.Security? mainContract = await _mainContractResolverPort.ResolveMainSecurityAsync(hit, cancellationToken).ConfigureAwait(false);
                    if (mainContract != null && !GalvaRia.Model.Security.IsNullOrBad(mainContract))
                    {
                        return await CreateResolvedResultAsync(mainContract, cancellationToken).ConfigureAwait(false);
                    }
                }

                return await CreateResolvedResultAsync(hit, cancellationToken).ConfigureAwait(false);
            }
        }

        // Reached only when quote search gave no ranked hit for any variant.
        foreach (string queryVariant in queryVariants)
        {
            GalvaRia.Model.Security? catalogMatch = await ResolveFromCatalogAsync("all", queryVariant, cancellationToken).ConfigureAwait(false);
            if (catalogMatch is not null)
            {
                return await CreateResolvedResultAsync(catalogMatch, cancellationToken).ConfigureAwait(false);
            }
        }
        return SecurityResolveResult.Fail("security_not_found", "没有找到匹配的合约");
    }

    /// <summary>
    /// The catalog is queried with no market filter. Null comes back when
    /// ResolveUniqueCatalogContract finds no single contract for the query.
    /// </summary>
    private async Task<GalvaRia.Model.Security?> ResolveFromCatalogAsync(string universe, string query, CancellationToken cancellationToken)
    {
        return SecuritySearchRanker.ResolveUniqueCatalogContract(
                await _marketUniversePort.ResolveUniverseAsync(universe, SecurityCatalogLimit, query, null, cancellationToken).ConfigureAwait(false),
                query)?.Security;
    }

    private string ResolveQueryText(SecurityResolveRequest request)
    {
        if (!string.IsNullOrWhiteSpace(request.Keyword))
        {
            // The keyword is returned untrimmed. Trimming is left to the comparisons in
            // ResolveAsync and the ranker.
            return request.Keyword;
        }

        if (!string.IsNullOrWhiteSpace(request.Code))
        {
            return request.Code;
        }

        // An empty result makes ResolveAsync fail with security_not_found.
        return request.AllowCurrentSecurityFallback
            ? _workspaceHost.CurrentSecurity?.Code ?? string.Empty
            : string.Empty;
    }

    /// <summary>
    /// A market whose instrument type is known short-circuits with no catalog lookup. Otherwise the
    /// catalog must list the exact code and market, compared case-insensitively, and its product
    /// class decides the type.
    /// </summary>
    private async Task<SecurityResolveResult> CreateResolvedResultAsync(GalvaRia.Model.Security security, CancellationToken cancellationToken)
    {
        string market = security.Market.ToString();
        string code = security.Code.ToString();
        if (TryResolveInstrumentTypeFromMarket(market, out string instrumentType))
        {
            return CreateCanonicalResult(security, instrumentType);
        }

        // The catalog search passes the market as a filter, so candidates from other markets do
        // not crowd the limit.
        var catalog = await _marketUniversePort
            .ResolveUniverseAsync("all", SecurityCatalogLimit, code, market, cancellationToken).ConfigureAwait(false);
        MarketSecuritySnapshot? catalogMatch = catalog.FirstOrDefault(candidate =>
            string.Equals(candidate.Security.Code.ToString(), code, StringComparison.OrdinalIgnoreCase)
            && string.Equals(candidate.Security.Market.ToString(), market, StringComparison.OrdinalIgnoreCase));
        if (catalogMatch is null)
        {
            // quote 目录经常预览候选证券列表；它未列出的抽象合法市场不能因此变成明确的 common。
            // 没有目录身份时必须拒绝规范化，而不是返回一个会被缓存/执行/结果都信以为真的假身份。
            return SecurityResolveResult.Fail("security_not_found", "未能确认指定市场和代码的标的身份；请使用标的解析结果中的 code、market，或只提供 keyword 重新解析。");
        }

        // Only a catalog-confirmed security reaches this point, so an explicit market and code the
        // catalog does not list never get a "security" type by default.
        string instrumentTypeFromCatalog = ResolveCatalogInstrumentType(catalogMatch.ProductClass);
        return CreateCanonicalResult(security, instrumentTypeFromCatalog);
    }

    /// <summary>
    /// A null id from CapabilitySecurityIds means the market, type and code could not form an
    /// identity. That case gets its own failure code, distinct from not-found.
    /// </summary>
    private static SecurityResolveResult CreateCanonicalResult(GalvaRia.Model.Security security, string instrumentType)
    {
        string market = security.Market.ToString();
        string code = security.Code.ToString();
        string? securityId = CapabilitySecurityIds.FromResolved(market, instrumentType, code);
        return securityId == null
            ? SecurityResolveResult.Fail("security_identity_unavailable", "已找到标的，但无法构造规范证券身份")
            : SecurityResolveResult.Ok(security, securityId);
    }

    /// <summary>
    /// Wraps CapabilityMarketInstrumentTypes.TryResolve, resetting the out value to "security" when
    /// the market is not known.
    /// </summary>
    private static bool TryResolveInstrumentTypeFromMarket(string market, out string instrumentType)
    {
        if (CapabilityMarketInstrumentTypes.TryResolve(market, out instrumentType))
        {
            return true;
        }

        instrumentType = "security";
        return false;
    }

    /// <summary>
    /// Matching is trimmed and case-insensitive: " Futures " gives "future" and "StockOption" gives
    /// "option". Null or any unlisted class gives "security".
    /// </summary>
    private static string ResolveCatalogInstrumentType(string productClass)
    {
        return (productClass ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "futures" or "future" => "future",
            "index" => "index",
            "options" or "option" or "stockoption" => "option",
            "bond" => "bond",
            "forex" or "fx" => "forex",
            _ => "security"
        };
    }
}

/*
 * Turns a free-text Studio query into at most five security candidates, each keyed by a
 * "market:code" reference. SearchAsync takes one of three paths. Main-contract or
 * continuous-contract queries, unless the asset hint is "stock", resolve one contract through the
 * resolver port. Text that embeds exactly one six-digit code resolves that one security. Otherwise
 * each expanded query variant goes to the quote data core, and the ranked items are resolved,
 * filtered by asset hint and deduplicated. Both single-security paths read a display name by
 * querying the resolved code and fall back when none is found.
 */
namespace GalvaRia.Capabilities.Studio;

using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using static GalvaRia.Capabilities.Security.SecuritySearchRanker;

/// <summary>
/// 生产 Studio 证券搜索端口
/// </summary>
public sealed class StudioSecuritySearchPort : IStudioSecuritySearchPort
{
    /// <summary>
    /// SearchAsync returns as soon as this many candidates are collected, so later variants are not
    /// queried.
    /// </summary>
    public const int MaximumCandidates = 5;

    private readonly IQuoteDataCore _quoteDataCore;
    private readonly ISecurityResolverPort _securityResolverPort;

    public StudioSecuritySearchPort(IQuoteDataCore quoteDataCore, ISecurityResolverPort securityResolverPort)
    {
        _quoteDataCore = quoteDataCore;
        _securityResolverPort = securityResolverPort;
    }

    public async Task<IReadOnlyList<StudioSecurityCandidate>> SearchAsync(
        StudioSecuritySearchRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A null or blank query returns an empty list before any service call.
        string keyword = request.Query?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(keyword))
            return Array.Empty<StudioSecurityCandidate>();

        // The hint comparison is ordinal and case-sensitive, so only the exact value "stock" stops
        // a main-contract query from taking the resolver path.
        if (!string.Equals(request.AssetHint, "stock", StringComparison.Ordinal) && (
            TryExtractMainContractProductKeyword(keyword, out _) ||
            TryExtractMainContinuousContractProductKeyword(keyword, out _)))
        {
            return await ResolveExplicitMainContractAsync(keyword, cancellationToken).ConfigureAwait(false);
        }

        var embeddedCodes = ExtractEmbeddedSecurityCodes(keyword);
        // Text holding two or more distinct six-digit codes gives an empty result instead of a
        // search.
        if (embeddedCodes.Count > 1)
            return Array.Empty<StudioSecurityCandidate>();

        // A query that is only the six digits, such as "600000", goes to the list search;
        // "浦发600000" goes to embedded resolution instead.
        if (embeddedCodes.Count == 1 &&
            !string.Equals(keyword, embeddedCodes[0], StringComparison.Ordinal))
        {
            return await ResolveEmbeddedSecurityAsync(keyword, embeddedCodes[0], request.AssetHint, cancellationToken)
                .ConfigureAwait(false);
        }

        var candidates = new List<StudioSecurityCandidate>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var queryVariants = ExpandQueryVariants(keyword);

        foreach (string queryVariant in queryVariants)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ICodeListReplyData? reply;
            // A failed request for one variant is skipped so the other variants still run;
            // cancellation is checked again at the top of each pass.
            try
            {
                reply = await _quoteDataCore.RequestQuerySecuritiesV2(queryVariant).ConfigureAwait(false);
            }
            catch
            {
                continue;
            }

            if (reply?.Data is null)
                continue;

            foreach (var item in Rank(reply.Data, queryVariant))
            {
                // Resolution may fall back to the current security. If it fails or returns a bad
                // security, the raw market and code from the list item are used instead.
                var resolved = await _securityResolverPort.ResolveAsync(
                    new SecurityResolveRequest(null, Code: item.CodeStr, Market: item.MarketStr, AllowCurrentSecurityFallback: true),
                    cancellationToken).ConfigureAwait(false);
                var security = resolved.Success && !Security.IsNullOrBad(resolved.Security)
                    ? resolved.Security
                    : new Security(item.MarketStr, item.CodeStr);

                string code = security.Code.ToString();
                string market = security.Market.ToString();
                // The asset class is only ever "futures" or "stock", and a non-blank hint must
                // equal it exactly.
                string assetClass = IsFuturesMarket(market)
                    ? "futures"
                    : "stock";
                if (!string.IsNullOrWhiteSpace(request.AssetHint) && !string.Equals(request.AssetHint, assetClass, StringComparison.Ordinal))
                    continue;

                string canonicalRef = $"{market}:{code}";
                // The seen set removes repeats across all variants, ignoring case, so the same
                // market and code returned for two variants is listed once.
                if (!seen.Add(canonicalRef))
                    continue;

                // The Exact flag is computed against every variant, not only the one that produced
                // this item.
                candidates.Add(new StudioSecurityCandidate(
                    canonicalRef,
                    code,
                    market,
                    item.Name,
                    assetClass,
                    IsExactMatch(queryVariants, item)));

                if (candidates.Count >= MaximumCandidates)
                    return candidates;
            }
        }

        return candidates;
    }

    /// <summary>
    /// Resolves the whole query text rather than the bare code, with current-security fallback
    /// turned off. A failed resolution or a hint that does not match the asset class gives an empty
    /// list. The name falls back to the extracted six-digit code, and the candidate is always
    /// marked exact.
    /// </summary>
    private async Task<IReadOnlyList<StudioSecurityCandidate>> ResolveEmbeddedSecurityAsync(
        string query,
        string code,
        string? assetHint,
        CancellationToken cancellationToken)
    {
        var resolved = await _securityResolverPort.ResolveAsync(
            new SecurityResolveRequest(query, Code: null, Market: null, AllowCurrentSecurityFallback: false),
            cancellationToken).ConfigureAwait(false);
        if (!resolved.Success || Security.IsNullOrBad(resolved.Security))
            return Array.Empty<StudioSecurityCandidate>();

        string canonicalCode = resolved.Security.Code.ToString();
        string canonicalMarket = resolved.Security.Market.ToString();
        string assetClass = IsFuturesMarket(canonicalMarket)
            ? "futures"
            : "stock";
        if (!string.IsNullOrWhiteSpace(assetHint) &&
            !string.Equals(assetHint, assetClass, StringComparison.Ordinal))
        {
            return Array.Empty<StudioSecurityCandidate>();
        }

        string displayName = await ResolveDisplayNameAsync(canonicalCode, canonicalMarket, code, cancellationToken)
            .ConfigureAwait(false);
        return
        [
            new StudioSecurityCandidate(
                $"{canonicalMarket}:{canonicalCode}",
                canonicalCode,
                canonicalMarket,
                displayName,
                assetClass,
                Exact: true)
        ];
    }

    /// <summary>
    /// Picks the first reply item whose code or display code and market match, ignoring case.
    /// Cancellation is rethrown, while any other failure or a blank name returns the fallback.
    /// </summary>
    private async Task<string> ResolveDisplayNameAsync(
        string code,
        string market,
        string fallback,
        CancellationToken cancellationToken)
    {
        try
        {
            var reply = await _quoteDataCore.RequestQuerySecuritiesV2(code).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            var item = reply?.Data?.FirstOrDefault(item =>
                (string.Equals(item.CodeStr, code, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(item.CodeDisplay, code, StringComparison.OrdinalIgnoreCase)) &&
                string.Equals(item.MarketStr, market, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(item?.Name))
                return item.Name;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // 名称查询失败时使用回退值。
        }

        return fallback;
    }

    /// <summary>
    /// Display name starts as the raw query and is replaced by the quote name if one is found. This
    /// lookup sits outside any try block, so an exception from it reaches the caller. The asset
    /// class is fixed to "futures".
    /// </summary>
    private async Task<IReadOnlyList<StudioSecurityCandidate>> ResolveExplicitMainContractAsync(
        string query,
        CancellationToken cancellationToken)
    {
        var resolved = await _securityResolverPort.ResolveAsync(
            new SecurityResolveRequest(query, Code: null, Market: null, AllowCurrentSecurityFallback: false),
            cancellationToken).ConfigureAwait(false);
        if (!resolved.Success || Security.IsNullOrBad(resolved.Security))
            return Array.Empty<StudioSecurityCandidate>();

        string code = resolved.Security.Code.ToString();
        string market = resolved.Security.Market.ToString();
        string displayName = query;
        var reply = await _quoteDataCore.RequestQuerySecuritiesV2(code).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        var item = reply?.Data?.FirstOrDefault(item =>
            (string.Equals(item.CodeStr, code, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(item.CodeDisplay, code, StringComparison.OrdinalIgnoreCase)) &&
            string.Equals(item.MarketStr, market, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(item?.Name))
            displayName = item.Name;

        return
        [
            new StudioSecurityCandidate(
                $"{market}:{code}",
                code,
                market,
                displayName,
                "futures",
                Exact: true)
        ];
    }

    /// <summary>
    /// Returns true if any non-blank variant equals or starts the code or display code, appears
    /// anywhere in the name, or equals the market, all ignoring case. Example: variant "燃油" and
    /// name "燃油2409" give true.
    /// </summary>
    private static bool IsExactMatch(IReadOnlyList<string> queryVariants, ICodeListItem item)
    {
        string code = item.CodeStr?.Trim() ?? string.Empty;
        string displayCode = item.CodeDisplay?.Trim() ?? string.Empty;
        string name = item.Name?.Trim() ?? string.Empty;
        string market = item.MarketStr?.Trim() ?? string.Empty;

        foreach (string variant in queryVariants)
        {
            var criteria = variant.Trim();
            if (criteria.Length == 0)
                continue;

            if (code.Equals(criteria, StringComparison.OrdinalIgnoreCase) ||
                code.StartsWith(criteria, StringComparison.OrdinalIgnoreCase) ||
                displayCode.Equals(criteria, StringComparison.OrdinalIgnoreCase) ||
                displayCode.StartsWith(criteria, StringComparison.OrdinalIgnoreCase) ||
                name.Contains(criteria, StringComparison.OrdinalIgnoreCase) ||
                market.Equals(criteria, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}

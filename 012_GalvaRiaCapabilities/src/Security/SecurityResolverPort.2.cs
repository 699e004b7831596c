/*
 * Turns a loose security request into a concrete market and code pair. An explicit code plus
 * market is returned as is. Otherwise ResolveAsync derives one query string. If that text asks for
 * a main contract, it is resolved through the main-contract port; if not, the top-ranked search
 * hit is returned. Both search paths try each query variant from SecuritySearchRanker in turn, ask
 * the quote core for candidates, rank them, and stop at the first success. Cancellation is checked
 * before any work and after each quote query.
 */
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;

namespace GalvaRia.Capabilities.Security;

public sealed class SecurityResolverPort : ISecurityResolverPort
{
    private readonly IQuoteDataCore _quoteDataCore;
    private readonly IAIWorkspaceHost _workspaceHost;
    private readonly IMainContractResolverPort _mainContractResolverPort;

    public SecurityResolverPort(IQuoteDataCore quoteDataCore, IAIWorkspaceHost workspaceHost, IMainContractResolverPort mainContractResolverPort)
    {
        _quoteDataCore = quoteDataCore;
        _workspaceHost = workspaceHost;
        _mainContractResolverPort = mainContractResolverPort;
    }

    public async Task<SecurityResolveResult> ResolveAsync(SecurityResolveRequest request, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Both fields are required for this shortcut. A code without a market becomes search text,
        // and only when no keyword is given.
        if (!string.IsNullOrWhiteSpace(request.Code) && !string.IsNullOrWhiteSpace(request.Market))
        {
            return SecurityResolveResult.Ok(new Model.Security(request.Market, request.Code));
        }

        string query = ResolveQueryText(request);
        if (string.IsNullOrWhiteSpace(query))
        {
            return SecurityResolveResult.Fail("security_not_found", "没有可解析的合约输入");
        }

        // For example, "X主力" yields product keyword X and goes to main-contract resolution, while
        // "X主力连续" goes to plain search because that suffix is not a resolution suffix.
        if (SecuritySearchRanker.TryExtractMainContractProductKeyword(query, out string productKeyword))
        {
            return await ResolveMainContractAsync(query, productKeyword, cancellationToken).ConfigureAwait(false);
        }

        return await ResolveBySearchAsync(query, cancellationToken).ConfigureAwait(false);
    }

    private async Task<SecurityResolveResult> ResolveMainContractAsync(
        string query,
        string productKeyword,
        CancellationToken cancellationToken)
    {
        // Candidates are passed to the main-contract port in rank order. A lower-ranked hit is
        // consulted only when every better one gave no valid main contract.
        foreach (string variant in SecuritySearchRanker.ExpandQueryVariants(query))
        {
            var securities = await _quoteDataCore.RequestQuerySecuritiesV2(variant).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // A null response or null data skips this variant instead of failing.
            if (securities?.Data != null)
            {
                foreach (var item in SecuritySearchRanker.Rank(securities.Data, variant))
                {
                    var main = await _mainContractResolverPort.ResolveMainSecurityAsync(
                        new Model.Security(item.MarketStr, item.CodeStr),
                        cancellationToken).ConfigureAwait(false);
                    if (main != null && !Model.Security.IsNullOrBad(main))
                    {
                        return SecurityResolveResult.Ok(main);
                    }
                }
            }
        }

        // The extracted product keyword is used only in this failure message.
        return SecurityResolveResult.Fail("main_contract_not_found", $"没有找到 {productKeyword} 对应的主力合约");
    }

    private async Task<SecurityResolveResult> ResolveBySearchAsync(string query, CancellationToken cancellationToken)
    {
        foreach (string variant in SecuritySearchRanker.ExpandQueryVariants(query))
        {
            var securities = await _quoteDataCore.RequestQuerySecuritiesV2(variant).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // Only the top-ranked candidate of each variant is used. An empty ranking moves on to
            // the next variant.
            var item = securities?.Data == null
                ? null
                : SecuritySearchRanker.Rank(securities.Data, variant).FirstOrDefault();
            if (item != null)
            {
                return SecurityResolveResult.Ok(new Model.Security(item.MarketStr, item.CodeStr));
            }
        }

        return SecurityResolveResult.Fail("security_not_found", "没有找到匹配的合约");
    }

    /// <summary>
    /// The query text comes from Keyword first, then Code, then the workspace's current security
    /// code. The workspace code is used only when the request allows fallback. An empty result
    /// makes ResolveAsync fail with security_not_found.
    /// </summary>
    private string ResolveQueryText(SecurityResolveRequest request)
    {
        if (!string.IsNullOrWhiteSpace(request.Keyword))
        {
            return request.Keyword;
        }

        if (!string.IsNullOrWhiteSpace(request.Code))
        {
            return request.Code;
        }

        if (!request.AllowCurrentSecurityFallback)
        {
            return string.Empty;
        }

        // Only the code is taken from the workspace, so the market is found by search.
        return _workspaceHost.CurrentSecurityCode ?? string.Empty;
    }
}

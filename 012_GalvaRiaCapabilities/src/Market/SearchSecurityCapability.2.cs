/*
 * Turns a keyword into a ranked list of candidate contracts. Each query variant from
 * SecuritySearchRanker is sent in turn to the quote data core, and the first one that returns data
 * is ranked. The ranked list is then cut to the requested count and returned in two forms: a text
 * summary and structured matches.
 */
using System.Text;
using GalvaRia.Capabilities.Security;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Quote;

namespace GalvaRia.Capabilities.Market;

public sealed class SearchSecurityCapability : ClientCapabilityBase<SearchSecurityCapabilityRequest>
{
    private readonly IQuoteDataCore _quoteDataCore;

    public SearchSecurityCapability(IQuoteDataCore quoteDataCore)
    {
        _quoteDataCore = quoteDataCore;
    }

    public override CapabilityDescriptor Descriptor { get; } = new(
        "security.search",
        "搜索合约",
        "security",
        CapabilityRisk.ReadOnly,
        false,
        "按品种名、合约代码前缀或完整代码搜索候选合约，用于把自然语言目标解析成明确 code/market；返回候选而非自动切换当前合约，不用于实时行情、排行或自选修改。",
        ["搜索 IF 主力", "查找 PVC 主力对应的合约代码"],
        "{\"type\":\"object\",\"properties\":{\"matches\":{\"type\":\"array\",\"items\":{\"type\":\"object\",\"properties\":{\"code\":{\"type\":\"string\"},\"name\":{\"type\":\"string\"},\"market\":{\"type\":\"string\"}}}}}}"
    );

    public override async Task<CapabilityResult> ExecuteAsync(
        SearchSecurityCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace-only keyword fails before any quote request is sent.
        if (string.IsNullOrWhiteSpace(request.Keyword))
        {
            return CapabilityResult.Fail("security_keyword_required", "搜索关键词不能为空");
        }

        IReadOnlyList<GalvaRia.Interface.QuoteResponse.ICodeListItem>? rankedItems = null;
        // Variants are queried one by one. The first with data wins, and the variants after it are
        // never requested.
        foreach (var queryVariant in SecuritySearchRanker.ExpandQueryVariants(request.Keyword))
        {
            // The token is checked only between requests; the awaited call itself does not receive
            // it.
            cancellationToken.ThrowIfCancellationRequested();
            var response = await _quoteDataCore.RequestQuerySecuritiesV2(queryVariant).ConfigureAwait(false);
            // A null response, null Data or an empty list all move on to the next variant.
            if (response?.Data is { Count: > 0 } items)
            {
                // Ranking uses the variant that produced hits, not the original keyword.
                rankedItems = SecuritySearchRanker.Rank(items, queryVariant);
                break;
            }
        }

        // This covers both cases: no variant returned data, or ranking left nothing.
        if (rankedItems is null || rankedItems.Count == 0)
        {
            return CapabilityResult.Fail("security_not_found", "未找到匹配合约");
        }

        // A MaxCount of zero or less still yields one match. For example, -5 becomes 1.
        var maxCount = Math.Max(1, request.MaxCount);
        var matches = rankedItems.Take(maxCount).Select(item => new SearchSecurityMatch(item.CodeStr, item.Name, item.MarketStr)).ToArray();

        var summary = new StringBuilder();
        foreach (var match in matches)
        {
            // The separator goes only between entries, so two matches give "C1 N1 | C2 N2".
            if (summary.Length > 0)
            {
                summary.Append(" | ");
            }

            summary.Append(match.Code);
            summary.Append(' ');
            summary.Append(match.Name);
        }

        return CapabilityResult.Ok(summary.ToString(), new SearchSecurityCapabilityResult(matches));
    }
}

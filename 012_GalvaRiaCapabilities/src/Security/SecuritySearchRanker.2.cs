/*
 * Helpers the resolver uses to turn user text into search queries and to order search results.
 * ExpandQueryVariants produces the trimmed query, plus the same text without a main-contract
 * suffix when it has one. TryExtractMainContractProductKeyword decides whether a query asks for a
 * main contract. Rank orders candidates by a match score. Every comparison works on trimmed text
 * and ignores case.
 */
using GalvaRia.Interface.QuoteResponse;

namespace GalvaRia.Capabilities.Security;

internal static class SecuritySearchRanker
{
    /// <summary>
    /// Longer suffixes come first so that the whole suffix is stripped. 主力连续 appears only here, so
    /// such a query is expanded for search but is not treated as a main-contract request.
    /// </summary>
    private static readonly string[] MainContractSuffixes = ["主力合约", "主力连续", "主力"];
    private static readonly string[] MainContractResolutionSuffixes = ["主力合约", "主力"];
    /// <summary>
    /// Markets treated as futures. A candidate in one of these ranks ahead of an otherwise equal
    /// candidate elsewhere.
    /// </summary>
    private static readonly HashSet<string> FuturesMarkets = new(StringComparer.OrdinalIgnoreCase)
    {
        "UIFF", "UCFS", "UCFD", "UCFZ", "UDEF", "UGFF", "USGG", "UCMN", "UFIS", "UCMS"
    };

    /// <summary>
    /// Lower scores come first. Ties keep the order the quote service returned, because the
    /// original index breaks them.
    /// </summary>
    internal static IReadOnlyList<ICodeListItem> Rank(IEnumerable<ICodeListItem> items, string keyword)
    {
        string normalizedKeyword = Normalize(keyword);
        return items
            .Select((item, index) => (item, index))
            .OrderBy(pair => ResolveScore(pair.item, normalizedKeyword))
            .ThenBy(pair => pair.index)
            .Select(pair => pair.item)
            .ToArray();
    }

    /// <summary>
    /// For example, " AB主力合约 " becomes ["AB主力合约", "AB"]. Text that is only a suffix yields itself
    /// alone. Blank input yields no variants, so the resolver's loops do nothing.
    /// </summary>
    internal static IReadOnlyList<string> ExpandQueryVariants(string keyword)
    {
        string normalized = Normalize(keyword);
        if (normalized.Length == 0)
        {
            return Array.Empty<string>();
        }

        List<string> variants = [normalized];
        foreach (string suffix in MainContractSuffixes)
        {
            if (normalized.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                string stripped = normalized[..^suffix.Length].Trim();
                if (stripped.Length > 0)
                {
                    variants.Add(stripped);
                }
                // Stops at the first matching suffix, so the text is stripped at most once.
                break;
            }
        }

        return variants;
    }

    /// <summary>
    /// Here a suffix that leaves empty text does not end the loop; the next suffix is tried, and if
    /// none leaves text the method returns false with an empty keyword.
    /// </summary>
    internal static bool TryExtractMainContractProductKeyword(string keyword, out string productKeyword)
    {
        string normalized = Normalize(keyword);
        foreach (string suffix in MainContractResolutionSuffixes)
        {
            if (normalized.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                string product = normalized[..^suffix.Length].Trim();
                if (product.Length > 0)
                {
                    productKeyword = product;
                    return true;
                }
            }
        }

        productKeyword = string.Empty;
        return false;
    }

    /// <summary>
    /// Scores are 0 for an exact code or display match, 1 for a name prefix in a futures market, 2
    /// for any other name prefix, 3 for any futures market, and 4 for the rest. An empty keyword
    /// skips the first three tiers.
    /// </summary>
    private static int ResolveScore(ICodeListItem item, string normalizedKeyword)
    {
        string code = Normalize(item.CodeStr);
        string display = Normalize(item.CodeDisplay);
        string name = Normalize(item.Name);
        bool isFuturesMarket = FuturesMarkets.Contains(item.MarketStr);

        if (!string.IsNullOrEmpty(normalizedKeyword)
            && (string.Equals(code, normalizedKeyword, StringComparison.OrdinalIgnoreCase)
                || string.Equals(display, normalizedKeyword, StringComparison.OrdinalIgnoreCase)))
        {
            return 0;
        }

        if (!string.IsNullOrEmpty(normalizedKeyword)
            && isFuturesMarket
            && name.StartsWith(normalizedKeyword, StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        if (!string.IsNullOrEmpty(normalizedKeyword)
            && name.StartsWith(normalizedKeyword, StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }

        if (isFuturesMarket)
        {
            return 3;
        }

        return 4;
    }

    private static string Normalize(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }
}

/*
 * Orders and filters security search results with integer scores where lower means a better match
 * and equal scores keep their input order. Rank scores quote-service code-list items, while
 * RankCatalogContracts and ResolveUniqueCatalogContract score catalog snapshots; every comparison
 * first goes through Normalize, which trims and turns null or blank input into an empty string.
 * The query helpers strip Chinese main-contract, continuous, option-chain or index suffixes to
 * find a product keyword, expand a keyword into alternative search strings, and pull out
 * standalone six-digit codes. All members are static, and no member writes to the suffix tables or
 * the alias map.
 */
namespace GalvaRia.Capabilities.Security;

using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// 证券搜索排序
/// </summary>
internal static class SecuritySearchRanker
{
    private const string IndexSuffix = "指数";

    /// <summary>
    /// Shared with StudioSecuritySearchPort through a static import, which uses it to label a
    /// market as futures or stock.
    /// </summary>
    internal static bool IsFuturesMarket(string market)
        => CapabilityMarketInstrumentTypes.IsFuture(market);

    /// <summary>
    /// Each item is paired with its input position, so items with the same score stay in input
    /// order. Example with keyword "600000": CodeStr "600000" scores 0, a futures item whose name
    /// starts with the keyword scores 1, any other name prefix scores 2, and the rest score 3 for
    /// futures and 4 otherwise.
    /// </summary>
    internal static IReadOnlyList<GalvaRia.Interface.QuoteResponse.ICodeListItem> Rank(
        IEnumerable<GalvaRia.Interface.QuoteResponse.ICodeListItem> items,
        string keyword)
    {
        string normalizedKeyword = Normalize(keyword);

        return items
            .Select((item, index) => new { item, index })
            .OrderBy(pair => ResolveScore(pair.item, normalizedKeyword))
            .ThenBy(pair => pair.index)
            .Select(pair => pair.item)
            .ToArray();
    }

    /// <summary>
    /// Same stable ordering as Rank, but uses the three-level catalog score, in which a match on
    /// name, variety code or display code also counts as exact.
    /// </summary>
    internal static IReadOnlyList<MarketSecuritySnapshot> RankCatalogContracts(
        IEnumerable<MarketSecuritySnapshot> items,
        string keyword)
    {
        string normalizedKeyword = Normalize(keyword);

        return items
            .Select((item, index) => new { item, index })
            .OrderBy(pair => ResolveCatalogScore(pair.item, normalizedKeyword))
            .ThenBy(pair => pair.index)
            .Select(pair => pair.item)
            .ToArray();
    }

    /// <summary>
    /// Returns a snapshot only when exactly one item holds the best score among exact (0) and
    /// name-prefix (1) matches. One exact match beats any number of prefix matches, two exact
    /// matches give null, and an empty keyword gives null before any scoring.
    /// </summary>
    internal static MarketSecuritySnapshot? ResolveUniqueCatalogContract(
        IEnumerable<MarketSecuritySnapshot> items,
        string keyword)
    {
        string normalizedKeyword = Normalize(keyword);
        if (normalizedKeyword.Length == 0)
            return null;

        // Score 2 means no match, so those items are dropped before the best score is chosen.
        var ranked = items
            .Select(item => new
            {
                item,
                score = ResolveCatalogScore(item, normalizedKeyword)
            })
            .Where(pair => pair.score <= 1)
            .OrderBy(pair => pair.score)
            .ToArray();

        if (ranked.Length == 0)
            return null;

        int bestScore = ranked[0].score;
        var bestMatches = ranked
            .Where(pair => pair.score == bestScore)
            .Select(pair => pair.item)
            .ToArray();
        return bestMatches.Length == 1 ? bestMatches[0] : null;
    }

    /// <summary>
    /// The normalized keyword always comes first, followed by at most one base from the
    /// main-contract suffixes, one from the option suffixes, one from the index suffix, and then
    /// any display aliases. Example: "燃料油主力" gives ["燃料油主力", "燃料油", "燃油"]. Empty input gives an
    /// empty list.
    /// </summary>
    internal static IReadOnlyList<string> ExpandQueryVariants(string keyword)
    {
        string normalized = Normalize(keyword);
        if (normalized.Length == 0)
            return Array.Empty<string>();

        var variants = new List<string>(3) { normalized };
        // The loop stops at the first matching suffix, and a base that trims to empty is not
        // added.
        foreach (string suffix in MainContractSuffixes)
        {
            if (normalized.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                string baseKeyword = normalized[..^suffix.Length].Trim();
                if (baseKeyword.Length > 0)
                    variants.Add(baseKeyword);
                break;
            }
        }

        foreach (string suffix in InstrumentIntentSuffixes)
        {
            if (normalized.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                string baseKeyword = normalized[..^suffix.Length].Trim();
                // Skips a base that the main-contract step already added, so each variant appears
                // only once.
                if (baseKeyword.Length > 0 &&
                    !variants.Contains(baseKeyword, StringComparer.OrdinalIgnoreCase))
                {
                    variants.Add(baseKeyword);
                }
                break;
            }
        }

        if (normalized.EndsWith(IndexSuffix, StringComparison.Ordinal))
        {
            string indexBase = normalized[..^IndexSuffix.Length].Trim();
            if (indexBase.Length > 0 && !variants.Contains(indexBase, StringComparer.OrdinalIgnoreCase))
                variants.Add(indexBase);
        }

        // Loops over a copy because aliases are appended to variants inside the loop. Aliases are
        // looked up only for variants present before this loop, never for aliases just added.
        foreach (string variant in variants.ToArray())
        {
            if (FuturesProductDisplayAliases.TryGetValue(variant, out string? productVariant) &&
                !variants.Contains(productVariant, StringComparer.OrdinalIgnoreCase))
            {
                variants.Add(productVariant);
            }
        }

        return variants;
    }

    /// <summary>
    /// True when the trimmed keyword ends with 主力合约 or 主力 and some text remains before it. Example:
    /// "螺纹钢主力合约" yields "螺纹钢". A keyword made of the suffix alone yields false with an empty
    /// string.
    /// </summary>
    internal static bool TryExtractMainContractProductKeyword(string keyword, out string productKeyword)
    {
        string normalized = Normalize(keyword);
        foreach (string suffix in MainContractResolutionSuffixes)
        {
            if (normalized.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                string baseKeyword = normalized[..^suffix.Length].Trim();
                if (baseKeyword.Length > 0)
                {
                    productKeyword = baseKeyword;
                    return true;
                }
            }
        }

        productKeyword = string.Empty;
        return false;
    }

    /// <summary>
    /// Same extraction as the main-contract method, but for the 主连合约 and 主连 suffixes.
    /// </summary>
    internal static bool TryExtractMainContinuousContractProductKeyword(string keyword, out string productKeyword)
    {
        string normalized = Normalize(keyword);
        foreach (string suffix in MainContinuousResolutionSuffixes)
        {
            if (normalized.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                string baseKeyword = normalized[..^suffix.Length].Trim();
                if (baseKeyword.Length > 0)
                {
                    productKeyword = baseKeyword;
                    return true;
                }
            }
        }

        productKeyword = string.Empty;
        return false;
    }

    /// <summary>
    /// Trims the code and tests for the 9999 ending; null or blank input gives false.
    /// </summary>
    internal static bool IsMainContinuousContract(string code)
    {
        string normalized = Normalize(code);
        return normalized.EndsWith("9999", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsVarietyLevelQuery(string keyword)
    {
        // Blank input is not a variety-level query. char.IsDigit also counts non-ASCII Unicode
        // digits.
        string normalized = Normalize(keyword);
        if (normalized.Length == 0)
            return false;

        // 不含数字的查询视为品种级别
        foreach (char c in normalized)
        {
            if (char.IsDigit(c))
                return false;
        }

        return true;
    }

    internal static IReadOnlyList<string> ExtractEmbeddedSecurityCodes(string keyword)
    {
        if (string.IsNullOrWhiteSpace(keyword))
            return Array.Empty<string>();

        // Matches runs of exactly six digits that no ASCII letter or digit touches on either side,
        // so "1234567" and "IF240601" give nothing, while Chinese text next to the digits still
        // matches. Duplicates are removed in first-seen order, and the one-second timeout makes a
        // slow match throw RegexMatchTimeoutException.
        return System.Text.RegularExpressions.Regex
            .Matches(
                keyword,
                @"(?<![A-Za-z0-9])\d{6}(?![A-Za-z0-9])",
                System.Text.RegularExpressions.RegexOptions.None,
                TimeSpan.FromSeconds(1))
            .Select(match => match.Value)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    private static readonly string[] MainContractSuffixes =
    {
        "主连合约",
        "主连",
        "主力合约",
        "主力连续",
        "主力"
    };

    private static readonly string[] MainContractResolutionSuffixes =
    {
        "主力合约",
        "主力"
    };

    private static readonly string[] MainContinuousResolutionSuffixes =
    {
        "主连合约",
        "主连"
    };

    private static readonly string[] InstrumentIntentSuffixes =
    {
        "期权链",
        "期权"
    };

    /// <summary>
    /// Keys are compared without regard to case and map a full product name to its shorter display
    /// form.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> FuturesProductDisplayAliases =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["燃料油"] = "燃油",
            ["低硫燃料油"] = "低硫燃油"
        };

    /// <summary>
    /// Tiers: exact code or display code 0, futures name prefix 1, other name prefix 2, then 3 for
    /// futures and 4 for everything else. Futures therefore sort ahead of other items at equal
    /// match quality, and an empty keyword produces only 3 or 4.
    /// </summary>
    private static int ResolveScore(GalvaRia.Interface.QuoteResponse.ICodeListItem item, string normalizedKeyword)
    {
        string code = Normalize(item.CodeStr);
        string displayCode = Normalize(item.CodeDisplay);
        string name = Normalize(item.Name);
        bool isFutures = IsFuturesMarket(item.MarketStr);

        if (!string.IsNullOrEmpty(normalizedKeyword) &&
            (string.Equals(code, normalizedKeyword, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(displayCode, normalizedKeyword, StringComparison.OrdinalIgnoreCase)))
        {
            return 0;
        }

        if (!string.IsNullOrEmpty(normalizedKeyword) && isFutures &&
            name.StartsWith(normalizedKeyword, StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        if (!string.IsNullOrEmpty(normalizedKeyword) &&
            name.StartsWith(normalizedKeyword, StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }

        return isFutures ? 3 : 4;
    }

    /// <summary>
    /// Exact equality on code, display code, variety code or name gives 0, a name prefix gives 1,
    /// and anything else, including every item when the keyword is empty, gives 2.
    /// </summary>
    private static int ResolveCatalogScore(MarketSecuritySnapshot item, string normalizedKeyword)
    {
        string code = Normalize(item.Security.Code.ToString());
        string displayCode = Normalize(item.DisplayCode);
        string varietyCode = Normalize(item.VarietyCode);
        string name = Normalize(item.Name);

        if (normalizedKeyword.Length > 0 &&
            (string.Equals(code, normalizedKeyword, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(displayCode, normalizedKeyword, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(varietyCode, normalizedKeyword, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(name, normalizedKeyword, StringComparison.OrdinalIgnoreCase)))
        {
            return 0;
        }

        if (normalizedKeyword.Length > 0 &&
            name.StartsWith(normalizedKeyword, StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        return 2;
    }

    private static string Normalize(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }
}

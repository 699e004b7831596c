/*
 * Builds a two-level catalog of quote ranges for a picker and resolves a saved range id back to a
 * QuoteRange. BuildAsync makes the roots in a fixed order: the main-contract group, the industry
 * group, and then one node per futures exchange that holds varieties. Each exchange node lists its
 * varieties. Callers pass the built roots to CacheFlatLeaves, which sets up a shared lookup table.
 * FindById reads that table first and parses the id only when the table misses, so ids still
 * resolve before any catalog is cached.
 */
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;

namespace GalvaRia.Widgets.QuoteRangeList;

internal static class QuoteRangeCatalog
{
    public const string GroupMainContract = "主力合约";
    public const string GroupIndustry = "行业分类";

    public static readonly QuoteRange AllMainContract = new QuoteRange
    {
        Type = QuoteRangeType.MainContract,
        Block = 0,
        Name = "全部主力"
    };

    /// <summary>
    /// Replaced whole by CacheFlatLeaves and never changed in place afterwards, so a concurrent
    /// FindById sees either the previous map or the complete new one.
    /// </summary>
    private static volatile Dictionary<string, QuoteRange>? _cachedFlatLeaves;

    public static async Task<IReadOnlyList<CatalogNode>> BuildAsync()
    {
        // A failed variety load is swallowed so the catalog can still be built from whatever
        // VarietyInfos already holds.
        try
        {
            await VarietyManager.InitVariety().ConfigureAwait(false);
        }
        catch
        {
            /* 继续尝试构建 */
        }

        var roots = new List<CatalogNode>();

        var mainGroup = new CatalogNode(GroupMainContract, null);
        mainGroup.Children.Add(new CatalogNode("全部主力", AllMainContract));
        roots.Add(mainGroup);

        var industryGroup = new CatalogNode(GroupIndustry, null);
        // If the industry lookup fails, the industry group stays empty, but it is still added to
        // the roots below.
        try
        {
            var industryDic = await Business.MarketClassification.FuturesIndustryClassService.Instance
                .GetIndustryVarietyDicAsync().ConfigureAwait(false);
            foreach (var key in industryDic.Keys)
            {
                // Blank keys are skipped, so no industry range with an empty Key is created.
                if (string.IsNullOrWhiteSpace(key)) continue;
                var range = new QuoteRange
                {
                    Type = QuoteRangeType.Industry,
                    Block = 0,
                    Key = key,
                    Name = key
                };
                industryGroup.Children.Add(new CatalogNode(key, range));
            }
        }
        catch
        {
        }

        roots.Add(industryGroup);

        // Null entries and non-futures products are dropped. Each exchange's varieties are sorted
        // by Name using ordinal comparison, so the order is stable across cultures.
        var byExchange = VarietyManager.VarietyInfos.Values
            .Where(v => v != null && v.ProductClass == ProductClass.Futures)
            .GroupBy(v => v.Market)
            .ToDictionary(g => g.Key, g => g.OrderBy(v => v.Name, StringComparer.Ordinal).ToList());

        // Sets the display order of the exchange nodes. Grouped exchanges that are not in this
        // array never appear in the catalog.
        var exchangeOrder = new[]
        {
            Exchange_F.SHFE,
            Exchange_F.DCE,
            Exchange_F.CZCE,
            Exchange_F.CFFEX,
            Exchange_F.INE,
            Exchange_F.GFEX
        };

        foreach (var exchange in exchangeOrder)
        {
            // Exchanges with no varieties are skipped. An exchange whose varieties all lack a Type
            // or Name is dropped by the Children check below.
            if (!byExchange.TryGetValue(exchange, out var items) || items.Count == 0)
                continue;

            var exchangeName = GetExchangeDisplayName(exchange);
            var exchangeNode = new CatalogNode(exchangeName, CreateExchangeRange(exchange, exchangeName));
            foreach (var item in items)
            {
                if (string.IsNullOrEmpty(item.Type) || string.IsNullOrEmpty(item.Name))
                    continue;
                var range = new QuoteRange
                {
                    Type = QuoteRangeType.Variety,
                    Block = 0,
                    Key = item.Type,
                    Name = item.Name
                };
                exchangeNode.Children.Add(new CatalogNode(item.Name, range));
            }

            if (exchangeNode.Children.Count > 0)
            {
                roots.Add(exchangeNode);
            }
        }

        return roots;
    }

    public static QuoteRange? FindById(string? id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        // A cache hit returns the shared instance. On a miss, a new range is parsed every time and
        // is not added to the cache.
        if (_cachedFlatLeaves is { } map && map.TryGetValue(id, out var hit))
            return hit;
        return TryParseFromId(id);
    }

    public static void CacheFlatLeaves(IReadOnlyList<CatalogNode> roots)
    {
        // AllMainContract is seeded first so its id resolves even if the roots passed in omit it.
        var map = new Dictionary<string, QuoteRange>(StringComparer.Ordinal)
        {
            [AllMainContract.Id] = AllMainContract
        };
        foreach (var root in roots) CollectLeaves(root, map);
        _cachedFlatLeaves = map;
    }

    private static void CollectLeaves(CatalogNode node, Dictionary<string, QuoteRange> sink)
    {
        // Any node that carries a range is collected, including exchange nodes, not only leaves. A
        // later node with the same Id overwrites an earlier one.
        if (node.Range != null) sink[node.Range.Id] = node.Range;
        foreach (var child in node.Children) CollectLeaves(child, sink);
    }

    private static QuoteRange? TryParseFromId(string id)
    {
        // Reads "Type:Block[:Key]". For example, "Variety:0:rb" gives type Variety, block 0 and
        // key "rb". Anything after a third ':' is ignored.
        var parts = id.Split(':');
        // An id without a type part cannot be parsed, so null is returned.
        if (parts.Length < 2) return null;
        if (!Enum.TryParse<QuoteRangeType>(parts[0], out var type)) return null;
        // A block that does not parse falls back to 0. For example, "ExchangeBlock:x" gives block
        // 0 and an empty key.
        if (!int.TryParse(parts[1], out var blockId)) blockId = 0;
        var key = parts.Length >= 3 ? parts[2] : string.Empty;
        var resolvedName = ResolveDisplayName(type, blockId, key);
        return new QuoteRange { Type = type, Block = blockId, Key = key, Name = resolvedName };
    }

    private static string ResolveDisplayName(QuoteRangeType type, int block, string key)
    {
        // The checks run in order and the first match wins. For main contracts, only block 0 maps
        // to the fixed name.
        if (type == QuoteRangeType.MainContract && block == 0) return AllMainContract.Name;

        if (type == QuoteRangeType.ExchangeMarket && !string.IsNullOrWhiteSpace(key) &&
            TryResolveExchangeDisplayName(Market.Parse(key), out var marketName))
            return marketName!;

        if (type == QuoteRangeType.ExchangeBlock &&
            TryResolveExchangeBlockDisplayName(block, out var blockName))
            return blockName!;

        if (type == QuoteRangeType.Variety && !string.IsNullOrWhiteSpace(key) &&
            VarietyManager.VarietyInfos.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v.Name))
            return v.Name;

        // Fallback name: the key itself, or "type:block" when the key is blank. For example,
        // MainContract with block 3 and no key gives "MainContract:3".
        return string.IsNullOrWhiteSpace(key) ? $"{type}:{block}" : key;
    }

    private static string GetExchangeDisplayName(Exchange_F ex) => ex switch
    {
        Exchange_F.SHFE => "上期所",
        Exchange_F.DCE => "大商所",
        Exchange_F.CZCE => "郑商所",
        Exchange_F.CFFEX => "中金所",
        Exchange_F.INE => "上能源",
        Exchange_F.GFEX => "广期所",
        _ => ex.ToString()
    };

    private static QuoteRange CreateExchangeRange(Exchange_F exchange, string displayName)
    {
        // INE is represented as a block range when that block exists. Otherwise INE and any
        // unlisted exchange reach the switch below and get Market.BadMarket as the key.
        if (exchange == Exchange_F.INE && ServiceBase.MarketData.Blocks.ShanghaiEngery is { } shanghaiEnergy)
        {
            return new QuoteRange
            {
                Type = QuoteRangeType.ExchangeBlock,
                Block = shanghaiEnergy.id,
                Name = displayName
            };
        }

        var market = exchange switch
        {
            Exchange_F.SHFE => ServiceBase.MarketData.Markets.ShangHaiFutures,
            Exchange_F.DCE => ServiceBase.MarketData.Markets.DaLianFutures,
            Exchange_F.CZCE => ServiceBase.MarketData.Markets.ZhengZhouFutures,
            Exchange_F.CFFEX => ServiceBase.MarketData.Markets.IndexFuture,
            Exchange_F.GFEX => ServiceBase.MarketData.Markets.GuangZhouFutures,
            _ => Market.BadMarket
        };

        return new QuoteRange
        {
            Type = QuoteRangeType.ExchangeMarket,
            Block = 0,
            Key = market.ToString(),
            Name = displayName
        };
    }

    private static bool TryResolveExchangeDisplayName(Market market, out string? displayName)
    {
        displayName = null;
        // Matches the markets that CreateExchangeRange assigns, so a parsed exchange-market id
        // gets the same label as the built node.
        if (market == ServiceBase.MarketData.Markets.ShangHaiFutures) displayName = GetExchangeDisplayName(Exchange_F.SHFE);
        else if (market == ServiceBase.MarketData.Markets.DaLianFutures) displayName = GetExchangeDisplayName(Exchange_F.DCE);
        else if (market == ServiceBase.MarketData.Markets.ZhengZhouFutures) displayName = GetExchangeDisplayName(Exchange_F.CZCE);
        else if (market == ServiceBase.MarketData.Markets.IndexFuture) displayName = GetExchangeDisplayName(Exchange_F.CFFEX);
        else if (market == ServiceBase.MarketData.Markets.GuangZhouFutures) displayName = GetExchangeDisplayName(Exchange_F.GFEX);
        return displayName != null;
    }

    private static bool TryResolveExchangeBlockDisplayName(int blockId, out string? displayName)
    {
        displayName = null;
        if (blockId == ServiceBase.MarketData.Blocks.ShanghaiEngery.id)
        {
            displayName = GetExchangeDisplayName(Exchange_F.INE);
        }
        return displayName != null;
    }

    /// <summary>
    /// Group nodes have a null Range and act only as headers. Children is mutable and is filled by
    /// BuildAsync.
    /// </summary>
    public sealed class CatalogNode
    {
        public CatalogNode(string displayName, QuoteRange? range)
        {
            DisplayName = displayName;
            Range = range;
        }

        public string DisplayName { get; }
        public QuoteRange? Range { get; }
        public List<CatalogNode> Children { get; } = new();
    }
}

/*
 * Builds the tree offered for choosing quote ranges: a main-contract group, an industry group from
 * the industry service, and per-exchange groups of futures varieties in a fixed exchange order.
 * CacheFlatLeaves maps every node's Range by Id, so FindById can return catalog instances with
 * their names. Ids missing from that map are parsed back into ranges, and a display name is
 * resolved from the variety and exchange tables. Failures loading variety or industry data are
 * swallowed, leaving a partial tree.
 */
using GalvaRia.Business.MarketClassification;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Widgets.QuoteRangeList;

/// <summary>
/// 行情板块范围清单构建服务：聚合
/// 1) 主力合约；2) 行业分类；3) 交易所 / 分品种（Type）。
/// </summary>
internal static class QuoteRangeCatalog
{
    /// <summary>主力合约分组名。</summary>
    public const string GroupMainContract = "主力合约";
    /// <summary>行业分类分组名。</summary>
    public const string GroupIndustry = "行业分类";

    /// <summary>主力合约叶子。</summary>
    public static readonly QuoteRange AllMainContract = new()
    {
        Type = QuoteRangeType.MainContract,
        Block = 0,
        Name = "全部主力"
    };

    /// <summary>
    /// Group headers have a null Range; exchange nodes carry a Range of their own and also have
    /// variety children.
    /// </summary>
    public sealed class CatalogNode
    {
        public string DisplayName { get; }
        public QuoteRange? Range { get; }
        public List<CatalogNode> Children { get; } = [];

        public CatalogNode(string displayName, QuoteRange? range)
        {
            DisplayName = displayName;
            Range = range;
        }
    }

    /// <summary>
    /// Replaced as a whole by CacheFlatLeaves, so readers see either the old or the new dictionary.
    /// It is null until the first call, and then every lookup parses.
    /// </summary>
    private static volatile Dictionary<string, QuoteRange>? _cachedFlatLeaves;

    /// <summary>构建完整目录树（主力 / 行业 / 交易所），含叶子 ID 与展示名。</summary>
    public static async Task<IReadOnlyList<CatalogNode>> BuildAsync()
    {
        try
        {
            // Failure is ignored so the tree is still built from whatever VarietyInfos already
            // holds.
            await VarietyManager.InitVariety().ConfigureAwait(false);
        }
        catch
        {
            // 初始化失败时沿用已有品种数据
        }

        var roots = new List<CatalogNode>();

        // 1) 主力合约
        var mainGroup = new CatalogNode(GroupMainContract, null);
        mainGroup.Children.Add(new CatalogNode(AllMainContract.Name, AllMainContract));
        roots.Add(mainGroup);

        // 2) 行业分类
        var industryGroup = new CatalogNode(GroupIndustry, null);
        try
        {
            // Each industry name becomes both Key and Name of an Industry range, in the order the
            // dictionary enumerates its keys.
            var industryDic = await FuturesIndustryClassService.Instance
                .GetIndustryVarietyDicAsync().ConfigureAwait(false);
            foreach (var industryName in industryDic.Keys)
            {
                if (string.IsNullOrWhiteSpace(industryName))
                {
                    continue;
                }
                var range = new QuoteRange
                {
                    Type = QuoteRangeType.Industry,
                    Block = 0,
                    Key = industryName,
                    Name = industryName
                };
                industryGroup.Children.Add(new CatalogNode(industryName, range));
            }
        }
        catch
        {
            // 行业分类元数据加载失败：保留空分组
        }
        roots.Add(industryGroup);

        // 3) 交易所 / 分品种（期货品种按 VarietyInfo.Market 分组，组内按名称排序）
        var industryByExchange = System.Linq.Enumerable.GroupBy(
            System.Linq.Enumerable.Where(VarietyManager.VarietyInfos.Values,
                v => v is not null && v.ProductClass == ProductClass.Futures),
            v => v.Market);

        // Only these exchanges appear, in this order; varieties of any other exchange are never
        // shown.
        var exchangeOrder = new[]
        {
            Exchange_F.SHFE,
            Exchange_F.DCE,
            Exchange_F.CZCE,
            Exchange_F.CFFEX,
            Exchange_F.INE,
            Exchange_F.GFEX
        };

        // Varieties within an exchange are sorted by Name with ordinal comparison.
        var varietyGroupsByExchange = industryByExchange
            .ToDictionary(g => g.Key, g => g
                .OrderBy(v => v.Name, StringComparer.Ordinal)
                .ToList());

        foreach (var ex in exchangeOrder)
        {
            if (!varietyGroupsByExchange.TryGetValue(ex, out var varieties) || varieties.Count == 0)
            {
                continue;
            }

            var exName = GetExchangeDisplayName(ex);
            // The exchange node is itself selectable, besides grouping its varieties.
            var exRange = CreateExchangeRange(ex, exName);
            var exGroup = new CatalogNode(exName, exRange);
            foreach (var variety in varieties)
            {
                // Varieties missing a Type or Name are skipped.
                if (string.IsNullOrEmpty(variety.Type) || string.IsNullOrEmpty(variety.Name))
                {
                    continue;
                }
                var typeRange = new QuoteRange
                {
                    Type = QuoteRangeType.Variety,
                    Block = 0,
                    Key = variety.Type,
                    Name = variety.Name
                };
                exGroup.Children.Add(new CatalogNode(variety.Name, typeRange));
            }

            // An exchange whose varieties were all skipped is left out.
            if (exGroup.Children.Count > 0)
            {
                roots.Add(exGroup);
            }
        }

        return roots;
    }

    /// <summary>根据序列化ID解析强类型清单。</summary>
    public static QuoteRange? FindById(string? id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        // A cache hit returns the catalog's own instance, including its built display name.
        if (_cachedFlatLeaves is not null && _cachedFlatLeaves.TryGetValue(id, out var found))
        {
            return found;
        }

        return TryParseFromId(id);
    }

    /// <summary>
    /// 由 <see cref="BuildAsync"/> 的结果缓存叶子查找表（含主力与各分组叶子）。
    /// </summary>
    public static void CacheFlatLeaves(IReadOnlyList<CatalogNode> roots)
    {
        // AllMainContract is seeded directly; later nodes with the same Id overwrite earlier ones.
        var sink = new Dictionary<string, QuoteRange>(StringComparer.Ordinal);
        sink[AllMainContract.Id] = AllMainContract;
        foreach (var root in roots)
        {
            CollectLeaves(root, sink);
        }
        _cachedFlatLeaves = sink;
    }

    /// <summary>
    /// Every node with a Range is collected, exchange group nodes included, not only leaves.
    /// </summary>
    private static void CollectLeaves(CatalogNode node, Dictionary<string, QuoteRange> sink)
    {
        if (node.Range is not null)
        {
            sink[node.Range.Id] = node.Range;
        }
        foreach (var child in node.Children)
        {
            CollectLeaves(child, sink);
        }
    }

    /// <summary>
    /// 仅用于解析自身生成的 <see cref="QuoteRange.Id"/>（Type:Block[:Key]）。
    /// </summary>
    private static QuoteRange? TryParseFromId(string id)
    {
        // "Industry:0:X" parses to Industry, block 0, key "X". Fewer than two parts or an unknown
        // type gives null, a non-numeric block becomes 0, and parts after the third are ignored.
        var parts = id.Split(':');
        if (parts.Length < 2)
        {
            return null;
        }
        if (!Enum.TryParse<QuoteRangeType>(parts[0], out var type))
        {
            return null;
        }
        if (!int.TryParse(parts[1], out var block))
        {
            block = 0;
        }
        var key = parts.Length >= 3 ? parts[2] : string.Empty;
        var name = ResolveDisplayName(type, block, key);
        return new QuoteRange
        {
            Type = type,
            Block = block,
            Key = key,
            Name = name
        };
    }

    /// <summary>
    /// Tries main contract, exchange market, exchange block, then variety name; otherwise falls
    /// back to the key, or to "Type:Block" when the key is blank.
    /// </summary>
    private static string ResolveDisplayName(QuoteRangeType type, int block, string key)
    {
        if (type == QuoteRangeType.MainContract && block == 0)
        {
            return AllMainContract.Name;
        }
        if (type == QuoteRangeType.ExchangeMarket
            && !string.IsNullOrWhiteSpace(key)
            && TryResolveExchangeDisplayName(Market.Parse(key), out var exchangeName))
        {
            return exchangeName!;
        }
        if (type == QuoteRangeType.ExchangeBlock
            && TryResolveExchangeBlockDisplayName(block, out var blockName))
        {
            return blockName!;
        }
        if (type == QuoteRangeType.Variety
            && !string.IsNullOrWhiteSpace(key)
            && VarietyManager.VarietyInfos.TryGetValue(key, out var variety)
            && !string.IsNullOrWhiteSpace(variety.Name))
        {
            return variety.Name;
        }
        return string.IsNullOrWhiteSpace(key) ? $"{type}:{block}" : key;
    }

    /// <summary>
    /// Exchanges without a mapped name show their enum name.
    /// </summary>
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
        // INE is keyed by block id, when that block model exists. Other exchanges are keyed by
        // their market string, and unmapped ones get BadMarket's string.
        var blockModel = exchange == Exchange_F.INE
            ? ServiceBase.MarketData.Blocks.ShanghaiEngery
            : default;
        if (blockModel is not null)
        {
            return new QuoteRange
            {
                Type = QuoteRangeType.ExchangeBlock,
                Block = blockModel.id,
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

    /// <summary>
    /// Inverse of the market mapping in CreateExchangeRange, so ranges parsed from an Id get the
    /// same exchange names.
    /// </summary>
    private static bool TryResolveExchangeDisplayName(Market market, out string? displayName)
    {
        displayName = null;
        if (market == ServiceBase.MarketData.Markets.ShangHaiFutures)
        {
            displayName = GetExchangeDisplayName(Exchange_F.SHFE);
        }
        else if (market == ServiceBase.MarketData.Markets.DaLianFutures)
        {
            displayName = GetExchangeDisplayName(Exchange_F.DCE);
        }
        else if (market == ServiceBase.MarketData.Markets.ZhengZhouFutures)
        {
            displayName = GetExchangeDisplayName(Exchange_F.CZCE);
        }
        else if (market == ServiceBase.MarketData.Markets.IndexFuture)
        {
            displayName = GetExchangeDisplayName(Exchange_F.CFFEX);
        }
        else if (market == ServiceBase.MarketData.Markets.GuangZhouFutures)
        {
            displayName = GetExchangeDisplayName(Exchange_F.GFEX);
        }
        return displayName is not null;
    }

    /// <summary>
    /// The INE block is the only one recognised.
    /// </summary>
    private static bool TryResolveExchangeBlockDisplayName(int blockId, out string? displayName)
    {
        displayName = null;
        if (blockId == ServiceBase.MarketData.Blocks.ShanghaiEngery.id)
        {
            displayName = GetExchangeDisplayName(Exchange_F.INE);
        }
        return displayName is not null;
    }
}

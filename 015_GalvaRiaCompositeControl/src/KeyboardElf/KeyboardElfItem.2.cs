/*
 * Builds search entries for a keyboard lookup popup from instrument records and turns lists of
 * them into view states for the recent-history and search-result screens. Entries come from
 * CreateFromCodeModel or CreateFromSecurity, and both run Normalize. Normalize fills in a missing
 * code, market, security, display code, name and product class, then sets the tab category and the
 * main-contract flag. BuildHistoryState and BuildSearchState normalize the list again, drop some
 * securities markets, group the rest by tab in a fixed order and pass the visible items to
 * KeyboardElfSearchRanker for ordering. Favorite flags are matched by the "market:code" key from
 * BuildItemKey. Normalize changes item instances in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Trade.Abstractions.Logic;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.KeyboardElf;

/// <summary>
/// Mutable search entry whose defaults are the Bad/NotDefine values, so Normalize can tell which
/// parts are still missing and fill them in.
/// </summary>
public class KeyboardElfItem
{
    public KeyboardElfItem()
    {
    }

    /// <summary>
    /// Code, Market and DisplayCode are copied from security, which is dereferenced with no null
    /// check. ProductClass and Category keep their defaults until Normalize runs.
    /// </summary>
    public KeyboardElfItem(Security security, string name, string pinyin = "")
    {
        Security = security;
        Code = security.Code;
        Market = security.Market;
        Name = name;
        Pinyin = pinyin;
        DisplayCode = security.Code.ToString();
    }

    /// <summary> 代码 </summary>
    public Code Code { get; set; } = Code.BadCode;

    /// <summary> 标识代码 </summary> 
    public string DisplayCode { get; set; } = string.Empty;

    /// <summary> 名称 </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary> 拼音 </summary>
    public string Pinyin { get; set; } = string.Empty;

    /// <summary> 全拼 </summary>
    public string AllPinyin { get; set; } = string.Empty;

    /// <summary> 市场 </summary>
    public Market Market { get; set; } = Market.BadMarket;

    /// <summary> 证券 </summary>
    public Security Security { get; set; } = Security.BadSecurity;

    /// <summary> 产品类别 </summary>
    public ProductClass ProductClass { get; set; } = ProductClass.NotDefine;

    /// <summary> 主力合约标识 </summary>
    public bool IsMainContract { get; set; }

    /// <summary> 收藏标识 </summary>
    public bool IsFavorite { get; set; }

    /// <summary> 选项卡分类 </summary>
    public KeyboardElfTabKind Category { get; set; } = KeyboardElfTabKind.Other;

    /// <summary> 匹配字段 </summary>
    public KeyboardElfMatchField MatchField { get; set; } = KeyboardElfMatchField.None;

    /// <summary> 匹配得分 </summary>
    public int MatchScore { get; set; }

    /// <summary>
    /// When DisplayCode is blank, this falls back to the code's own string form.
    /// </summary>
    public string CodeText => string.IsNullOrWhiteSpace(DisplayCode) ? Code.ToString() : DisplayCode;

    /// <summary>
    /// Tries Name, then DisplayCode, then Code. After Normalize, Name is only blank when
    /// DisplayCode is blank too, because Normalize copies DisplayCode into an empty Name.
    /// </summary>
    public string PrimaryText
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Name))
            {
                return Name;
            }

            if (!string.IsNullOrWhiteSpace(DisplayCode))
            {
                return DisplayCode;
            }

            return Code.ToString();
        }
    }

    /// <summary>
    /// Reads Category, which only Normalize sets. An item that has not been normalized still has
    /// Category Other and shows "其他". Only Securities items get a label per market.
    /// </summary>
    public string TypeTagText => Category switch
    {
        KeyboardElfTabKind.Futures => "期货",
        KeyboardElfTabKind.Options => "期权",
        KeyboardElfTabKind.Arbitrage => "套利",
        KeyboardElfTabKind.Overseas => "外盘",
        KeyboardElfTabKind.ForeignExchange => "外汇",
        KeyboardElfTabKind.Securities => ResolveSecuritiesTagText(Market),
        KeyboardElfTabKind.Other => "其他",
        _ => string.Empty
    };

    public string AuxiliaryTagText => IsMainContract ? "主" : string.Empty;

    /// <summary>
    /// For example, with DisplayCode "ABC" and an empty Name, both parts fall back to "ABC", so
    /// this gives "ABC ABC".
    /// </summary>
    public string DisplayText => CodeText + " " + PrimaryText;

    /// <summary>
    /// Checks run in order: a bad market gives the generic label, then the per-market table, then
    /// the broader New Third Board, Hong Kong and USA families. The table comes first, so a
    /// specific market keeps its own tag even if it also belongs to a family. Index markets in the
    /// Hong Kong and USA families get their own tags.
    /// </summary>
    private static string ResolveSecuritiesTagText(Market market)
    {
        if (Market.IsNullOrBad(market))
        {
            return "证券";
        }

        var directTag = ResolveDirectSecuritiesTagText(market);
        if (!string.IsNullOrWhiteSpace(directTag))
        {
            return directTag;
        }

        if (market.IsOneOfNewThree())
        {
            return "新三板";
        }

        if (market.IsOneOfHongkong())
        {
            return market == Markets.HongkongIndex ? "港指" : "港股";
        }

        if (market.IsOneOfUsa())
        {
            return market == Markets.UsaIndex ? "美指" : "美股";
        }

        return "证券";
    }

    /// <summary>
    /// Several markets share one tag here. An empty string means "no direct match", and the caller
    /// tests for it with IsNullOrWhiteSpace.
    /// </summary>
    private static string ResolveDirectSecuritiesTagText(Market market)
    {
        if (market == Markets.ShanghaiStockA || market == Markets.ShanghaiRisk || market == Markets.QuitArrange || market == Markets.ShanghaiCDR)
        {
            return "沪A";
        }

        if (market == Markets.ShenzhenStockA || market == Markets.ShenzhenCDR)
        {
            return "深A";
        }

        if (market == Markets.ShanghaiStockB)
        {
            return "沪B";
        }

        if (market == Markets.ShenzhenStockB)
        {
            return "深B";
        }

        if (market == Markets.ShanghaiFund)
        {
            return "沪基";
        }

        if (market == Markets.ShenzhenFund)
        {
            return "深基";
        }

        if (market == Markets.ShanghaiBond)
        {
            return "沪债";
        }

        if (market == Markets.ShenzhenBond)
        {
            return "深债";
        }

        if (market == Markets.ShanghaiIndex || market == Markets.UZZI)
        {
            return "沪指";
        }

        if (market == Markets.ShenzhenIndex)
        {
            return "深指";
        }

        if (market == Markets.USTM)
        {
            return "北证";
        }

        return string.Empty;
    }
}

public static class KeyboardElfPresentation
{
    /// <summary>
    /// Sets the order of search tabs. Securities and Overseas are left out because
    /// ResolveSearchTabKind folds them into Other. All is added in front separately by
    /// BuildSearchState.
    /// </summary>
    private static readonly KeyboardElfTabKind[] SearchTabOrder =
    {
        KeyboardElfTabKind.Futures,
        KeyboardElfTabKind.Options,
        KeyboardElfTabKind.Arbitrage,
        KeyboardElfTabKind.ForeignExchange,
        KeyboardElfTabKind.Other
    };

    /// <summary>
    /// When the model's display code is blank, its raw code string is used. An explicit
    /// ProductClass from the model is kept, because Normalize only infers one when it is NotDefine.
    /// </summary>
    public static KeyboardElfItem CreateFromCodeModel(CodeModel codeModel)
    {
        var item = new KeyboardElfItem(
            new Security(codeModel.MarketCode, codeModel.Code),
            codeModel.Name,
            codeModel.Pinyin)
        {
            DisplayCode = string.IsNullOrWhiteSpace(codeModel.DisplayCode)
                ? codeModel.Code
                : codeModel.DisplayCode,
            ProductClass = codeModel.ProductClass,
            AllPinyin = codeModel.AllPinyin
        };

        return Normalize(item);
    }

    /// <summary>
    /// When displayCode is null or blank, the security's code string is used as the display code.
    /// </summary>
    public static KeyboardElfItem CreateFromSecurity(Security security, string name, string pinyin = "", string? displayCode = null)
    {
        var item = new KeyboardElfItem(security, name, pinyin)
        {
            DisplayCode = string.IsNullOrWhiteSpace(displayCode)
                ? security.Code.ToString()
                : displayCode
        };

        return Normalize(item);
    }

    /// <summary>
    /// Changes the given instance and returns that same instance, so calling it again on an item is
    /// harmless. It throws ArgumentNullException for null.
    /// </summary>
    public static KeyboardElfItem Normalize(KeyboardElfItem item)
    {
        if (item is null)
        {
            throw new ArgumentNullException(nameof(item));
        }

        if (Security.IsGood(item.Security))
        {
            // Only missing fields are filled in. A good Code or Market that differs from Security
            // is left as it is.
            if (Code.IsNullOrBad(item.Code))
            {
                item.Code = item.Security.Code;
            }

            if (Market.IsNullOrBad(item.Market))
            {
                item.Market = item.Security.Market;
            }
        }
        else if (Market.IsGood(item.Market) && Code.IsGood(item.Code))
        {
            // When no good Security exists, one is rebuilt from Market and Code, but only when
            // both are good.
            item.Security = new Security(item.Market, item.Code);
        }

        if (string.IsNullOrWhiteSpace(item.DisplayCode))
        {
            // With a bad code, DisplayCode ends up empty, and Name below then becomes empty as
            // well.
            item.DisplayCode = Code.IsGood(item.Code) ? item.Code.ToString() : string.Empty;
        }

        if (string.IsNullOrWhiteSpace(item.Name))
        {
            item.Name = item.DisplayCode;
        }

        if (item.ProductClass == ProductClass.NotDefine)
        {
            item.ProductClass = InferProductClass(item.Market);
        }

        // The category is recomputed on every call, so a change to Market or ProductClass is
        // picked up the next time Normalize runs.
        item.Category = Classify(item.Market, item.ProductClass);
        // The main-contract singleton is only asked about Futures items with a good security that
        // are not already flagged. Once the flag is set, Normalize never clears it.
        if (!item.IsMainContract && item.Category == KeyboardElfTabKind.Futures && Security.IsGood(item.Security))
        {
            item.IsMainContract = MainContractClass.Getinstance().IsMainContract(item.Security);
        }

        return item;
    }

    /// <summary>
    /// Options are checked first, then arbitrage, then futures. Stock-option markets become
    /// ETFOption and other option markets become NormalOption. A market that matches none of these
    /// stays NotDefine.
    /// </summary>
    private static ProductClass InferProductClass(Market market)
    {
        if (market.IsOption())
        {
            return MarketEx.IsStockOption(market) ? ProductClass.ETFOption : ProductClass.NormalOption;
        }

        if (market.IsArbitrageMarket())
        {
            return ProductClass.Arbitrage;
        }
        else if (IsFutureCategory(market))
        {
            return ProductClass.Futures;
        }

        return ProductClass.NotDefine;
    }

    /// <summary>
    /// The order of checks matters. IsNotHomeFutures also passes IsFutureCategory, and
    /// InferProductClass gives such a market ProductClass.Futures. Because the Overseas check comes
    /// before the Futures check, a non-home futures market still lands on the Overseas tab.
    /// </summary>
    private static KeyboardElfTabKind Classify(Market market, ProductClass productClass)
    {
        if (productClass == ProductClass.NormalOption || productClass == ProductClass.ETFOption || market.IsOption())
        {
            return KeyboardElfTabKind.Options;
        }

        if (productClass == ProductClass.Arbitrage || market.IsArbitrageMarket())
        {
            return KeyboardElfTabKind.Arbitrage;
        }

        if (market.IsNotHomeFutures())
        {
            return KeyboardElfTabKind.Overseas;
        }

        if (market.IsOneOfForeign())
        {
            return KeyboardElfTabKind.ForeignExchange;
        }

        if (productClass == ProductClass.Futures || IsFutureCategory(market))
        {
            return KeyboardElfTabKind.Futures;
        }

        if (productClass == ProductClass.NonStandardStock || IsSecuritiesCategory(market))
        {
            return KeyboardElfTabKind.Securities;
        }

        return KeyboardElfTabKind.Other;
    }

    private static bool IsFutureCategory(Market market)
    {
        if (Market.IsNullOrBad(market))
        {
            return false;
        }

        // A bad market returns false before any family check runs. The market equal to Markets.VIX
        // and gold markets count as futures as well.
        return market.IsChinaFutures()
            || market.IsNotHomeFutures()
            || market.IsGoldMarket()
            || market == Markets.VIX;
    }

    /// <summary>
    /// Uses the string forms of Market and Code. ApplyFavoriteState builds the same key, so two
    /// items with the same market and code share one favorite state.
    /// </summary>
    public static string BuildItemKey(KeyboardElfItem item)
    {
        return item.Market + ":" + item.Code;
    }

    /// <summary>
    /// These are tab labels, not item tags. Securities always shows the generic "证券" here, while
    /// TypeTagText resolves a label per market.
    /// </summary>
    public static string GetTabText(KeyboardElfTabKind tabKind)
    {
        return tabKind switch
        {
            KeyboardElfTabKind.All => "全部",
            KeyboardElfTabKind.Futures => "期货",
            KeyboardElfTabKind.Options => "期权",
            KeyboardElfTabKind.Arbitrage => "套利",
            KeyboardElfTabKind.Overseas => "外盘",
            KeyboardElfTabKind.ForeignExchange => "外汇",
            KeyboardElfTabKind.Securities => "证券",
            KeyboardElfTabKind.Other => "其他",
            _ => string.Empty
        };
    }

    /// <summary>
    /// A null favoriteKeys marks every item as not favorite. Each item is normalized first, so its
    /// key uses the filled-in market and code. Duplicate keys collapse in the set.
    /// </summary>
    public static void ApplyFavoriteState(IEnumerable<KeyboardElfItem> items, IEnumerable<string>? favoriteKeys)
    {
        var favoriteKeySet = favoriteKeys is null
            ? new HashSet<string>()
            : new HashSet<string>(favoriteKeys);

        foreach (var item in items)
        {
            var normalizedItem = Normalize(item);
            normalizedItem.IsFavorite = favoriteKeySet.Contains(BuildItemKey(normalizedItem));
        }
    }

    /// <summary>
    /// History entries are not ranked: they keep their input order after excluded items are
    /// dropped. The empty state also appears when every item was excluded.
    /// </summary>
    public static KeyboardElfViewState BuildHistoryState(IReadOnlyList<KeyboardElfItem> items)
    {
        var normalizedItems = NormalizeItems(items);

        if (normalizedItems.Count == 0)
        {
            return new KeyboardElfViewState
            {
                Mode = KeyboardElfViewMode.Empty,
                EmptyTitle = "暂无搜索记录",
                EmptySubtitle = string.Empty,
                EmptyIconKey = FigmaIconKeys.SpecialSearchHistoryEmptyState80
            };
        }

        return new KeyboardElfViewState
        {
            Mode = KeyboardElfViewMode.Recent,
            HeaderText = "最近搜索",
            Items = normalizedItems
        };
    }

    /// <summary>
    /// Tabs follow SearchTabOrder, never the order of the items. The keyword only affects ranking,
    /// not which items are kept.
    /// </summary>
    public static KeyboardElfViewState BuildSearchState(IReadOnlyList<KeyboardElfItem> items, string keyword, KeyboardElfTabKind? preferredTab)
    {
        var normalizedItems = NormalizeItems(items);

        if (normalizedItems.Count == 0)
        {
            return new KeyboardElfViewState
            {
                Mode = KeyboardElfViewMode.Empty,
                EmptyTitle = "搜索的合约不存在",
                EmptySubtitle = string.Empty
            };
        }

        var availableTabs = new List<KeyboardElfTabKind>();
        foreach (var tabKind in SearchTabOrder)
        {
            if (normalizedItems.Any(item => ResolveSearchTabKind(item.Category) == tabKind))
            {
                availableTabs.Add(tabKind);
            }
        }

        // With a single tab, Tabs stays empty so ShowTabs is false, but SelectedTab still names
        // that tab. Every item is ranked.
        if (availableTabs.Count <= 1)
        {
            var rankedItems = KeyboardElfSearchRanker.Rank(normalizedItems, keyword);
            return new KeyboardElfViewState
            {
                Mode = KeyboardElfViewMode.Results,
                SelectedTab = availableTabs.Count == 1 ? availableTabs[0] : null,
                Items = rankedItems
            };
        }

        var selectedTab = KeyboardElfTabKind.All;
        // The preferred tab is folded the same way as item categories, so a preference for
        // Securities or Overseas selects Other.
        var normalizedPreferredTab = preferredTab.HasValue
            ? ResolveSearchTabKind(preferredTab.Value)
            : (KeyboardElfTabKind?)null;

        // The choice falls back to All when there is no preferred tab, when it is All, or when it
        // has no items among the results.
        if (normalizedPreferredTab.HasValue && normalizedPreferredTab.Value != KeyboardElfTabKind.All && availableTabs.Contains(normalizedPreferredTab.Value))
        {
            selectedTab = normalizedPreferredTab.Value;
        }

        var visibleItems = selectedTab == KeyboardElfTabKind.All
            ? normalizedItems
            : normalizedItems.Where(item => ResolveSearchTabKind(item.Category) == selectedTab).ToList();

        var rankedVisibleItems = KeyboardElfSearchRanker.Rank(visibleItems, keyword);

        return new KeyboardElfViewState
        {
            Mode = KeyboardElfViewMode.Results,
            Tabs = new[] { KeyboardElfTabKind.All }.Concat(availableTabs).ToList(),
            SelectedTab = selectedTab,
            Items = rankedVisibleItems
        };
    }

    /// <summary>
    /// The list is sized to the input, but may end up shorter because of exclusions. Items are
    /// normalized in place, so callers see the updated fields on the objects they passed in.
    /// </summary>
    private static List<KeyboardElfItem> NormalizeItems(IReadOnlyList<KeyboardElfItem> items)
    {
        var result = new List<KeyboardElfItem>(items.Count);
        foreach (var item in items)
        {
            var normalizedItem = Normalize(item);

            if (IsExcludedSecurities(normalizedItem))
            {
                continue;
            }

            result.Add(normalizedItem);
        }

        return result;
    }

    /// <summary>
    /// Only Securities items can be excluded. Hong Kong, USA, fund, B-share and bond markets also
    /// pass IsSecuritiesCategory, so they are classified first and then dropped from both history
    /// and search. The Securities items that remain appear under the Other tab.
    /// </summary>
    private static bool IsExcludedSecurities(KeyboardElfItem item)
    {
        if (item.Category != KeyboardElfTabKind.Securities)
        {
            return false;
        }

        var market = item.Market;
        return market.IsOneOfHongkong()
            || market.IsOneOfUsa()
            || market.IsOneOfFund()
            || market.IsOneOfStockB()
            || market.IsOneofBonds();
    }

    /// <summary>
    /// Classify only reaches this after the option, arbitrage, overseas, foreign-exchange and
    /// futures checks have all failed.
    /// </summary>
    private static bool IsSecuritiesCategory(Market market)
    {
        if (Market.IsNullOrBad(market))
        {
            return false;
        }

        return market.IsChinaStock()
            || market.IsOneOfHongkong()
            || market.IsOneOfUsa()
            || market.IsOneOfFund()
            || market.IsOneofBonds()
            || market.CanSupportLeadIndex()
            || market.IsOneOfNewThreeOrBeiJing();
    }

    private static KeyboardElfTabKind ResolveSearchTabKind(KeyboardElfTabKind category)
    {
        if (category == KeyboardElfTabKind.Securities || category == KeyboardElfTabKind.Overseas)
        {
            return KeyboardElfTabKind.Other;
        }

        return category;
    }
}

public class KeyboardElfResultArgs
{
    public string SearchText { get; set; } = string.Empty;

    public KeyboardElfItem? SelectedItem { get; set; }

    public KeyboardElfItem? LinkedItem { get; set; }

    public int SelectedIndex { get; set; }

    public System.Collections.Generic.Dictionary<string, object>? ExtraParams { get; set; }
}

/// <summary>
/// Describes one screen of the popup: Mode picks the layout, and only the fields that suit that
/// mode are filled in.
/// </summary>
public class KeyboardElfViewState
{
    public KeyboardElfViewMode Mode { get; set; }

    public IReadOnlyList<KeyboardElfItem> Items { get; set; } = Array.Empty<KeyboardElfItem>();

    public IReadOnlyList<KeyboardElfTabKind> Tabs { get; set; } = Array.Empty<KeyboardElfTabKind>();

    public KeyboardElfTabKind? SelectedTab { get; set; }

    public string HeaderText { get; set; } = string.Empty;

    public string EmptyTitle { get; set; } = string.Empty;

    public string EmptySubtitle { get; set; } = string.Empty;

    public string EmptyIconKey { get; set; } = string.Empty;

    /// <summary>
    /// The multi-tab path of BuildSearchState always gives at least three tabs (All plus two or
    /// more), and the single-tab path leaves Tabs empty.
    /// </summary>
    public bool ShowTabs => Tabs.Count > 1;

    /// <summary>
    /// Of the builders above, only BuildHistoryState sets HeaderText.
    /// </summary>
    public bool ShowHeader => !string.IsNullOrWhiteSpace(HeaderText);

    /// <summary>
    /// This is one shared instance that is returned on every access, and its properties have public
    /// setters.
    /// </summary>
    public static KeyboardElfViewState Empty { get; } = new()
    {
        Mode = KeyboardElfViewMode.Empty,
        Items = Array.Empty<KeyboardElfItem>(),
        Tabs = Array.Empty<KeyboardElfTabKind>()
    };
}

/*
 * Builds the widget toolbox's category groups and market filters. Groups is computed once from the
 * catalog's toolbox items, sorted by display name and split by Category into an everything group
 * plus three category groups. ConfigureFilters gets the security's market from ResolveMarket and
 * builds one filter per market whose predicate runs MatchesMarket, which narrows SupportsMarket.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalvaRia.Business;
using GalvaRia.Business.AI;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Workspace.DiyPage;

namespace GalvaRia.Product.Shell;

internal static class ProductToolboxCatalog
{
    /// <summary>
    /// Keys sent to the 资讯与工具 category even when their group name is not 工具.
    /// </summary>
    private static readonly HashSet<string> InformationWidgets = new()
    {
        WidgetKeys.FuturesF10,
        WidgetKeys.News,
        WidgetKeys.Community,
        WidgetKeys.FuturesProductChains,
        WidgetKeys.OverseasContractGrid,
        WidgetKeys.Basis,
        WidgetKeys.PositionAnalysis,
        WidgetKeys.SectorHeatmap
    };

    /// <summary>
    /// Keys that SupportsMarket limits to future and option markets, whatever their group.
    /// </summary>
    private static readonly HashSet<string> FuturesWidgets = new()
    {
        WidgetKeys.RelatedContractGrid, WidgetKeys.OverseasContractGrid, WidgetKeys.FuturesProductChains,
        WidgetKeys.Basis, WidgetKeys.PositionAnalysis
    };

    internal static IReadOnlyList<WidgetCapabilityGroup> Groups { get; } = CreateGroups();

    private static IReadOnlyList<WidgetCapabilityGroup> CreateGroups()
    {
        // The true argument makes the zh-CN comparison ignore case.
        var comparer = StringComparer.Create(CultureInfo.GetCultureInfo("zh-CN"), true);
        var items = WidgetCapabilityCatalog.ToolboxItems.OrderBy(item => item.DisplayName, comparer).ToArray();
        return
        [
            new("全部", items),
            new("行情", items.Where(item => Category(item) == "行情").ToArray()),
            new("交易", items.Where(item => Category(item) == "交易").ToArray()),
            new("资讯与工具", items.Where(item => Category(item) == "资讯与工具").ToArray())
        ];
    }

    /// <summary>
    /// The 交易 group is checked first, then the 工具 group or an InformationWidgets key; everything
    /// else falls to 行情, so each item lands in exactly one category group.
    /// </summary>
    private static string Category(WidgetCapabilityMetadata item) =>
        item.GroupName == "交易" ? "交易" : item.GroupName == "工具" || InformationWidgets.Contains(item.WidgetKey) ? "资讯与工具" : "行情";

    internal static string ResolveMarket(Security security)
    {
        // These index markets count as stock before the capability lookup runs.
        if (new[] { Markets.ShanghaiIndex, Markets.ShenzhenIndex, Markets.JalsavanIndex, Markets.JalsavanTreeIndustry }.Contains(security.Market))

            return "stock";
        // The bool result is ignored, so any type outside the three known strings, including
        // whatever a failed lookup leaves, maps to other.
        CapabilityMarketInstrumentTypes.TryResolve(security.Market.ToString(), out var type);
        return type switch
        {
            "security" => "stock",
            "future" => "future",
            "option" => "option",
            _ => "other"
        };
    }

    internal static bool SupportsMarket(string key, string market)
    {
        var widget = WidgetCapabilityCatalog.Find(key);
        // Find may return null; every ?. check then fails, so an unknown key is allowed unless it
        // is in FuturesWidgets.
        if (widget?.GroupName == "股票") return market == "stock";
        if (widget?.GroupName == "期权") return market == "option";
        if (widget?.GroupName == "交易" || FuturesWidgets.Contains(key)) return market is "future" or "option";
        return true;
    }

    private static bool MatchesMarket(string key, string market)
    {
        // Extra stock-only exclusion layered on SupportsMarket.
        if (market == "stock" && key == WidgetKeys.FuturesBidAskBoard) return false;
        return SupportsMarket(key, market);
    }

    internal static void ConfigureFilters(ToolboxOverlay toolbox, Security security, bool reset)
    {
        var current = ResolveMarket(security);
        var filters = new List<ToolboxFilterOption>
        {
            new("all", "不限", _ => true)
        };
        // For a futures security, current is future, so only the 期货 label gets 当前 appended; each
        // predicate keeps the keys MatchesMarket accepts for its own market.
        filters.AddRange(new[] { ("stock", "股票"), ("future", "期货"), ("option", "期权"), ("other", "其他") }.Select(market =>
            new ToolboxFilterOption(market.Item1, market.Item2 + (market.Item1 == current ? "(当前)" : string.Empty),
                key => MatchesMarket(key, market.Item1))));
        // A reset also passes current to ResetFilters; otherwise only the filter list is replaced.
        if (reset) toolbox.ResetFilters(filters, current);
        else toolbox.UpdateFilters(filters);
    }
}

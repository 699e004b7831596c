/*
 * Maps securities and list sources to the type of watch list they belong to. It also builds the
 * fixed display names and the add and remove menu labels for each type, and decides whether a
 * security's market falls under any active filter category. All members are stateless static
 * functions, so callers can use them in any order.
 */
using System.Collections.Generic;
using GalvaRia.Interface.WatchList;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Widgets.FutureSecurityList;

internal static class WatchListActionHelper
{
    /// <summary>
    /// Fails for null or bad securities; otherwise futures-self markets go to the FUTURES list and
    /// all others to JALSAVAN.
    /// </summary>
    public static bool TryGetEffectiveWatchListType(Security? security, out WatchListType watchListType)
    {
        // Exits early, so the market is read only for a usable security.
        if (Security.IsNullOrBad(security))
        {
            watchListType = WatchListType.None;
            return false;
        }

        watchListType = security.Market.IsFuturesSelf()
            ? WatchListType.FuturesWatchList
            : WatchListType.StockWatchList;
        return true;
    }

    /// <summary>
    /// Only the two known sources map to a list type. Every other source gives None and a false
    /// result.
    /// </summary>
    public static bool TryGetSourceWatchListType(WatchListSource source, out WatchListType watchListType)
    {
        watchListType = source switch
        {
            WatchListSource.FuturesWatchList => WatchListType.FuturesWatchList,
            WatchListSource.JalsavanWatchList => WatchListType.StockWatchList,
            _ => WatchListType.None
        };
        return watchListType != WatchListType.None;
    }

    /// <summary>
    /// Any type that is not one of the two lists falls back to the generic name.
    /// </summary>
    public static string GetWatchListName(WatchListType watchListType) => watchListType switch
    {
        WatchListType.FuturesWatchList => "期货通自选",
        WatchListType.StockWatchList => "同花顺自选",
        _ => "自选"
    };

    /// <summary>
    /// Puts the list name from GetWatchListName inside a fixed add phrase.
    /// </summary>
    public static string GetAddLabel(WatchListType watchListType) => $"加入{GetWatchListName(watchListType)}";

    /// <summary>
    /// Puts the list name from GetWatchListName inside a fixed remove phrase.
    /// </summary>
    public static string GetRemoveLabel(WatchListType watchListType) => $"从{GetWatchListName(watchListType)}删除";

    public static bool MatchesFilter(Security security, HashSet<FuturesFilterCategory> activeFilters)
    {
        // With no filters active, nothing matches, rather than everything.
        if (activeFilters.Count == 0)
            return false;

        Market mkt = security.Market;
        // Computed once because both the Futures check and the Other check use it.
        bool isDiy = mkt.IsDiyArbitrageMarket();

        // DIY arbitrage markets count as futures. A market can meet several categories, and the
        // first active one that matches returns true.
        if (activeFilters.Contains(FuturesFilterCategory.Futures) && (mkt.IsHomeFutures() || isDiy))
            return true;
        if (activeFilters.Contains(FuturesFilterCategory.Options) && mkt.IsOption())
            return true;
        if (activeFilters.Contains(FuturesFilterCategory.Overseas) && mkt.IsForeignExchange())
            return true;
        if (activeFilters.Contains(FuturesFilterCategory.Forex) && mkt.IsOneOfForeign())
            return true;
        if (activeFilters.Contains(FuturesFilterCategory.Gold) && mkt.IsGoldMarket())
            return true;
        // Other is the complement of the five checks above. For example, a market that is not home
        // futures, option, DIY arbitrage, foreign, foreign exchange or gold matches only when
        // Other is active.
        if (activeFilters.Contains(FuturesFilterCategory.Other))
        {
            bool isOther = !(mkt.IsHomeFutures() || mkt.IsOption() || isDiy || mkt.IsOneOfForeign() || mkt.IsForeignExchange() || mkt.IsGoldMarket());
            if (isOther)
                return true;
        }

        return false;
    }
}

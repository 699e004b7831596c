/*
 * Two enums: futures filter categories and watch list sources, each defaulting to its first
 * member.
 */
namespace GalvaRia.Widgets.FutureSecurityList;

public enum FuturesFilterCategory
{
    Futures,
    Options,
    Arbitrage,
    Overseas,
    Forex,
    Gold,
    Other
}

public enum WatchListSource
{
    AllMain,
    CzceNight,
    RecentlyViewed,
    FuturesWatchList,
    CustomArbitrage,
    JalsavanWatchList
}

/*
 * Groups exchange markets under display names and reorders option kinds by those groups.
 * NormalizeKinds walks the market names in the caller's order, or in DefaultMarketOrder when none
 * is given, and looks up the group for each name. For every market in that group, it copies each
 * kind whose market_code matches the market's string form, ignoring case. Each copy is stamped
 * with the group name and the matched Market. Kinds whose code matches no market in a listed group
 * are dropped, and names with no group are skipped.
 */
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;

namespace GalvaRia.Widgets.OptionT;

internal static class OptionMarketGroupCatalog
{
    /// <summary>
    /// Group order sets DefaultMarketOrder, and market order inside a group sets the output order
    /// within it; one group can span several markets, such as futures plus option markets.
    /// </summary>
    private static readonly IReadOnlyList<(string MarketName, Market[] Markets)> Groups =
    [
        ("上期所", [Markets.ShangHaiFutures]),
        ("郑商所", [Markets.ZhengZhouFutures, Markets.ZZSOption]),
        ("大商所", [Markets.DaLianFutures, Markets.DLSOption]),
        ("上能源", [Market.Parse("ShangNengYuan_XuNi")]),
        ("广期所", [Markets.GuangZhouFutures]),
        ("中金所", [Markets.ShanghaiIndex, Markets.ShenzhenIndex, Markets.IndexOption]),
        ("上海证券交易所",[Markets.ShanghaiFund]),
        ("深圳证券交易所",[Markets.ShenzhenFund])
    ];

    internal static IReadOnlyList<string> DefaultMarketOrder { get; } =
        Groups.Select(group => group.MarketName).ToArray();
    internal static List<OptionKind> NormalizeKinds(
        IEnumerable<OptionKind>? kinds,
        IEnumerable<string>? marketOrder = null)
    {
        // The input is read into an array once, because the inner Where filter scans it again for
        // every market.
        OptionKind[] orderedKinds = kinds?.ToArray() ?? Array.Empty<OptionKind>();
        if (orderedKinds.Length == 0)
        {
            return [];
        }

        IEnumerable<string> orderedMarketNames = marketOrder ?? DefaultMarketOrder;
        var orderedItems = new List<OptionKind>();
        foreach (string marketName in orderedMarketNames)
        {
            // With no matching group, FirstOrDefault returns the default tuple, whose Markets is
            // null; the check below skips that name. A name listed twice in marketOrder emits its
            // kinds twice.
            var group = Groups.FirstOrDefault(item => string.Equals(item.MarketName, marketName, StringComparison.Ordinal));
            if (group.Markets == null)
            {
                continue;
            }

            foreach (Market market in group.Markets)
            {
                string marketCode = market.ToString();
                foreach (OptionKind kind in orderedKinds.Where(item => string.Equals(item.market_code, marketCode, StringComparison.OrdinalIgnoreCase)))
                {
                    // The result holds new objects, so the input kinds keep their own MarketName
                    // and Market, and kinds matched under one market keep their input order.
                    orderedItems.Add(new OptionKind
                    {
                        MarketName = group.MarketName,
                        display_name = kind.display_name,
                        is_futures = kind.is_futures,
                        market_code = kind.market_code,
                        Market = market,
                        futures_code = kind.futures_code,
                        link_code = kind.link_code,
                        link_name = kind.link_name
                    });
                }
            }
        }

        return orderedItems;
    }
}

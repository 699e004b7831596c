/*
 * Static catalog for the market workspace: the primary tabs, the futures secondary tabs, label
 * lists, trade actions and placeholder indices. It also has helpers that map titles and actions to
 * tab ids and routes, choose the stock layout from a width, and filter items by keyword.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.Product
{
    public static class MarketWorkspaceModel
    {
        public const string StockTabId = "market.stock";
        public const double CompactStockLayoutWidth = 1180;
        private static readonly string[] FuturesSecondaryTabs = { "期货全景", "主力合约", "商品指数", "波动率指数", "行业分类", "中金所", "上期所", "大商所", "大商所月均价", "郑商所", "广期所", "上能源", "期货夜盘" };
        /// <summary>
        /// Titles here are what ResolveNavigationTabId matches against; only the extended tab
        /// passes true as its third argument.
        /// </summary>
        public static IReadOnlyList<MarketWorkspaceTab> Tabs { get; } = Array.AsReadOnly(new[] { new MarketWorkspaceTab("market.watchlist", "自选", false), new MarketWorkspaceTab("market.stock", "个股", false), new MarketWorkspaceTab("market.hs", "沪深京", false), new MarketWorkspaceTab("market.futures", "期货", false), new MarketWorkspaceTab("market.hk", "港股", false), new MarketWorkspaceTab("market.us", "美股", false), new MarketWorkspaceTab("market.uk", "英股", false), new MarketWorkspaceTab("market.global", "环球", false), new MarketWorkspaceTab("market.extended", "扩展", true), new MarketWorkspaceTab("market.discover", "发现", false) });
        public static IReadOnlyList<string> InformationTabs { get; } = new[] { "个股新闻", "个股公告", "个股研报", "个股扫雷", "行业资讯", "社区", "关联报价" };
        public static IReadOnlyList<string> IndicatorTabs { get; } = new[] { "成交量", "MACD", "KDJ", "RSI" };
        public static IReadOnlyList<string> TradeActions { get; } = Array.AsReadOnly(new[] { "买", "卖", "撤", "开户" });
        /// <summary>
        /// Buy and sell share the order route; any other string, including null, falls to None.
        /// </summary>
        public static MarketTradeRoute ResolveTradeRoute(string action)
            => action switch { "买" or "卖" => MarketTradeRoute.Order, "撤" => MarketTradeRoute.CancelOrders, "开户" => MarketTradeRoute.OpenAccountUnavailable, _ => MarketTradeRoute.None };
        /// <summary>
        /// Non-positive widths keep the full layout, so 1179 is compact while 0 and 1180 are not.
        /// </summary>
        public static bool UsesCompactStockLayout(double width) => width > 0 && width < CompactStockLayoutWidth;
        public static IReadOnlyList<string> ChartPeriods { get; } = new[] { "分时", "日K", "周K", "月K", "分钟" };
        /// <summary>
        /// Only the exact, untrimmed title "期货" yields secondary tabs; any other title gets an
        /// empty list.
        /// </summary>
        public static IReadOnlyList<string> GetNavigableSecondaryTabs(string primaryTabTitle) => primaryTabTitle == "期货" ? Array.AsReadOnly(FuturesSecondaryTabs) : Array.Empty<string>();
        /// <summary>
        /// Ordinal, case-sensitive match; returns null when no tab has the id.
        /// </summary>
        public static MarketWorkspaceTab FindTab(string id) => Tabs.FirstOrDefault(tab => string.Equals(tab.Id, id, StringComparison.Ordinal));
        public static bool UsesEmbeddedDiscoveryPage(string tabId)
            => tabId == "market.discover";
        /// <summary>
        /// The secondary argument is ignored; " 期货 " trims to a title and resolves to
        /// "market.futures", while blank or unknown titles give null.
        /// </summary>
        public static string ResolveNavigationTabId(string primary, string secondary)
            => string.IsNullOrWhiteSpace(primary) ? null : Tabs.FirstOrDefault(tab => string.Equals(tab.Title, primary.Trim(), StringComparison.Ordinal))?.Id;
        /// <summary>
        /// Every value is "--" until real quotes replace these entries.
        /// </summary>
        public static IReadOnlyList<MarketWorkspaceIndex> DefaultIndices { get; } = new[] { new MarketWorkspaceIndex("沪指", "--", "--", "--", "--"), new MarketWorkspaceIndex("深指", "--", "--", "--", "--"), new MarketWorkspaceIndex("创指", "--", "--", "--", "--"), new MarketWorkspaceIndex("科创综指", "--", "--", "--", "--") };
        public static IReadOnlyList<T> Filter<T>(IEnumerable<T> items, Func<T, string> code, Func<T, string> name, string keyword)
        {
            // A null or blank keyword returns an empty list rather than every item.
            var text = keyword?.Trim() ?? string.Empty;
            // Matches substrings of code or name without regard to case, so "60" matches code
            // "600000"; both selectors must return non-null strings.
            return text.Length == 0 ? Array.Empty<T>() : items.Where(item => code(item).Contains(text, StringComparison.OrdinalIgnoreCase) || name(item).Contains(text, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        public static IReadOnlyList<string> ExtensionItems { get; } = Array.AsReadOnly(new[] { "债券", "外汇", "黄金", "期权", "外盘" });
    }
}

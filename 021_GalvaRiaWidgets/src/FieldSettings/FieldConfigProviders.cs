/*
 * Builds the fixed set of grid field-configuration providers: one left-list provider, six OptionT
 * providers and nine grid-header providers for market and watchlist tabs. The public tab-index
 * constants look providers up by position in All. The OptionT key arrays are reused so that
 * several providers share the same field keys.
 */
using GalvaRia.Business.SecurityGrid.Definitions;
using System.Collections.Generic;

namespace GalvaRia.Widgets.FieldSettings
{
    public static class FieldConfigProviders
    {
        // 这些常量必须与下面 All 的位置严格对齐。
        public const int MarketHongKongStockTabIndex = 11;
        public const int MarketUsStockTabIndex = 12;
        public const int MarketUkStockTabIndex = 13;
        public const int MarketSectorTabIndex = 14;
        public const int MarketFuturesTabIndex = 0;
        public const int OptionTTabIndex = 1;
        public const int OptionTDefaultTabIndex = 1;
        public const int OptionTMarketTabIndex = 2;
        public const int OptionTTradeTabIndex = 3;
        public const int OptionTDerivedTabIndex = 4;
        public const int OptionTCustomTabIndex = 5;
        public const int WatchListStockTabIndex = 6;
        public const int MarketStockTabIndex = 7;
        public const int MarketForexTabIndex = 8;
        public const int LeftListTabIndex = 9;
        public const int WatchListRecentTabIndex = 10;

        /// <summary>
        /// Holds 22 keys, exactly the union of the market, trade and derived arrays below. The
        /// custom keys "24" and "30" are already in the market set.
        /// </summary>
        private static readonly string[] OptionTDefaultKeys =
        {
            "10",
            "264648",
            "199112",
            "527527",
            "24",
            "30",
            "13",
            "19",
            "65",
            "920456",
            "723641",
            "723646",
            "920341",
            "723642",
            "723643",
            "2980",
            "920342",
            "723854",
            "723855",
            "723856",
            "723857",
            "723858"
        };

        /// <summary>
        /// Matches the first ten entries of OptionTDefaultKeys in the same order.
        /// </summary>
        private static readonly string[] OptionTMarketKeys =
        {
            "10",
            "264648",
            "199112",
            "527527",
            "24",
            "30",
            "13",
            "19",
            "65",
            "920456"
        };

        /// <summary>
        /// Every key here also appears in OptionTDefaultKeys. "24" and "30" are shared with the
        /// market and custom sets.
        /// </summary>
        private static readonly string[] OptionTTradeKeys =
        {
            "24",
            "30",
            "723641",
            "723646",
            "723642",
            "723643",
            "2980"
        };

        private static readonly string[] OptionTCustomKeys =
        {
            "24",
            "30"
        };

        private static readonly string[] OptionTDerivedKeys =
        {
            "920341",
            "920342",
            "723854",
            "723855",
            "723856",
            "723857",
            "723858"
        };

        /// <summary>
        /// Takes no arguments, unlike the other providers, which get their title, board type and
        /// keys here.
        /// </summary>
        public static readonly IFieldConfigProvider LeftList = new LeftListFieldConfigProvider();

        /// <summary>
        /// Every OptionT provider passes board_type.calloption_hq_type last. Only the title, the second board
        /// type and the keys differ between them.
        /// </summary>
        public static readonly IFieldConfigProvider OptionT =
            new OptionTFieldConfigProvider(
                "当前表头",
                board_type.calloption_hq_type,
                OptionTDefaultKeys,
                board_type.calloption_hq_type);

        public static readonly IFieldConfigProvider OptionTDefault =
            new OptionTFieldConfigProvider(
                "默认表头",
                board_type.calloption_hq_default_type,
                OptionTDefaultKeys,
                board_type.calloption_hq_type);

        public static readonly IFieldConfigProvider OptionTMarket =
            new OptionTFieldConfigProvider(
                "行情",
                board_type.calloption_hq_market_type,
                OptionTMarketKeys,
                board_type.calloption_hq_type);

        public static readonly IFieldConfigProvider OptionTTrade =
            new OptionTFieldConfigProvider(
                "交易",
                board_type.calloption_hq_trade_type,
                OptionTTradeKeys,
                board_type.calloption_hq_type);

        public static readonly IFieldConfigProvider OptionTCustom =
            new OptionTFieldConfigProvider(
                "自定义",
                board_type.calloption_hq_custom_type,
                OptionTCustomKeys,
                board_type.calloption_hq_type);

        public static readonly IFieldConfigProvider OptionTDerived =
            new OptionTFieldConfigProvider(
                "衍生指标",
                board_type.calloption_hq_volatility_type,
                OptionTDerivedKeys,
                board_type.calloption_hq_type);

        /// <summary>
        /// For the market and watchlist tabs, the title and header name are equal. WatchListRecent
        /// differs, using 默认表头 with board_type.default_type.
        /// </summary>
        public static readonly IFieldConfigProvider WatchListStock =
            new GridHeaderFieldConfigProvider("自选", "自选", board_type.selfstock_type);

        public static readonly IFieldConfigProvider MarketFutures =
            new GridHeaderFieldConfigProvider("期货", "期货", board_type.futures_stock_type);

        public static readonly IFieldConfigProvider MarketStock =
            new GridHeaderFieldConfigProvider("股票", "股票", board_type.hsag_type);

        public static readonly IFieldConfigProvider MarketHongKongStock =
            new GridHeaderFieldConfigProvider("港股", "港股", board_type.hk_stock_type);

        public static readonly IFieldConfigProvider MarketUsStock =
            new GridHeaderFieldConfigProvider("美股", "美股", board_type.union_usa);

        public static readonly IFieldConfigProvider MarketUkStock =
            new GridHeaderFieldConfigProvider("英股", "英股", board_type.union_uk);

        public static readonly IFieldConfigProvider MarketSector =
            new GridHeaderFieldConfigProvider("板块", "板块", board_type.Industry_block_type);

        public static readonly IFieldConfigProvider MarketForex =
            new GridHeaderFieldConfigProvider("外汇", "外汇", board_type.foreign_exchange_type);

        public static readonly IFieldConfigProvider WatchListRecent =
            new GridHeaderFieldConfigProvider(
                "最近浏览",
                "默认表头",
                board_type.default_type);

        /// <summary>
        /// Index order is what the tab-index constants depend on. Reordering or inserting entries
        /// shifts every later constant's target, for example MarketSector at 14.
        /// </summary>
        public static IReadOnlyList<IFieldConfigProvider> All { get; } =
        [
            MarketFutures,
            OptionTDefault,
            OptionTMarket,
            OptionTTrade,
            OptionTDerived,
            OptionTCustom,
            WatchListStock,
            MarketStock,
            MarketForex,
            LeftList,
            WatchListRecent,
            MarketHongKongStock,
            MarketUsStock,
            MarketUkStock,
            MarketSector
        ];
    }
}

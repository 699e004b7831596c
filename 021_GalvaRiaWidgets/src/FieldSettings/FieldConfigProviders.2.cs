/*
 * Defines one static provider per field-settings tab. Each provider is built once from a display
 * label, a board_type and, for the option T tabs, a list of field keys. The tab index constants
 * match the positions of the providers in All.
 */
using System.Collections.Generic;
using GalvaRia.Business.SecurityGrid.Definitions;

namespace GalvaRia.Widgets.FieldSettings
{
    public static class FieldConfigProviders
    {
        /// <summary>
        /// Each constant equals its provider's position in All: MarketFutures is item 0 and
        /// WatchListRecent is item 11. Reordering All therefore means renumbering these.
        /// OptionTTabIndex shares the value 1 with OptionTDefaultTabIndex, and OptionT itself is
        /// not in All.
        /// </summary>
        public const int MarketFuturesTabIndex = 0;
        public const int OptionTTabIndex = 1;
        public const int OptionTDefaultTabIndex = 1;
        public const int OptionTMarketTabIndex = 2;
        public const int OptionTTradeTabIndex = 3;
        public const int OptionTDerivedTabIndex = 4;
        public const int OptionTCustomTabIndex = 5;
        public const int WatchListFuturesTabIndex = 6;
        public const int WatchListStockTabIndex = 7;
        public const int MarketStockTabIndex = 8;
        public const int MarketForexTabIndex = 9;
        public const int LeftListTabIndex = 10;
        public const int WatchListRecentTabIndex = 11;

        /// <summary>
        /// The default list contains every key of the market, trade, derived and custom lists: its
        /// first ten entries are exactly OptionTMarketKeys, and the rest add the trade and derived
        /// keys. These arrays must stay above the providers, because static fields initialize in
        /// textual order and a provider declared earlier would receive null.
        /// </summary>
        private static readonly string[] OptionTDefaultKeys =
        [
            "10", "264648", "199112", "527527", "24", "30", "13", "19", "65", "920456",
            "723641", "723646", "920341", "723642", "723643", "2980", "920342",
            "723854", "723855", "723856", "723857", "723858"
        ];

        private static readonly string[] OptionTMarketKeys =
        [
            "10", "264648", "199112", "527527", "24", "30", "13", "19", "65", "920456"
        ];

        private static readonly string[] OptionTTradeKeys =
        [
            "24", "30", "723641", "723646", "723642", "723643", "2980"
        ];

        /// <summary>
        /// "24" and "30" appear in the market, trade, custom and default lists; only the derived
        /// list leaves them out.
        /// </summary>
        private static readonly string[] OptionTCustomKeys =
        [
            "24", "30"
        ];

        private static readonly string[] OptionTDerivedKeys =
        [
            "920341", "920342", "723854", "723855", "723856", "723857", "723858"
        ];

        /// <summary>
        /// 左侧品种列表（传统表头专用）
        /// </summary>
        public static readonly IFieldConfigProvider LeftList = new LeftListFieldConfigProvider();

        /// <summary>
        /// Each option T provider passes its own board_type as the second argument but the same
        /// board_type.Option2 as the fourth. OptionT and OptionTDefault use the same key list and
        /// differ only in label and second argument.
        /// </summary>
        public static readonly IFieldConfigProvider OptionT =
            new OptionTFieldConfigProvider("当前表头", board_type.Option2,
                OptionTDefaultKeys, board_type.Option2);

        public static readonly IFieldConfigProvider OptionTDefault =
            new OptionTFieldConfigProvider("默认表头", board_type.Option7,
                OptionTDefaultKeys, board_type.Option2);

        public static readonly IFieldConfigProvider OptionTMarket =
            new OptionTFieldConfigProvider("行情", board_type.Option8,
                OptionTMarketKeys, board_type.Option2);

        public static readonly IFieldConfigProvider OptionTTrade =
            new OptionTFieldConfigProvider("交易", board_type.Option9,
                OptionTTradeKeys, board_type.Option2);

        public static readonly IFieldConfigProvider OptionTCustom =
            new OptionTFieldConfigProvider("自定义", board_type.Option10,
                OptionTCustomKeys, board_type.Option2);

        public static readonly IFieldConfigProvider OptionTDerived =
            new OptionTFieldConfigProvider("衍生指标", board_type.Option11,
                OptionTDerivedKeys, board_type.Option2);

        public static readonly IFieldConfigProvider WatchListFutures =
            new GridHeaderFieldConfigProvider("自选", "期货通自选", board_type.SelfOption);

        public static readonly IFieldConfigProvider WatchListStock =
            new GridHeaderFieldConfigProvider("自选", "同花顺自选", board_type.SelfStockOption);

        public static readonly IFieldConfigProvider MarketFutures =
            new GridHeaderFieldConfigProvider("期货", "期货", board_type.Futrue);

        /// <summary>
        /// Unlike the other grid header providers, no board_type argument is passed here.
        /// </summary>
        public static readonly IFieldConfigProvider MarketStock =
            new GridHeaderFieldConfigProvider("股票", "股票");

        public static readonly IFieldConfigProvider MarketForex =
            new GridHeaderFieldConfigProvider("外汇", "外汇", board_type.Forex);

        public static readonly IFieldConfigProvider WatchListRecent =
            new GridHeaderFieldConfigProvider("最近浏览", "默认表头", board_type.Browsing);

        /// <summary>
        /// 所有支持的 Provider 列表
        /// </summary>
        public static IReadOnlyList<IFieldConfigProvider> All { get; } =
        [
            MarketFutures,
            OptionTDefault,
            OptionTMarket,
            OptionTTrade,
            OptionTDerived,
            OptionTCustom,
            WatchListFutures,
            WatchListStock,
            MarketStock,
            MarketForex,
            LeftList,
            WatchListRecent
        ];
    }
}

/*
 * Holds the option-watch filter settings that are saved, along with the key constants and full
 * option lists those settings are built from. A new instance selects every market, abnormal type,
 * direction and moneyness, and opens on the exchange filter page. CreateDefault also sets the
 * remaining-days range to 0 through 366, which the plain constructor leaves null. Each selection
 * list is a new copy of a shared read-only list, so editing one config never changes the constants
 * or another config.
 */
using System.Collections.Generic;

namespace GalvaRia.Product.OptionWatchFiltering
{
    /// <summary>
    /// 持久化的筛选配置。
    /// </summary>
    public sealed class OptionWatchFilterConfig
    {
        /// <summary>
        /// The only difference from a plain new() is the remaining-days range. The lists are copied
        /// again here, so the returned object owns its own lists.
        /// </summary>
        public static OptionWatchFilterConfig CreateDefault()
        {
            return new OptionWatchFilterConfig
            {
                FilterKey = OptionWatchFilterKeys.ExchangeFilter,
                SelectedMarkets = new List<string>(OptionWatchFilterKeys.AllMarkets),
                SelectedAbnormal = new List<string>(OptionWatchFilterKeys.AllAbnormal),
                SelectedDirections = new List<string>(OptionWatchFilterKeys.AllDirections),
                SelectedMoney = new List<string>(OptionWatchFilterKeys.AllMoney),
                MinLeftDays = 0,
                MaxLeftDays = 366
            };
        }

        /// <summary>当前激活的筛选菜单页（市场 / 合约 / 自选）。</summary>
        public string FilterKey { get; set; } = OptionWatchFilterKeys.ExchangeFilter;

        /// <summary>
        /// Copied from the static list rather than referenced, so Add or Remove on this list leaves
        /// AllMarkets unchanged.
        /// </summary>
        public List<string> SelectedMarkets { get; set; } = new(OptionWatchFilterKeys.AllMarkets);

        public List<string> SelectedAbnormal { get; set; } = new(OptionWatchFilterKeys.AllAbnormal);

        public List<string> SelectedDirections { get; set; } = new(OptionWatchFilterKeys.AllDirections);

        public List<string> SelectedMoney { get; set; } = new(OptionWatchFilterKeys.AllMoney);

        /// <summary>
        /// Null after a plain construction; CreateDefault sets 0 here and 366 on MaxLeftDays.
        /// </summary>
        public double? MinLeftDays { get; set; }

        public double? MaxLeftDays { get; set; }

        public double? MinTradeVolume { get; set; }

        public double? MaxTradeVolume { get; set; }

        public double? MinPositionVolume { get; set; }

        public double? MaxPositionVolume { get; set; }

        public double? MinTradeAmount { get; set; }

        public double? MaxTradeAmount { get; set; }

        public string SecurityCode { get; set; } = string.Empty;
    }

    public static class OptionWatchFilterKeys
    {
        /// <summary>
        /// FilterKey holds one of these three strings.
        /// </summary>
        public const string ExchangeFilter = "ExchangeFilter";
        public const string ContractFilter = "ContractFilter";
        public const string FavorListFilter = "FavorListFilter";

        /// <summary>
        /// The full list is also the default selection in both construction paths.
        /// </summary>
        public static readonly IReadOnlyList<string> AllMarkets =
            ["SHFE", "ZCEX", "DCEX", "UCFS", "GZFE", "CFFE"];

        public static readonly IReadOnlyList<string> AllAbnormal =
            ["BigBuy", "BigSell", "FallQuickly", "RiseQuickly"];

        public static readonly IReadOnlyList<string> AllDirections =
            ["CallOption", "PutOption"];

        public static readonly IReadOnlyList<string> AllMoney =
            ["InTheMoneyOption", "OutOfMoneyOption"];
    }
}

/*
 * Holds one set of option-watch filter settings: a filter key, four string selection lists, a
 * security code and optional min/max bounds for left days, trade volume, position volume and trade
 * amount. A plain instance starts with every list filled from OptionWatchFilterKeys and all bounds
 * null, while CreateDefault also fills the left-day bounds.
 */
using System.Collections.Generic;

namespace GalvaRia.Product.OptionWatchFiltering;

/// <summary>
/// 股票期权过滤条件：交易市场（FilterKey/SelectedMarkets）、
/// 标的证券代码（SecurityCode）、距离到期日天数区间（LeftDay）及其他筛选字段。
/// </summary>
public sealed class OptionWatchFilterConfig
{
    public string FilterKey { get; set; } = "ExchangeFilter";
    /// <summary>
    /// Each list initializer copies the shared OptionWatchFilterKeys collection, so editing one
    /// config's selections leaves the key sets and other configs unchanged.
    /// </summary>
    public List<string> SelectedMarkets { get; set; } = new(OptionWatchFilterKeys.AllMarkets);
    public List<string> SelectedAbnormal { get; set; } = new(OptionWatchFilterKeys.AllAbnormal);
    public List<string> SelectedDirections { get; set; } = new(OptionWatchFilterKeys.AllDirections);
    public List<string> SelectedMoney { get; set; } = new(OptionWatchFilterKeys.AllMoney);
    public string SecurityCode { get; set; } = string.Empty;
    public double? MinLeftDays { get; set; }
    public double? MaxLeftDays { get; set; }
    public double? MinTradeVolume { get; set; }
    public double? MaxTradeVolume { get; set; }
    public double? MinPositionVolume { get; set; }
    public double? MaxPositionVolume { get; set; }
    public double? MinTradeAmount { get; set; }
    public double? MaxTradeAmount { get; set; }

    /// <summary>
    /// Differs from the parameterless constructor only in MinLeftDays and MaxLeftDays, which the
    /// constructor leaves null.
    /// </summary>
    public static OptionWatchFilterConfig CreateDefault()
    {
        // LeftDay 过滤条件默认范围为 0~366。
        return new OptionWatchFilterConfig
        {
            FilterKey = "ExchangeFilter",
            SelectedMarkets = new List<string>(OptionWatchFilterKeys.AllMarkets),
            SelectedAbnormal = new List<string>(OptionWatchFilterKeys.AllAbnormal),
            SelectedDirections = new List<string>(OptionWatchFilterKeys.AllDirections),
            SelectedMoney = new List<string>(OptionWatchFilterKeys.AllMoney),
            MinLeftDays = 0,
            MaxLeftDays = 366
        };
    }
}

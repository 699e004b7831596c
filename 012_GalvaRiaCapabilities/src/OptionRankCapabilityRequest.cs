/*
 * Holds the inputs for ranking options across the market: an expiry window, a scan limit, an
 * exchange, volume, position and order-book filters, the metrics to rank by, shared paging, option
 * side and sort direction. The Description text and data-annotation ranges describe each field and
 * its bounds to callers.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;
using ModelSecurity = GalvaRia.Model.Security;

namespace GalvaRia.Capabilities;

public sealed class OptionRankCapabilityRequest
{
    /// <summary>
    /// MinExpireDays and MaxExpireDays bound an inclusive window of remaining days, so 0 and 10
    /// cover contracts expiring within the next 0 to 10 days.
    /// </summary>
    [Description("到期剩余天数下限（含），默认 0；已到期合约不会返回")]
    [DefaultValue(0), Range(0, 3650)]
    public int MinExpireDays { get; set; }

    [Description("到期剩余天数上限（含）；例如 10 表示筛选未来 0-10 天到期，默认 5")]
    [DefaultValue(5), Range(0, 3650)]
    public int MaxExpireDays { get; set; } = 5;

    /// <summary>
    /// Zero here means no limit rather than no contracts, while a positive value caps the scan at
    /// up to 5000 candidates.
    /// </summary>
    [Description("候选期权扫描上限；0 表示扫描行情中心返回的全部期权，正数表示最多扫描该数量，最大 5000")]
    [DefaultValue(0), Range(0, 5000)]
    public int MaxContracts { get; set; }

    [Description("可选交易所或市场代码过滤，例如 SHFE、DCE、UCFX；不填表示全部市场")]
    public string? Exchange { get; set; }

    [Description("成交量下限，可选；设置后缺失成交量的期权不会匹配")]
    public double? MinimumVolume { get; set; }

    [Description("成交量上限，可选；例如查低成交量期权可设置该值")]
    public double? MaximumVolume { get; set; }

    [Description("持仓量下限，可选；设置后缺失持仓量的期权不会匹配")]
    public double? MinimumPosition { get; set; }

    [Description("持仓量上限，可选；设置后缺失持仓量的期权不会匹配")]
    public double? MaximumPosition { get; set; }

    [Description("是否在同一次候选池行情读取中附带买一、卖一、买一量和卖一量；按价差筛选或排行时会自动启用")]
    public bool IncludeLiquidityProjection { get; set; }

    [Description("买卖一档价差百分比上限，可选；盘口缺失的候选无法匹配")]
    public double? MaximumBidAskSpreadPercent { get; set; }

    [Description("买一量下限，可选；盘口缺失的候选无法匹配")]
    public double? MinimumBidVolume { get; set; }

    [Description("卖一量下限，可选；盘口缺失的候选无法匹配")]
    public double? MinimumAskVolume { get; set; }

    /// <summary>
    /// Takes one to eight metric names, and each gets its own ranking that shares Page, PageSize
    /// and SortOrder with the others.
    /// </summary>
    [Description("需要独立排行的指标数组，默认 volume、position；可选 changePercent、volume、position、bidAskSpreadPercent、bidVolume、askVolume、impliedVolatility、delta、absoluteDelta、gamma、rho、theta、vega、latest、exercisePrice、daysToExpiry")]
    [MinLength(1), MaxLength(8)]
    public string[] Metrics { get; set; } = ["volume", "position"];

    [Description("每个指标榜单共用的页码，从 1 开始，默认 1")]
    [DefaultValue(1), Range(1, 10000)]
    public int Page { get; set; } = 1;

    [Description("每个指标榜单各自的单页条数，默认 10，最大 50")]
    [DefaultValue(10), Range(1, 50)]
    public int PageSize { get; set; } = 10;

    [Description("期权方向：all/call/put，也支持认购/认沽；默认 all")]
    public string OptionType { get; set; } = "all";

    [Description("所有指标榜单的排序方向：desc/asc；默认 desc")]
    [DefaultValue("desc")]
    public string SortOrder { get; set; } = "desc";
}

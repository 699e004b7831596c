/*
 * Collects optional filters for fetching historical bars. It covers the contract, the period, how
 * many bars to return, a date range and which fields to include. No property is marked Required
 * here.
 */
using System.ComponentModel;

namespace GalvaRia.Capabilities.Quote;

public sealed class GetHistoryBarsCapabilityRequest
{
    [Description("品种名或合约代码关键词，优先使用；为空时使用当前工作区合约")]
    public string? Keyword { get; set; }

    [Description("合约代码，需配合 market 使用")]
    public string? Code { get; set; }

    [Description("市场代码，仅在明确知道时传入")]
    public string? Market { get; set; }

    [Description("K 线周期，默认 1d")]
    public string Period { get; set; } = "1d";

    /// <summary>
    /// Defaults to 100. Only the description mentions the 500 limit.
    /// </summary>
    [Description("返回根数，默认 100，最大 500")]
    public int Count { get; set; } = 100;

    /// <summary>
    /// The dates stay strings, in either of the two formats the descriptions name.
    /// </summary>
    [Description("起始日期 yyyyMMdd 或 yyyy-MM-dd，可选")]
    public string? StartDate { get; set; }

    [Description("结束日期 yyyyMMdd 或 yyyy-MM-dd，可选")]
    public string? EndDate { get; set; }

    [Description("逗号分隔字段，如 open,high,low,close,volume,position")]
    public string? Fields { get; set; }
}

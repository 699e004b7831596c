/*
 * Request for computing a technical indicator over K-line bars; when a caller omits them, the
 * defaults supply MA, the 1d period and 100 bars.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace GalvaRia.Capabilities.Quote;

public sealed class CalculateIndicatorCapabilityRequest
{
    [Description("品种名或合约代码关键词，优先使用；为空时使用当前工作区合约")]
    public string? Keyword { get; set; }
    [Description("合约代码，需配合 market 使用")]
    public string? Code { get; set; }
    [Description("市场代码，仅在明确知道时传入")]
    public string? Market { get; set; }
    [Required]
    [Description("指标名，如 MA/MACD/RSI/KDJ")]
    public string Indicator { get; set; } = "MA";
    [Description("指标参数，如 MA 的 5,20")]
    public string? Parameters { get; set; }
    [Description("K 线周期，如 1d/5m，默认 1d")]
    public string? Period { get; set; } = "1d";
    [Description("K 线根数，默认 100")]
    public int Count { get; set; } = 100;
}

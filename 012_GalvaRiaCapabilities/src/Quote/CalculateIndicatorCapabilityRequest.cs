/*
 * Input for an indicator calculation, with each target and setting given as an optional string so
 * that defaults and target resolution are left to the code that consumes the request.
 */
using System.ComponentModel;

namespace GalvaRia.Capabilities.Quote;

public sealed class CalculateIndicatorCapabilityRequest
{
    [Description("品种名或合约代码关键词；外部 AI 调用必须显式提供目标，内部调用为空时可使用当前工作区合约")]
    public string? Keyword { get; set; }

    [Description("合约代码，需配合 market 使用")]
    public string? Code { get; set; }

    [Description("市场代码，仅在明确知道时传入")]
    public string? Market { get; set; }

    [Description("周期，如 1m、5m、15m、30m、1h、1d、1w，默认 15m")]
    public string? Period { get; set; }

    [Description("指标名称，如 MA、EMA、MACD、KDJ、RSI、BOLL、ATR、VWAP，默认 MA")]
    public string? Indicator { get; set; }

    [Description("指标参数，如 5、20，或 9")]
    public string? Parameters { get; set; }

    /// <summary>
    /// Count is the only non-nullable member, and its 200 initializer applies whenever a caller or
    /// deserializer leaves it unset.
    /// </summary>
    [Description("读取 K 线根数，默认 200")]
    public int Count { get; set; } = 200;
}

/*
 * Defines the range-statistics request and the record of statistics returned for it. The request
 * names its target either by keyword or by code with market, and defaults to 100 bars of period
 * 1d.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using GalvaRia.Interface;
using GalvaRia.Interface.Capabilities;

namespace GalvaRia.Capabilities.Quote;

public sealed class GetRangeStatsCapabilityRequest
{
    [Description("品种名或合约代码关键词；外部 AI 调用必须显式提供目标，内部调用为空时可使用当前工作区合约")]
    public string? Keyword { get; set; }

    /// <summary>
    /// Code is meant to be given together with Market, but nothing in this class enforces that
    /// pairing.
    /// </summary>
    [Description("合约代码，需配合 market 使用")]
    public string? Code { get; set; }

    [Description("市场代码，仅在明确知道时传入")]
    public string? Market { get; set; }

    [Description("K 线周期，如 1d/5m，默认 1d")]
    public string Period { get; set; } = "1d";

    [Description("K 线根数，默认 100")]
    public int Count { get; set; } = 100;
}

/// <summary>
/// Every statistic is a non-null double except PreviousClose, so the previous close is the only
/// value that can be reported as absent.
/// </summary>
public sealed record GetRangeStatsCapabilityResult(
    [property: JsonPropertyName("resolvedCode")] string ResolvedCode,
    [property: JsonPropertyName("resolvedMarket")] string ResolvedMarket,
    [property: JsonPropertyName("period")] string Period,
    [property: JsonPropertyName("count")] int Count,
    [property: JsonPropertyName("startPrice")] double StartPrice,
    [property: JsonPropertyName("endPrice")] double EndPrice,
    [property: JsonPropertyName("returnPercent")] double ReturnPercent,
    [property: JsonPropertyName("highest")] double Highest,
    [property: JsonPropertyName("lowest")] double Lowest,
    [property: JsonPropertyName("amplitudePercent")] double AmplitudePercent,
    [property: JsonPropertyName("averagePrice")] double AveragePrice,
    [property: JsonPropertyName("volatilityPercent")] double VolatilityPercent,
    [property: JsonPropertyName("previousClose")] double? PreviousClose);

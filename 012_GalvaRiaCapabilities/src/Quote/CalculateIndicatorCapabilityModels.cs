/*
 * Holds the input and output shapes for the indicator capability. The request class is a settable
 * DTO with defaults and descriptions. The two records are serialized with explicit camelCase JSON
 * names that match the capability's output schema.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using GalvaRia.Interface.Capabilities;

namespace GalvaRia.Capabilities.Quote;

/// <summary>
/// Defaults are Indicator "MA", Period "1d" and Count 100. Count is not range-checked here and is
/// passed to the candle query unchanged.
/// </summary>
public sealed class CalculateIndicatorCapabilityRequest
{
    [Required]
    [Description("指标名，如 MA/MACD/RSI/KDJ")]
    public string Indicator { get; set; } = "MA";

    [Description("指标参数，如 MA 的 5,20")]
    public string? Parameters { get; set; }

    [Description("品种名或合约代码关键词；外部 AI 调用必须显式提供目标，内部调用为空时可使用当前工作区合约")]
    public string? Keyword { get; set; }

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
/// 指标计算结果。
/// </summary>
public sealed record CalculateIndicatorCapabilityResult(
    [property: JsonPropertyName("resolvedCode")] string ResolvedCode,
    [property: JsonPropertyName("resolvedMarket")] string ResolvedMarket,
    [property: JsonPropertyName("period")] string Period,
    [property: JsonPropertyName("indicator")] string Indicator,
    [property: JsonPropertyName("parameters")] string Parameters,
    [property: JsonPropertyName("summary")] string Summary,
    [property: JsonPropertyName("values")] IReadOnlyDictionary<string, double?> Values,
    [property: JsonPropertyName("windowEndBarTime")] string? WindowEndBarTime,
    [property: JsonPropertyName("windowTimeSemantics")] string WindowTimeSemantics,
    [property: JsonPropertyName("referenceClose")] double? ReferenceClose,
    [property: JsonPropertyName("priceComparisons")] IReadOnlyList<IndicatorPriceComparison> PriceComparisons);

/// <summary>
/// 指标值与参考 close 的相对位置结论记录。
/// </summary>
public sealed record IndicatorPriceComparison(
    [property: JsonPropertyName("indicatorKey")] string IndicatorKey,
    [property: JsonPropertyName("indicatorValue")] double IndicatorValue,
    [property: JsonPropertyName("relation")] string Relation,
    [property: JsonPropertyName("summary")] string Summary);

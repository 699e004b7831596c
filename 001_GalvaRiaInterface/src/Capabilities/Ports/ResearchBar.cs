/*
 * ResearchBar holds one daily K-line bar and validates its inputs on construction: the date must
 * be non-blank text, and each of the six numeric fields may be null but must be finite when
 * present. The constructor passes every value through RequireText or RequireFinite, so an invalid
 * argument throws before any later field is assigned. Null prices and volumes are written to JSON
 * as explicit nulls rather than left out, and a missing quality-issue list becomes an empty array.
 */
namespace GalvaRia.Interface.Capabilities.Ports;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>市场研究数据源活动六要素的一根日线 K 线。</summary>
public sealed record ResearchBar
{
    /// <summary>创建一根日线 K 线。</summary>
    public ResearchBar(
        string date,
        double? open,
        double? high,
        double? low,
        double? close,
        double? volume,
        double? amount,
        bool complete,
        bool validForCalculation,
        IReadOnlyList<string>? qualityIssues = null)
    {
        // Whitespace-only dates such as "  " are rejected the same way as null or empty ones.
        Date = RequireText(date, nameof(date));
        // A null value passes through unchanged, which is how rejected values stay empty; NaN or
        // an infinity throws ArgumentOutOfRangeException naming the parameter.
        Open = RequireFinite(open, nameof(open));
        High = RequireFinite(high, nameof(high));
        Low = RequireFinite(low, nameof(low));
        Close = RequireFinite(close, nameof(close));
        Volume = RequireFinite(volume, nameof(volume));
        Amount = RequireFinite(amount, nameof(amount));
        Complete = complete;
        ValidForCalculation = validForCalculation;
        // Substituting an empty array keeps QualityIssues non-null for readers.
        QualityIssues = qualityIssues ?? Array.Empty<string>();
    }

    /// <summary>K 线日期。</summary>
    [JsonPropertyName("date")]
    public string Date { get; init; }

    /// <summary>开盘价；被质量门拒绝时显式保持空值。</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    [JsonPropertyName("open")]
    public double? Open { get; init; }

    /// <summary>最高价；被质量门拒绝时显式保持空值。</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    [JsonPropertyName("high")]
    public double? High { get; init; }

    /// <summary>最低价；被质量门拒绝时显式保持空值。</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    [JsonPropertyName("low")]
    public double? Low { get; init; }

    /// <summary>收盘价；被质量门拒绝时显式保持空值。</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    [JsonPropertyName("close")]
    public double? Close { get; init; }

    /// <summary>成交量；被质量门拒绝时显式保持空值。</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    [JsonPropertyName("volume")]
    public double? Volume { get; init; }

    /// <summary>成交额；被质量门拒绝时显式保持空值。</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    [JsonPropertyName("amount")]
    public double? Amount { get; init; }

    /// <summary>该 bar 是否完整。</summary>
    [JsonPropertyName("complete")]
    public bool Complete { get; init; }

    /// <summary>是否可用于指标计算。</summary>
    [JsonPropertyName("validForCalculation")]
    public bool ValidForCalculation { get; init; }

    /// <summary>结构质量问题；按质量门稳定名称排序，不能证明事实正确性。</summary>
    [JsonPropertyName("qualityIssues")]
    public IReadOnlyList<string> QualityIssues { get; init; }

    /// <summary>
    /// Throws ArgumentException carrying the given parameter name; otherwise the value is returned
    /// as is, without trimming.
    /// </summary>
    private static string RequireText(string value, string parameterName) =>
        string.IsNullOrWhiteSpace(value) ? throw new ArgumentException("值不能为空。", parameterName) : value;

    /// <summary>
    /// Being internal lets other code in the assembly apply the same finiteness rule.
    /// </summary>
    internal static double? RequireFinite(double? value, string parameterName)
    {
        // double.IsFinite is false for NaN and for positive or negative infinity, so a large value
        // such as 1e308 still passes.
        if (value is not null && !double.IsFinite(value.Value))
            throw new ArgumentOutOfRangeException(parameterName, "技术证据数值必须是 finite double。");

        return value;
    }
}

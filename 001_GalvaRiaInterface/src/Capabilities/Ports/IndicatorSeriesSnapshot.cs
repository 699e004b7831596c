/*
 * Holds one indicator's computed output as named series of nullable doubles, with per-series
 * warm-up bar counts and algorithm version strings, under camelCase JSON names. The constructor
 * checks its inputs and throws on the first bad one, so a constructed instance has a non-blank
 * indicator name, non-null dictionaries, non-blank series keys, no NaN or infinite values and no
 * negative warm-up count.
 */
namespace GalvaRia.Interface.Capabilities.Ports;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// 使用 finite double 或 null 编码无效和预热值的指标序列。
/// </summary>
public sealed record IndicatorSeriesSnapshot
{
    /// <summary>
    /// 初始化指标序列并校验 OHLCV 对齐值。
    /// </summary>
    public IndicatorSeriesSnapshot(
        string indicator,
        string parameters,
        IReadOnlyDictionary<string, IReadOnlyList<double?>> values,
        IReadOnlyDictionary<string, int> warmupBars,
        IReadOnlyDictionary<string, string> algorithmVersions)
    {
        Indicator = string.IsNullOrWhiteSpace(indicator) ? throw new ArgumentException("指标名不能为空。", nameof(indicator)) : indicator;
        // Parameters is stored without any check, so a null or blank string passes through
        // unchanged.
        Parameters = parameters;
        Values = values ?? throw new ArgumentNullException(nameof(values));
        foreach (var (key, series) in Values)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentException("指标序列键不能为空。", nameof(values));
            }
            ArgumentNullException.ThrowIfNull(series, nameof(values));
            foreach (var value in series)
            {
                // Null entries are allowed as invalid or warm-up markers; only a present value
                // that is NaN or infinite is rejected, so [null, 1.5] passes while [double.NaN]
                // throws.
                if (value.HasValue && !double.IsFinite(value.Value))
                {
                    throw new ArgumentOutOfRangeException(nameof(values), "指标序列值必须是 finite double 或 null。");
                }
            }
        }

        WarmupBars = warmupBars ?? throw new ArgumentNullException(nameof(warmupBars));
        foreach (var (key, bars) in WarmupBars)
        {
            // Zero bars is allowed, and these keys are not compared with the keys of Values.
            if (string.IsNullOrWhiteSpace(key) || bars < 0)
            {
                throw new ArgumentException("指标预热根数无效。", nameof(warmupBars));
            }
        }

        // Version entries are not inspected; only the dictionary itself must be non-null.
        AlgorithmVersions = algorithmVersions ?? throw new ArgumentNullException(nameof(algorithmVersions));
    }

    [JsonPropertyName("indicator")]
    public string Indicator { get; init; }

    [JsonPropertyName("parameters")]
    public string Parameters { get; init; }

    [JsonPropertyName("values")]
    public IReadOnlyDictionary<string, IReadOnlyList<double?>> Values { get; init; }

    [JsonPropertyName("warmupBars")]
    public IReadOnlyDictionary<string, int> WarmupBars { get; init; }

    [JsonPropertyName("algorithmVersions")]
    public IReadOnlyDictionary<string, string> AlgorithmVersions { get; init; }
}

/*
 * Defines immutable JSON-serialized records for technical research data: single computed facts,
 * source unit evidence, a window of price bars, and indicator series aligned to those bars. Each
 * constructor checks its arguments and throws an ArgumentException-family error on bad input, so
 * an instance built through it meets its rules. The period must be "1d" or "1w" in TechnicalFact,
 * TechnicalWindow and NumericSeries. TechnicalWindow checks every NumericSeries it receives
 * against its own period and bar count, so each series must already be built to the window's
 * length.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalvaRia.Interface.Capabilities.Ports;

public sealed record TechnicalFact : IEquatable<TechnicalFact>
{
    [JsonPropertyName("key")]
    public string Key { get; init; }
    [JsonPropertyName("period")]
    public string Period { get; init; }
    [JsonPropertyName("asOfDate")]
    public string AsOfDate { get; init; }
    /// <summary>
    /// JsonIgnoreCondition.Never keeps this property in the JSON output even when it is null,
    /// whatever default ignore setting the serializer options use.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    [JsonPropertyName("value")]
    public object? Value { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    [JsonPropertyName("unit")]
    public string Unit { get; init; }
    [JsonPropertyName("inputRefs")]
    public IReadOnlyList<string> InputRefs { get; init; }
    [JsonPropertyName("algorithm")]
    public string Algorithm { get; init; }
    public TechnicalFact(string key, string period, string asOfDate, object? value, string unit, IReadOnlyList<string> inputRefs, string algorithm)
    {
        Key = string.IsNullOrWhiteSpace(key) ? throw new ArgumentException("事实键不能为空。", nameof(key)) : key;
        // Only the exact ordinal strings "1d" and "1w" pass; for example "1D" or "1M" throws.
        Period = period is "1d" or "1w" ? period : throw new ArgumentException("周期必须是 1d 或 1w。", nameof(period));
        AsOfDate = string.IsNullOrWhiteSpace(asOfDate) ? throw new ArgumentException("事实日期不能为空。", nameof(asOfDate)) : asOfDate;
        // Validation runs before any value is stored, so a rejected value never reaches the
        // property.
        ValidateValue(value);
        Value = value;
        // Unit is stored without checks and may be null; the Never ignore condition then writes it
        // as null.
        Unit = unit;
        InputRefs = inputRefs ?? throw new ArgumentNullException(nameof(inputRefs));
        Algorithm = string.IsNullOrWhiteSpace(algorithm) ? throw new ArgumentException("算法版本不能为空。", nameof(algorithm)) : algorithm;
    }
    private static void ValidateValue(object? value)
    {
        // && binds tighter than ||, so the value is rejected if it is a non-finite double or a
        // non-finite float. double.NaN or float.PositiveInfinity throws, while 1.5 passes. Values
        // of any other type, including null, are not inspected.
        if (value is double d && !double.IsFinite(d) || value is float f && !float.IsFinite(f))
            throw new ArgumentOutOfRangeException(nameof(value), "技术事实数值必须是 finite number、字符串、布尔值或 null。");
    }
}

/// <summary>原始商业币种和基础单位的明文证据；消费者不得用后缀或量级猜币种。</summary>
public sealed record TechnicalSourceUnits(
    [property: JsonPropertyName("price")] string Price,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never), JsonPropertyName("volume")] string Volume,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never), JsonPropertyName("amount")] string Amount);

/// <summary>只暴露本次权威读取到的交易日；startDate/endDate 缺省也必须显式参与 identity。</summary>
public sealed record TechnicalWindow : IEquatable<TechnicalWindow>
{
    [JsonPropertyName("period")]
    public string Period { get; init; }
    [JsonPropertyName("inputCount")]
    public int InputCount { get; init; }
    [JsonPropertyName("displayCount")]
    public int DisplayCount { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    [JsonPropertyName("startDate")]
    public string StartDate { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    [JsonPropertyName("endDate")]
    public string EndDate { get; init; }
    [JsonPropertyName("bars")]
    public IReadOnlyList<ResearchBar> Bars { get; init; }
    [JsonPropertyName("indicators")]
    public IReadOnlyList<NumericSeries> Indicators { get; init; }
    public TechnicalWindow(string period, int inputCount, int displayCount, string startDate, string endDate, IReadOnlyList<ResearchBar> bars, IReadOnlyList<NumericSeries> indicators)
    {
        Period = period is "1d" or "1w" ? period : throw new ArgumentException("周期必须是 1d 或 1w。", nameof(period));
        // For example, inputCount 120, displayCount 60 and 60 bars pass, while 59 bars or
        // inputCount 50 throw. bars.Count is read here, before the null check on bars below, so a
        // null bars list fails at this line.
        if (inputCount < 0 || displayCount < 0 || displayCount != bars.Count || inputCount < displayCount)
            throw new ArgumentOutOfRangeException(nameof(inputCount), "窗口数量必须满足 inputCount >= displayCount == bars.Count。");
        InputCount = inputCount;
        DisplayCount = displayCount;
        // Both dates are stored unchecked and may be null; they are still written to JSON because
        // of the Never ignore condition.
        StartDate = startDate;
        EndDate = endDate;
        Bars = bars ?? throw new ArgumentNullException(nameof(bars));
        Indicators = indicators ?? throw new ArgumentNullException(nameof(indicators));
        // Each indicator must use the same period under an ordinal comparison and hold one value
        // per bar. For 60 bars, every series needs exactly 60 values.
        foreach (var indicator in Indicators)
            if (!string.Equals(indicator.Period, Period, StringComparison.Ordinal) || indicator.Values.Count != Bars.Count)
                throw new ArgumentException("指标周期或序列长度与窗口不一致。", nameof(indicators));
    }
}

/// <summary>与展示行对齐的数值指标；不会剪切前置暖机数据。</summary>
public sealed record NumericSeries : IEquatable<NumericSeries>
{
    [JsonPropertyName("key")]
    public string Key { get; init; }
    [JsonPropertyName("period")]
    public string Period { get; init; }
    [JsonPropertyName("algorithm")]
    public string Algorithm { get; init; }
    [JsonPropertyName("parameters")]
    public IReadOnlyList<double> Parameters { get; init; }
    [JsonPropertyName("unit")]
    public string Unit { get; init; }
    [JsonPropertyName("warmupBars")]
    public int WarmupBars { get; init; }
    [JsonPropertyName("values")]
    public IReadOnlyList<double?> Values { get; init; }
    public NumericSeries(string key, string period, string algorithm, IReadOnlyList<double> parameters, string unit, int warmupBars, IReadOnlyList<double?> values)
    {
        // Arguments are checked in parameter order, so the first invalid one determines which
        // exception is thrown.
        Key = RequireText(key, "key");
        Period = RequirePeriod(period, "period");
        Algorithm = RequireText(algorithm, "algorithm");
        Parameters = RequireFinite(parameters, nameof(parameters));
        Unit = RequireText(unit, "unit");
        // warmupBars only has to be non-negative; it is not compared with the length of values.
        if (warmupBars < 0) throw new ArgumentOutOfRangeException(nameof(warmupBars));
        WarmupBars = warmupBars;
        Values = RequireFinite(values, nameof(values));
    }
    private static string RequirePeriod(string value, string parameterName) => value is "1d" or "1w"
        ? value
        : throw new ArgumentException("周期必须是 1d 或 1w。", parameterName);
    /// <summary>
    /// This overload checks the parameter list: it must be non-null and every element must be
    /// finite, so NaN or infinity throws.
    /// </summary>
    private static IReadOnlyList<double> RequireFinite(IReadOnlyList<double> values, string parameterName)
    {
        ArgumentNullException.ThrowIfNull(values, parameterName);
        for (var i = 0; i < values.Count; i++) if (!double.IsFinite(values[i])) throw new ArgumentOutOfRangeException(parameterName, "技术指标参数必须是 finite double。");
        return values;
    }
    /// <summary>
    /// This overload checks indicator values: null entries are allowed and skipped by the pattern
    /// match, and only present numbers must be finite.
    /// </summary>
    private static IReadOnlyList<double?> RequireFinite(IReadOnlyList<double?> values, string parameterName)
    {
        ArgumentNullException.ThrowIfNull(values, parameterName);
        for (var i = 0; i < values.Count; i++) if (values[i] is { } value && !double.IsFinite(value)) throw new ArgumentOutOfRangeException(parameterName, "技术指标值必须是 finite double 或 null。");
        return values;
    }
    /// <summary>
    /// Any null, empty or whitespace-only text is rejected, and the error names the given
    /// parameter.
    /// </summary>
    private static string RequireText(string value, string parameterName)
        => string.IsNullOrWhiteSpace(value) ? throw new ArgumentException("值不能为空。", parameterName) : value;
}

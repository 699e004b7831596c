/*
 * Three immutable records carry aligned price-series output, with JSON key names fixed by
 * attributes. A summary reports one security's sample count, optional window bounds and missing
 * dates. A row holds one date-time, a list of per-security values and an optional ratio with a
 * status string. Each record stores its constructor arguments as given and can be deconstructed
 * positionally.
 */
using System.Collections.Generic;
using GalvaRia.Interface;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Model;

namespace GalvaRia.Capabilities.Quote;

public sealed record AlignedSeriesSecuritySummary
{
    /// <summary>
    /// Arguments are stored unchanged with no checks, so a negative count or a null list is
    /// accepted.
    /// </summary>
    public AlignedSeriesSecuritySummary(
        CapabilityCollectionSecurity Security,
        int SampleCount,
        string? WindowStart,
        string? WindowEnd,
        IReadOnlyList<string> MissingDates)
    {
        this.Security = Security;
        this.SampleCount = SampleCount;
        this.WindowStart = WindowStart;
        this.WindowEnd = WindowEnd;
        this.MissingDates = MissingDates;
    }

    /// <summary>
    /// The attribute fixes the JSON key, so renaming the property does not change the serialized
    /// name.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("security")]
    public CapabilityCollectionSecurity Security { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("sampleCount")]
    public int SampleCount { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("windowStart")]
    public string? WindowStart { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("windowEnd")]
    public string? WindowEnd { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("missingDates")]
    public IReadOnlyList<string> MissingDates { get; init; }

    /// <summary>
    /// Supports positional deconstruction such as var (sec, count, start, end, missing) = summary,
    /// in constructor order.
    /// </summary>
    public void Deconstruct(
        out CapabilityCollectionSecurity Security,
        out int SampleCount,
        out string? WindowStart,
        out string? WindowEnd,
        out IReadOnlyList<string> MissingDates)
    {
        Security = this.Security;
        SampleCount = this.SampleCount;
        WindowStart = this.WindowStart;
        WindowEnd = this.WindowEnd;
        MissingDates = this.MissingDates;
    }
}

/// <summary>
/// Value is nullable, so a security can appear in a row without a number.
/// </summary>
public sealed record AlignedSeriesValue
{
    public AlignedSeriesValue(
        CapabilityCollectionSecurity Security,
        double? Value)
    {
        this.Security = Security;
        this.Value = Value;
    }

    [System.Text.Json.Serialization.JsonPropertyName("security")]
    public CapabilityCollectionSecurity Security { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("value")]
    public double? Value { get; init; }

    public void Deconstruct(
        out CapabilityCollectionSecurity Security,
        out double? Value)
    {
        Security = this.Security;
        Value = this.Value;
    }
}

/// <summary>
/// Inside this record the name DateTime resolves to the string property, so the System.DateTime
/// type must be written with its namespace here.
/// </summary>
public sealed record AlignedSeriesRow
{
    public AlignedSeriesRow(
        string DateTime,
        IReadOnlyList<AlignedSeriesValue> Values,
        double? Ratio,
        string RatioStatus)
    {
        this.DateTime = DateTime;
        this.Values = Values;
        this.Ratio = Ratio;
        this.RatioStatus = RatioStatus;
    }

    [System.Text.Json.Serialization.JsonPropertyName("dateTime")]
    public string DateTime { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("values")]
    public IReadOnlyList<AlignedSeriesValue> Values { get; init; }

    /// <summary>
    /// RatioStatus is set separately by the caller and is not derived from Ratio here.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("ratio")]
    public double? Ratio { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("ratioStatus")]
    public string RatioStatus { get; init; }

    /// <summary>
    /// Deconstruct order matches the constructor: date-time, values, ratio, status.
    /// </summary>
    public void Deconstruct(
        out string DateTime,
        out IReadOnlyList<AlignedSeriesValue> Values,
        out double? Ratio,
        out string RatioStatus)
    {
        DateTime = this.DateTime;
        Values = this.Values;
        Ratio = this.Ratio;
        RatioStatus = this.RatioStatus;
    }
}

/*
 * Defines the serialized form of technical evidence for one security at one market snapshot, plus
 * the audit gap record it lists. The constructor is the only place values are checked. It enforces
 * a fixed schema tag, non-blank identifiers, closed sets of status strings, and bar counts bounded
 * by a fixed request of 500, then assigns each property. The properties expose those values under
 * fixed JSON names. No cross-field consistency is checked beyond the count bounds.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>可审计但非证券事实的技术异常。</summary>
public sealed record TechnicalGap(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    [property: JsonPropertyName("period")]
    string Period,
    [property: JsonPropertyName("message")] string Message);

/// <summary>技术证据输入契约与覆盖诊断。</summary>
public sealed record EquityTechnicalEvidence
{
    /// <summary>
    /// Rejects null, empty and whitespace-only text and returns the value untrimmed, so " AAPL "
    /// passes as is.
    /// </summary>
    private static string RequireText(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        { throw new ArgumentException("值不能为空。", parameterName); }
        return value;
    }

    /// <summary>
    /// This single public constructor also serves JSON deserialization, which matches its
    /// parameters to the properties by name, so the same checks run when evidence is read back.
    /// </summary>
    public EquityTechnicalEvidence(
        string schemaVersion,
        string canonicalSecurityId,
        string marketSnapshotId,
        DateTimeOffset asOf,
        DateTimeOffset observedAt,
        ResearchPriceAdjustment adjustment,
        string adjustmentVerification,
        string volumeAdjustment,
        bool pointInTimeAdjusted,
        TechnicalSourceUnits sourceUnits,
        int requestedInputCount,
        int actualInputCount,
        int invalidBarCount,
        IReadOnlyList<ResearchBar> calculationBars,
        string calendarCoverage,
        TechnicalWindow daily,
        TechnicalWindow weekly,
        IReadOnlyList<TechnicalFact> facts,
        string coverage,
        IReadOnlyList<TechnicalGap> gaps)
    {
        // The ordinal comparison means a null, differently cased or padded tag fails here with
        // ArgumentException rather than a null-argument error.
        if (!string.Equals(schemaVersion, "galvaria.equity_technical_evidence.v1", StringComparison.Ordinal))
        { throw new ArgumentException("技术证据 schemaVersion 不正确。", nameof(schemaVersion)); }
        SchemaVersion = schemaVersion;
        CanonicalSecurityId = RequireText(canonicalSecurityId, nameof(canonicalSecurityId));
        MarketSnapshotId = RequireText(marketSnapshotId, nameof(marketSnapshotId));
        // AsOf and ObservedAt are stored without any ordering check between them, and the
        // Adjustment enum value is not range-checked.
        AsOf = asOf;
        ObservedAt = observedAt;
        Adjustment = adjustment;
        // A null value matches neither constant and is rejected here, as are the other closed-set
        // strings below.
        if (adjustmentVerification is not ("request_contract" or "provider_echo"))
        { throw new ArgumentException("复权校验来源不正确。", nameof(adjustmentVerification)); }
        AdjustmentVerification = adjustmentVerification;
        if (!string.Equals(volumeAdjustment, "raw", StringComparison.Ordinal))
        { throw new ArgumentException("成交量必须声明 raw 口径。", nameof(volumeAdjustment)); }
        VolumeAdjustment = volumeAdjustment;
        // Only false is accepted, so the stored flag is always false.
        if (pointInTimeAdjusted) { throw new ArgumentException("首版技术证据不支持 point-in-time adjusted。", nameof(pointInTimeAdjusted)); }
        PointInTimeAdjusted = pointInTimeAdjusted;
        SourceUnits = sourceUnits ?? throw new ArgumentNullException(nameof(sourceUnits));
        // The request size is a fixed constant, not a caller choice; 499 or 501 both throw.
        if (requestedInputCount != 500)
        { throw new ArgumentOutOfRangeException(nameof(requestedInputCount), "研究技术输入根数固定为 500。"); }
        // Both counts are reported under actualInputCount; for example 480 actual with 20 invalid
        // passes, while 480 actual with 481 invalid or 501 actual throws.
        if (actualInputCount is < 0 or > 500 || invalidBarCount < 0 || invalidBarCount > actualInputCount)
        { throw new ArgumentOutOfRangeException(nameof(actualInputCount)); }
        RequestedInputCount = requestedInputCount;
        ActualInputCount = actualInputCount;
        InvalidBarCount = invalidBarCount;
        CalculationBars = calculationBars ?? throw new ArgumentNullException(nameof(calculationBars));
        // The bar list is only capped at 500; its length is not compared with actualInputCount or
        // invalidBarCount.
        if (CalculationBars.Count > 500) { throw new ArgumentOutOfRangeException(nameof(calculationBars)); }
        if (calendarCoverage is not ("verified" or "unknown"))
        { throw new ArgumentException("交易日历覆盖状态不正确。", nameof(calendarCoverage)); }
        CalendarCoverage = calendarCoverage;
        Daily = daily ?? throw new ArgumentNullException(nameof(daily));
        Weekly = weekly ?? throw new ArgumentNullException(nameof(weekly));
        // Facts and Gaps are only null-checked; empty lists are accepted and their items are not
        // inspected.
        Facts = facts ?? throw new ArgumentNullException(nameof(facts));
        // Coverage is taken as given and is not derived from the counts or the gaps.
        if (coverage is not ("complete" or "partial" or "unavailable"))
        { throw new ArgumentException("技术证据 coverage 不正确。", nameof(coverage)); }
        Coverage = coverage;
        Gaps = gaps ?? throw new ArgumentNullException(nameof(gaps));
    }

    /// <summary>
    /// The init accessors assign directly without repeating the constructor's checks.
    /// </summary>
    [JsonPropertyName("schemaVersion")] public string SchemaVersion { get; init; }
    [JsonPropertyName("canonicalSecurityId")] public string CanonicalSecurityId { get; init; }
    [JsonPropertyName("marketSnapshotId")] public string MarketSnapshotId { get; init; }
    [JsonPropertyName("asOf")] public DateTimeOffset AsOf { get; init; }
    [JsonPropertyName("observedAt")] public DateTimeOffset ObservedAt { get; init; }
    [JsonPropertyName("adjustment")] public ResearchPriceAdjustment Adjustment { get; init; }
    [JsonPropertyName("adjustmentVerification")] public string AdjustmentVerification { get; init; }
    [JsonPropertyName("volumeAdjustment")] public string VolumeAdjustment { get; init; }
    [JsonPropertyName("pointInTimeAdjusted")] public bool PointInTimeAdjusted { get; init; }
    [JsonPropertyName("sourceUnits")] public TechnicalSourceUnits SourceUnits { get; init; }
    [JsonPropertyName("requestedInputCount")] public int RequestedInputCount { get; init; }
    [JsonPropertyName("actualInputCount")] public int ActualInputCount { get; init; }
    [JsonPropertyName("invalidBarCount")] public int InvalidBarCount { get; init; }
    [JsonPropertyName("calculationBars")] public IReadOnlyList<ResearchBar> CalculationBars { get; init; }
    [JsonPropertyName("calendarCoverage")] public string CalendarCoverage { get; init; }
    [JsonPropertyName("daily")] public TechnicalWindow Daily { get; init; }
    [JsonPropertyName("weekly")] public TechnicalWindow Weekly { get; init; }
    [JsonPropertyName("facts")] public IReadOnlyList<TechnicalFact> Facts { get; init; }
    [JsonPropertyName("coverage")] public string Coverage { get; init; }
    [JsonPropertyName("gaps")] public IReadOnlyList<TechnicalGap> Gaps { get; init; }
}

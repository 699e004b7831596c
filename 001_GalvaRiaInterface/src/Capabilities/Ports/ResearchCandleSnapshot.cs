/*
 * Carries one security's collected OHLCV bars together with the identifiers, timestamps,
 * price-adjustment basis and units needed to read them, under camelCase JSON names. The
 * constructor checks inputs in declaration order and throws on the first failure: both IDs must be
 * non-blank, the verification source and calendar coverage must each be one of two fixed strings,
 * and the bar list and rejected-bar count are each capped at 500. Bar order, bar contents and the
 * relation between AsOf and ObservedAt are not checked here.
 */
namespace GalvaRia.Interface.Capabilities.Ports;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// 研究 K 线采集数据。该类型不携带上层图表展示状态。
/// </summary>
public sealed record ResearchCandleSnapshot
{
    /// <summary>
    /// 初始化研究 K 线数据并校验口径、条数和覆盖状态。
    /// </summary>
    /// <param name="canonicalSecurityId">canonical 证券 ID。</param>
    /// <param name="marketSnapshotId">CollectionRun 市场 snapshot ID。</param>
    /// <param name="asOf">K 线最新交易日。</param>
    /// <param name="observedAt">采集确认时间。</param>
    /// <param name="adjustment">请求并经 Provider 确认的复权口径。</param>
    /// <param name="adjustmentVerification">复权校验来源，请求契约或 Provider 回显。</param>
    /// <param name="bars">按交易日升序排列、最多五百根的有效 OHLCV。</param>
    /// <param name="invalidBarCount">被拒绝的非法条数。</param>
    /// <param name="calendarCoverage">交易日历覆盖状态，未知状态不产生日历证据。</param>
    /// <param name="volumeUnit">成交量单位。</param>
    /// <param name="amountUnit">成交额单位。</param>
    public ResearchCandleSnapshot(
        string canonicalSecurityId,
        string marketSnapshotId,
        DateTimeOffset asOf,
        DateTimeOffset observedAt,
        ResearchPriceAdjustment adjustment,
        string adjustmentVerification,
        IReadOnlyList<ResearchBar> bars,
        int invalidBarCount,
        string calendarCoverage,
        string volumeUnit,
        string amountUnit)
    {
        // RequireText rejects null, empty and whitespace-only IDs and names the offending
        // parameter in the exception.
        CanonicalSecurityId = RequireText(canonicalSecurityId, nameof(canonicalSecurityId));
        MarketSnapshotId = RequireText(marketSnapshotId, nameof(marketSnapshotId));
        AsOf = asOf;
        ObservedAt = observedAt;
        Adjustment = adjustment;
        // Only the exact strings request_contract and provider_echo pass; the comparison is
        // case-sensitive, so Provider_Echo throws.
        if (adjustmentVerification is not ("request_contract" or "provider_echo"))
        {
            throw new ArgumentException("复权校验来源不正确。", nameof(adjustmentVerification));
        }

        AdjustmentVerification = adjustmentVerification;
        Bars = bars ?? throw new ArgumentNullException(nameof(bars));
        // An empty list is accepted; 500 bars pass and 501 throw.
        if (Bars.Count > 500)
        {
            throw new ArgumentOutOfRangeException(nameof(bars));
        }

        // This cap is separate from the bar count, so 500 kept bars plus 500 rejected bars is
        // still accepted.
        if (invalidBarCount is < 0 or > 500)
        {
            throw new ArgumentOutOfRangeException(nameof(invalidBarCount));
        }

        InvalidBarCount = invalidBarCount;
        // The same exact-string rule applies, with verified and unknown as the only accepted
        // values.
        if (calendarCoverage is not ("verified" or "unknown"))
        {
            throw new ArgumentException("交易日历覆盖状态不正确。", nameof(calendarCoverage));
        }

        CalendarCoverage = calendarCoverage;
        // Both unit strings are stored unchecked and may be null.
        VolumeUnit = volumeUnit;
        AmountUnit = amountUnit;
    }

    [JsonPropertyName("canonicalSecurityId")]
    public string CanonicalSecurityId { get; init; }

    [JsonPropertyName("marketSnapshotId")]
    public string MarketSnapshotId { get; init; }

    [JsonPropertyName("asOf")]
    public DateTimeOffset AsOf { get; init; }

    [JsonPropertyName("observedAt")]
    public DateTimeOffset ObservedAt { get; init; }

    [JsonPropertyName("adjustment")]
    public ResearchPriceAdjustment Adjustment { get; init; }

    [JsonPropertyName("adjustmentVerification")]
    public string AdjustmentVerification { get; init; }

    [JsonPropertyName("bars")]
    public IReadOnlyList<ResearchBar> Bars { get; init; }

    [JsonPropertyName("invalidBarCount")]
    public int InvalidBarCount { get; init; }

    [JsonPropertyName("calendarCoverage")]
    public string CalendarCoverage { get; init; }

    [JsonPropertyName("volumeUnit")]
    public string VolumeUnit { get; init; }

    [JsonPropertyName("amountUnit")]
    public string AmountUnit { get; init; }

    private static string RequireText(string value, string parameterName)
    {
        return !string.IsNullOrWhiteSpace(value) ? value : throw new ArgumentException("值不能为空。", parameterName);
    }
}

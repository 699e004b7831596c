/*
 * Internal records that hold a security's ranking entry, its computed scan metrics, a factor
 * filter condition, and a factor selection result with its values, reasons and score.
 */
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Market;

/// <summary>
/// RealtimeSnapshot defaults to null, so an item can be built from the current and previous candle
/// bars alone.
/// </summary>
internal sealed record MarketRankItem(
    MarketSecuritySnapshot Info,
    double MetricValue,
    string Metric,
    CandleBarSnapshot Current,
    CandleBarSnapshot Previous,
    MarketRealtimeSnapshot? RealtimeSnapshot = null);

internal sealed record ScanMetrics(
    double ChangePercent,
    double AmplitudePercent,
    double VolatilityPercent,
    double? VolumeMultiplier,
    double LastClose,
    IReadOnlyList<double> Closes);

/// <summary>
/// Value and Value2 are typed object?, so a condition can hold operands of any type, or none.
/// </summary>
internal sealed record FactorCondition(string Field, string Op, object? Value, object? Value2);

internal sealed record FactorSelectionItem(
    MarketSecuritySnapshot Info,
    Dictionary<string, object?> Values,
    List<string> Reasons,
    double Score);

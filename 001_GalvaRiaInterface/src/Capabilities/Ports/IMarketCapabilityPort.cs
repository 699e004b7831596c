using System;
using System.Collections.Generic;
using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// K 线历史快照。
/// </summary>
public sealed record CandleBarSnapshot(
    string DateTime,
    double Open,
    double High,
    double Low,
    double Close,
    double? Volume,
    double? Position);

/// <summary>
/// K 线序列摘要。
/// </summary>
public sealed record CandleSeriesSnapshot(
    IReadOnlyList<double> Closes,
    IReadOnlyList<double> Highs,
    IReadOnlyList<double> Lows);

/// <summary>
/// 技术指标计算结果快照。
/// </summary>
public sealed record IndicatorCalculationSnapshot(
    string Indicator,
    string Parameters,
    string Summary,
    IReadOnlyDictionary<string, double?> Values);

/// <summary>
/// Price is given explicitly and is not read from the security.
/// </summary>
public sealed record MarketBuyingPowerRequest(Security Security, double Price);

/// <summary>
/// MaxLots is a whole count of lots, while MarginPerLot and EstimatedCost stay fractional amounts.
/// </summary>
public sealed record MarketBuyingPowerEstimate(Security Security, double MarginPerLot, int MaxLots, double EstimatedCost);

/*
 * Immutable records for market data: indicator snapshots whose values may be null, and
 * buying-power requests with their estimates.
 */
using System;
using System.Collections.Generic;
using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// 技术指标计算结果快照。
/// </summary>
public sealed record IndicatorCalculationSnapshot(
    string Indicator,
    string Parameters,
    string Summary,
    IReadOnlyDictionary<string, double?> Values);

public sealed record MarketBuyingPowerRequest(Security Security, double Price);

/// <summary>
/// Lots are counted as a whole number.
/// </summary>
public sealed record MarketBuyingPowerEstimate(Security Security, double MarginPerLot, int MaxLots, double EstimatedCost);

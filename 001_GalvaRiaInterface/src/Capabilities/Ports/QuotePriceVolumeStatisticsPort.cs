/*
 * Immutable records holding quote price-volume statistics: a buy/sell summary with turnover
 * buckets, and a time-stamped detail row.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// Reference and average prices are nullable and may be absent, while volumes and percentages
/// always carry a number.
/// </summary>
public sealed record QuotePriceVolumeStatisticsSummary(
    double? ReferencePrice,
    double? BuyAveragePrice,
    double? SellAveragePrice,
    double BuyVolume,
    double SellVolume,
    double BuyPercent,
    double SellPercent,
    IReadOnlyList<QuoteTurnoverBucket> Turnover,
    int ClassifiedTradeCount = 0);

public sealed record QuotePriceVolumeStatisticsDetail(
    DateTime Time,
    double Volume,
    double PositionIncrease,
    string Direction,
    string Classification);

/*
 * Carries the equity curve returned by LoadAsync: per-minute points with balance, profit amount
 * and ratio, plus the opening equity and whether ratios are available.
 */
namespace GalvaRia.Business.PositionProfit;

/// <summary>
///     时刻 t 上的盈亏点。
/// </summary>
public sealed class PositionProfitPoint
{
    public DateTime Time { get; init; }

    public double CurrentBalance { get; init; }

    public double ProfitAmount { get; init; }

    public double ProfitRatio { get; init; }

    public double PreBalance { get; init; }
}

/// <summary>
///     整天的盈亏时间序列 + 期初权益。
/// </summary>
public sealed class PositionProfitResult
{
    public double OpeningEquity { get; init; }

    public bool IsProfitRatioAvailable { get; init; }

    public IReadOnlyList<PositionProfitPoint> Points { get; init; } = Array.Empty<PositionProfitPoint>();
}

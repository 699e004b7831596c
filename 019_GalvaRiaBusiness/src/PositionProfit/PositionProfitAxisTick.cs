namespace GalvaRia.Business.PositionProfit;

/// <summary>
///     盈亏图时间轴刻度。
/// </summary>
public readonly record struct PositionProfitAxisTick(
    int Hour,
    int Minute,
    bool IsLastDay,
    bool IsLastNextDay);

/*
 * Fixes the trading schedule the position-profit chart uses: a window from the previous trading
 * day's 21:00 to the trading day's 15:15, split into minute-by-minute ranges, plus fixed tick and
 * gap lists for drawing.
 */
namespace GalvaRia.Business.PositionProfit;

/// <summary>描述倉損益圖表目前使用的期交所日夜盤交易排程。</summary>
public static class PositionProfitSessionSchedule
{
    /// <summary>夜盤開盤時間。</summary>
    private static readonly TimeSpan NightSessionStart = new(21, 0, 0);

    /// <summary>日盤收盤時間。</summary>
    private static readonly TimeSpan DaySessionEnd = new(15, 15, 0);

    /// <summary>圖表使用的關鍵時間標記。</summary>
    public static IReadOnlyList<PositionProfitAxisTick> AxisTicks { get; } =
    [
        new(21, 0, true, false),
        new(0, 0, true, true),
        new(2, 30, true, true),
        new(11, 30, false, false),
        new(15, 15, false, false)
    ];

    /// <summary>圖表中的非交易空缺。</summary>
    public static IReadOnlyList<PositionProfitAxisGap> AxisGaps { get; } =
    [
        new(new(2, 30, true, true), new(8, 59, false, false)),
        new(new(10, 15, false, false), new(10, 29, false, false)),
        new(new(11, 30, false, false), new(13, 29, false, false))
    ];

    /// <summary>依前一交易日解析目前交易日可見的資料範圍。</summary>
    public static (DateTime TradeWindowStart, DateTime TradeWindowEnd) ResolveTradeWindow(
        DateTime tradingDay,
        DateTime lastTradeDay)
    {
        // The two days are used independently, so when the previous trading day is several days
        // earlier, such as across a weekend, the window still starts at that day's 21:00 and ends
        // at tradingDay's 15:15.
        DateTime nightSessionStart = lastTradeDay.Date.Add(NightSessionStart);
        DateTime daySessionEnd = tradingDay.Date.Add(DaySessionEnd);
        return (nightSessionStart, daySessionEnd);
    }

    /// <summary>建立圖表使用的逐分鐘時間軸。</summary>
    public static IReadOnlyList<DateTime> BuildSessionTimeline(DateTime start, DateTime end)
    {
        List<DateTime> timeline = [];
        foreach ((var sessionStart, var sessionEnd) in BuildAxisRanges(start, end))
        {
            // Both ends are included, so every range contributes its first and its last minute.
            for (DateTime time = sessionStart; time <= sessionEnd; time = time.AddMinutes(1))
            {
                timeline.Add(time);
            }
        }
        return timeline;
    }

    /// <summary>建立圖表時間軸使用的交易時段。</summary>
    private static IReadOnlyList<(DateTime Start, DateTime End)> BuildAxisRanges(DateTime start, DateTime end)
    {
        // The offsets assume a start at 21:00 and an end at 15:15: the ranges are then
        // 21:00-23:59, 00:00-02:30, 09:00-11:30 and 13:00-15:15, giving 180+151+151+136 = 618
        // timeline minutes.
        return
        [
            (start, start.AddHours(2).AddMinutes(59)),
            (start.AddHours(3), start.AddHours(5).AddMinutes(30)),
            (end.AddHours(-6).AddMinutes(-15), end.AddHours(-3).AddMinutes(-45)),
            (end.AddHours(-2).AddMinutes(-15), end)
        ];
    }

    /// <summary>建立用同額填補空缺的可填補時段。</summary>
    public static IReadOnlyList<(DateTime Start, DateTime End)> BuildFillRanges(DateTime start, DateTime end)
    {
        // Uses the same offsets as the axis ranges; with a 21:00 start and a 15:15 end they cover
        // 21:00-23:59, 00:00-02:30, 09:00-11:30 and 13:00-15:15.
        return
        [
            (start, start.AddHours(2).AddMinutes(59)),
            (start.AddHours(3), start.AddHours(5).AddMinutes(30)),
            (end.AddHours(-6).AddMinutes(-15), end.AddHours(-3).AddMinutes(-45)),
            (end.AddHours(-2).AddMinutes(-15), end)
        ];
    }
}


/*
 * Turns sparse profit points into a minute-by-minute series inside the schedule's fill ranges.
 * Points are first sorted by time. Each missing minute up to a cut-off then gets an opening
 * baseline if it comes before the first real point, or a copy of the latest real point before it
 * otherwise.
 */
namespace GalvaRia.Business.PositionProfit;

/// <summary>將倉損益資料整理成圖表所需的時間軸。</summary>
public static class PositionProfitTimeline
{
    /// <summary>填補已生成資料範圍內的交易空缺。</summary>
    public static IReadOnlyList<PositionProfitPoint> FillGaps(
        IReadOnlyList<PositionProfitPoint> points,
        double openingEquity,
        DateTime start,
        DateTime end,
        DateTime serverTime)
    {
        ArgumentNullException.ThrowIfNull(points);
        if (points.Count == 0)
        {
            return points;
        }

        SortedList<DateTime, PositionProfitPoint> byTime = new(points.Count);
        foreach (PositionProfitPoint point in points)
        {
            // A later point with the same Time replaces an earlier one; times must match whole
            // minutes exactly for a gap to be seen as filled.
            byTime[point.Time] = point;
        }

        DateTime lastDataTime = byTime.Keys[^1];
        DateTime fillEnd = ResolveFillEnd(lastDataTime, end, serverTime);
        DateTime projectionSource = byTime.Keys[0];
        foreach ((DateTime sessionStart, DateTime sessionEnd) in PositionProfitSessionSchedule.BuildFillRanges(start, end))
        {
            DateTime time = sessionStart;
            while (time < sessionEnd && time < fillEnd)
            {
                if (byTime.TryGetValue(time, out _))
                {
                    projectionSource = time;
                }
                else
                {
                    // projectionSource moves only to real points, so copies always repeat actual
                    // data; the loop condition excludes each range's end minute.
                    byTime[time] = time < projectionSource ? Baseline(time, openingEquity) : CopyAt(time, byTime[projectionSource]);
                }

                time = time.AddMinutes(1);
            }

            // Once the cut-off is reached, the remaining ranges are skipped.
            if (time >= fillEnd)
            {
                break;
            }
        }
        return [.. byTime.Values];
    }

    /// <summary>盤中補到伺服器時間；收盤後補到收盤，其餘情況補到最後資料。</summary>
    private static DateTime ResolveFillEnd(DateTime lastDataTime, DateTime end, DateTime serverTime)
    {
        // Example with end 15:15 and last data at 10:00: a server time of 10:05 fills to 10:05,
        // 16:00 fills to 15:15, and 09:58 or exactly 15:15 fills to 10:00.
        if (serverTime < end && serverTime > lastDataTime)
        {
            return serverTime;
        }

        return serverTime > end ? end : lastDataTime;
    }

    /// <summary>建立尚無前值時使用的開盤基準資料。</summary>
    private static PositionProfitPoint Baseline(DateTime time, double openingEquity)
    {
        return new()
        {
            Time = time,
            CurrentBalance = openingEquity,
            ProfitAmount = 0,
            ProfitRatio = 0,
            PreBalance = openingEquity
        };
    }

    /// <summary>複製最近一筆資料到指定時間，供填補空缺使用。</summary>
    private static PositionProfitPoint CopyAt(DateTime time, PositionProfitPoint source)
    {
        return new()
        {
            Time = time,
            CurrentBalance = source.CurrentBalance,
            ProfitAmount = source.ProfitAmount,
            ProfitRatio = source.ProfitRatio,
            PreBalance = source.PreBalance
        };
    }
}

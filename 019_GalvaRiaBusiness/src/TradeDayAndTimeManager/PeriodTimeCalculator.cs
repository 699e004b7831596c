/*
 * Converts chart periods into minute counts and aligns bar times to a security's trading sessions,
 * with custom periods taking their minutes from the period id. The session-based methods look up
 * the security's session string through TimeZoneMarketInfoService and expand it into trade spans
 * with TradeTimeSpanCollectionHelper. They return the input time unchanged when no session or no
 * span is found.
 */
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Logging;

namespace GalvaRia.Business.TradeDayAndTimeManager;

public static class PeriodTimeCalculator
{
    public static int GetMinutes(Period period)
    {
        if (period.Equals(Periods.one_min))
            return 1;
        if (period.Equals(Periods.three_min))
            return 3;
        if (period.Equals(Periods.five_min))
            return 5;
        if (period.Equals(Periods.fifteen_min))
            return 15;
        if (period.Equals(Periods.thirty_min))
            return 30;
        if (period.Equals(Periods.sixty_min))
            return 60;
        // Custom ids below 16384 map to id minus 12288, so id 12290 gives 2; unmatched non-custom
        // periods and larger ids give 0.
        if (!period.IsCustom || period.Id() >= 16384)
            return 0;

        return period.Id() - 12288;
    }
    
    /// <summary>
    /// Adds minute to preTime and, when that runs past a span's stop, carries the overflow into the
    /// next span, with the last span's stop as the upper bound. For spans 9:30-11:30 and
    /// 13:00-15:00, preTime 11:25 and minute 10 give 13:05 in replay and 13:04 otherwise.
    /// </summary>
    public static DateTime GetNextRoundMinuteTime(Security security, DateTime time, DateTime preTime, int minute, bool isReplay, int tradeDate)
    {
        var session = TimeZoneMarketInfoService.instance.GetSession(security, tradeDate);
        if (string.IsNullOrEmpty(session))
            return time;
        
        var convertTimeArg = TradeTimeConvertArgFactory.GetTimeConvertArg(security, false, security);
        var tradeTimes = TradeTimeSpanCollectionHelper.GetTradeTime(security.Market, session, convertTimeArg);
        
        
        if (tradeTimes.Count <= 0)
            return time;
        //正常不会跨越交易时间段,这个是自动计算的时间间隔
        var time2 = preTime.AddMinutes(minute);
        int crossRange = 0;
        foreach (var t in tradeTimes)
        {
            var isLastSpan = t == tradeTimes[^1];
            if (crossRange == 0)
            {
                if (preTime < tradeTimes[0].start)
                {
                    //在交易开始时间之前的时间不进行校正
                    time2 = time;
                    break;
                }

                if (preTime >= t.start && preTime <= t.stop)
                {
                    time2 = preTime.AddMinutes(minute);
                    if (time2 <= t.stop)
                    {
                        break;
                    }
                    else
                    {
                        if (isLastSpan)
                        {
                            time2 = t.stop;
                            break;
                        }

                        var c = time2.Subtract(t.stop);
                        // Overflow counts whole minutes only, at least one, and drops seconds; for example, a
                        // stop at 11:30 with preTime 11:25 and minute 10 gives 5.
                        crossRange = Math.Max(1, c.Days * 24 * 60 + c.Hours * 60 + c.Minutes);
                    }
                }
                else
                {
                    // A preTime that lies in no span, such as one in a gap between spans or after
                    // the last stop, ends here as the last span's stop.
                    if (isLastSpan)
                    {
                        time2 = t.stop;
                    }
                }
            }
            else
            {
                if (crossRange > 0)
                {
                    //1.跨越时间段，时间范围需要挪到下个交易时段的初始时间加上当前跨越时间范围
                    time2 = isReplay ? t.start.AddMinutes(crossRange) : t.start.AddMinutes(crossRange - 1);
                    if (time2 <= t.stop)
                    {
                        break;
                    }
                    else
                    {
                        if (isLastSpan)
                        {
                            time2 = t.stop;
                            break;
                        }

                        var c = time2.Subtract(t.stop);
                        // Unlike the first overflow, this one is not raised to at least one; if it
                        // comes out 0, the next span goes through the crossRange == 0 branch.
                        crossRange = c.Days * 24 * 60 + c.Hours * 60 + c.Minutes;
                    }
                }
            }
        }

        return time2;
    }

    /// <summary>
    /// Picks the bar time for time by period: week goes back to Sunday midnight, 3 to 60-minute and
    /// custom periods are aligned to the session by CalculateMinuteBaseTime, and all other periods
    /// return time unchanged.
    /// </summary>
    public static DateTime CalculateBaseTime(Security security, Period period, DateTime time, ConvertTimeArg convertTimeArg)
    {
        if (period.Equals(Periods.day))
        {
            return time;
        }
        else if (period.Equals(Periods.week))
        {
            return CalculateWeekBaseTime(time);
        }
        else if (period.Equals(Periods.month))
        {
            return time;
        }
        else if (period.Equals(Periods.season))
        {
            return time;
        }
        else if (period.Equals(Periods.year))
        {
            return time;
        }
        else if (period.Equals(Periods.one_min))
        {
            return time;
        }
        else if (period.Equals(Periods.three_min))
        {
            return CalculateMinuteBaseTime(security, 3, time, convertTimeArg);
        }
        else if (period.Equals(Periods.five_min))
        {
            return CalculateMinuteBaseTime(security, 5, time, convertTimeArg);
        }
        else if (period.Equals(Periods.fifteen_min))
        {
            return CalculateMinuteBaseTime(security, 15, time, convertTimeArg);
        }
        else if (period.Equals(Periods.thirty_min))
        {
            return CalculateMinuteBaseTime(security, 30, time, convertTimeArg);
        }
        else if (period.Equals(Periods.sixty_min))
        {
            return CalculateMinuteBaseTime(security, 60, time, convertTimeArg);
        }
        else if (period.IsCustom && period.Id() < 16384)
        {
            long nCount = period.Id() - 12288;
            return CalculateMinuteBaseTime(security, nCount, time, convertTimeArg);
        }
        else
        {
            return time;
        }
    }

    private static DateTime CalculateWeekBaseTime(DateTime time)
    {
        var tempTime = new DateTime(time.Year, time.Month, time.Day);
        // DayOfWeek counts Sunday as 0, so a Wednesday steps back 3 days; the time of day is
        // dropped first.
        return tempTime.AddDays(-(long)tempTime.DayOfWeek);
    }

    private static DateTime CalculateMinuteBaseTime(Security security, long period, DateTime time, ConvertTimeArg convertTimeArg)
    {
        try
        {
            if (Security.IsNullOrBad(security))
                return time;

            var session = TimeZoneMarketInfoService.instance.GetSession(security, 0);
            if (string.IsNullOrEmpty(session))
                return time;

            var tradeTimes = TradeTimeSpanCollectionHelper.GetTradeTime(security.Market, session, convertTimeArg);

            if (tradeTimes.Count <= 0)
                return time;
            var firstTp = tradeTimes[0];
            var lastTp = tradeTimes[^1];

            // Times at or before the first start, or at or after the last stop, are not aligned.
            if (time <= firstTp.start || time >= lastTp.stop)
                return time;

            // Minutes since midnight, with seconds dropped; bv is half an hour past the first
            // span's start hour and cv is the last span's start hour, so a 9:30 first start gives
            // bv 570.
            long timeValue = time.Hour * 60 + time.Minute;
            long bv = firstTp.start.Hour * 60 + 30;
            long cv = lastTp.start.Hour * 60;

            // Times equal to bv or cv move one period ahead; others round up to the next multiple
            // of period counted from bv, or from cv less two hours at or after cv. With bv 570 and
            // period 5, 9:37 (577) becomes 580 (9:40), and 9:40 stays 9:40.
            timeValue = timeValue == bv || timeValue == cv
                ? timeValue + period
                : timeValue >= cv ? ((timeValue - cv + 2 * 60 - 1) / period + 1) * period - 2 * 60 + cv :
                ((timeValue - bv - 1) / period + 1) * period + bv;

            long hour = timeValue / 60;
            long minute = timeValue % 60;

            return new DateTime(time.Year, time.Month, time.Day, (int)hour, (int)minute, 0);
        }
        catch (Exception e)
        {
            // Any exception is logged and the unaligned time is returned, so callers never see a
            // failure from here.
            LogHelper.Quote.LogError($"[PeriodTimeCalculator] CalculateMinuteBaseTime failed, security={security}, period={period}, time={time:O}, error={e}");
            return time;
        }
    }
}

/*
 * Works out trading days from a per-month calendar that is fetched over HTTP and cached for the
 * life of the process. IsTradeDay checks whether a date's day number is in its month's list, and
 * falls back to a Monday-to-Friday rule when the list cannot be fetched. The next, last and
 * current trade-date helpers all build on it. Months that fail to load are not cached, so later
 * calls retry the request.
 */
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.Http;
using GalvaRia.Util;
using GalvaRia.Util.Terminal;

namespace GalvaRia.ServiceBase.MarketData;

public class TradeDate
{
    public static DateTime GetTradeDate()
    {
        // Blocks on the async version through Result, so it waits for any calendar requests that
        // call triggers.
        return GetTradeDateAsync().Result;
    }

    public static Task<DateTime> GetTradeDateAsync()
    {
        return GetTradeDateAsync(DateTimeService.ServerTime);
    }

    private static async Task<DateTime> GetTradeDateAsync(DateTime time)
    {
        // Before 16:00 on a trade day the time is returned as is. Otherwise the next trade day
        // keeps the same time of day: under the weekday fallback, a Friday at 17:00 becomes the
        // following Monday at 17:00.
        if (time.TimeOfDay < new TimeSpan(16, 0, 0) && await IsTradeDay(time).ConfigureAwait(false))
            return time;

        var result = await GetNextTradeDay(time).ConfigureAwait(false);
        if (!result.IsError)
            time = result.Data;

        return time;
    }

    public static async Task<ResultInfo<DateTime>> GetLastTradeDay(DateTime dateTime)
    {
        var tempTime = dateTime.AddDays(-1);
        // Checks at most 30 days, starting the day before; with no match it returns code -1 and a
        // default DateTime.
        for (var i = 0; i < 30; i++)
        {
            if (await IsTradeDay(tempTime).ConfigureAwait(false))
                return new ResultInfo<DateTime>(0, "ok", tempTime);
            tempTime = tempTime.AddDays(-1);
        }
        return new ResultInfo<DateTime>(-1, "not found", default);
    }

    public static async Task<ResultInfo<DateTime>> GetNextTradeDay(DateTime dateTime)
    {
        var tempTime = dateTime.AddDays(1);
        for (var i = 0; i < 30; i++)
        {
            if (await IsTradeDay(tempTime).ConfigureAwait(false))
                return new ResultInfo<DateTime>(0, "ok", tempTime);
            tempTime = tempTime.AddDays(1);
        }
        return new ResultInfo<DateTime>(-1, "not found", default);
    }

    public static bool IsWeekDay(DateTime dateTime)
    {
        if (dateTime.DayOfWeek == DayOfWeek.Sunday ||
            dateTime.DayOfWeek == DayOfWeek.Saturday)
            return false;
        return true;
    }

    public static async Task<bool> IsTradeDay(DateTime dateTime)
    {
        var tradeDates = await GetTradeDate(dateTime).ConfigureAwait(false);
        if (tradeDates == null)
        {
            if (dateTime.DayOfWeek == DayOfWeek.Sunday ||
              dateTime.DayOfWeek == DayOfWeek.Saturday)
                return false;

            return true;
        }

        return tradeDates.Contains(dateTime.Day);
    }

    public static async Task<DateTime> GetNatureDate(DateTime dateTime)
    {
        // Hours 9 to 15 move to the next trade day when the local clock is at 20:00 or later, or
        // the date is not a trade day. Hours 20 and up move back to the last trade day when the
        // local clock is before 20:00, or the date is not a trade day. Hours 16 to 19 pass through
        // unchanged.
        if (dateTime.Hour >= 9 && dateTime.Hour <= 15)
        {
            var isTradeDay = await IsTradeDay(dateTime);
            if (DateTime.Now.Hour >= 20 || !isTradeDay)
            {
                var nextDay = await GetNextTradeDay(dateTime);
                if (!nextDay.IsError)
                    return nextDay.Data;
            }
            return dateTime;
        }
        else if (dateTime.Hour >= 20)
        {
            var isTradeDay = await IsTradeDay(dateTime);
            if (DateTime.Now.Hour < 20 || !isTradeDay)
            {
                var lastDay = await GetLastTradeDay(dateTime);
                if (!lastDay.IsError)
                    return lastDay.Data;
            }
            return dateTime;
        }
        else if (dateTime.Hour <= 8)
        {
            // If the previous calendar day was not a trade day, the result is the day after the
            // last trade day. With the weekday fallback, Monday 02:00 gives Friday plus one, which
            // is Saturday 02:00.
            if (!await IsTradeDay(dateTime.AddDays(-1)))
            {
                var lastDay = await GetLastTradeDay(dateTime);
                if (!lastDay.IsError)
                    return lastDay.Data.AddDays(1);
            }
        }
        return dateTime;
    }

    static Dictionary<int, Dictionary<int, List<int>>> _tradeDays = new Dictionary<int, Dictionary<int, List<int>>>();
    static readonly object _objLock = new object();
    protected static async Task<List<int>?> GetTradeDate(DateTime dateTime)
    {
        // The lock covers only the cache lookups, not the HTTP request, so two callers missing the
        // same month can both fetch it. The first list stored is kept.
        lock (_objLock)
        {
            if (_tradeDays.TryGetValue(dateTime.Year, out var dateDic))
            {
                if (dateDic.TryGetValue(dateTime.Month, out var dates))
                    return dates;
            }
        }

        try
        {
            var data = await HttpHelper.GetStringAsync(
                HttpEndpoints.Resolve(UrlType.CalendarMonth, dateTime.Year, dateTime.Month)).ConfigureAwait(false);

            var str = JsonHelper.DeserializeObjectByString<FuturesResponse>(data);
            if (str == null)
                return null;
            if (str.errorcode != 0 || string.IsNullOrWhiteSpace(str.result))
                return null;
            // Strips brackets and quotes before splitting, so a result of ["3","4"] becomes days 3
            // and 4. A non-numeric item makes Convert.ToInt32 throw, and the catch returns null.
            var strArray = str.result.Trim(new char[] { '[', ']' }).Replace("\"", "").Split(',');
            var days = new List<int>();
            foreach (var item in strArray)
                days.Add(Convert.ToInt32(item));

            lock (_objLock)
            {
                if (_tradeDays.TryGetValue(dateTime.Year, out var dateDic))
                {
                    if (!dateDic.TryGetValue(dateTime.Month, out _))
                        dateDic.Add(dateTime.Month, days);
                }
                else
                {
                    _tradeDays.Add(dateTime.Year, new Dictionary<int, List<int>>());
                    _tradeDays[dateTime.Year].Add(dateTime.Month, days);
                }
            }
            return days;
        }
        catch (Exception ex)
        {
            APMException.AddTradeExceptionAndLocal(ex, "TradeDate.GetTradeDate", ex.ToString());
            return null;
        }
    }
}

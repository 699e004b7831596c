/*
 * Implements a trading calendar. It decides whether a date is a trading day using per-month day
 * lists fetched over HTTP and cached in a static year→month→days dictionary. When the fetch fails,
 * it falls back to a Saturday/Sunday rule. GetLastTradeDay and GetNextTradeDay step one day at a
 * time, for up to 30 days, through IsTradeDay. GetTradeDate and GetTradeDateAsync move the server
 * time to the next trading day after 16:00 or on a non-trading day. GetNatureDate maps a timestamp
 * to a trading date according to its hour band.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using GalvaRia.Http;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.Util;

namespace GalvaRia.ServiceBase.MarketData
{
    /// <summary>
    /// 交易日历
    /// </summary>
    public class TradeDate
    {
        /// <summary>
        /// Outer key is the year, inner key is the month, and the list holds day-of-month numbers.
        /// Lookups run without the lock; only insertion in GetTradeDate takes _objLock.
        /// </summary>
        private static Dictionary<int, Dictionary<int, List<int>>> _tradeDays = new Dictionary<int, Dictionary<int, List<int>>>();
        private static readonly object _objLock = new object();

        public static DateTime GetTradeDate()
        {

            // Blocking wrapper that runs the same logic as GetTradeDateAsync on the thread pool
            // and waits on Result. A failure surfaces as an AggregateException.
            return Task.Run(async () =>
            {
                DateTime tradeTime = DateTimeService.ServerTime;

                //16点后或非交易日取下一个交易日
                if (tradeTime.TimeOfDay >= new TimeSpan(16, 0, 0) || !await IsTradeDay(tradeTime))
                {
                    ResultInfo<DateTime> result = await GetNextTradeDay(tradeTime);
                    // If no trading day is found within 30 days, the unchanged server time is
                    // returned.
                    if (!result.IsError)
                    {
                        tradeTime = result.Data;
                    }
                }
                return tradeTime;
            }).Result;
        }

        /// <summary>
        /// （异步）获取交易日
        /// </summary>
        /// <returns></returns>
        public async static Task<DateTime> GetTradeDateAsync()
        {
            // Same rule as the synchronous GetTradeDate, without blocking the caller.
            DateTime tradeTime = DateTimeService.ServerTime;

            //16点后或非交易日取下一个交易日
            if (tradeTime.TimeOfDay >= new TimeSpan(16, 0, 0) || !await IsTradeDay(tradeTime))
            {
                ResultInfo<DateTime> result = await GetNextTradeDay(tradeTime);
                if (!result.IsError)
                {
                    tradeTime = result.Data;
                }
            }
            return tradeTime;
        }

        /// <summary>
        /// 获取上一个交易日
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static async Task<ResultInfo<DateTime>> GetLastTradeDay(DateTime dateTime)
        {
            // Starts from the previous day and checks at most 30 dates, back to dateTime minus 30
            // days. Each month not yet cached triggers a fetch.
            DateTime tradeTime = dateTime.AddDays(-1);
            for (int i = 0; i < 30; i++)
            {
                if (await IsTradeDay(tradeTime))
                {
                    return new ResultInfo<DateTime>(0, "ok", tradeTime);
                }
                tradeTime = tradeTime.AddDays(-1);
            }
            return new ResultInfo<DateTime>(-1, "not found");
        }

        /// <summary>
        /// 获取下一个交易日
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static async Task<ResultInfo<DateTime>> GetNextTradeDay(DateTime dateTime)
        {
            // Forward counterpart of GetLastTradeDay: checks dateTime plus 1 through dateTime plus
            // 30, then returns code -1.
            DateTime tradeTime = dateTime.AddDays(1);
            for (int i = 0; i < 30; i++)
            {
                if (await IsTradeDay(tradeTime))
                {
                    return new ResultInfo<DateTime>(0, "ok", tradeTime);
                }
                tradeTime = tradeTime.AddDays(1);
            }
            return new ResultInfo<DateTime>(-1, "not found");
        }

        /// <summary>
        /// 是否是工作日
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static bool IsWeekDay(DateTime dateTime)
        {
            // Checks only the day of the week; holidays are not considered.
            if (dateTime.DayOfWeek == DayOfWeek.Sunday ||
                dateTime.DayOfWeek == DayOfWeek.Saturday)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 是否是交易日
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static async Task<bool> IsTradeDay(DateTime dateTime)
        {
            // A null list (failed or rejected fetch) falls back to the weekend rule. Otherwise
            // membership is checked by day of month, because each list covers one month.
            List<int> dayList = await GetTradeDate(dateTime);
            if (dayList == null)
            {
                if (dateTime.DayOfWeek == DayOfWeek.Sunday ||
                   dateTime.DayOfWeek == DayOfWeek.Saturday)
                {
                    return false;
                }
                return true;
            }
            return dayList.Contains(dateTime.Day);
        }

        /// <summary>
        /// 获取自然日交易的日期
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static async Task<DateTime> GetNatureDate(DateTime dateTime)
        {
            // Hours 9–15: if the local wall clock (DateTime.Now, not dateTime) is at or after
            // 20:00, or the date is not a trading day, move to the next trading day.
            if (dateTime.Hour >= 9 && dateTime.Hour <= 15)
            {
                bool result = await IsTradeDay(dateTime);
                if (DateTime.Now.Hour >= 20 || !result)
                {
                    ResultInfo<DateTime> _result = await GetNextTradeDay(dateTime);
                    if (!_result.IsError)
                    {
                        return _result.Data;
                    }
                }
                return dateTime;
            }
            else if (dateTime.Hour >= 20)
            {
                bool result = await IsTradeDay(dateTime);
                if (DateTime.Now.Hour < 20 || !result)
                {
                    ResultInfo<DateTime> _result = await GetLastTradeDay(dateTime);
                    if (!_result.IsError)
                    {
                        return _result.Data;
                    }
                }
                return dateTime;
            }
            else if (dateTime.Hour <= 8)
            {
                if (!await IsTradeDay(dateTime.AddDays(-1)))
                {
                    ResultInfo<DateTime> result = await GetLastTradeDay(dateTime);
                    if (!result.IsError)
                    {
                        return result.Data.AddDays(1);
                    }
                }
                return dateTime;
            }

            return dateTime;
        }


        /// <summary>
        /// 获取当月的交易日
        /// </summary>
        /// <returns></returns>
        protected static async Task<List<int>> GetTradeDate(DateTime dateTime)
        {
            // A cache hit returns the stored list instance itself, which every caller shares.
            if (_tradeDays.TryGetValue(dateTime.Year, out Dictionary<int, List<int>> dayDic))
            {
                if (dayDic.ContainsKey(dateTime.Month))
                {
                    return dayDic[dateTime.Month];
                }
            }

            try
            {
                // Fetches the calendar for this year and month. A null response, a non-zero
                // errorcode or a blank result yields null, and nothing is cached, so the next call
                // fetches again.
                FuturesResponse result = JsonHelper.DeserializeObjectByString<FuturesResponse>(await HttpHelper.GetStringAsync(HttpEndpoints.Resolve(UrlType.TradeCalendarUrl, dateTime.Year, dateTime.Month), "application/x-www-form-urlencoded", 4000));
                if (result == null)
                {
                    return null;
                }
                if (result.errorcode != 0 || string.IsNullOrWhiteSpace(result.result))
                {
                    return null;
                }

                // Turns a text such as ["2","3","6"] into 2, 3, 6 by stripping the brackets and
                // quotes and splitting on commas. An empty array leaves one empty string, which
                // makes Convert.ToInt32 throw; the catch then returns null.
                string[] dateStrList = result.result.Trim('[', ']').Replace("\"", "").Split(",");
                List<int> dayList = new List<int>();
                foreach (string str in dateStrList)
                {
                    dayList.Add(Convert.ToInt32(str));
                }

                // Rechecks under the lock, so concurrent fetches for the same month keep the first
                // stored list; this call still returns its own list.
                lock (_objLock)
                {
                    if (_tradeDays.TryGetValue(dateTime.Year, out Dictionary<int, List<int>> dayDic2))
                    {
                        if (!dayDic2.TryGetValue(dateTime.Month, out List<int> dayList2))
                        {
                            dayDic2.Add(dateTime.Month, dayList);
                        }
                    }
                    else
                    {
                        _tradeDays.Add(dateTime.Year, new Dictionary<int, List<int>>());
                        _tradeDays[dateTime.Year].Add(dateTime.Month, dayList);
                    }
                }


                return dayList;
            }
            catch (Exception ex)
            {
                // Reports the exception and returns null, so IsTradeDay uses the weekend rule for
                // this call.
                APMException.AddTradeExceptionAndLocal(ex, "TradeDate.GetTradeDate", ex.ToString());
                return null;
            }
        }
    }
}

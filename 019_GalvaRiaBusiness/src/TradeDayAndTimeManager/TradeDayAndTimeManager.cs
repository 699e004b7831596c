/*
 * Keeps one shared, in-memory cache of trade calendars per security: trading days, regular and
 * special session times, the exchange time zone and daylight-saving ranges. The calendars are
 * fetched over HTTP in ten-year batches, and the manager uses them to convert between Beijing and
 * exchange time and to map a moment to its trade day. A fetch first tries the cache through
 * GetLocalCacheTradeDayTime, then applies a three-second cooldown after a failed fetch. It then
 * waits for any other caller fetching the same key, claims that key, and hands a list of year
 * ranges to RequestAndCacheTradeDayTimeAsync. That method runs RequestTradeDayAndTime once per
 * range and passes the leading run of finished results through ApplyTradeDayTimeResults into the
 * cache. The three concurrent dictionaries share the key built by GetTradeDayTimeKey. GetTradeDate
 * and GetTradeSpan read only what is already cached.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GalvaRia.Http;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.Business.TradeDayAndTimeManager
{
    /// <summary>
    /// Callers get the single instance through GetInstance; all caching state lives on that
    /// instance.
    /// </summary>
    public class TradeDayAndTimeManager
    {
        /// <summary>
        /// How long RequestAndCacheTradeDayTimeAsync waits for all year-batch requests before
        /// keeping only the batches that finished.
        /// </summary>
        private const int RequestBatchTimeoutMilliseconds = 3500;
        /// <summary>
        /// Used twice: as the cap on polling for another caller's in-flight fetch, and as the
        /// timeout passed to each HTTP request.
        /// </summary>
        private const int RequestingWaitTimeoutMilliseconds = 3000;
        /// <summary>
        /// Polling step. At 50 ms against the 3000 ms cap, the wait loop makes at most 60 rounds
        /// before it goes on to claim the key.
        /// </summary>
        private const int RequestingWaitIntervalMilliseconds = 50;
        /// <summary>
        /// Double-checked locking: the inner null check makes sure that threads racing past the
        /// outer check construct only one instance.
        /// </summary>
        public static TradeDayAndTimeManager GetInstance()
        {
            if (_instance == null)
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new TradeDayAndTimeManager();
                    }
                }
            }
            return _instance;
        }
        /// <summary>
        /// Private, so GetInstance is the only way to create an instance.
        /// </summary>
        private TradeDayAndTimeManager()
        {
        }
        #region  代码交易日信息缓存
        /// <summary>
        /// Calendar cache keyed by GetTradeDayTimeKey. An entry grows backward in time as older
        /// year batches are merged. RequestYearPosition holds the begin year of the oldest merged
        /// batch, and IsHaveRequestedAll marks that an empty older batch was seen.
        /// </summary>
        private ConcurrentDictionary<string, TradeDayTimeInfo> _codeTradeDayTime = new ConcurrentDictionary<string, TradeDayTimeInfo>();
        /// <summary>
        /// Time of the last fetch for a key in which no batch finished. For three seconds after it,
        /// GetTradeDayTime returns only what is cached.
        /// </summary>
        private ConcurrentDictionary<string, DateTime> _failedTimeDic = new ConcurrentDictionary<string, DateTime>();
        /// <summary>
        /// In-flight marker per key. The value is ignored; only a present key matters. It is
        /// claimed with TryAdd and removed once the fetch ends.
        /// </summary>
        private ConcurrentDictionary<string, string> _isRequestingCodes = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Maps each arbitrage market to the futures market whose calendar it uses;
        /// ConvertArbitrageSecurity reads it. This is a plain Dictionary, not a concurrent one.
        /// </summary>
        public Dictionary<Market, Market> ArbitrageFutureMarketDic = new Dictionary<Market, Market>()
        {
            {Markets.UDFM, Markets.DaLianFutures},
            {Markets.UZFM, Markets.ZhengZhouFutures},
            {Markets.UGAM, Markets.GuangZhouFutures},
            {Markets.USAM, Markets.ShangHaiFutures},
            {Markets.UNAM, Markets.ShangHaiFutures},
        };
        /// <summary>
        /// Resolves the security and cache key that a request would use, and returns the cached
        /// calendar only if it already covers dateTime's year. The out values let callers go on to
        /// a fetch without computing them again. A bad security yields an empty key and years of 1.
        /// </summary>
        private TradeDayTime GetLocalCacheTradeDayTime(Security sec, DateTime dateTime, out string key, out int targetYear, out int endYear, out Security requestSecurity)
        {
            if (Security.IsNullOrBad(sec))
            {
                requestSecurity = sec;
                key = string.Empty;
                targetYear = 1;
                endYear = 1;
                return null;
            }
            // Arbitrage securities are cached and requested under the matching futures contract.
            // If that conversion gives a bad security, the original is used instead.
            requestSecurity = ConvertArbitrageSecurity(sec);
            if (Security.IsNullOrBad(requestSecurity))
            {
                requestSecurity = sec;
            }
            key = GetTradeDayTimeKey(requestSecurity);
            targetYear = dateTime.Year;
            // The default fetch reaches through next year, so calendars also hold the coming year.
            endYear = DateTime.Now.Year + 1;
            if (_codeTradeDayTime.TryGetValue(key, out TradeDayTimeInfo info))
            {
                // Coverage test. Example: with RequestYearPosition 2017, a target year of 2020
                // hits and 2015 misses, unless IsHaveRequestedAll is set.
                if (info.IsHaveRequestedAll || info.RequestYearPosition <= targetYear)
                {
                    return info.TradeDayTime;
                }
            }

            return null;
        }

        public async Task<TradeDayTime> GetTradeDayTime(Security security)
        {
            return await GetTradeDayTime(security, DateTime.Now);
        }
        /// <summary>
        /// Makes sure the calendar runs from dateTime's year up to next year (or up to just below
        /// what is cached), fetching only the missing years.
        /// </summary>
        public async Task<TradeDayTime> GetTradeDayTime(Security security, DateTime dateTime)
        {
            var localResult = GetLocalCacheTradeDayTime(security, dateTime, out string key, out int targetYear, out int endYear, out Security requestSecurity);
            if (localResult != null)
            {
                return localResult;
            }
            // 加入判断, 3秒内不让发生请求
            if (_failedTimeDic.ContainsKey(key))
            {
                // Cooldown check. With a failure recorded one second ago, this returns at once
                // without a request.
                var span = DateTime.Now.Subtract(_failedTimeDic[key]);
                if (span.TotalSeconds < 3)
                {
                    // Returns a partial entry even though it does not cover targetYear, or null if
                    // nothing is cached.
                    return _codeTradeDayTime.ContainsKey(key) ? _codeTradeDayTime[key].TradeDayTime : null;
                }
            }
            // 增加判断, 为每个品种的数据依次请求
            if (_isRequestingCodes.ContainsKey(key))
            {
                // Waits while another caller holds the key, so that caller's result can be reused
                // by the cache check after the claim below.
                int outTime = 0;
                while (_isRequestingCodes.ContainsKey(key) && outTime < RequestingWaitTimeoutMilliseconds)
                {
                    outTime += RequestingWaitIntervalMilliseconds;
                    await Task.Delay(RequestingWaitIntervalMilliseconds);
                }
            }
            // The marker is claimed atomically, so only one caller fetches a key at a time. It is
            // removed in the finally block of
            // RequestAndCacheTradeDayTimeAsync or on the early return below.
            while (!_isRequestingCodes.TryAdd(key, ""))
            {
                await Task.Delay(RequestingWaitIntervalMilliseconds);
            }
            // Checked again after the claim, because the caller waited on above may have already
            // loaded the needed years.
            if (_codeTradeDayTime.ContainsKey(key))
            {
                var localTradeDayTime = _codeTradeDayTime[key];
                if (localTradeDayTime.IsHaveRequestedAll || localTradeDayTime.RequestYearPosition <= targetYear)
                {
                    // The claim must be released here, since this path never reaches the finally
                    // block that normally removes it.
                    _isRequestingCodes.TryRemove(key, out _);
                    return localTradeDayTime.TradeDayTime;
                }
                // Only years older than the loaded ones are requested next.
                endYear = localTradeDayTime.RequestYearPosition - 1;
            }
            // Ten-year ranges counted down from endYear and not clipped to targetYear. Example:
            // endYear 2026 and target 2010 give (17)/9+1 = 2 ranges, 2017-2026 and 2007-2016;
            // target 2020 gives 1 range, 2017-2026.
            var loopNum = (endYear - targetYear + 1) / 9 + 1;
            List<Tuple<int, int>> yearList = new List<Tuple<int, int>>();
            for (int i = 0; i < loopNum; i++)
            {
                int curEndYear = endYear - 10 * i;
                int curStartYear = curEndYear - 9;
                yearList.Add(new Tuple<int, int>(curStartYear, curEndYear));
            }
            // The claim on the key is released inside this call, in its finally block.
            return await RequestAndCacheTradeDayTimeAsync(
                key,
                requestSecurity,
                yearList,
                "TradeDayAndTimeManager.GetTradeDayTime(Security security, DateTime dateTime)");
        }
        /// <summary>
        /// Same flow as the single-date overload, but the newest year is the later of endTime's
        /// year and next year, and the oldest range is clipped to startTime's year.
        /// </summary>
        public async Task<TradeDayTime> GetTradeDayTime(Security security, DateTime startTime, DateTime endTime)
        {
            // The end year from the cache lookup is discarded; it is computed below from endTime.
            var localResult = GetLocalCacheTradeDayTime(security, startTime, out string key, out int targetYear, out int _, out Security requestSecurity);
            if (localResult != null)
            {
                return localResult;
            }
            // 加入判断, 3秒内不让发生请求
            if (_failedTimeDic.ContainsKey(key))
            {
                var span = DateTime.Now.Subtract(_failedTimeDic[key]);
                if (span.TotalSeconds < 3)
                {
                    return _codeTradeDayTime.ContainsKey(key) ? _codeTradeDayTime[key].TradeDayTime : null;
                }
            }
            // 增加判断, 为每个品种的数据依次请求
            if (_isRequestingCodes.ContainsKey(key))
            {
                int outTime = 0;
                while (_isRequestingCodes.ContainsKey(key) && outTime < RequestingWaitTimeoutMilliseconds)
                {
                    outTime += RequestingWaitIntervalMilliseconds;
                    await Task.Delay(RequestingWaitIntervalMilliseconds);
                }
            }
            // Computed before the claim; it is lowered below if an entry already holds newer
            // years.
            int endYear = Math.Max(endTime.Year, DateTime.Now.Year + 1);
            while (!_isRequestingCodes.TryAdd(key, ""))
            {
                await Task.Delay(RequestingWaitIntervalMilliseconds);
            }
            if (_codeTradeDayTime.ContainsKey(key))
            {
                var localTradeDayTime = _codeTradeDayTime[key];
                if (localTradeDayTime.IsHaveRequestedAll || localTradeDayTime.RequestYearPosition <= targetYear)
                {
                    // Releases the claim here, because this early return skips the fetch whose
                    // finally block would remove it.
                    _isRequestingCodes.TryRemove(key, out _);
                    return localTradeDayTime.TradeDayTime;
                }
                endYear = localTradeDayTime.RequestYearPosition - 1;
            }
            List<Tuple<int, int>> yearList = new List<Tuple<int, int>>();
            // Descending ten-year batches from endYear, with the last one clipped to the start
            // year. Example: 2010-2026 gives 2017-2026 and 2010-2016. The prefix rule in
            // WaitForCompletedRequestResultsAsync then keeps only the newest batches that
            // finished.
            for (int curEndYear = endYear; curEndYear >= targetYear; curEndYear -= 10)
            {
                int curStartYear = Math.Max(curEndYear - 9, targetYear);
                yearList.Add(new Tuple<int, int>(curStartYear, curEndYear));
            }
            return await RequestAndCacheTradeDayTimeAsync(
                key,
                requestSecurity,
                yearList,
                "TradeDayAndTimeManager.GetTradeDayTime(Security security, DateTime startTime, DateTime endTime)");
        }
        /// <summary>
        /// Tells from the cache alone, with no fetch, whether year is loaded for the security. For
        /// the listed market groups, a fully requested entry also counts as covering any year; for
        /// other markets only RequestYearPosition decides.
        /// </summary>
        public bool IsConverDate(Security security, int year)
        {
            var isCorverlimit = security.Market.IsChinaFutures() || security.Market.IsFuturesIndex() || security.Market.CanSupportLeadIndex() ||
                                    security.Market.IsOneOfShanghaiShenzhenStockA() || security.Market.IsOneOfStockB() ||
                                    security.Market.IsOneOfFund() || security.Market.IsOneofBonds() || security.Market.IsOneOfNewThreeOrBeiJing() || security.Market.IsArbitrageMarket();
            // Looked up under the same converted security and key that the fetch path uses.
            var cSecurity = ConvertArbitrageSecurity(security);
            var key = GetTradeDayTimeKey(cSecurity);
            if (!_codeTradeDayTime.ContainsKey(key))
            {
                return false;
            }
            var value = _codeTradeDayTime[key];
            if (value == null || value.TradeDayTime == null)
            {
                return false;
            }
            if (isCorverlimit)
            {
                return value.IsHaveRequestedAll || value.RequestYearPosition <= year;
            }
            else
            {
                return value.RequestYearPosition <= year;
            }
        }
        /// <summary>
        /// For arbitrage markets, builds a futures security from the first run of one or two
        /// letters followed by four digits in the code. Example: "ab2405" in a longer arbitrage
        /// code gives a futures security with code "ab2405". Other markets are returned unchanged.
        /// </summary>
        private Security ConvertArbitrageSecurity(Security security)
        {
            if (!ArbitrageFutureMarketDic.ContainsKey(security.Market))
            {
                return security;
            }

            Regex regex = new Regex(@"[A-Za-z]{1,2}\d{4}");
            var code = regex.Match(security.Code.ToString()).Value;
            return new Security(ArbitrageFutureMarketDic[security.Market], code);
        }

        /// <summary>
        /// Builds the cache key "code-market". For China futures it drops the contract part, so all
        /// contracts of one product share a calendar. Example: "ab2405" becomes "ab", and "abLX0"
        /// also becomes "ab".
        /// </summary>
        private string GetTradeDayTimeKey(Security security)
        {
            var code = security.Code.ToString();
            if (security.Market.IsOnlyChinaFutures())
            {
                if (code.EndsWith("LX0") || code.EndsWith("LX1") || code.EndsWith("LX2"))
                {
                    code = code.Substring(0, code.Length - 3);
                }
                else
                {
                    code = code.Substring(0, code.Length - 4);
                }
            }
            return code + "-" + security.Market.ToString();
        }

        /// <summary>
        /// Starts one request per range at the same time, merges the leading finished results into
        /// the cache, and updates the cooldown map. Returns the cached calendar, which may be a
        /// partial one from earlier fetches. On an exception it returns null before the cooldown
        /// bookkeeping runs.
        /// </summary>
        private async Task<TradeDayTime?> RequestAndCacheTradeDayTimeAsync(
            string key,
            Security requestSecurity,
            IReadOnlyList<Tuple<int, int>> requestRanges,
            string logContext)
        {
            var anyCompleted = false;
            try
            {
                // The task order follows requestRanges, newest range first; the prefix rule in
                // WaitForCompletedRequestResultsAsync depends on this order.
                var requestTasks = new List<Task<Tuple<TradeDayTime?, int>?>>();
                foreach (var range in requestRanges)
                {
                    requestTasks.Add(RequestTradeDayAndTime(requestSecurity, range.Item1, range.Item2));
                }

                var completedResults = await WaitForCompletedRequestResultsAsync(requestTasks, RequestBatchTimeoutMilliseconds);
                // True as soon as at least the newest range produced a result.
                anyCompleted = completedResults.Count > 0;
                ApplyTradeDayTimeResults(key, completedResults);
            }
            catch (Exception ex)
            {
                APMException.AddQuoteExceptionAndLocal(
                    ex,
                    logContext,
                    "");
                return null;
            }
            finally
            {
                // Runs on success and on exception alike, so callers polling this key are not left
                // waiting until their timeout.
                _isRequestingCodes.TryRemove(key, out _);
            }

            if (anyCompleted)
            {
                _failedTimeDic.TryRemove(key, out _);
            }
            else
            {
                // Starts the three-second cooldown that GetTradeDayTime checks.
                _failedTimeDic[key] = DateTime.Now;
            }

            return _codeTradeDayTime.TryGetValue(key, out var info) ? info.TradeDayTime : null;
        }

        /// <summary>
        /// Waits until all tasks finish or the timeout passes, then keeps results only up to the
        /// first task that is unfinished, faulted or null. Example: [done, pending, done] gives one
        /// result. This keeps the merged years contiguous back from the newest. Tasks still running
        /// are not cancelled; their results are simply ignored.
        /// </summary>
        internal static async Task<IReadOnlyList<Tuple<TradeDayTime?, int>>> WaitForCompletedRequestResultsAsync(
            IReadOnlyList<Task<Tuple<TradeDayTime?, int>?>> requestTasks,
            int timeoutMilliseconds)
        {
            if (requestTasks.Count == 0)
            {
                return Array.Empty<Tuple<TradeDayTime?, int>>();
            }

            // Awaiting WhenAny never rethrows a faulted WhenAll, so a failed request only shortens
            // the kept prefix.
            var allTasks = Task.WhenAll(requestTasks);
            var timeoutTask = Task.Delay(timeoutMilliseconds);
            await Task.WhenAny(allTasks, timeoutTask);
            var completedResults = new List<Tuple<TradeDayTime?, int>>();
            foreach (var task in requestTasks)
            {
                // Reading Result only after IsCompletedSuccessfully means it neither blocks nor
                // throws.
                if (!task.IsCompletedSuccessfully || task.Result == null)
                {
                    break;
                }
                completedResults.Add(task.Result);
            }
            return completedResults;
        }

        /// <summary>
        /// Merges batches in order, newest first. Trade days and daylight ranges are appended,
        /// dictionary entries are overwritten key by key, and the time zone is taken from the last
        /// merged batch.
        /// </summary>
        private void ApplyTradeDayTimeResults(
            string key,
            IReadOnlyList<Tuple<TradeDayTime?, int>> completedResults)
        {
            foreach (var completedTuple in completedResults)
            {
                // The cache entry is created only when at least one finished result exists.
                var node = _codeTradeDayTime.GetOrAdd(key, _ => new TradeDayTimeInfo());
                var item = completedTuple.Item1;
                if (item.TradeDays.Count == 0)
                {
                    // An empty batch is taken to mean there is no older data. IsHaveRequestedAll
                    // then makes every later coverage check pass, and any older batches are not
                    // merged.
                    node.IsHaveRequestedAll = true;
                    break;
                }
                // Ends at the begin year of the oldest merged batch. Example: batches 2017-2026
                // then 2007-2016 leave it at 2007.
                node.RequestYearPosition = completedTuple.Item2;
                node.TradeDayTime.TradeDays.AddRange(item.TradeDays);
                AddRange(node.TradeDayTime.CommonTradeTimes, item.CommonTradeTimes);
                AddRange(node.TradeDayTime.SpecialTradeTimes, item.SpecialTradeTimes);
                node.TradeDayTime.TimeZone = item.TimeZone;
                node.TradeDayTime.DayLightInfos.AddRange(item.DayLightInfos);
            }
        }

        /// <summary>
        /// Fetches one year range and parses the JSON into a TradeDayTime. Returns it paired with
        /// beginYear. Returns null on an empty reply, a status other than "0", a missing array, or
        /// any exception, which is logged.
        /// </summary>
        private async Task<Tuple<TradeDayTime?, int>?> RequestTradeDayAndTime(Security security, int beginYear, int endYear)
        {
            var key = GetTradeDayTimeKey(security);
            try
            {
                // The range runs from 1 January of beginYear to 31 December of endYear, both as
                // yyyyMMdd; for example 2017 and 2026 give "20170101" and "20261231".
                var beginDate = new DateTime(beginYear, 1, 1).ToString(_dateFormat);
                // The range ends on 31 December.
                var endDate = new DateTime(endYear, 12, 31).ToString(_dateFormat);
                var responseJson = await HttpHelper.GetStringAsync(
                    HttpEndpoints.Resolve(UrlType.TradeDayAndTimeUrl, [security.Code.ToString(), security.Market.ToString(), beginDate, endDate]),
                    "application/x-www-form-urlencoded",
                    RequestingWaitTimeoutMilliseconds);
                if (string.IsNullOrEmpty(responseJson))
                {
                    return null;
                }
                TradeDayTime tradeDayTime = new TradeDayTime();
                var root = JsonHelper.ParseObject(responseJson);
                if (root == null || root["status_code"]?.ToString() != "0")
                {
                    return null;
                }
                var data = root["data"] as System.Text.Json.Nodes.JsonObject;
                var tradeDates = data?["trade_dates"] as System.Text.Json.Nodes.JsonArray;
                var tradeTimes = data?["trade_times"] as System.Text.Json.Nodes.JsonArray;
                var specialTradeTimes = data?["special_trade_times"] as System.Text.Json.Nodes.JsonArray;
                // trade_dates, trade_times and special_trade_times are all required;
                // daylight_save_times is optional.
                if (data == null || tradeDates == null || tradeTimes == null || specialTradeTimes == null)
                {
                    return null;
                }
                foreach (var day in tradeDates)
                {
                    tradeDayTime.TradeDays.Add(day.ToString());
                }
                // Regular sessions are grouped under their (start_date, end_date) validity range.
                // Colons are removed from the times so that appending them to a yyyyMMdd date
                // parses as yyyyMMddHHmmss, for example "21:00:00" becomes "210000".
                foreach (var commonTradeTime in tradeTimes)
                {
                    string startDate = commonTradeTime["start_date"].ToString();
                    string endDate1 = commonTradeTime["end_date"].ToString();
                    Tuple<string, string> dateRange = new Tuple<string, string>(startDate, endDate1);
                    List<TradeTime> itemList = new List<TradeTime>();
                    foreach (var item in commonTradeTime["times"].AsArray())
                    {
                        TradeTime tradeTime = new TradeTime();
                        tradeTime.StartTime = item["start_time"].ToString().Replace(":", "");
                        tradeTime.EndTime = item["end_time"].ToString().Replace(":", "");
                        // DateOffset shifts the session's date. When trans_day_type is "1", it
                        // counts trade-day positions in TradeDays instead of calendar days, as
                        // TryResolveTradeStartDate shows.
                        tradeTime.DateOffset = Convert.ToInt32(item["offset"].ToString());
                        tradeTime.IsOffsetTradeDay = item["trans_day_type"].ToString() == "1";
                        tradeTime.TimeType = item["type"].ToString();
                        itemList.Add(tradeTime);
                    }
                    // Dictionary.Add throws on a repeated range, and the catch below then turns
                    // the whole batch into null.
                    tradeDayTime.CommonTradeTimes.Add(dateRange, itemList);
                }
                // Special-day sessions are keyed by date and carry Unix-second stamps, stored as
                // full yyyyMMddHHmmss text, so they are parsed later without adding a date.
                foreach (var specialTime in specialTradeTimes)
                {
                    var startDate = specialTime["date"].ToString();
                    List<TradeTime> itemList = new List<TradeTime>();
                    foreach (var item in specialTime["times"].AsArray())
                    {
                        TradeTime tradeTime = new TradeTime();
                        var startTimeStamp = TimeHelper.FromLegacyUnixSeconds(Convert.ToInt64(item["start_time"].ToString()));
                        var endTimeStamp = TimeHelper.FromLegacyUnixSeconds(Convert.ToInt64(item["end_time"].ToString()));
                        tradeTime.StartTime = startTimeStamp.ToString("yyyyMMddHHmmss");
                        tradeTime.EndTime = endTimeStamp.ToString("yyyyMMddHHmmss");
                        tradeTime.TimeType = item["type"].ToString();
                        itemList.Add(tradeTime);
                    }
                    tradeDayTime.SpecialTradeTimes.Add(startDate, itemList);
                }
                string timeZoneStr = data["timezone"].ToString();
                // The sign is inverted and hours are turned into seconds. Example: "UTC+8:00"
                // becomes "+8", then 8, then -28800, the same value GetBeijingTimeConvertArg uses
                // as its target zone.
                timeZoneStr = timeZoneStr.Replace("UTC", "").Replace(":00", "");
                tradeDayTime.TimeZone = Convert.ToInt32(timeZoneStr) * -1 * 60 * 60;
                // Daylight ranges are cut to yyyyMMdd days, so GetBeijingTimeConvertArg can match
                // them with string comparisons.
                var dayLightSaveTimes = data["daylight_save_times"];
                if (dayLightSaveTimes != null)
                {
                    foreach (var daylightItem in dayLightSaveTimes.AsArray())
                    {
                        DayLightInfo dayLightInfo = new DayLightInfo();
                        var startLightStamp = Convert.ToInt64(daylightItem["start"].ToString());
                        dayLightInfo.Start = TimeHelper.FromLegacyUnixSeconds(startLightStamp).ToString("yyyyMMdd");
                        var endLightStamp = Convert.ToInt64(daylightItem["end"].ToString());
                        dayLightInfo.End = TimeHelper.FromLegacyUnixSeconds(endLightStamp).ToString("yyyyMMdd");
                        dayLightInfo.Offset = Convert.ToInt32(daylightItem["offset"].ToString());
                        tradeDayTime.DayLightInfos.Add(dayLightInfo);
                    }
                }
                // beginYear travels with the data so ApplyTradeDayTimeResults can move
                // RequestYearPosition back.
                return new Tuple<TradeDayTime?, int>(tradeDayTime, beginYear);
            }
            catch (Exception e)
            {
                LogHelper.Quote.LogError("TradeDayAndTimeManager.RequestTradeDayAndTime Error: security-" + security.ToString() + " error-" + e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Lists the (start, end) session pairs of one trade day, converted through convertTimeArg
        /// when one is given. Special-day sessions replace the regular ones. Any unparsable time
        /// makes the whole result an empty list. convertTimeArg is changed in place, since its Time
        /// is overwritten.
        /// </summary>
        public List<Tuple<DateTime, DateTime>> GetTradeTimeListByTradeDay(TradeDayTime tradeDayTime, string tradeDay, ConvertTimeArg convertTimeArg)
        {
            List<Tuple<DateTime, DateTime>> list = new List<Tuple<DateTime, DateTime>>();
            if (tradeDayTime.SpecialTradeTimes.ContainsKey(tradeDay))
            {
                foreach (var timeItem in tradeDayTime.SpecialTradeTimes[tradeDay])
                {
                    if (!DateTime.TryParseExact(timeItem.StartTime, "yyyyMMddHHmmss", null, System.Globalization.DateTimeStyles.None, out DateTime dateTimeStart) ||
                        !DateTime.TryParseExact(timeItem.EndTime, "yyyyMMddHHmmss", null, System.Globalization.DateTimeStyles.None, out DateTime dateTimeEnd))
                    {
                        return new List<Tuple<DateTime, DateTime>>();
                    }
                    //合约的实际时间转北京时间
                    if (convertTimeArg != null)
                    {
                        convertTimeArg.Time = dateTimeStart;
                        dateTimeStart = ServiceHelpers.DateTimeToOtherDateTime(convertTimeArg);
                        convertTimeArg.Time = dateTimeEnd;
                        dateTimeEnd = ServiceHelpers.DateTimeToOtherDateTime(convertTimeArg);
                    }
                    list.Add(new Tuple<DateTime, DateTime>(dateTimeStart, dateTimeEnd));
                }
            }
            else
            {
                foreach (var t in tradeDayTime.CommonTradeTimes)
                {
                    // Inclusive range test on fixed-width yyyyMMdd strings, so text order matches
                    // date order; for example "20240105" lies inside "20200101"-"20991231".
                    if (string.Compare(t.Key.Item1, tradeDay) <= 0 && string.Compare(t.Key.Item2, tradeDay) >= 0)
                    {
                        foreach (var timeItem in t.Value)
                        {
                            // Only sessions flagged isContinuous produce an interval; others are
                            // skipped.
                            if (timeItem.isContinuous)
                            {
                                DateTime startDateTime = DateTime.Now;
                                string endDateStr;
                                if (timeItem.IsOffsetTradeDay)
                                {
                                    // The session date is taken from another position in
                                    // TradeDays. Example: DateOffset -1 at index 5 reads index 6.
                                    int index = tradeDayTime.TradeDays.FindIndex(x => x == tradeDay);
                                    if (index < 0)
                                    {
                                        // Leaves this range's sessions but keeps the intervals
                                        // already collected; the static variant below returns
                                        // false instead.
                                        break;
                                    }
                                    int newIndex = index + timeItem.DateOffset * -1;
                                    bool isCorverTime = false;
                                    // If the shifted position falls outside TradeDays, it is
                                    // clamped to the nearest end, and the calendar date is moved
                                    // by DateOffset instead. Example: index 0 with DateOffset 1
                                    // reads TradeDays[0] plus one day.
                                    if (newIndex < 0)
                                    {
                                        newIndex = 0;
                                        isCorverTime = true;
                                    }
                                    else if (newIndex >= tradeDayTime.TradeDays.Count)
                                    {
                                        newIndex = tradeDayTime.TradeDays.Count - 1;
                                        isCorverTime = true;
                                    }
                                    if (!DateTime.TryParseExact(tradeDayTime.TradeDays[newIndex], "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out startDateTime))
                                    {
                                        break;
                                    }
                                    if (isCorverTime && (newIndex == 0 || newIndex == tradeDayTime.TradeDays.Count - 1))
                                    {
                                        startDateTime = startDateTime.AddDays(timeItem.DateOffset);
                                    }
                                }
                                else
                                {
                                    if (!DateTime.TryParseExact(tradeDay, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out DateTime dayDate))
                                    {
                                        break;
                                    }
                                    startDateTime = dayDate.AddDays(timeItem.DateOffset);
                                }
                                var startDateStr = startDateTime.ToString("yyyyMMdd");
                                endDateStr = startDateStr;
                                // A start later than the end means the session crosses midnight.
                                // Example: "210000" to "023000" ends on the next day.
                                if (string.Compare(timeItem.StartTime, timeItem.EndTime) > 0)
                                {
                                    endDateStr = startDateTime.AddDays(1).ToString("yyyyMMdd");
                                }
                                string strToStart = startDateStr + timeItem.StartTime;
                                string strToEnd = endDateStr + timeItem.EndTime;
                                if (!DateTime.TryParseExact(strToStart, "yyyyMMddHHmmss", null, System.Globalization.DateTimeStyles.None, out DateTime dateTimeStart) ||
                                    !DateTime.TryParseExact(strToEnd, "yyyyMMddHHmmss", null, System.Globalization.DateTimeStyles.None, out DateTime dateTimeEnd))
                                {
                                    return new List<Tuple<DateTime, DateTime>>();
                                }
                                //合约的实际时间转北京时间
                                if (convertTimeArg != null)
                                {
                                    convertTimeArg.Time = dateTimeStart;
                                    dateTimeStart = ServiceHelpers.DateTimeToOtherDateTime(convertTimeArg);
                                    convertTimeArg.Time = dateTimeEnd;
                                    dateTimeEnd = ServiceHelpers.DateTimeToOtherDateTime(convertTimeArg);
                                }
                                list.Add(new Tuple<DateTime, DateTime>(dateTimeStart, dateTimeEnd));
                            }
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Static form of the same date rules using invariant parsing and ordinal compares. It
        /// returns the night session bounds and the first day-session start instead of a list. It
        /// returns false wherever GetTradeTimeListByTradeDay would stop or return empty. It still
        /// returns true with default outs when no range contains tradeDay.
        /// </summary>
        public static bool TryGetTradeTimesByTradeDay(
            TradeDayTime tradeDayTime,
            string tradeDay,
            ConvertTimeArg? convertTimeArg,
            out DateTime nightStartTime,
            out DateTime nightEndTime,
            out DateTime dayStartTime)
        {
            nightStartTime = default;
            nightEndTime = default;
            dayStartTime = default;
            if (tradeDayTime == null || string.IsNullOrWhiteSpace(tradeDay))
            {
                return false;
            }
            if (tradeDayTime.SpecialTradeTimes.ContainsKey(tradeDay))
            {
                foreach (var timeItem in tradeDayTime.SpecialTradeTimes[tradeDay])
                {
                    // Special-day times are already full timestamps, so they are passed through
                    // unchanged.
                    if (!TryApplyTradeTime(timeItem, timeItem.StartTime, timeItem.EndTime, convertTimeArg, ref nightStartTime, ref nightEndTime, ref dayStartTime))
                    {
                        return false;
                    }
                }
                return true;
            }
            foreach (var pair in tradeDayTime.CommonTradeTimes)
            {
                if (string.Compare(pair.Key.Item1, tradeDay, StringComparison.Ordinal) <= 0 &&
                    string.Compare(pair.Key.Item2, tradeDay, StringComparison.Ordinal) >= 0)
                {
                    foreach (var timeItem in pair.Value)
                    {
                        if (!timeItem.isContinuous)
                        {
                            continue;
                        }
                        if (!TryResolveTradeStartDate(tradeDayTime, tradeDay, timeItem, out var startDateTime))
                        {
                            return false;
                        }
                        var startDateStr = startDateTime.ToString(_dateFormat, System.Globalization.CultureInfo.InvariantCulture);
                        // Same midnight-crossing rule as in GetTradeTimeListByTradeDay: the end
                        // date moves to the next day when the start text sorts after the end text.
                        var endDateStr = string.Compare(timeItem.StartTime, timeItem.EndTime, StringComparison.Ordinal) > 0
                            ? startDateTime.AddDays(1).ToString(_dateFormat, System.Globalization.CultureInfo.InvariantCulture)
                            : startDateStr;
                        if (!TryApplyTradeTime(timeItem, startDateStr + timeItem.StartTime, endDateStr + timeItem.EndTime, convertTimeArg, ref nightStartTime, ref nightEndTime, ref dayStartTime))
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Parses and optionally converts one session, then sorts it by DateOffset. A DateOffset of
        /// -1 counts as the night session, and the last such session seen wins. Any other session
        /// sets dayStartTime only while it is still default, so the first one is kept.
        /// </summary>
        private static bool TryApplyTradeTime(
            TradeTime timeItem,
            string startText,
            string endText,
            ConvertTimeArg? convertTimeArg,
            ref DateTime nightStartTime,
            ref DateTime nightEndTime,
            ref DateTime dayStartTime)
        {
            if (!DateTime.TryParseExact(startText, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dateTimeStart) ||
                !DateTime.TryParseExact(endText, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dateTimeEnd))
            {
                return false;
            }
            if (convertTimeArg != null)
            {
                convertTimeArg.Time = dateTimeStart;
                dateTimeStart = ServiceHelpers.DateTimeToOtherDateTime(convertTimeArg);
                convertTimeArg.Time = dateTimeEnd;
                dateTimeEnd = ServiceHelpers.DateTimeToOtherDateTime(convertTimeArg);
            }
            if (timeItem.DateOffset == -1)
            {
                nightStartTime = dateTimeStart;
                nightEndTime = dateTimeEnd;
            }
            else if (dayStartTime == default)
            {
                dayStartTime = dateTimeStart;
            }
            return true;
        }

        /// <summary>
        /// Works out the date a session starts on, using the trade-day or calendar-day offset with
        /// the same clamping as GetTradeTimeListByTradeDay. It returns false where that method
        /// breaks.
        /// </summary>
        private static bool TryResolveTradeStartDate(
            TradeDayTime tradeDayTime,
            string tradeDay,
            TradeTime timeItem,
            out DateTime startDateTime)
        {
            startDateTime = default;
            if (timeItem.IsOffsetTradeDay)
            {
                int index = tradeDayTime.TradeDays.FindIndex(x => x == tradeDay);
                if (index < 0)
                {
                    return false;
                }
                int newIndex = index + timeItem.DateOffset * -1;
                bool isCorverTime = false;
                if (newIndex < 0)
                {
                    newIndex = 0;
                    isCorverTime = true;
                }
                else if (newIndex >= tradeDayTime.TradeDays.Count)
                {
                    newIndex = tradeDayTime.TradeDays.Count - 1;
                    isCorverTime = true;
                }
                if (!DateTime.TryParseExact(tradeDayTime.TradeDays[newIndex], _dateFormat, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out startDateTime))
                {
                    return false;
                }
                if (isCorverTime && (newIndex == 0 || newIndex == tradeDayTime.TradeDays.Count - 1))
                {
                    startDateTime = startDateTime.AddDays(timeItem.DateOffset);
                }
                return true;
            }
            if (!DateTime.TryParseExact(tradeDay, _dateFormat, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dayDate))
            {
                return false;
            }
            startDateTime = dayDate.AddDays(timeItem.DateOffset);
            return true;
        }

        /// <summary>
        /// Builds the conversion from exchange time to the target zone for one trade day. If there
        /// is no calendar, or tradeDay falls in no daylight range, it uses the factory default for
        /// the security. Otherwise it uses the calendar's zone, with daylight on when the range
        /// offset is positive.
        /// </summary>
        public ConvertTimeArg GetBeijingTimeConvertArg(TradeDayTime tradeDayTime, string tradeDay, Security sourceSecurit)
        {
            if (tradeDayTime == null)
            {
                return TradeTimeConvertArgFactory.GetTimeConvertArg(sourceSecurit, false, Security.BadSecurity);
            }
            // Inclusive match on yyyyMMdd text; the first matching range is used.
            var dayLight = tradeDayTime.DayLightInfos.Find(x => string.Compare(x.Start, tradeDay) <= 0 && string.Compare(tradeDay, x.End) <= 0);
            int sourceOffset = 0;
            if (dayLight == null)
            {
                return TradeTimeConvertArgFactory.GetTimeConvertArg(sourceSecurit, false, Security.BadSecurity);
            }
            sourceOffset = dayLight.Offset;
            return new ConvertTimeArg()
            {
                TimeZone = tradeDayTime.TimeZone,
                IsDayLight = sourceOffset > 0,
                TimeZoneConvert = -28800,
                IsDayLightConvert = false
            };
        }

        /// <summary>
        /// Formats a time for candle requests. Minute periods are shifted to exchange time and
        /// encoded with GarvitiaTimeCodec, second periods become local Unix seconds, and all others
        /// become a yyyyMMdd date.
        /// </summary>
        public string ConvertCandleRequestTime(TradeDayTime tradeDayTime, DateTime dateTime, Security sourceSecurity, Period period)
        {
            if (period.IsMinute)
            {
                return GarvitiaTimeCodec.ToGarvitiaTime(GetExchangeTime(tradeDayTime, dateTime, sourceSecurity, period)).ToString();
            }
            else if (period.IsSecond)
            {
                return TimeHelper.ToLocalUnixSeconds(dateTime).ToString();
            }
            else
            {
                return dateTime.ToString("yyyyMMdd");
            }
        }

        /// <summary>
        /// For minute periods, shifts a time by the hour difference between the two zones. Example:
        /// TimeZone 18000 with daylight gives -5+1 = -4; the target -28800 without daylight gives
        /// 8; so addHour is -12, and 21:00 becomes 09:00. Other periods are returned unchanged.
        /// </summary>
        public DateTime GetExchangeTime(TradeDayTime tradeDayTime, DateTime dateTime, Security sourceSecurity, Period period)
        {
            if (!period.IsMinute)
            {
                return dateTime;
            }
            // The daylight range is chosen by the input time's own date.
            var convertTimeArg = GetBeijingTimeConvertArg(tradeDayTime, dateTime.ToString(_dateFormat), sourceSecurity);
            // 小时换算 北京时间 - 交易所时间;
            int addHour = -convertTimeArg.TimeZone / 3600 + (convertTimeArg.IsDayLight ? 1 : 0) - (-convertTimeArg.TimeZoneConvert / 3600 + (convertTimeArg.IsDayLightConvert ? 1 : 0));
            dateTime = dateTime.AddHours(addHour);
            return dateTime;
        }

        /// <summary>
        /// Returns the raw JSON for a year range without parsing or caching it; an empty reply or
        /// any exception gives null.
        /// </summary>
        public async Task<string?> GetTradeDayStrAsync(Security security, int beginYear, int endYear)
        {
            try
            {
                var beginDate = new DateTime(beginYear, 1, 1).ToString(_dateFormat);
                var endDate = new DateTime(endYear, 12, 31).ToString(_dateFormat);
                var responseJson = await HttpHelper.GetStringAsync(
                    HttpEndpoints.Resolve(UrlType.TradeDayAndTimeUrl, [security.Code.ToString(), security.Market.ToString(), beginDate, endDate]),
                    "application/x-www-form-urlencoded",
                    RequestingWaitTimeoutMilliseconds);
                if (string.IsNullOrEmpty(responseJson))
                {
                    return null;
                }
                return responseJson;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 根据数据的时间返回数据的交易日
        /// </summary>
        public DateTime GetTradeDate(Security sec, DateTime localTime, Period period)
        {
            // Reads only the cache and never starts a fetch. If nothing is cached, or no candidate
            // day matches, it falls back to localTime's calendar date.
            var tradeDayTime = GetLocalCacheTradeDayTime(sec, DateTime.Now, out var _, out _, out _, out _);
            if (tradeDayTime == null)
            {
                return localTime.Date;
            }
            // Equal counts only a time that falls inside a candidate day's first-start to last-end
            // window.
            var firstTuple = GetTradeDayByMinuteTime(tradeDayTime, sec, localTime, period, CompareType.Equal);
            if (!firstTuple.Item1)
            {
                return localTime.Date;
            }
            return DateTime.ParseExact(firstTuple.Item2, _dateFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Gives the converted session pairs of a trade day from the cache only; if nothing is
        /// cached, the list is empty.
        /// </summary>
        public List<Tuple<DateTime, DateTime>> GetTradeSpan(Security sec, string tradeDayStr)
        {
            var tradeDayTime = GetLocalCacheTradeDayTime(sec, DateTime.Now, out var _, out _, out _, out _);
            if (tradeDayTime == null)
            {
                return new List<Tuple<DateTime, DateTime>>();
            }
            var timeConvertArg = TradeDayAndTimeManager.GetInstance().GetBeijingTimeConvertArg(tradeDayTime, tradeDayStr, sec);
            return GetTradeTimeListByTradeDay(tradeDayTime, tradeDayStr, timeConvertArg);
        }

        /// <summary>
        /// Picks up to three candidate trade days near the exchange date of time, then tests time
        /// against each one's converted session window in list order. Equal needs time to fall
        /// inside a window. FirstBiggerEqual also accepts the first candidate whose sessions start
        /// after time. FirstSmallerEqual also accepts the last checked candidate whose sessions
        /// ended before time.
        /// </summary>
        public Tuple<bool, string> GetTradeDayByMinuteTime(TradeDayTime tradeDayTime, Security security, DateTime time, Period period, CompareType compareType)
        {
            var tradeDaysS = tradeDayTime.TradeDays;
            if (tradeDaysS.Count == 0)
            {
                return new Tuple<bool, string>(false, "");
            }
            string endDateStr = GetInstance().GetExchangeTime(tradeDayTime, time, security, period).ToString("yyyyMMdd");
            List<string> targetTradeDayS = new List<string>();
            // Candidates are the first entry that sorts before the exchange date, plus the one or
            // two entries at lower indexes.
            int index1 = tradeDaysS.FindIndex(x => string.Compare(x, endDateStr) < 0);
            if (index1 >= 0)
            {
                var tradeDay1 = tradeDaysS[index1];
                targetTradeDayS.Add(tradeDay1);
                if (index1 - 1 >= 0)
                {
                    var tradeDay2 = tradeDaysS[index1 - 1];
                    targetTradeDayS.Add(tradeDay2);
                }
                if (index1 - 2 >= 0)
                {
                    targetTradeDayS.Add(tradeDaysS[index1 - 2]);
                }
            }
            else
            {
                // If no entry sorts before the exchange date, the last entry is used; the one
                // before it is added too, but only when the last entry equals that date.
                var count = tradeDaysS.Count;
                var tradeDay1 = tradeDaysS[count - 1];
                targetTradeDayS.Add(tradeDay1);
                if (string.Compare(tradeDay1, endDateStr) == 0)
                {
                    if (count - 2 >= 0)
                    {
                        targetTradeDayS.Add(tradeDaysS[count - 2]);
                    }
                }
            }
            var targetTradeDay = "";
            var firstTradeDay = "";
            var lastTradeDay = "";
            foreach (var tardeDay in targetTradeDayS)
            {
                var time1 = GetBeijingTimeConvertArg(tradeDayTime, tardeDay, security);
                var tradeTimeS = GetTradeTimeListByTradeDay(tradeDayTime, tardeDay, time1);
                if (tradeTimeS.Count == 0)
                {
                    // A day with no usable sessions is skipped instead of ending the search.
                    continue;
                }
                if (tradeTimeS[tradeTimeS.Count - 1].Item2 < time && compareType == CompareType.FirstSmallerEqual)
                {
                    // Overwritten on each match, so the latest matching candidate before the loop
                    // ends is the one kept.
                    lastTradeDay = tardeDay;
                }
                if (tradeTimeS[0].Item1 > time)
                {
                    if (compareType == CompareType.FirstBiggerEqual && string.IsNullOrEmpty(firstTradeDay))
                    {
                        firstTradeDay = tardeDay;
                    }
                    // The search stops at the first candidate starting after time; later
                    // candidates are not checked.
                    break;
                }
                if (tradeTimeS[0].Item1 <= time && tradeTimeS[tradeTimeS.Count - 1].Item2 >= time)
                {
                    targetTradeDay = tardeDay;
                    break;
                }
            }
            if (!string.IsNullOrEmpty(targetTradeDay))
            {
                return new Tuple<bool, string>(true, targetTradeDay);
            }
            if (compareType == CompareType.FirstBiggerEqual && !string.IsNullOrEmpty(firstTradeDay))
            {
                return new Tuple<bool, string>(true, firstTradeDay);
            }
            if (compareType == CompareType.FirstSmallerEqual && !string.IsNullOrEmpty(lastTradeDay))
            {
                return new Tuple<bool, string>(true, lastTradeDay);
            }
            return new Tuple<bool, string>(false, "");
        }

        /// <summary>
        /// Copies entries into source, overwriting keys it already has, so a later batch replaces
        /// an earlier one for the same date range or date.
        /// </summary>
        public void AddRange<T, F>(Dictionary<T, F> source, Dictionary<T, F> data)
        {
            foreach (var item in data)
            {
                source[item.Key] = item.Value;
            }
        }

        /// <summary>
        /// Backing fields for GetInstance; _lock guards only the first creation.
        /// </summary>
        private static TradeDayAndTimeManager _instance = null;
        private static object _lock = new object();
        #endregion

        /// <summary>
        /// Shared yyyyMMdd format used for request dates, trade-day keys and date parsing.
        /// </summary>
        private static string _dateFormat = "yyyyMMdd";
    }
}

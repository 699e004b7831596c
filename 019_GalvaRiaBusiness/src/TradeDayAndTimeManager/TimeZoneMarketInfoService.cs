/*
 * Parses per-security market metadata sent as newline-separated key=value text and keeps it in
 * in-memory maps that other code reads back by Security. The stored data covers time zone,
 * daylight flag, session list, auction times, pre/post-market times, trade date and a per-market
 * minute-time flag. SaveData is the entry point: it routes each recognised key to the matching
 * setter. It reads auction times in a second pass, so the time zone and daylight flag from the
 * same text are already stored when auction timestamps are converted. One lock object guards the
 * collections, and time zone and daylight writes are also copied into PublicDictionary.instance.
 */
using System;
using System.Collections.Generic;

using GalvaRia.Model;
using GalvaRia.Util;
using GalvaRia.ServiceBase.MarketData;
using System.Linq;

namespace GalvaRia.Business.TradeDayAndTimeManager
{
    public sealed class TimeZoneMarketInfoService
    {
        /// <summary>
        /// The constructor is private, so this field holds the only instance and every caller
        /// shares the same maps.
        /// </summary>
        public static TimeZoneMarketInfoService instance = new TimeZoneMarketInfoService();

        #region 数据
        //市场时区
        private List<Market> _multiMarkets = new List<Market>() {  Markets.foreign_exchange,   Markets.ZhengZhouFutures,    Markets.SpecialFutures,    Markets.ForeignFutures
                                                , Markets.PreciousMetal,   Markets.DaLianFutures,    Markets.ShangHaiFutures,    Markets.ZhengZhouFutures
                                                , Markets.UsaIndex,    Markets.IndexFuture,    Markets.ShanghaiBond,    Markets.ShenzhenBond,    Markets.GuangZhouFutures };
        /// <summary>
        /// Time zone per security, parsed from "markettimezone"; it is handed to
        /// TimeHelper.FromUnixSeconds and is in the same unit as the -8 * 3600 default in
        /// GetTimeZone.
        /// </summary>
        private Dictionary<Security, int> _combinecodeToTimeZone = new Dictionary<Security, int>();
        private Dictionary<Market, int> _marketToTimeZone = new Dictionary<Market, int>();
        private List<Market> _marketToDayLight = new List<Market>();        
        /// <summary>
        /// Securities flagged for daylight saving; being in the list means true, entries are added
        /// at most once here, and they leave only through MarketChanged or Clear.
        /// </summary>
        private List<Security> _combinecodeToDaylight = new List<Security>();   
        /// <summary>
        /// Session string per security, built from "timeindex" values after codec conversion.
        /// </summary>
        private Dictionary<Security, string> _combinecodeToTimeasix = new Dictionary<Security, string>();
        private Dictionary<Market, string> _marketToTimeasix = new Dictionary<Market, string>();
        /// <summary>
        /// Keyed by market, not security, so one security's "newminute" value applies to every
        /// security in its market.
        /// </summary>
        private Dictionary<Market, bool> _marketToNewTime = new Dictionary<Market, bool>();     
        private Dictionary<Security, string> _combinecodeToTradedate = new Dictionary<Security, string>();
        private Dictionary<Market, string> _marketToTradedate = new Dictionary<Market, string>();
        /// <summary>
        /// Auction times already converted to yyyyMMddHHmm strings; _nativeAutiontimeToTimeasix
        /// holds the same list as it was received.
        /// </summary>
        private Dictionary<Security, string> _autiontimeToTimeasix = new Dictionary<Security, string>();
        private Dictionary<Security, string> _nativeAutiontimeToTimeasix = new Dictionary<Security, string>();
        private Dictionary<Security, string> _beforeAfterTimeasix = new Dictionary<Security, string>();        
        /// <summary>
        /// Single lock taken by the getters and setters below around every access to the
        /// collections.
        /// </summary>
        private object _sync = new object();
        #endregion

        #region 方法
        private TimeZoneMarketInfoService()
        { }

        /// <summary>
        /// Lines that do not split into exactly two parts on '=' are skipped, including values that
        /// themselves contain '='; unknown keys are skipped too. Null or empty data stores nothing.
        /// </summary>
        public void SaveData(Security code, string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return;
            }
            string[] items = data.Split('\n');
            foreach (string item in items)
            {
                string[] kvp = item.Split('=');
                if (kvp.Length != 2)
                {
                    continue;
                }
                // Example: "peraft=930-1130;1300-1500" stores "930,1130,1300,1500," with a
                // trailing comma. Non-numeric tokens are dropped, and if none parse an empty
                // string is still stored, replacing any earlier value.
                if (kvp[0] == "peraft")
                {
                    string time = string.Empty;
                    string[] timeList = kvp[1].Split(';');
                    foreach (string ls in timeList)
                    {
                        string[] timeString = ls.Split('-');
                        foreach (string time1 in timeString)
                        {
                            long aftertime = 0;
                            if (!long.TryParse(time1, out aftertime))
                                continue;

                            time += time1 + ",";
                        };
                    }
                    SetBeforeAfterSession(code, time);
                    continue;
                }
                // Each numeric token is converted by the codec and written back in place.
                // Only the token being visited is changed; the list is then joined again.
                if (kvp[0] == "timeindex")
                {
                    string[] timelist = kvp[1].Split(',');
                    for (int i = 0; i < timelist.Length; i++)
                    {
                        long utime = 0;
                        // Tokens that are not integers are kept unchanged, so the joined session
                        // string has as many entries as the input.
                        if (!long.TryParse(timelist[i], out utime))
                            continue;

                        long timeindex = GarvitiaTimeCodec.ConvertGarvitiaTimeToLong(utime);
                        timelist[i] = timeindex.ToString();
                    }

                    SetSession(code, string.Join(",", timelist));
                    continue;
                }
                if (kvp[0] == "daylight")
                {
                    // Any value other than "1" counts as false, and false does not remove a
                    // security that was already flagged.
                    SetTimeDayLights(code, kvp[1] == "1");
                    continue;
                }
                if (kvp[0] == "markettimezone")
                {
                    int timezone = 0;
                    // A non-integer value leaves the previous time zone, or the default, in place.
                    if (int.TryParse(kvp[1], out timezone))
                    {
                        SetTimeZone(code, timezone);
                    }
                    continue;
                }
                if (kvp[0] == "newminute")
                {
                    if (kvp[1] == "1")
                    {
                        SetNewTime(code, true);
                    }
                    else
                    {
                        SetNewTime(code, false);
                    }
                    continue;
                }
                if (kvp[0] == "tradedate")
                {
                    SetTradeDate(code, kvp[1]);
                    continue;
                }
            }
            // Second pass: converting auction timestamps needs the time zone and daylight flag,
            // which the first pass has stored whatever order the lines arrived in. Only the first
            // "auctiontime" line is used, because of the break.
            foreach (string item in items)
            {
                string[] kvp = item.Split('=');
                if (kvp.Length != 2)
                {
                    continue;
                }
                if (kvp[0] == "auctiontime")
                {
                    // The raw list is stored before conversion so GetNativeAuctiontimeSession can
                    // return the original seconds values.
                    SetNativeAuctiontimeSession(code, kvp[1]);

                    string[] timelist = kvp[1].Split(',');
                    for (int i = 0; i < timelist.Length; i++)
                    {
                        long timestamp = 0;
                        if (!long.TryParse(timelist[i], out timestamp))
                            continue;

                        // Each numeric token is read as Unix seconds and rendered in the
                        // security's zone as a 12-digit yyyyMMddHHmm minute stamp; non-numeric
                        // tokens stay as they are.
                        var actiontime = TimeHelper.FromUnixSeconds(timestamp, GetTimeZone(code), GetTimeDayLights(code)).ToString("yyyyMMddHHmm");
                        timelist[i] = actiontime;
                    }

                    SetAuctiontimeSession(code, string.Join(",", timelist));
                    break;
                }
            }
        }

        /// <summary>
        /// Returns -8 * 3600, i.e. -28800, for a security with no stored zone.
        /// </summary>
        public int GetTimeZone(Security code)
        {
            lock (_sync)
            {
                if (_combinecodeToTimeZone.ContainsKey(code))
                {
                    return _combinecodeToTimeZone[code];
                }
            }
            return -8 * 3600;
        }

        /// <summary>
        /// Returns false for every code; the flag stored by SetTimeDayLights is read through
        /// GetTimeDayLights.
        /// </summary>
        public bool IsDayLighting(Security code)
        {
            return false;
        }

        public void SetTimeZone(Security code, int timezone)
        {
            lock (_sync)
            {
                _combinecodeToTimeZone[code] = timezone;
                // The shared PublicDictionary map is written inside the same lock, so readers of
                // this class see both copies change together.
                PublicDictionary.instance.combinecode_to_time_zone[code] = timezone;
            }
        }

        /// <summary>
        /// Anything but a two-character string is ignored.
        /// </summary>
        public void MarketChanged(string market)
        {
            if (market.Length != 2)
            {
                return;
            }
            lock (_sync)
            {
                // An entry is dropped only when the first occurrence of market in the market's
                // name starts at index 1. For "AB", a name "XAB" or "XABAB" is removed, while
                // "ABX" and "XXAB" stay. Each collection is rebuilt as a new object, and the trade
                // date, auction, pre/post-market and minute-time maps are not filtered.
                _combinecodeToTimeZone = _combinecodeToTimeZone.Where(item => (item.Key.Market.ToString().IndexOf(market) != 1)).ToDictionary(item => item.Key, item => item.Value);
                _marketToTimeZone = _marketToTimeZone.Where(item => (item.Key.ToString().IndexOf(market) != 1)).ToDictionary(item => item.Key, item => item.Value);
                _marketToDayLight = _marketToDayLight.Where(item => (item.ToString().IndexOf(market) != 1)).ToList();
                _combinecodeToDaylight = _combinecodeToDaylight.Where(item => (item.Market.ToString().IndexOf(market) != 1)).ToList();
                _combinecodeToTimeasix = _combinecodeToTimeasix.Where(item => (item.Key.Market.ToString().IndexOf(market) != 1)).ToDictionary(item => item.Key, item => item.Value);
                _marketToTimeasix = _marketToTimeasix.Where(item => (item.Key.ToString().IndexOf(market) != 1)).ToDictionary(item => item.Key, item => item.Value);
            }
        }

        /// <summary>
        /// Empties the same six collections that MarketChanged filters. Trade dates, auction and
        /// pre/post-market times, minute-time flags and PublicDictionary entries are left as they
        /// are.
        /// </summary>
        public void Clear()
        {
            lock (_sync)
            {
                _combinecodeToTimeZone.Clear();
                _marketToTimeZone.Clear();
                _marketToDayLight.Clear();
                _combinecodeToDaylight.Clear();
                _combinecodeToTimeasix.Clear();
                _marketToTimeasix.Clear();
            }
        }

        #region 夏令时
        public void SetTimeDayLights(Security code, bool is_daylights)
        {
            lock (_sync)
            {
                // The non-short-circuit & evaluates both sides. A security is added to both lists
                // only when it is not already in the local list, so this path never appends it
                // twice to PublicDictionary.
                if ((_combinecodeToDaylight.IndexOf(code) < 0) & is_daylights)
                {
                    _combinecodeToDaylight.Add(code);
                    PublicDictionary.instance.combinecode_to_daylight.Add(code);
                }
            }
        }

        public bool GetTimeDayLights(Security code)
        {
            lock (_sync)
            {
                if (_combinecodeToDaylight.IndexOf(code) >= 0)
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region 交易时间
        /// <summary>
        /// Returns a copy made under the lock, so the caller can enumerate it while other threads
        /// keep writing.
        /// </summary>
        public List<KeyValuePair<Security, string>> GetAllSessionData()
        {
            lock (_sync)
            {
                return _combinecodeToTimeasix.ToList();
            }
        }

        /// <summary>
        /// Returns the stored session string, or an empty string when none was set.
        /// </summary>
        public string GetSession(Security code, int tradeDate)
        {
            lock (_sync)
            {
                string retString = string.Empty;
                if (_combinecodeToTimeasix.ContainsKey(code))
                {
                    return _combinecodeToTimeasix[code];
                }
                return retString;
            }
        }

        public void SetSession(Security code, string session)
        {
            lock (_sync)
            {
                _combinecodeToTimeasix[code] = session;
            }
        }
        public string GetNativeAuctiontimeSession(Security code)
        {
            lock (_sync)
            {
                string retString = string.Empty;
                if (_nativeAutiontimeToTimeasix.ContainsKey(code))
                {
                    return _nativeAutiontimeToTimeasix[code];
                }
                return retString;
            }
        }

        public void SetNativeAuctiontimeSession(Security code, string session)
        {
            lock (_sync)
            {
                _nativeAutiontimeToTimeasix[code] = session;
            }
        }

        public string GetAuctiontimeSession(Security code)
        {
            lock (_sync)
            {
                string retString = string.Empty;
                if (_autiontimeToTimeasix.ContainsKey(code))
                {
                    return _autiontimeToTimeasix[code];
                }
                return retString;
            }
        }

        public void SetAuctiontimeSession(Security code, string session)
        {
            lock (_sync)
            {
                _autiontimeToTimeasix[code] = session;
            }
        }
        #endregion

        #region 盘前盘后时间
        /// <summary>
        /// Private: written only by SaveData from "peraft" lines.
        /// </summary>
        private void SetBeforeAfterSession(Security code, string session)
        {
            lock (_sync)
            {
                _beforeAfterTimeasix[code] = session;
            }
        }

        public string GetBeforeAfterSession(Security code)
        {
            lock (_sync)
            {
                string retString = string.Empty;
                if (_beforeAfterTimeasix.ContainsKey(code))
                {
                    return _beforeAfterTimeasix[code];
                }
                return retString;
            }
        }
        #endregion

        #region 交易日
        /// <summary>
        /// Empty string when no "tradedate" line has been saved for the security.
        /// </summary>
        public string GetTradeDate(Security code)
        {
            lock (_sync)
            {
                if (_combinecodeToTradedate.ContainsKey(code))
                {
                    return _combinecodeToTradedate[code];
                }
                return string.Empty;
            }
        }

        public void SetTradeDate(Security code, string session)
        {
            lock (_sync)
            {
                _combinecodeToTradedate[code] = session;
            }
        }
        #endregion

        #region 分钟线 设是否是新时间 格林威治为true 北京时间为false
        /// <summary>
        /// The last write wins for the whole market.
        /// </summary>
        public void SetNewTime(Security code, bool isNew)
        {
            lock (_sync)
            {
                _marketToNewTime[code.Market] = isNew;
            }
        }

        /// <summary>
        /// Defaults to false for markets with no stored flag.
        /// </summary>
        public bool IsNewTime(Security code)
        {
            lock (_sync)
            {
                if (_marketToNewTime.ContainsKey(code.Market))
                {
                    return _marketToNewTime[code.Market];
                }
                return false;
            }
        }
        #endregion     
        #endregion
    }
}

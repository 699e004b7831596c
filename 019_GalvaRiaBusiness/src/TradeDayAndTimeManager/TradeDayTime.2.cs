/*
 * Plain data holders for trading days, time-zone and daylight data, and lists of trading sessions,
 * with no behavior beyond default values and one derived flag.
 */
using System;
using System.Collections.Generic;
using GalvaRia.Business;
using GalvaRia.Logging;
using GalvaRia.Model;

namespace GalvaRia.Business.TradeDayAndTimeManager
{
    public class TradeDayTime
    {
        public List<string> TradeDays = new List<string>();
        public int TimeZone { get; set; } = 0;
        /// <summary>
        /// Keyed by a pair of strings, while SpecialTradeTimes is keyed by a single string.
        /// </summary>
        public Dictionary<Tuple<string, string>, List<TradeTime>> CommonTradeTimes = new Dictionary<Tuple<string, string>, List<TradeTime>>();
        public Dictionary<string, List<TradeTime>> SpecialTradeTimes = new Dictionary<string, List<TradeTime>>();
        public List<DayLightInfo> DayLightInfos = new List<DayLightInfo>();

    }

    public class TradeDayTimeInfo
    {
        public bool IsHaveRequestedAll { get; set; } = false;
        public int RequestYearPosition { get; set; } = 0;

        public TradeDayTime TradeDayTime { get; set; } = new TradeDayTime();

    }

    public class TradeTime
    {
        public string StartTime;
        public string EndTime;
        public int DateOffset = 0;
        public bool IsOffsetTradeDay = false;
        /// <summary>
        /// True only when TimeType equals "continuous" exactly; a null value or different casing
        /// gives false.
        /// </summary>
        public bool isContinuous { get { return TimeType == "continuous"; } }
        public string TimeType;
    }
}

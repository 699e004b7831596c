/*
 * Holds the shared built-in Period instances, with their fixed ids and default Chinese names, that
 * Period's classification properties compare against. SetPeridsName looks up each instance's id in
 * a dictionary and renames it in place, so every holder of these static objects sees the new name.
 * Ids missing from the dictionary keep their current name. Renaming never changes equality or
 * hashing, because both use the id alone.
 */
using System.Collections.Generic;

namespace GalvaRia.Model
{
    public sealed class Periods
    {
        /// <summary>
        /// These ids are the legacy constants; Period.GetRealId maps them onto the base+count scale
        /// that custom periods use.
        /// </summary>
        public static readonly Period day = new Period(5, "日线");
        public static readonly Period trend = new Period(-1, "分时");
        public static readonly Period week = new Period(11, "周线");
        public static readonly Period month = new Period(12, "月线");
        public static readonly Period season = new Period(13, "季线");
        public static readonly Period year = new Period(14, "年线");

        public static readonly Period one_min = new Period(15, "1分");
        public static readonly Period three_min = new Period(20, "3分");
        public static readonly Period five_min = new Period(16, "5分");
        public static readonly Period fifteen_min = new Period(17, "15分");
        public static readonly Period thirty_min = new Period(18, "30分");
        public static readonly Period sixty_min = new Period(19, "60分");
        /// <summary>
        /// GetRealId gives this the same real id as day, but its own id 50 keeps it distinct for
        /// equality.
        /// </summary>
        public static readonly Period candle_financial = new Period(50, "财务");
        public static readonly Period tick = new Period(-2, "Tick");

        public static readonly Period five_sec = new Period(21, "5秒");
        public static readonly Period ten_sec = new Period(22, "10秒");
        public static readonly Period fifteen_sec = new Period(23, "15秒");
        public static readonly Period thirty_sec = new Period(24, "30秒");

        public static void SetPeridsName(Dictionary<int, string> dicName)
        {
            SetPeriodNameFromDictionary(day, dicName);

            SetPeriodNameFromDictionary(trend, dicName);
            SetPeriodNameFromDictionary(week, dicName);
            SetPeriodNameFromDictionary(month, dicName);
            SetPeriodNameFromDictionary(season, dicName);
            SetPeriodNameFromDictionary(year, dicName);

            SetPeriodNameFromDictionary(one_min, dicName);
            SetPeriodNameFromDictionary(three_min, dicName);
            SetPeriodNameFromDictionary(five_min, dicName);
            SetPeriodNameFromDictionary(fifteen_min, dicName);
            SetPeriodNameFromDictionary(thirty_min, dicName);
            SetPeriodNameFromDictionary(sixty_min, dicName);
            SetPeriodNameFromDictionary(candle_financial, dicName);
            SetPeriodNameFromDictionary(tick, dicName);

            SetPeriodNameFromDictionary(five_sec, dicName);
            SetPeriodNameFromDictionary(ten_sec, dicName);
            SetPeriodNameFromDictionary(fifteen_sec, dicName);
            SetPeriodNameFromDictionary(thirty_sec, dicName);
        }

        /// <summary>
        /// The lookup uses Id(), not GetRealId(), so the dictionary must be keyed by the small
        /// constant ids, such as 5 for day.
        /// </summary>
        static void SetPeriodNameFromDictionary(Period period, Dictionary<int, string> dicName)
        {
            if (dicName.TryGetValue(period.Id(), out var name))
            {
                period.name = name;
            }
        }
    }
}

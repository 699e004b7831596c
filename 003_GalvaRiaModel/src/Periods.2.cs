/*
 * Declares the shared preset Period instances and lets their display names be replaced from an
 * id-to-name table. The ids fixed here are used throughout Period for range checks, keys and
 * storage mapping, so changing an id changes Key, GetRealId and the classification properties.
 */
using System.Collections.Generic;

namespace GalvaRia.Model
{
    /// <summary>
    /// (不用说明看函数名)
    /// </summary>
    ///
    public sealed class Periods
    {
        /// <summary>
        /// Renames in place each of the 18 presets whose id appears in the table; presets missing
        /// from it keep their current names. Because the instances are shared, every holder sees
        /// the new name, while equality and hashing are unaffected since they use ids only.
        /// </summary>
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

        private static void SetPeriodNameFromDictionary(Period period, Dictionary<int, string> dicName)
        {
            var id = period.Id();
            if (dicName.TryGetValue(id, out var name))
            {
                period.name = name;
            }
        }

        //预置周期类型(<=9999)，自定义周期类型(>9999);按顺序新增
        public static readonly Period day = new Period(5, "日线");
        /// <summary>
        /// Trend and tick use negative ids, which keeps them below every other preset in
        /// Period.CompareTo.
        /// </summary>
        public static readonly Period trend = new Period(-1, "分时");
        public static readonly Period week = new Period(11, "周线");
        public static readonly Period month = new Period(12, "月线");
        public static readonly Period season = new Period(13, "季线");
        public static readonly Period year = new Period(14, "年线");

        public static readonly Period one_min = new Period(15, "1分");
        /// <summary>
        /// Three-minute has id 20, after sixty_min, so Period's 15 to 19 minute range test adds a
        /// separate check for it.
        /// </summary>
        public static readonly Period three_min = new Period(20, "3分");
        public static readonly Period five_min = new Period(16, "5分");
        public static readonly Period fifteen_min = new Period(17, "15分");
        public static readonly Period thirty_min = new Period(18, "30分");
        public static readonly Period sixty_min = new Period(19, "60分");

        public static readonly Period candle_financial = new Period(50, "财务");

        public static readonly Period tick = new Period(-2, "Tick");

        /// <summary>
        /// Seconds occupy the contiguous ids 21 to 24 that Period.IsSecond tests as a range.
        /// </summary>
        public static readonly Period five_sec = new Period(21, "5秒");
        public static readonly Period ten_sec = new Period(22, "10秒");
        public static readonly Period fifteen_sec = new Period(23, "15秒");
        public static readonly Period thirty_sec = new Period(24, "30秒");
    }
}

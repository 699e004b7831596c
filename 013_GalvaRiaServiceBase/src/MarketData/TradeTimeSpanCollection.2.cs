/*
 * Builds lists of TradeDateSpan from flat comma-separated time strings, taking the pieces two at a
 * time as start and end. GetTradeTime trims one trailing comma and splits. Without a
 * ConvertTimeArg it hands the raw strings to TradeDateSpan.from_field_string; with one, it parses
 * and converts each time before pairing.
 */
using System;
using System.Collections.Generic;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Util;

namespace GalvaRia.ServiceBase.MarketData
{
    public class TradeTimeSpanCollection : List<TradeDateSpan>
    {
        public TradeTimeSpanCollection(params string[] date_time_strings)
        {
            // Strings are consumed as pairs, so an odd count makes the final i + 1 index out of
            // range.
            for (int i = 0; i < date_time_strings.Length; i += 2)
            {
                Add(new TradeDateSpan(date_time_strings[i], date_time_strings[i + 1]));
            }
        }

        public TradeTimeSpanCollection(TradeDateSpan trade) : base()
        {
            Add(trade);
        }
    }

    public static class TradeTimeSpanCollectionHelper
    {
        public static TradeTimeSpanCollection FromFieldStrings(string[] field_strings)
        {
            var result = new TradeTimeSpanCollection();
            for (var index = 0; index < field_strings.Length; index += 2)
            {
                result.Add(TradeDateSpan.from_field_string(field_strings[index], field_strings[index + 1]));
            }

            return result;
        }

        public static TradeTimeSpanCollection FromFieldStrings(string[] field_strings, ConvertTimeArg convertTimeArg)
        {
            var timeList = new DateTime[field_strings.Length];
            for (int i = 0; i < field_strings.Length; i++)
            {
                // Reuses the caller's ConvertTimeArg and overwrites its Time for each string, so
                // it holds the last parsed time afterwards.
                convertTimeArg.Time = TimeHelper.ParseCompactDateTime(field_strings[i]);
                timeList[i] = ServiceHelpers.TimeToOtherDateTime(convertTimeArg);
            }
            var result = new TradeTimeSpanCollection();
            for (var index = 0; index < timeList.Length; index += 2)
            {
                result.Add(new TradeDateSpan(timeList[index], timeList[index + 1]));
            }

            return result;
        }

        public static TradeTimeSpanCollection GetTradeTime(this Market market, string timeString, ConvertTimeArg convertTimeArg)
        {
            // Reads the last character directly, so an empty string throws; TrySetTradeTime
            // rejects empty input before calling here. For example, "a,b,c,d," loses its final
            // comma and splits into four pieces, which give two spans.
            if (timeString[timeString.Length - 1] == ',')
            {
                timeString = timeString.Substring(0, timeString.Length - 1);
            }
            var timeStringList = timeString.Split(',');

            if (convertTimeArg is null)
                return FromFieldStrings(timeStringList);
            else
                return FromFieldStrings(timeStringList, convertTimeArg);
        }
    }
}

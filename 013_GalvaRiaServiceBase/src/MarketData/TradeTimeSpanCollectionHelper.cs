/*
 * Turns comma-separated trade-time strings into a TradeTimeSpanCollection, consuming entries as
 * start/end pairs. GetTradeTime drops one trailing comma and splits the text. Without a
 * ConvertTimeArg, each pair goes through TradeDateSpan.from_field_string. With one, each entry is
 * parsed as a compact time and converted through ServiceHelpers.TimeToOtherDateTime before
 * pairing.
 */
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Util;

namespace GalvaRia.ServiceBase.MarketData;

/// <summary>
/// TradeTimeSpanCollection的工具函数集合
/// </summary>
public static class TradeTimeSpanCollectionHelper
{
    /// <summary>
    /// string array to TradeTimeSpanCollection
    /// </summary>
    /// <param name="field_strings"></param>
    /// <exception cref="Exception">Invalid arguments</exception>
    /// <returns></returns>
    public static TradeTimeSpanCollection FromFieldStrings(string[] field_strings)
    {
        // The zero-argument call reaches the params constructor and starts empty. An odd number of
        // strings throws at the last index.
        TradeTimeSpanCollection ret = new();
        for (int i = 0; i < field_strings.Length; i += 2)
            ret.Add(TradeDateSpan.from_field_string(field_strings[i], field_strings[i + 1]));

        return ret;
    }


    /// <summary>
    /// string array to TradeTimeSpanCollection
    /// </summary>
    /// <param name="field_strings">原始时间</param>
    /// <param name="convertTimeArg">时区信息之类的</param>
    /// <exception cref="Exception">Invalid arguments</exception>
    /// <returns></returns>
    public static TradeTimeSpanCollection FromFieldStrings(string[] field_strings, ConvertTimeArg convertTimeArg)
    {
        var datetimes = new DateTime[field_strings.Length];
        for (int i = 0; i < field_strings.Length; i++)
        {
            // Writes each parsed time into the caller's ConvertTimeArg. After the loop, its Time
            // property holds the last entry's time.
            convertTimeArg.Time = TimeHelper.ParseCompactDateTime(field_strings[i]);
            datetimes[i] = ServiceHelpers.TimeToOtherDateTime(convertTimeArg);
        }

        var ret = new TradeTimeSpanCollection([]);
        for (int i = 0; i < datetimes.Length; i += 2)
            ret.Add(new TradeDateSpan(datetimes[i], datetimes[i + 1]));

        return ret;
    }

    /// <summary>
    /// 根据市场, 获取交易时间
    /// </summary>
    /// <param name="market"></param>
    /// <param name="timeString">",".join(TradeTimeSpan.as_field_string())</param>
    /// <param name="convertTimeArg">时区转换日期，可为null，如果为null则使用原始时间 本地时间时区为DateTimeKind.Local</param>
    /// <returns></returns>
    public static TradeTimeSpanCollection GetTradeTime(this Market market, string timeString, ConvertTimeArg convertTimeArg)
    {
        // Example: "a,b,c,d," becomes "a,b,c,d", giving two spans. Only one trailing comma is
        // removed, and an empty string throws on timeString[^1].
        if (timeString[^1] == ',') // pb: 12:00,13:31,15:00,21:00,23:31,
            timeString = timeString[0..^1];
        var fieldStrings = timeString.Split(',');
        return convertTimeArg is not null ? FromFieldStrings(fieldStrings, convertTimeArg) : FromFieldStrings(fieldStrings);
    }
}

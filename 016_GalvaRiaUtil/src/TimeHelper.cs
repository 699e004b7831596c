/*
 * Converts between DateTime and compact date strings or UNIX-style timestamps. Parsing tries fixed
 * yyyyMMdd-family formats with the invariant culture, except ParseCompactDateTime. Timestamps come
 * in three families: a legacy one anchored eight hours after the UNIX epoch, one shifted by a
 * caller-supplied offset and daylight flag, and one measured from the machine's local epoch.
 */
using System.Globalization;

namespace GalvaRia.Util;

public static class TimeHelper
{
    /// <summary>
    /// Both epochs carry Kind Utc, but DateTime subtraction ignores Kind. So the To* methods treat
    /// any DateTime's wall-clock value as if it were in the same frame as the epoch.
    /// </summary>
    private static readonly DateTime LegacyUnixEpoch = new(1970, 1, 1, 8, 0, 0, DateTimeKind.Utc);
    private static readonly DateTime UnixEpoch = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public static DateTime ParseCompactDateTime(string value)
    {
        // Uses the current culture, and throws FormatException when the text does not match
        // yyyyMMddHHmm exactly.
        return DateTime.ParseExact(value, "yyyyMMddHHmm", CultureInfo.CurrentCulture);
    }

    public static bool TryParseCompactDate(string value, out DateTime date)
    {
        return DateTime.TryParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
    }

    /// <summary>
    /// 解析交易所日志及上游数据中常见的日期格式。
    /// </summary>
    /// <param name="value">待解析文本。</param>
    /// <param name="date">解析出的本地日期。</param>
    /// <returns>是否成功解析。</returns>
    public static bool TryParseFlexibleDate(string value, out DateTime date)
    {
        date = DateTime.MinValue;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();
        if (DateTime.TryParseExact(trimmed, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ||
            DateTime.TryParseExact(trimmed, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
        {
            return true;
        }

        // 交易所日志可能在日期后追加计数字段；只截取前 8 位做兼容解析。
        if (trimmed.Length > 8 &&
            DateTime.TryParseExact(trimmed[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
        {
            return true;
        }

        // 超过 8 位的正整数去掉末 6 位后再按日期解析。
        if (!long.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numericValue) ||
            numericValue <= 0)
        {
            return false;
        }

        // Covers inputs the earlier checks reject but long.TryParse accepts. "+20240315" parses to
        // 20240315 and is used directly, while "+20240315123456" exceeds eight digits and drops
        // its last six to give 20240315.
        var numericText = numericValue > 99999999
            ? (numericValue / 1000000).ToString(CultureInfo.InvariantCulture)
            : numericValue.ToString(CultureInfo.InvariantCulture);
        return DateTime.TryParseExact(numericText, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None,
            out date);
    }

    /// <summary>
    /// 解析交易所 Trace 与运行记录里的常见时间格式。
    /// </summary>
    /// <param name="value">待解析文本。</param>
    /// <param name="dateTime">解析出的本地时间。</param>
    /// <returns>是否成功解析。</returns>
    public static bool TryParseFlexibleDateTime(string value, out DateTime dateTime)
    {
        dateTime = DateTime.MinValue;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();
        string[] dateTimeFormats =
        [
            "yyyyMMddHHmmss",
            "yyyyMMddHHmm",
            "yyyyMMdd",
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-dd HH:mm",
            "yyyy-MM-dd"
        ];
        // The formats are tried as a set, and a successful result has Kind Unspecified.
        return DateTime.TryParseExact(
            trimmed,
            dateTimeFormats,
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out dateTime);
    }

    /// <summary>
    /// 兼容历史遗留数据中误用按北京时间表示的 UNIX 秒时间戳。
    /// </summary>
    public static DateTime FromLegacyUnixSeconds(long timeStamp)
    {
        // FromLegacyUnixSeconds(3600) gives 1970-01-01 09:00 with Kind Utc.
        return LegacyUnixEpoch.AddSeconds(timeStamp);
    }

    /// <summary>
    /// 兼容历史遗留数据中误用按北京时间表示的 UNIX 毫秒时间戳。
    /// </summary>
    public static DateTime FromLegacyUnixMilliseconds(long timeStamp)
    {
        return LegacyUnixEpoch.AddMilliseconds(timeStamp);
    }

    /// <summary>
    /// 兼容历史遗留数据中误用按北京时间表示的 UNIX 微秒时间戳。
    /// </summary>
    public static DateTime FromLegacyUnixMicroseconds(long timeStamp)
    {
        // 1_500_000 microseconds becomes 1.5 seconds, giving 08:00:01.5.
        return LegacyUnixEpoch.AddSeconds(timeStamp / 1_000_000.0);
    }

    /// <summary>
    /// 按历史兼容协议编码遗留 UNIX 秒时间戳。
    /// </summary>
    public static long ToLegacyUnixSeconds(DateTime dateTime)
    {
        // The cast truncates toward zero and drops fractional seconds; for whole seconds this
        // inverts FromLegacyUnixSeconds.
        return (long)(dateTime - LegacyUnixEpoch).TotalSeconds;
    }

    /// <summary>
    /// 按历史兼容协议编码遗留 UNIX 微秒时间戳。
    /// </summary>
    public static long ToLegacyUnixMicroseconds(DateTime dateTime)
    {
        return (long)((dateTime - LegacyUnixEpoch).TotalSeconds * 1_000_000);
    }

    public static DateTime FromUnixSeconds(long timestamp, int timezone, bool isDaylightSaving)
    {
        var result = UnixEpoch.AddSeconds(timestamp);
        // Subtracts timezone seconds and adds an hour for daylight saving. With timezone -28800
        // and no daylight saving it adds eight hours, so timestamp 0 gives 08:00.
        var adjustment = (-timezone) + (isDaylightSaving ? 3600 : 0);
        return result.AddSeconds(adjustment);
    }

    public static long ToUnixSeconds(DateTime time, int timezone, bool isDaylightSaving)
    {
        // Inverse of FromUnixSeconds with the same timezone and flag: 1970-01-01 08:00 with -28800
        // and false gives 0.
        return (long)((time - UnixEpoch).TotalSeconds + timezone - (isDaylightSaving ? 3600 : 0));
    }

    public static long ToLocalUnixSeconds(DateTime dateTime)
    {
        // The epoch is shifted into the machine's time zone, so on a UTC+8 machine 1970-01-01
        // 09:00 gives 3600.
        var utcEpoch = UnixEpoch.ToLocalTime();
        return (long)(dateTime - utcEpoch).TotalSeconds;
    }
}

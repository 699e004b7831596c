/*
 * Converts date text and integer timestamps to and from DateTime. Text parsing uses exact
 * patterns: the Try methods return false on a mismatch, while ParseCompactDateTime throws.
 * Timestamp helpers count from one of two fixed UTC epochs, the Unix epoch or a point eight hours
 * after it, which every Legacy method uses. FromUnixSeconds subtracts the timezone seconds and
 * adds 3600 for daylight saving, so timezone 3600 with daylight saving on leaves the timestamp
 * unchanged.
 */
using System;
using System.Globalization;

namespace GalvaRia.Util;

/// <summary>
/// 时间转换工具类 - 提供常用的时间戳转换方法
/// </summary>
public static class TimeHelper
{
    #region 解析字符串时间

    /// <summary>业务 epoch 基准：1970-01-01 08:00:00 UTC</summary>
    private static DateTime LegacyUnixEpoch { get; } = new(1970, 1, 1, 8, 0, 0, DateTimeKind.Utc);

    /// <summary>纯 UTC epoch：1970-01-01 00:00:00 UTC</summary>
    private static DateTime UnixEpoch { get; } = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>解析 yyyyMMddHHmm 紧凑格式</summary>
    public static DateTime ParseCompactDateTime(string value) =>
        DateTime.ParseExact(value, "yyyyMMddHHmm", CultureInfo.CurrentCulture);

    /// <summary>仅日期部分，失败返回 false</summary>
    public static bool TryParseCompactDate(string value, out DateTime date) =>
        DateTime.TryParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    /// <summary>
    /// 兼容 yyyyMMdd、yyyy-MM-dd、带时间后缀的紧凑格式和数字日期值。
    /// </summary>
    /// <param name="value">外部数据源传入的日期文本。</param>
    public static bool TryParseFlexibleDate(string value, out DateTime date)
    {
        // Assigned first so the whitespace early return leaves date at DateTime.MinValue; each
        // failed TryParseExact below also sets it to MinValue.
        date = DateTime.MinValue;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var trimmed = value.Trim();
        if (DateTime.TryParseExact(trimmed, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ||
            DateTime.TryParseExact(trimmed, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
        {
            return true;
        }

        // Text longer than eight characters succeeds if its first eight are a valid yyyyMMdd date,
        // whatever follows, so a time suffix such as HHmmss is simply dropped.
        if (trimmed.Length > 8 &&
            DateTime.TryParseExact(trimmed[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
        {
            return true;
        }

        // Reached only when the text forms failed. long.TryParse accepts a leading sign or extra
        // leading zeros that the prefix check rejects, so such digit strings get another try;
        // zero, negatives and non-numbers return false.
        if (!long.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var timeStamp) || timeStamp <= 0)
            return false;

        // Above eight digits the last six are dropped: a 14-digit yyyyMMddHHmmss number keeps its
        // 8-digit date, while a 10-digit value keeps only 4 digits and cannot match yyyyMMdd.
        var normalized = timeStamp > 99999999L
            ? (timeStamp / 1000000L).ToString(CultureInfo.InvariantCulture)
            : timeStamp.ToString(CultureInfo.InvariantCulture);
        return DateTime.TryParseExact(normalized, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
    }

    /// <summary>解析常见分钟级/日期时间，失败返回 false</summary>
    public static bool TryParseFlexibleDateTime(string value, out DateTime dateTime)
    {
        dateTime = DateTime.MinValue;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var trimmed = value.Trim();
        // The trimmed string must match one of these patterns in full; there is no T separator,
        // offset or fractional-second form.
        var formats = new[]
        {
            "yyyyMMddHHmmss",
            "yyyyMMddHHmm",
            "yyyyMMdd",
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-dd HH:mm",
            "yyyy-MM-dd",
        };

        return DateTime.TryParseExact(trimmed, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime);
    }

    #endregion

    #region 时间戳转换

    /// <summary>
    /// 旧版 Unix 秒时间戳 → UTC 时间，基准为 1970-01-01 08:00:00 UTC。
    /// </summary>
    public static DateTime FromLegacyUnixSeconds(long timeStamp) =>
        LegacyUnixEpoch.AddSeconds(timeStamp);

    /// <summary>旧版 Unix 毫秒时间戳 → UTC 时间</summary>
    public static DateTime FromLegacyUnixMilliseconds(long timeStamp) =>
        LegacyUnixEpoch.AddMilliseconds(timeStamp);

    /// <summary>
    /// 旧版 Unix 微秒时间戳 → UTC 时间。
    /// </summary>
    public static DateTime FromLegacyUnixMicroseconds(long timeStamp) =>
        LegacyUnixEpoch.AddSeconds(timeStamp / 1_000_000.0);

    /// <summary>UTC 时间 → 旧版 Unix 秒时间戳（与 <see cref="FromLegacyUnixSeconds"/> 互逆）</summary>
    public static long ToLegacyUnixSeconds(DateTime dateTime) =>
        (long)(dateTime - LegacyUnixEpoch).TotalSeconds;

    /// <summary>UTC 时间 → 旧版 Unix 微秒时间戳</summary>
    public static long ToLegacyUnixMicroseconds(DateTime dateTime) =>
        (long)((dateTime - LegacyUnixEpoch).TotalSeconds * 1_000_000);

    /// <summary>
    /// Unix 秒时间戳 → 时间：扣除时区偏移，夏令时再补 1 小时。
    /// </summary>
    public static DateTime FromUnixSeconds(long timestamp, int timezone, bool isDaylightSaving) =>
            UnixEpoch.AddSeconds(timestamp).AddSeconds(-timezone + (isDaylightSaving ? 3600 : 0));

    /// <summary>
    /// 时间 → Unix 秒时间戳（与 <see cref="FromUnixSeconds"/> 互逆）
    /// </summary>
    public static long ToUnixSeconds(DateTime time, int timezone, bool isDaylightSaving) =>
        (long)((time - UnixEpoch).TotalSeconds + timezone - (isDaylightSaving ? 3600 : 0));

    /// <summary>
    /// 以本地时间的 epoch 为基准换算 Unix 秒时间戳
    /// </summary>
    public static long ToLocalUnixSeconds(DateTime dateTime)
    {
        // The UTC epoch is shifted to the machine's local zone using the offset in effect at that
        // instant. dateTime is subtracted as is, whatever its Kind, and the cast truncates
        // fractional seconds toward zero.
        var lc = UnixEpoch.ToLocalTime();
        return (long)(dateTime - lc).TotalSeconds;
    }

    #endregion
}

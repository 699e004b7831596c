namespace App.Interop;

using App.Strings;
using System;

/// <summary>
/// Date and time stamp conversion for packed quote fields.
/// </summary>
internal static class TimeStampConverter
{
    #region Fields and Constants

    private const int TimestampThreshold = 160000000;
    private const int ShortDateMax = 22000000;
    private const int ShortDateMin = 10000000;

    #endregion

    #region Internal Methods

    /// <summary>
    /// Compatible legacy Int32 date/time stamp path.
    /// </summary>
    internal static int ToTimestampInt(int value) => (int)ToTimestamp(value);

    /// <summary>
    /// Converts a yyyyMMdd integer or an encoded uint32 date/time field to a timestamp in seconds.
    /// </summary>
    internal static long ToTimestamp(int value)
    {
        // Values above the threshold are returned unchanged. Positive values below ShortDateMin
        // are also returned unchanged, and values of zero or less give -1.
        if (value > TimestampThreshold)
            return value;
        if (value <= 0)
            return -1;

        if (value < ShortDateMax)
        {
            // Short date format: yyyyMMdd integer (e.g. 20260626)
            if (value < ShortDateMin)
                return value;

            // For example, 12345678 splits into year 1234, month 56, day 78. DateTime rejects
            // this, so the error is logged and -1 is returned.
            int year = value / 10000;
            int month = (value % 10000) / 100;
            int day = (value % 100);

            try
            {
                DateTime utcMidnight = new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Utc);
                // Both this value and the epoch are shifted to local time. The result is the
                // UTC-midnight instant in epoch seconds, plus any change in local offset between
                // the two dates.
                return ToLocalSeconds(utcMidnight.ToLocalTime());
            }
            catch (Exception ex)
            {
                ProtocolLog.WriteError($"{StringDecoder.GetString240()}{value}{StringDecoder.GetString241()}{ex}");
                return -1;
            }
        }

        // Encoded uint32 date/time format.
        // bits [5:0]   = minute (6-bit unsigned)
        // bits [10:6]  = hour   (5-bit unsigned)
        // bits [15:11] = day    (5-bit unsigned)
        // bits [19:16] = month  (4-bit unsigned)
        // bits [27:20] = yearRaw (8-bit unsigned, +1900)
        int minute = ExtractBits(value, 0, 6);
        // Each field is at most 2^bits - 1, so the year is 1900..2155 and the hour can be 0..31.
        // Out-of-range parts make DateTime throw, which is logged and returns -1.
        int hour = ExtractBits(value, 6, 5);
        int dayOfMonth = ExtractBits(value, 11, 5);
        int monthOfYear = ExtractBits(value, 16, 4);
        int fullYear = ExtractBits(value, 20, 8) + 1900;

        try
        {
            DateTime localTime = new DateTime(fullYear, monthOfYear, dayOfMonth, hour, minute, 0);
            // DateTime subtraction ignores Kind, so the packed wall-clock time is treated as
            // UTC+8.
            return ToUtc8Seconds(localTime);
        }
        catch (Exception ex)
        {
            ProtocolLog.WriteError($"{StringDecoder.GetString242()}{value}{StringDecoder.GetString241()}{ex}");
            return -1;
        }
    }

    #endregion

    #region Private Data Members

    // Unix epoch in UTC+8: 1970-01-01 08:00:00 UTC
    private static readonly DateTime Utc8Epoch = new DateTime(1970, 1, 1, 8, 0, 0, DateTimeKind.Utc);
    private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    #endregion

    #region Private Methods

    private static int ExtractBits(int value, short shift, short bits)
        => (value >>> shift << (32 - bits)) >>> (32 - bits);

    private static long ToUtc8Seconds(DateTime date)
        => (long)(date - Utc8Epoch).TotalSeconds;

    private static long ToLocalSeconds(DateTime localDate)
    {
        DateTime localEpoch = UnixEpoch.ToLocalTime();
        return (long)(localDate - localEpoch).TotalSeconds;
    }

    #endregion
}

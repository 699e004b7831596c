/*
 * Packs a DateTime into a long bit field and unpacks it to a DateTime or a yyyyMMddHHmm decimal
 * long. Minute uses bits 0–5, hour 6–10, day 11–15, month 16–19, and year minus 1900 uses 20–27.
 * Seconds are dropped.
 */
namespace GalvaRia.Util;

public static class GarvitiaTimeCodec
{
    public static long ToGarvitiaTime(DateTime dateTime)
    {
        // Example: 2024-03-15 09:30 packs to 30 + 576 + 30720 + 196608 + 130023424 = 130251358,
        // which ConvertGarvitiaTimeToLong turns into 202403150930.
        return (long)(dateTime.Minute & 0x3f) + ((dateTime.Hour & 0x1f) << 6) + ((dateTime.Day & 0x1f) << 11) + ((dateTime.Month & 0xf) << 16) + ((dateTime.Year - 1900 & 0xff) << 20);
    }

    public static DateTime FromGarvitiaTime(long garvitiaTime)
    {
        var minute = garvitiaTime & 0x3F;
        var hour = garvitiaTime >> 6 & 0x1F;
        var day = garvitiaTime >> 11 & 0x1F;
        var month = garvitiaTime >> 16 & 0xF;
        var year = garvitiaTime >> 20 & 0xFF;

        // A packed value with a zero day or month makes the DateTime constructor throw.
        return new DateTime((int)(year + 1900), (int)month, (int)day, (int)hour, (int)minute, 0);
    }

    public static long ConvertGarvitiaTimeToLong(long garvitiaTime)
    {
        var minute = garvitiaTime & 0x3F;
        var hour = (garvitiaTime >> 6) & 0x1F;
        var day = (garvitiaTime >> 11) & 0x1F;
        var month = (garvitiaTime >> 16) & 0xF;
        var year = (garvitiaTime >> 20) & 0xFF;

        return (year + 1900) * 100000000L +
               month * 1000000L +
               day * 10000L +
               hour * 100L +
               minute;
    }
}

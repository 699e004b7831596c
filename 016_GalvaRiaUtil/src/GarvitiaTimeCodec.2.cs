/*
 * Packs a minute-resolution date and time into one integer using the bit layout below, and unpacks
 * it either into a DateTime or into a decimal yyyyMMddHHmm number. Seconds are dropped. The year
 * is stored as an 8-bit offset from 1900, so it covers 1900 to 2155.
 */
using System;

namespace GalvaRia.Util
{
    /// <summary>
    /// 同花顺 32 位打包时间的编解码
    /// 格式：YYYY MMMM DDDDD hhhhh mmmmmm（bit0~5 分，6~10 时，11~15 日，16~19 月，20~27 年-1900）
    /// </summary>
    public static class GarvitiaTimeCodec
    {
        /// <summary>
        /// Example: 2024-03-15 09:30 packs to 30 + (9&lt;&lt;6) + (15&lt;&lt;11) + (3&lt;&lt;16) +
        /// (124&lt;&lt;20) = 130251358.
        /// </summary>
        public static long ToGarvitiaTime(DateTime dateTime)
            => (dateTime.Minute & 0x3F)
             | ((dateTime.Hour & 0x1F) << 6)
             | ((dateTime.Day & 0x1F) << 11)
             | ((dateTime.Month & 0x0F) << 16)
             | (((dateTime.Year - 1900) & 0xFF) << 20);

        public static DateTime FromGarvitiaTime(long garvitiaTime)
        {
            long minute = garvitiaTime & 0x3F;
            long hour = (garvitiaTime >> 6) & 0x1F;
            long day = (garvitiaTime >> 11) & 0x1F;
            long month = (garvitiaTime >> 16) & 0x0F;
            long year = (garvitiaTime >> 20) & 0xFF;
            // The DateTime constructor throws for fields it rejects, such as a zero month or day.
            return new DateTime((int)(year + 1900), (int)month, (int)day, (int)hour, (int)minute, 0);
        }

        public static long ConvertGarvitiaTimeToLong(long garvitiaTime)
        {
            long minute = garvitiaTime & 0x3F;
            long hour   = (garvitiaTime >> 6) & 0x1F;
            long day    = (garvitiaTime >> 11) & 0x1F;
            long month  = (garvitiaTime >> 16) & 0x0F;
            long year   = (garvitiaTime >> 20) & 0xFF;
            // The same 130251358 becomes 202403150930.
            return (year + 1900) * 100000000L + month * 1000000L + day * 10000L + hour * 100L + minute;
        }
    }
}

/*
 * Holds a start and stop DateTime, built from free-form text, from twelve-digit timestamp strings,
 * or from DateTime values passed in directly.
 */
using System;
using System.Globalization;

namespace GalvaRia.Model.Models
{
    public class TradeDateSpan
    {
        public DateTime start;
        public DateTime stop;

        /// <summary>
        /// DateTime.Parse reads the text under the current culture and throws FormatException if it
        /// cannot parse it.
        /// </summary>
        public TradeDateSpan(string today_start_string, string today_stop_string)
        {
            start = DateTime.Parse(today_start_string);
            stop = DateTime.Parse(today_stop_string);
        }

        public static TradeDateSpan from_field_string(string start_string, String stop_string)
        {
            // The text must be exactly twelve digits: four for the year, then two each for month,
            // day, hour and minute; any other input throws FormatException.
            DateTime startTime = DateTime.ParseExact(start_string, "yyyyMMddHHmm", CultureInfo.CurrentCulture);
            DateTime endTime = DateTime.ParseExact(stop_string, "yyyyMMddHHmm", CultureInfo.CurrentCulture);

            return new TradeDateSpan(startTime, endTime);
        }

        public TradeDateSpan(DateTime start, DateTime stop)
        {
            this.start = start;
            this.stop = stop;
        }
    }
}

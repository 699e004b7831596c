/*
 * Static helpers for quote data. One turns a DataTable whose column names are "Field_" plus a
 * number into per-row dictionaries keyed by QuoteField. Three shift a time from one time zone and
 * daylight-saving setting to another, all using the same seconds offset.
 */
using System.Data;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.ServiceBase.Infrastructure
{
    /// <summary>
    /// 服务辅助类
    /// </summary>
    public static class ServiceHelpers
    {
        public static List<Dictionary<QuoteField, FieldValue>> DataSetToDictionaryList(DataTable data_table)
        {
            var ret = new List<Dictionary<QuoteField, FieldValue>>();
            try
            {
                // A null table gives an empty list. Any exception inside the loop, such as a
                // non-numeric column name or two columns mapping to the same QuoteField, stops
                // conversion and returns only the rows finished so far.
                if (data_table == null) return ret;
                foreach (DataRow dr in data_table.Rows)
                {
                    var d = new Dictionary<QuoteField, FieldValue>();
                    for (int i = 0; i < data_table.Columns.Count; i++)
                    {
                        // "Field_12" becomes 12 and is looked up through DataModelConstants. The
                        // field is looked up again for every row.
                        QuoteField quoteField = DataModelConstants.GetQuoteField(Convert.ToUInt32(data_table.Columns[i].ColumnName.Replace("Field_", "")));
                        if (i < dr.ItemArray.Length)
                            d.Add(quoteField, new FieldValue(dr[i]));
                    }
                    ret.Add(d);
                }
            }
            catch { }

            return ret;
        }

        /// <summary>
        /// 转换时间
        /// </summary>
        public static DateTime TimeToOtherDateTime(ConvertTimeArg arg)
        {
            // A zero TimeStamp means the DateTime in arg.Time is used instead of the stamp.
            if (arg.TimeStamp == 0) return DateTimeToOtherDateTime(arg);
            DateTime baseDateTime = TimeHelper.FromLegacyUnixSeconds(arg.TimeStamp);
            // Offset in seconds is target (-TimeZoneConvert plus 3600 if IsDayLightConvert) minus
            // source (-TimeZone plus 3600 if IsDayLight). With TimeZone 0, TimeZoneConvert -28800
            // and no daylight flags, the shift is 28800 - 0 = +28800 seconds.
            int secondSeg = -arg.TimeZoneConvert + (arg.IsDayLightConvert ? 3600 : 0) - (-arg.TimeZone + ((arg.IsDayLight ? 3600 : 0)));
            return baseDateTime.AddSeconds(secondSeg);
        }

        /// <summary>
        /// 转换时间
        /// </summary>
        public static DateTime DateTimeToOtherDateTime(ConvertTimeArg arg)
        {
            int secondSeg = -arg.TimeZoneConvert + (arg.IsDayLightConvert ? 3600 : 0) - (-arg.TimeZone + ((arg.IsDayLight ? 3600 : 0)));
            return arg.Time.AddSeconds(secondSeg);
        }
        /// <summary>
        /// 转换时间
        /// </summary>
        public static DateTime PushTimeStampToDateTime(ConvertTimeArg arg)
        {
            // Unlike the other two methods, the stamp is first turned into source-zone local time
            // by TimeHelper, using TimeZone and IsDayLight, and then shifted.
            DateTime sourceLocalTime = TimeHelper.FromUnixSeconds(arg.TimeStamp, arg.TimeZone, arg.IsDayLight);
            int secondSeg = -arg.TimeZoneConvert + (arg.IsDayLightConvert ? 3600 : 0) - (-arg.TimeZone + ((arg.IsDayLight ? 3600 : 0)));
            return sourceLocalTime.AddSeconds(secondSeg);
        }

    }
}

/*
 * Turns a pushed intraday trend response into items for one security, each pairing a converted
 * time with its row. Only rows with date_time are kept. Without a ConvertTimeArg, the time is
 * converted directly using the security's time-zone value and daylight flag. With one, the
 * argument is filled in and ServiceHelpers.PushTimeStampToDateTime does the conversion. An empty
 * row set returns before data is created, leaving data and FullCode unset.
 */
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using System;
using System.Collections.Generic;
using GalvaRia.Util;

namespace GalvaRia.QuoteCenter.ReplyData
{
    public class TrendPushDataV2 : ITrendPushData
    {
        /// <summary>
        /// 分时线数据
        /// </summary>
        public List<TrendPushDataItemV2> data { get; set; } // 分时线数据

        /// <summary>
        /// 股票代码
        /// </summary>
        public Security FullCode { get; set;}

        public TrendPushDataV2(DataResponseV2 rsp_v2, ConvertTimeArg convertTimeArg = null)
        {
            List<Dictionary<QuoteField, FieldValue>> results = rsp_v2.GetRows();
            // Substituting an empty dictionary lets the later ContainsKey checks run without null
            // tests.
            Dictionary<QuoteField, FieldValue> extrars = rsp_v2.GetExtraFields() ?? new Dictionary<QuoteField, FieldValue>();

            if (results.Count == 0)
            {
                return;
            }

            // These defaults apply when full_code is absent from the extra fields.
            int time_zone = -28800;
            bool isDayLight = false;

            // extrars is empty when the response carries no extra fields; the defaults above
            // are kept then.
            if (extrars.ContainsKey(QuoteFields.full_code))
            {
                FullCode = new Security(extrars[QuoteFields.full_code].ValueAsString());
                time_zone = PublicDictionary.instance.get_time_zone(FullCode);
                isDayLight = PublicDictionary.instance.get_time_daylights(FullCode);
            }

            this.data = new List<TrendPushDataItemV2>();

            foreach (var result in results)
            {
                if (result.ContainsKey(QuoteFields.date_time))
                {
                    DateTime date_time;
                    if (convertTimeArg == null)
                    {
                        date_time = TimeHelper.FromUnixSeconds(result[QuoteFields.date_time].ValueAsInt64(), time_zone, isDayLight);
                    }
                    else
                    {
                        // The caller's ConvertTimeArg is changed for each row, so afterwards it
                        // holds the last row's timestamp.
                        convertTimeArg.TimeStamp = result[QuoteFields.date_time].ValueAsInt64();
                        // Without full_code, the TimeZone and IsDayLight already set on the
                        // argument are used unchanged.
                        if (extrars.ContainsKey(QuoteFields.full_code))
                        {
                            convertTimeArg.TimeZone = time_zone;
                            convertTimeArg.IsDayLight = isDayLight;
                        }
                        date_time = ServiceHelpers.PushTimeStampToDateTime(convertTimeArg);
                    }
                    this.data.Add(new TrendPushDataItemV2(date_time, result));
                }
            }
        }
    }
}

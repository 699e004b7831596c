/*
 * Turns unusual-event responses, of either the V2 or V3 response type, into items that pair a time
 * with the row. Both constructors run the same loop: every row is kept and dated from date_time
 * through TimeHelper.FromLegacyUnixSeconds. data_ex is set only by the constructor that takes
 * ready lists and stays null otherwise.
 */
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.Util;
using GalvaRia.ServiceBase.MarketData;
using System;
using System.Collections.Generic;

namespace GalvaRia.QuoteCenter.ReplyData
{
    public class UnusualEventReplyData : IUnusualEventReplyData
    {
        public List<UnusualEventReplyDataItem> data { get; private set; }
        public Dictionary<QuoteField, FieldValue> data_ex { get; private set; }

        public UnusualEventReplyData(DataResponseV2 data_response)
        {
            List<Dictionary<QuoteField, FieldValue>> rows = data_response.GetRows();
            List<UnusualEventReplyDataItem> data = new List<UnusualEventReplyDataItem>(rows.Count);

            foreach (var row in rows)
            {
                // A row without date_time is kept with DateTime.MinValue as its time, unlike the
                // trade and trend types, which drop such rows.
                var date_time = DateTime.MinValue;
                if (row.TryGetValue(QuoteFields.date_time, out var value))
                {
                    date_time = TimeHelper.FromLegacyUnixSeconds(value.ValueAsInt64());
                }

                var item = new UnusualEventReplyDataItem(date_time, row);
                data.Add(item);
            }
            this.data = data;
        }
        /// <summary>
        /// Applies the same conversion as the V2 constructor to the rows of a DataResponseV3.
        /// </summary>
        public UnusualEventReplyData(DataResponseV3 dataResponse)
        {
            List<Dictionary<QuoteField, FieldValue>> rows = dataResponse.GetRows();
            List<UnusualEventReplyDataItem> data = new List<UnusualEventReplyDataItem>(rows.Count);

            foreach (var row in rows)
            {
                var date_time = DateTime.MinValue;
                if (row.TryGetValue(QuoteFields.date_time, out var value))
                {
                    date_time = TimeHelper.FromLegacyUnixSeconds(value.ValueAsInt64());
                }

                var item = new UnusualEventReplyDataItem(date_time, row);
                data.Add(item);
            }
            this.data = data;
        }

        public UnusualEventReplyData(List<UnusualEventReplyDataItem> data, Dictionary<QuoteField, FieldValue> data_ex)
        {
            this.data = data;
            this.data_ex = data_ex;
        }
    }
}

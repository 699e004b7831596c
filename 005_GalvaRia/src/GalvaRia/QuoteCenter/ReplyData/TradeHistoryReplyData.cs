/*
 * Turns a historical trade response into a list of timestamped rows for one security. When the
 * extra fields carry full_code, it sets Code and looks up that security's time-zone value and
 * daylight flag in PublicDictionary. Each row with date_time becomes an item whose time comes from
 * TimeHelper.FromUnixSeconds and whose values are the row itself; rows without date_time are
 * dropped. A bad response gives an empty list with Code left as BadSecurity.
 */
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.ServiceBase.MarketData;
using System;
using System.Collections.Generic;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Util;

namespace GalvaRia.QuoteCenter.ReplyData
{
    public class TradeHistoryReplyData : IHistoryTradeReplyData
    {
        public Security Code { get; set; } = Security.BadSecurity;

        public List<TradeHistroyDataItem> data { get; private set; }

        public TradeHistoryReplyData(DataResponseV2 rsp_v2)
        {
            this.Code = Security.BadSecurity;

            if (rsp_v2.IsBad)
            {
                this.data = new List<TradeHistroyDataItem>();
                return;
            }
            List<Dictionary<QuoteField, FieldValue>> results = rsp_v2.GetRows();
            List<TradeHistroyDataItem> rows = new List<TradeHistroyDataItem>(results.Count);

            // These defaults apply when the extra fields are null or lack full_code.
            int time_zone = -28800;
            bool isDayLight = false;
            Dictionary<QuoteField, FieldValue> extrars = rsp_v2.GetExtraFields();

            if (extrars != null && extrars.ContainsKey(QuoteFields.full_code))
            {
                string full_code = extrars[QuoteFields.full_code].ValueAsString();
                Code = new Security(full_code);
                time_zone = PublicDictionary.instance.get_time_zone(Code);
                isDayLight = PublicDictionary.instance.get_time_daylights(Code);
            }

            foreach (var result in results)
            {
                TradeHistroyDataItem item = new TradeHistroyDataItem();

                if (result.ContainsKey(QuoteFields.date_time))
                {
                    item.date_time = TimeHelper.FromUnixSeconds(result[QuoteFields.date_time].ValueAsInt64(), time_zone, isDayLight);
                    // The item holds the row dictionary by reference.
                    item.values = result;
                    rows.Add(item);
                }
            }

            this.data = rows;
        }

        public TradeHistoryReplyData(List<TradeHistroyDataItem> data)
        {
            this.data = data;
        }
    }
}

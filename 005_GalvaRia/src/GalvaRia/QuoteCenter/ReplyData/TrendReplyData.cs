/*
 * Builds intraday trend data for one security from one or more responses. ParserTrendReplyData
 * keeps each row whose date_time is not -1 as a non-push item. It converts the time through the
 * ConvertTimeArg when one is given and through TimeHelper.FromLegacyUnixSeconds otherwise. It also
 * collects side values in data_ex: the latest value of a -1 row becomes prev_close, and the
 * full_code extra field is copied in. The multi-response constructor parses responses whose
 * request ID is 207 before passing the others to ParserLatestTrendReplyData. IsBad reports missing
 * or empty data or data_ex.
 */
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.QuoteCore.Protocols;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Util;
using GalvaRia.ServiceBase.MarketData;
using System;
using System.Collections.Generic;

namespace GalvaRia.QuoteCenter.ReplyData
{
    public class TrendReplyData : ITrendReplyData
    {
        /// <summary>
        /// 分时线数据
        /// </summary>
        public List<TrendReplyDataItem> data { get; set; } // 分时线数据

        /// <summary>
        /// 额外行情数据
        /// </summary>
        public Dictionary<QuoteField, FieldValue> data_ex { get; set; }

        /// <summary>
        /// 检查数据是否为空
        /// </summary>
        public bool IsBad() 
            => data == null || data_ex == null || data.Count <= 0 || data_ex.Count <= 0;

        /// <summary>
        /// A bad response leaves data and data_ex null, so IsBad returns true.
        /// </summary>
        public TrendReplyData(DataResponseV2 rsp_v2, ConvertTimeArg convertTimeArg = null)
        {
            // 先处理服务器返回的错误
            if (rsp_v2.IsBad)
            {
                return;
            }

            ParserTrendReplyData(rsp_v2, convertTimeArg);
        }

        public TrendReplyData()
        {

        }

        /// <summary>
        /// Each response's Request must be a DataRequestV2, since the as cast gives null otherwise.
        /// Any exception ends processing, and the object keeps whatever had been assigned before
        /// it.
        /// </summary>
        public TrendReplyData(IEnumerable<DataResponseV2> rsp_v2s, ConvertTimeArg convertTimeArg = null)
        {
            try
            {
                // The two passes make sure the 207 responses are parsed before any other, whatever
                // their order; the sequence is enumerated twice.
                foreach (var rsp_v2 in rsp_v2s)
                {
                    var rsp_type = (rsp_v2.Request as DataRequestV2).RequestType;
                    if (rsp_type.RequestID.Equals(207u))
                    {
                        // Each call replaces data and data_ex, so when there are several 207
                        // responses only the last one's rows remain.
                        ParserTrendReplyData(rsp_v2, convertTimeArg);
                    }
                }

                foreach (var rsp_v2 in rsp_v2s)
                {
                    var rsp_type = (rsp_v2.Request as DataRequestV2).RequestType;
                    if (!rsp_type.RequestID.Equals(207u))
                    {
                        ParserLatestTrendReplyData(rsp_v2);
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        private void ParserLatestTrendReplyData(DataResponseV2 rsp_v2)
        {
        }

        private void ParserTrendReplyData(DataResponseV2 rsp_v2, ConvertTimeArg convertTimeArg)
        {
            List<Dictionary<QuoteField, FieldValue>> results = rsp_v2.GetRows();
            List<TrendReplyDataItem> rows = new List<TrendReplyDataItem>();
            Dictionary<QuoteField, FieldValue> data_ex = new Dictionary<QuoteField, FieldValue>();

            foreach (var result in results)
            {
                TrendReplyDataItem item = new TrendReplyDataItem();

                Dictionary<QuoteField, FieldValue> row = result;
                if (row.ContainsKey(QuoteFields.date_time))
                {
                    // A -1 row adds no item. For example, a row with date_time -1 and latest X
                    // sets data_ex[prev_close] to X.
                    if (row[QuoteFields.date_time].ValueAsInt64() == -1)
                    {
                        if (row.ContainsKey(QuoteFields.latest))
                        {
                            data_ex[QuoteFields.prev_close] = row[QuoteFields.latest];
                        }
                    }
                    else
                    {
                        if (convertTimeArg != null)
                        {
                            convertTimeArg.TimeStamp = row[QuoteFields.date_time].ValueAsInt64();
                            // The shared ConvertTimeArg receives each row's timestamp just before
                            // conversion.
                            item.date_time = ServiceHelpers.TimeToOtherDateTime(convertTimeArg);
                        }
                        else
                        {
                            item.date_time = TimeHelper.FromLegacyUnixSeconds(row[QuoteFields.date_time].ValueAsInt64());
                        }
                        item.field_values = row;
                        item.is_push_item = false;
                        rows.Add(item);
                    }
                }
            }

            Dictionary<QuoteField, FieldValue> extrars = rsp_v2.GetExtraFields();
            if (extrars != null && extrars.ContainsKey(QuoteFields.full_code))
            {
                data_ex[QuoteFields.full_code] = extrars[QuoteFields.full_code];
            }

            // data_ex is always the new dictionary. A response with neither a -1 row nor full_code
            // gives an empty data_ex, and IsBad then returns true even when rows exist.
            this.data_ex = data_ex;
            this.data = rows;
        }

        public TrendReplyData(List<TrendReplyDataItem> data, Dictionary<QuoteField, FieldValue> data_ex)
        {
            this.data = data;
            this.data_ex = data_ex;
        }
    }

}

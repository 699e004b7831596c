/*
 * Turns a transaction-detail response into items, each dated from its row's trade_time through
 * TimeHelper.FromLegacyUnixSeconds and built with false as its third argument. Rows without
 * trade_time are filtered out. The security comes from the full_code extra field when present.
 * ErrorCode becomes 1 only when the response has no extra fields at all; a dictionary without
 * full_code leaves ErrorCode at 0 and code as the bad security.
 */
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.Util;
using GalvaRia.ServiceBase.MarketData;
using System.Collections.Generic;

namespace GalvaRia.QuoteCenter.ReplyData
{
    public class TransactionDetailReplyData : ITransactionDetailReplyData
    {
        public int ErrorCode { get; private set; }
        public Security code { get; set; } = new Security(Market.BadMarket, Code.BadCode);
        public List<TransactionDetailReplyItem> data { get; private set; }

        public TransactionDetailReplyData(DataResponseV2 rsp_v2)
        {
            var results = rsp_v2.GetRows();
            var rows = new List<TransactionDetailReplyItem>();

            var extrars = rsp_v2.GetExtraFields();
            if(extrars != null)
            {
                if (extrars.ContainsKey(QuoteFields.full_code))
                {
                    var full_code = extrars[QuoteFields.full_code].ValueAsString();
                    code = new Security(full_code);
                }
            }
            else
            {
                // The rows are still processed after this flag is set.
                ErrorCode = 1;
            }

            foreach (var result in results)
            {
                //过滤掉没有拿到成交时间的数据
                if(result.ContainsKey(QuoteFields.trade_time))
                {
                    rows.Add(new TransactionDetailReplyItem(TimeHelper.FromLegacyUnixSeconds(result[QuoteFields.trade_time].ValueAsInt64()), result, false));
                }
            }

            this.data = rows;
        }

        public TransactionDetailReplyData(List<TransactionDetailReplyItem> data)
        {
            this.data = data;
        }
    }
}

/*
 * Turns a V2 list reply into the securities it names, one per row's full_code, plus the server's
 * total count from the extra fields. The second constructor takes both already parsed.
 */
using System.Collections.Generic;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.QuoteCenter.ReplyData
{
    public class MarketListReplyData : ISortedCollectionData
    {
        private List<Security> _securities;
        private int _total;
        private Market _market;

        public List<Security> securities
        {
            get => _securities;
            set => _securities = value;
        }

        public int total
        {
            get => _total;
            set => _total = value;
        }

        public Market market
        {
            get => _market;
            set => _market = value;
        }

        public MarketListReplyData(DataResponseV2 data_response)
        {
            // For a bad response, securities stays null and total stays 0.
            if (!data_response.IsBad)
            {
                var rowData = data_response.GetRows();
                securities = new List<Security>(rowData.Count);
                foreach (var pair in rowData)
                {
                    // Rows without full_code are skipped, so securities.Count can be below the row
                    // count. total comes from total_count, not from the list length, and stays 0
                    // when that field is missing.
                    if (pair.TryGetValue(QuoteFields.full_code, out var fieldValue))
                    {
                        securities.Add(new Security(fieldValue.ValueAsString()));
                    }
                }
                var extraData = data_response.GetExtraFields();
                if (extraData?.ContainsKey(QuoteFields.total_count) == true)
                {
                    total = extraData[QuoteFields.total_count].ValueAsInt32();
                }
            }
        }

        public MarketListReplyData(List<Security> parseInSecurities, int total_count)
        {
            securities = parseInSecurities;
            total = total_count;
        }
    }
}

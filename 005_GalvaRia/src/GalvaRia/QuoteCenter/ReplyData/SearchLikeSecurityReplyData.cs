/*
 * Builds the result list of a similar-security search. Each row's full_code becomes one Security,
 * and rows without full_code are skipped, so the list can be shorter than the row count. The
 * second constructor takes a ready list as it is.
 */
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.ServiceBase.MarketData;
using System;
using System.Collections.Generic;

namespace GalvaRia.QuoteCenter.ReplyData
{
    public class SearchLikeSecurityReplyData : ISearchLikeSecurityReplyData
    {
        public List<Security> securities { get; private set; }

        public SearchLikeSecurityReplyData(DataResponseV2 data_response)
        {
            List<Dictionary<QuoteField, FieldValue>> rows = data_response.GetRows();

            List<Security> securities = new List<Security>(rows.Count);

            foreach (var row in rows)
            {
                if (row.TryGetValue(QuoteFields.full_code, out var full_code))
                {
                    securities.Add(new Security(full_code.ValueAsString()));
                }
            }

            this.securities = securities;
        }

        public SearchLikeSecurityReplyData(List<Security> securities)
        {
            this.securities = securities;
        }


    }
}

/*
 * Holds a page of sorted securities and the overall total from a sort response. Every constructor
 * that takes a response gives an empty list and a total of 0 when the response is bad. Otherwise
 * it calls ParseDataResponse, which adds one Security for each row that has full_code and reads
 * total from the total_count extra field. When withSortFiled is set and the first row has exactly
 * two fields, it also maps each security to its other field's value through HasSortFieldValue.
 */
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.Util;
using GalvaRia.ServiceBase.MarketData;
using System;
using System.Collections.Generic;
using System.Linq;
using GalvaRia.Logging;

namespace GalvaRia.QuoteCenter.ReplyData
{
    public class SortedCollectionReplyData : ISortedCollectionData
    {
        /// <summary>
        /// Null unless sort values were requested and the first row had two fields, so callers must
        /// check for null before use.
        /// </summary>
        public Dictionary<Security, FieldValue> SortSecurityAndFieldValue
        {
            get;
            private set;
        }


        public List<Security> securities { get; set; }

        public int total { get; set; }

        public SortedCollectionReplyData(DataResponseV2 rsp_v2)
        {
            if (rsp_v2.IsBad)
            {
                this.securities = new List<Security>();
                this.total = 0;

                return;
            }
            ParseDataResponse(rsp_v2);
        }

        public SortedCollectionReplyData(IEnumerable<DataResponseV2> rsp_v2s, SortArgs sort_args, bool withSortFiled = false)
        {
            // First() throws on an empty sequence, and every response after the first is ignored.
            DataResponseV2 rsp_v2 = rsp_v2s.First();

            if (rsp_v2.IsBad)
            {
                this.securities = new List<Security>();
                this.total = 0;

                return;
            }

            ParseDataResponse(rsp_v2, withSortFiled);
        }

        public SortedCollectionReplyData(DataResponseV2 rsp_v2s, SortArgs sort_args, bool withSortFiled = false)
        {
            if (rsp_v2s.IsBad)
            {
                this.securities = new List<Security>();
                this.total = 0;

                return;
            }
            ParseDataResponse(rsp_v2s, withSortFiled);
        }

        public SortedCollectionReplyData(List<Security> securities, int total)
        {
            this.securities = securities;
            this.total = total;
        }

        private void ParseDataResponse(DataResponseV2 rsp_v2, bool withSortFiled = false)
        {
            List<Dictionary<QuoteField, FieldValue>> results = rsp_v2.GetRows();

            // A null or empty row set leaves total at 0 without reading the extra fields.
            if (results == null || results.Count == 0)
            {
                this.securities = new List<Security>();
                this.total = 0;
                return;
            }

            securities = new List<Security>(results.Count);

            // Only the first row is checked. For example, rows of full_code plus one sort field
            // qualify, while rows with three fields leave the map null.
            if (withSortFiled && results[0].Count == 2)
            {
                SortSecurityAndFieldValue = new Dictionary<Security, FieldValue>(results.Count);
            }

            foreach (var result in results)
            {
                if (result.TryGetValue(QuoteFields.full_code, out var full_code))
                {
                    Security security = new Security(full_code.ValueAsString());
                    securities.Add(security);

                    if (SortSecurityAndFieldValue != null && HasSortFieldValue(result, out var field_value))
                    {
                        // The indexer is used instead of Add, so a security that appears in
                        // several rows keeps the value from its last row rather than throwing.
                        SortSecurityAndFieldValue[security] = field_value;
                    }
                }
            }
            Dictionary<QuoteField, FieldValue> extrars = rsp_v2.GetExtraFields();

            if (extrars != null && extrars.ContainsKey(QuoteFields.total_count))
            {
                // If total_count is absent, total keeps its default of 0 even though securities
                // may be filled.
                total = extrars[QuoteFields.total_count].ValueAsInt32();
            }
        }

        /// <summary>
        /// Returns the first entry other than full_code, in the dictionary's enumeration order. For
        /// the two-field rows this is the sort field.
        /// </summary>
        private static bool HasSortFieldValue(Dictionary<QuoteField, FieldValue> result, out FieldValue sortFiledValue)
        {
            foreach (var item in result)
            {
                if (item.Key != QuoteFields.full_code)
                {
                    sortFiledValue = item.Value;
                    return true;
                }
            }

            sortFiledValue = default;
            return false;
        }


    }
}

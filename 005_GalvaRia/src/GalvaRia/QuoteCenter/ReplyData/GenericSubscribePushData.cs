/*
 * Holds one push update as a list of per-security field dictionaries, each tagged with its
 * Security under full_code, plus the response's extra fields. Lookups scan the list for the entry
 * whose full_code is that Security. The lookup also tops up, in place, a missing prev_close and,
 * for future or spot markets, a missing pre_settlement and open from DataPool. Calculate writes
 * calculator-field values into those same entries through the lookup. Exceptions in lookups are
 * swallowed and show up as null or an empty list.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Calculators;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.QuoteCenter.ReplyData
{
    public class GenericSubscribePushData : IRealTimePushData
    {
        public List<Dictionary<QuoteField, object>> data { get; private set; }
        public Dictionary<QuoteField, FieldValue> ExtraData { get; private set; }

        public GenericSubscribePushData(DataResponseV2 rsp_v2)
        {
            var changedSecurities = rsp_v2.AsPushChanged();
            data = new List<Dictionary<QuoteField, object>>(changedSecurities.Count);
            ExtraData = rsp_v2.GetExtraFields();
            foreach (var pair in changedSecurities)
            {
                // DataPool.GetFieldObjects turns each changed security's raw values into objects.
                // full_code is then set to the Security key so that later lookups can find the
                // entry.
                var dataDic = DataPool.GetFieldObjects(pair.Key, pair.Value);
                dataDic[QuoteFields.full_code] = pair.Key;
                data.Add(dataDic);
            }
        }

        public GenericSubscribePushData(DataResponseV2 rsp_v2, ICollection<QuoteField> fields)
        {
            var changedSecurities = rsp_v2.AsPushChanged();
            data = new List<Dictionary<QuoteField, object>>(changedSecurities.Count);
            ExtraData = rsp_v2.GetExtraFields();
            foreach (var pair in changedSecurities)
            {
                var dataDic = DataPool.GetFieldObjects(pair.Key, pair.Value);
                // Unlike the single-argument constructor, a null result from DataPool is skipped
                // here, so data can hold fewer entries than the response had securities.
                if (dataDic != null)
                {
                    dataDic[QuoteFields.full_code] = pair.Key;
                    data.Add(dataDic);
                }
            }
            // A null field list means no calculation; otherwise calculator fields are filled in
            // right after parsing.
            if (fields != null)
            {
                Calculate(fields);
            }
        }

        /// <summary>
        /// Fields form the outer loop, so for two calculator fields and three securities
        /// CalculatorCenter.Calc runs six times; non-calculator fields are ignored. Each value is
        /// written through FindDataBySecurity, which also adds the DataPool fallbacks to that
        /// entry.
        /// </summary>
        public void Calculate(ICollection<QuoteField> fields)
        {
            var securities = GetSecurities();
            foreach (var quoteField in fields)
            {
                if (CalculatorCenter.IsCalclatorId(quoteField))
                {
                    foreach (var security in securities)
                    {
                        var val = CalculatorCenter.Calc(quoteField, security);
                        var data = FindDataBySecurity(security);
                        data[quoteField] = val;
                    }
                }
            }
        }

        public GenericSubscribePushData(List<Dictionary<QuoteField, object>> data)
        {
            this.data = data;
            this.ExtraData = ExtraData;
        }

        /// <summary>
        /// A linear scan returns the first entry whose full_code equals the Security. The result is
        /// the live entry, so fields added here stay in data. It returns null when nothing matches
        /// or anything throws.
        /// </summary>
        public Dictionary<QuoteField, object> FindDataBySecurity(Security security)
        {
            try
            {
                foreach (var item in data)
                {
                    if (TryGetSecurity(item, out var securityInItem) && securityInItem.Equals(security))
                    {
                        if (!item.ContainsKey(QuoteFields.prev_close))
                        {
                            var val = DataPool.GetValue(security, QuoteFields.prev_close);
                            item[QuoteFields.prev_close] = val;
                        }

                        // Only future or spot markets also get pre_settlement and open; for other
                        // markets those keys are left as they are.
                        if (security.Market.IsFutureOrSpot())
                        {
                            if (!item.ContainsKey(QuoteFields.pre_settlement))
                            {
                                var val = DataPool.GetValue(security, QuoteFields.pre_settlement);
                                item[QuoteFields.pre_settlement] = val;
                            }

                            if (!item.ContainsKey(QuoteFields.open))
                            {
                                var val = DataPool.GetValue(security, QuoteFields.open);
                                item[QuoteFields.open] = val;
                            }
                        }

                        return item;
                    }
                }
            }
            catch (global::System.Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// A key that is present with a null value returns null and does not fall back to DataPool.
        /// </summary>
        public object find_data_by_security_and_field(Security security, QuoteField field)
        {
            var securityData = FindDataBySecurity(security);
            try
            {
                // When no entry matches, securityData is null and the value falls back to
                // DataPool.
                if (securityData != null && securityData.ContainsKey(field))
                {
                    return securityData[field];
                }

                return DataPool.GetValue(security, field);
            }
            catch (global::System.Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// This goes through FindDataBySecurity, so a hit also adds prev_close and the
        /// market-dependent fallback fields to that entry.
        /// </summary>
        public bool contains_security(Security security)
        {
            return FindDataBySecurity(security) != null;
        }

        /// <summary>
        /// The order follows data; entries whose full_code is missing or not a Security are left
        /// out.
        /// </summary>
        public List<Security> GetSecurities()
        {
            var securities = new List<Security>();
            try
            {
                foreach (var item in data)
                {
                    if (TryGetSecurity(item, out var security))
                    {
                        securities.Add(security);
                    }
                }
            }
            catch (global::System.Exception)
            {
            }

            return securities;
        }

        /// <summary>
        /// On failure the out value is Security.BadSecurity rather than null, so callers must check
        /// the return value.
        /// </summary>
        private static bool TryGetSecurity(Dictionary<QuoteField, object> item, out Security security)
        {
            if (item.TryGetValue(QuoteFields.full_code, out object? val) && val is Security validSecurity)
            {
                security = validSecurity;
                return true;
            }
            security = Security.BadSecurity;
            return false;
        }
    }
}

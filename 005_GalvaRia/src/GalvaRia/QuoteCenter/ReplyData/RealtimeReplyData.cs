/*
 * Collects realtime quotes as a map from Security to a field-to-object dictionary, built from one
 * or more V2 responses. ParseDataResponse merges each changed security into any existing
 * dictionary, so later responses update earlier ones rather than replacing them. Some constructors
 * first seed every requested field with null so that each asked-for field has a key. They then
 * overlay parsed values and finally fill calculator fields through Calculate.
 */
using System.Collections.Generic;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Calculators;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.QuoteCenter.ReplyData
{
    public class RealtimeReplyData : IRealTimeReplyData
    {
        private readonly Dictionary<Security, Dictionary<QuoteField, object>>
            _data = new Dictionary<Security, Dictionary<QuoteField, object>>();

        public Dictionary<Security, Dictionary<QuoteField, object>> data => _data;

        /// <summary>
        /// Bad responses are skipped here, whereas the single-response constructor parses its
        /// response without checking IsBad.
        /// </summary>
        public RealtimeReplyData(IEnumerable<DataResponseV2> data_response_v2)
        {
            foreach (var response in data_response_v2)
            {
                if (response.IsBad)
                    continue;
                ParseDataResponse(response);
            }
        }

        public RealtimeReplyData(DataResponseV2 data_response_v2)
        {
            ParseDataResponse(data_response_v2);
        }

        /// <summary>
        /// The security's entry exists, with every requested field set to null, even when the
        /// response is bad, and Calculate still runs on it.
        /// </summary>
        public RealtimeReplyData(DataResponseV2 data_response_v2, Security security, ICollection<QuoteField> fields)
        {
            // 给所有字段都加个None值
            var fieldDic = new Dictionary<QuoteField, object>()
            {
                [QuoteFields.full_code] = security
            };
            data[security] = fieldDic;
            foreach (var field in fields)
            {
                if (!field.Equals(QuoteFields.full_code))
                {
                    fieldDic[field] = null;
                }
            }
            if (!data_response_v2.IsBad) {
                ParseDataResponse(data_response_v2); // 更新data
            }
            Calculate(fields);                   // 重新计算
        }

        public RealtimeReplyData(IEnumerable<DataResponseV2> data_response_v2, 
                                IEnumerable<Security> securities, 
                                ICollection<QuoteField> fields)
        {
            // 给所有字段都加个None值  
            foreach (var security in securities) {
                var fieldDic = new Dictionary<QuoteField, object>()
                {
                    [QuoteFields.full_code] = security
                };
                data[security] = fieldDic;
                foreach (var field in fields)
                {
                    if (!field.Equals(QuoteFields.full_code))
                    {
                        fieldDic[field] = null;
                    }
                }
            }
            foreach (var response in data_response_v2)   // 将已经知道的数据更新进去
            {
                if (!response.IsBad)
                    ParseDataResponse(response);
            }
            // Calculate runs last, so its values overwrite any parsed value for a calculator
            // field.
            Calculate(fields);   // 重新计算
        }

        public RealtimeReplyData(IEnumerable<DataResponseV2> data_response_v2, 
                                 ICollection<QuoteField> fields)
        {
            foreach (var response in data_response_v2)
            {
                if (!response.IsBad)
                    ParseDataResponse(response);
            }
            // Here Calculate runs before the null fill, and the fill only adds absent keys, so
            // calculated and parsed values are kept. Securities appear only if some response
            // carried them.
            Calculate(fields);
            if (fields != null && fields.Count > 0) {
                foreach (var pair in data) {
                    var fieldDic = pair.Value;
                    // 给所有字段都加个None值
                    foreach (var field in fields)
                    {
                        if (!fieldDic.ContainsKey(field))
                        {
                            fieldDic[field] = null;
                        }
                    }
                }
            }
        }


        public RealtimeReplyData(Dictionary<Security, Dictionary<QuoteField, object>> data)
        {
            this._data = data;
        }

        /// <summary>
        /// Returns early on empty input, then gathers the calculator fields once. For three
        /// securities and two such fields, CalculatorCenter.Calc runs six times; with no calculator
        /// fields, nothing is touched.
        /// </summary>
        public void Calculate(ICollection<QuoteField> fields)
        {
            if (fields == null || fields.Count == 0 || data.Count == 0)
                return;
            List<QuoteField> calcFields = null;
            foreach (var quoteField in fields)
            {
                if (CalculatorCenter.IsCalclatorId(quoteField))
                {
                    calcFields ??= new List<QuoteField>();
                    calcFields.Add(quoteField);
                }
            }
            if (calcFields == null)
                return;
            foreach (var item in data)
            {
                foreach (var quoteField in calcFields)
                {
                    var val = CalculatorCenter.Calc(quoteField, item.Key);
                    item.Value[quoteField] = val;
                }
            }
        }

        private void ParseDataResponse(DataResponseV2 dataResponseV2)
        {
            foreach (var pair in dataResponseV2.AsPushChanged())
            {
                Dictionary<QuoteField, object> fieldsData = null;
                if (!data.TryGetValue(pair.Key, out fieldsData))
                {
                    // The capacity is the response's field count plus one for full_code.
                    fieldsData = new Dictionary<QuoteField, object>(pair.Value.Count + 1);
                    data[pair.Key] = fieldsData;
                }
                // The existing dictionary, including any null seeds, is passed to
                // DataPool.GetFieldObjects as the target. full_code is written after that call, so
                // it ends up holding the Security key.
                DataPool.GetFieldObjects(pair.Key, pair.Value, fieldsData);
                fieldsData[QuoteFields.full_code] = pair.Key;
            }
        }
    }
}

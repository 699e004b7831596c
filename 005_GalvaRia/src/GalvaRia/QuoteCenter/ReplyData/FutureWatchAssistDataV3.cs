/*
 * Merges the non-bad V3 responses into one map from a string key to per-security field maps, built
 * by AsNestSecurityDic with the TimeStamp field. A key seen in a later response replaces the
 * earlier entry whole.
 */
using System.Collections.Generic;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.QuoteCenter.ReplyData
{
    public class FutureWatchAssistDataV3 : IFutureWatchAssistDataV3
    {
        private readonly Dictionary<string, Dictionary<Security, Dictionary<QuoteField, object>>>
            _data = new Dictionary<string, Dictionary<Security, Dictionary<QuoteField, object>>>();

        public Dictionary<string, Dictionary<Security, Dictionary<QuoteField, object>>> data => _data;

        public FutureWatchAssistDataV3(IEnumerable<DataResponseV3> dataResponseV3)
        {
            foreach (var dataResponse in dataResponseV3)
            {
                if (dataResponse.IsBad)
                    continue;

                ParseDataResponseV3(dataResponse);
            }
        }

        private void ParseDataResponseV3(DataResponseV3 dataResponseV3)
        {
            var nestDataMap = dataResponseV3.AsNestSecurityDic(QuoteFields.TimeStamp);
            foreach (var pair in nestDataMap)
            {
                // This is an assignment rather than a merge: if two responses yield the same key,
                // only the last one's securities survive.
                data[pair.Key] = pair.Value;
                foreach (var item in pair.Value)
                {
                    // Only existing full_code entries are overwritten with the Security key;
                    // entries without one stay without it.
                    if (item.Value.ContainsKey(QuoteFields.full_code))
                        item.Value[QuoteFields.full_code] = item.Key;
                }
            }
        }
    }
}

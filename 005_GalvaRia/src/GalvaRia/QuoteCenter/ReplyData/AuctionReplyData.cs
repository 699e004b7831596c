/*
 * Keeps a response's rows as its data, and copies only the full_code entry of the response's extra
 * fields into data_ex. When the extra fields are null or lack full_code, data_ex is an empty
 * dictionary, never null.
 */
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.QuoteCenter.ReplyData
{
    public class AuctionReplyData : IAuctionReplyData
    {
        private readonly List<Dictionary<QuoteField, FieldValue>> _data;
        private readonly Dictionary<QuoteField, FieldValue> _dataEx;

        public List<Dictionary<QuoteField, FieldValue>> data => _data;
        public Dictionary<QuoteField, FieldValue> data_ex => _dataEx;

        public AuctionReplyData(DataResponseV2 data_response)
        {
            _data = data_response.GetRows();
            var extraFields = data_response.GetExtraFields();
            if (extraFields != null && extraFields.ContainsKey(QuoteFields.full_code))
                _dataEx = new Dictionary<QuoteField, FieldValue>
                {
                    [QuoteFields.full_code] = extraFields[QuoteFields.full_code]
                };
            else
                _dataEx = new Dictionary<QuoteField, FieldValue>();
        }
    }
}

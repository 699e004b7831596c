/*
 * Wraps the rows of a V2 response, or a list given directly, as field-to-value dictionaries. The
 * list reference is stored as is, with no filtering of rows.
 */
using System.Collections.Generic;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;

namespace GalvaRia.QuoteCenter.ReplyData
{
    public class PriceVolumeStatusReplyData : IPriceVolumeStatusReplyData
    {
        private List<Dictionary<QuoteField, FieldValue>> _data;

        public List<Dictionary<QuoteField, FieldValue>> data
        {
            get => _data;
            private set => _data = value;
        }

        public PriceVolumeStatusReplyData(DataResponseV2 data_response)
        {
            var fields = data_response.GetRows();
            data = fields;
        }

        public PriceVolumeStatusReplyData(List<Dictionary<QuoteField, FieldValue>> data)
        {
            this.data = data;
        }
    }
}

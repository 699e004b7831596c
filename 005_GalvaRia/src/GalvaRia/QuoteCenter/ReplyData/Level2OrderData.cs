/*
 * Exposes the rows of a V2 response as a list of field-to-value dictionaries, one per row, stored
 * as GetRows returns them with no further parsing.
 */
using System.Collections.Generic;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;

namespace GalvaRia.QuoteCenter.ReplyData
{
    public class Level2OrderData : ILevel2OrderData
    {
        private List<Dictionary<QuoteField, FieldValue>> _data;

        public List<Dictionary<QuoteField, FieldValue>> data
        {
            get => _data;
            private set => _data = value;
        }

        public Level2OrderData(DataResponseV2 rsp_v2)
        {
            ParseDataResponse(rsp_v2);
        }

        private void ParseDataResponse(DataResponseV2 rsp_v2)
        {
            var fields = rsp_v2.GetRows();
            data = fields;
        }
    }
}

/*
 * Holds contribution rows as the response or caller supplies them. Each constructor stores that
 * list itself rather than a copy, so changes to it are visible through data.
 */
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;

namespace GalvaRia.QuoteCenter.ReplyData
{
    public class ContributionReplyData : IContributionReplyData
    {
        private readonly List<Dictionary<QuoteField, FieldValue>> _data;
        public List<Dictionary<QuoteField, FieldValue>> data => _data;
        public ContributionReplyData(DataResponseV2 data_response)
        {
            var rows = data_response.GetRows();
            _data = rows;
        }

        public ContributionReplyData(List<Dictionary<QuoteField, FieldValue>> data)
        {
            _data = data;
        }
    }
}

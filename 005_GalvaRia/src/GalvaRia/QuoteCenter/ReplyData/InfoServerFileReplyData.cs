/*
 * Holds the body of a reply as text, either read from a V2 response through AsString or taken as
 * given.
 */
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.QuoteCenter.Protocols;

namespace GalvaRia.QuoteCenter.ReplyData
{
    public class InfoServerFileReplyData : IInfoServerFileReplyData
    {
        private readonly string _data;

        public string data => _data;

        public InfoServerFileReplyData(DataResponseV2 data_response)
        {
            _data = data_response.AsString();
        }

        public InfoServerFileReplyData(string data)
        {
            _data = data;
        }
    }
}

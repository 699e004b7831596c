/*
 * Specialises the generic data session for V2 requests, responses and subscriptions. It exposes
 * the current server group as a QuoteServer (null if it is another type), a stored
 * reconnect-failure count and the base shared-key lookup.
 */
using App.QuoteAdapters;
using GalvaRia.QuoteCore;
using GalvaRia.QuoteCore.Protocols;

namespace GalvaRia.QuoteCenter.Protocols
{
    public sealed class DataSessionV2 : DataSession<DataRequestV2, DataResponseV2, DataSubscriptionV2, DataPushJob>
    {
        private int _failedReconnectAttempts;

        internal QuoteServer CurrentDataServerGroup
        {
            get { return CurrentServerGroup as QuoteServer; }
        }

        internal int FailedReconnectAttempts
        {
            get { return _failedReconnectAttempts; }
            set { _failedReconnectAttempts = value; }
        }

        internal bool HasPushSharedKey(string sharedKey)
        {
            return HasPushSharedKeyCore(sharedKey);
        }
    }
}

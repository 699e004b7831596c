/*
 * Specialises the generic data session for V3 types. It exposes the current server group as a
 * QuoteServer, or null otherwise, and forwards shared push-key checks to the base.
 */
using App.QuoteAdapters;
using GalvaRia.QuoteCore;
using GalvaRia.QuoteCore.Protocols;

namespace GalvaRia.QuoteCenter.Protocols
{
    public sealed class DataSessionV3 : DataSession<DataRequestV3, DataResponseV3, DataSubscriptionV3, DataPushJob>
    {
        internal QuoteServer CurrentDataServerGroup
        {
            get { return CurrentServerGroup as QuoteServer; }
        }

        internal bool HasPushSharedKey(string sharedKey)
        {
            return HasPushSharedKeyCore(sharedKey);
        }
    }
}

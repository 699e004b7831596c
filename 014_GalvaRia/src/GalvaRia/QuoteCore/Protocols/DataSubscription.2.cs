/*
 * Base for a push subscription. Subclasses build the binary pack and the push key, and the session
 * links each subscription to its push job. RequestId reads the "id" parameter and returns an empty
 * string when the dictionary or the key is missing.
 */
using System.Collections.Generic;

namespace GalvaRia.QuoteCore.Protocols
{
    public abstract class DataSubscription
    {
        public abstract BinaryPack ToBinaryPack();

        public virtual string SubscriptionString { get; set; }
        public virtual DataPushKey PushKey { get; }
        public virtual ProtocolPushJob PushJob { get; set; }

        public virtual IDictionary<string, string> ParameterDictionary { get; protected set; }
        public virtual bool UsesActionMerge => false;

        public virtual bool IsSharedPushSubscription => false;

        public virtual string RequestId => ParameterDictionary is not null
            && ParameterDictionary.TryGetValue("id", out var requestId)
                ? requestId
                : string.Empty;
    }
}

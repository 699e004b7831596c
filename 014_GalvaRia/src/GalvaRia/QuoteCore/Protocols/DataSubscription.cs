/*
 * Base for a data subscription: it carries a subscription string, a push key, a push job and a
 * parameter dictionary, and each concrete subclass must serialize itself through ToBinaryPack.
 */
using System.Collections.Generic;
using App.Strings;

namespace GalvaRia.QuoteCore.Protocols
{
    public abstract class DataSubscription
    {
        private readonly DataPushKey m_PushKey;

        private string m_strSubscriptionString;

        public virtual string SubscriptionString
        {
            get => m_strSubscriptionString;
            set => m_strSubscriptionString = value;
        }

        public virtual DataPushKey PushKey => m_PushKey;

        public virtual ProtocolPushJob PushJob { get; set; }

        public virtual IDictionary<string, string> ParameterDictionary { get; protected set; }

        public virtual bool UsesActionMerge => false;

        public virtual bool IsSharedPushSubscription => false;

        /// <summary>
        /// Looks the request id up under a decoded key and gives an empty string when the
        /// dictionary is null or lacks that key.
        /// </summary>
        public virtual string RequestId
            => ParameterDictionary != null &&
               ParameterDictionary.TryGetValue(StringDecoder.GetString40(), out var requestId)
                   ? requestId
                   : string.Empty;

        public abstract BinaryPack ToBinaryPack();
    }
}

/*
 * A V2 subscription whose parameters round-trip through ProtocolV2Rules for both the string and
 * binary forms. The request type, push key and shared-push flag are all derived from the "id"
 * parameter.
 */
using System;
using GalvaRia.QuoteCore;
using GalvaRia.QuoteCore.Protocols;

namespace GalvaRia.QuoteCenter.Protocols
{
    public class DataSubscriptionV2 : DataSubscription
    {
        public override string SubscriptionString
        {
            get { return ProtocolV2Rules.ParameterDictionaryToString(ParameterDictionary); }
            set { ParameterDictionary = ProtocolV2Rules.StringToParameterDictionary(value); }
        }

        public override DataPushKey PushKey
        {
            get { return RequestType.GeneratePushKey(ParameterDictionary); }
        }

        /// <summary>
        /// Parsed from the "id" parameter on every access, so each call creates a new RequestTypeV2
        /// and fails when the value cannot be converted to uint.
        /// </summary>
        public RequestTypeV2 RequestType
        {
            get
            {
                uint typeId = Convert.ToUInt32(ParameterDictionary["id"]);
                return new RequestTypeV2(typeId);
            }
        }

        public override bool UsesActionMerge
        {
            get { return true; }
        }

        public override bool IsSharedPushSubscription
        {
            get { return RequestType.Info.IsSharedPush; }
        }

        public override BinaryPack ToBinaryPack()
        {
            return ProtocolV2Rules.ParameterDictionaryToBinaryPack(ParameterDictionary);
        }
    }
}

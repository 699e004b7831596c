/*
 * Version 2 request whose text, instance ID and binary form all read and write the shared
 * Parameters dictionary through ProtocolV2Rules; setting RequestString clears and refills that
 * dictionary.
 */
using System;


namespace GalvaRia.QuoteCore.Protocols
{
    public class DataRequestV2:DataRequest
    {
        public override string RequestString
        {
            get
            {
                // Reading this stores a new "instance" entry when none exists.
                return ProtocolV2Rules.ParameterDictionaryToString(Parameters);
            }
            set
            {
                ProtocolV2Rules.FillParameterDictionary(value, Parameters);
            }
        }

        public RequestTypeV2 RequestType
        {
            get
            {
                // Throws if "id" is missing or not numeric.
                return new RequestTypeV2(Convert.ToUInt32(Parameters["id"]));
            }
        }

        public override int InstanceID
        {
            get
            {
                return Convert.ToInt32(Parameters["instance"]);
            }
            set
            {
                Parameters["instance"] = value.ToString();
            }
        }

        public override BinaryPack ToBinaryPack()
        {
            return ProtocolV2Rules.ParameterDictionaryToBinaryPack(Parameters);
        }
    }
}

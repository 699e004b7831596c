/*
 * Version 3 request whose text is newline-separated key=value pairs kept in Parameters, with
 * "instid" as its instance ID. ToBinaryPack appends the JSON text as a length-prefixed block when
 * one is set.
 */
using System;


namespace GalvaRia.QuoteCore.Protocols
{
    public class DataRequestV3 : DataRequest
    {
        public DataRequestV3()
        {
        }

        /// <summary>
        /// Parses param_string into Parameters, which already exists because property initializers
        /// run before this body.
        /// </summary>
        internal DataRequestV3(string param_string)
        {
            this.RequestString = param_string;
        }

        public override string RequestString
        {
            get
            {
                return ProtocolV3Rules.ParameterDictionaryToString(Parameters);
            }
            set
            {
                ProtocolV3Rules.FillParameterDictionary(value, Parameters);
            }
        }

        /// <summary>
        /// Lenient accessors: method_name falls back to a fixed label and instid falls back to 0
        /// when the key is absent, while Method and InstanceID throw KeyNotFoundException instead.
        /// </summary>
        public string method_name
        {
            get
            {
                string method;
                if (Parameters.TryGetValue("method", out method))
                    return method;
                return "V3 UnknowName";
            }
        }

        public int instid
        {
            get
            {
                string instid;
                if (Parameters.TryGetValue("instid", out instid))
                    return Convert.ToInt32(instid);
                return 0;
            }
        }

        internal string Method
        {
            get { return Parameters["method"]; }
        }

        public override int InstanceID
        {
            get
            {
                return Convert.ToInt32(Parameters["instid"]);
            }
            set
            {
                Parameters["instid"] = value.ToString();
            }
        }

        public override BinaryPack ToBinaryPack()
        {
            // Null or empty JsonString sends only the parameters; otherwise
            // ParameterDictionaryToBinaryPackWidthJsonString adds the JSON block after them.
            if (string.IsNullOrEmpty(this.JsonString))
            {
                return ProtocolV3Rules.ParameterDictionaryToBinaryPack(Parameters);
            }
            else
            {
                return ProtocolV3Rules.ParameterDictionaryToBinaryPackWidthJsonString(Parameters, this.JsonString);
            }
        }
    }
}

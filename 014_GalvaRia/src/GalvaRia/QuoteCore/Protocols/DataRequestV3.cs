/*
 * Keeps the request as newline-separated parameters handled by LineProtocolCodec. When JsonString
 * is set, ToBinaryPack appends it after the lines as a length-prefixed body.
 */
using System;
using System.Linq;
using App.Core;
using App.Strings;

namespace GalvaRia.QuoteCore.Protocols
{
    //
    // Request from client.
    //
    public class DataRequestV3 : DataRequest
    {
        public override string RequestString
        {
            get => LineProtocolCodec.BuildLines(this.Parameters);
            set => LineProtocolCodec.ParseLinesInto(value, this.Parameters);
        }

        /// <summary>
        /// Falls back to GetString398 when the GetString51 entry is absent; RequiredMethodName
        /// throws in that case instead.
        /// </summary>
        public string method_name
        {
            get
            {
                string methodName;
                if (Parameters.TryGetValue(StringDecoder.GetString51(), out methodName))
                {
                    return methodName;
                }

                return StringDecoder.GetString398();
            }
        }

        /// <summary>
        /// Returns 0 when the GetString207 entry is absent, whereas InstanceID throws. A
        /// non-numeric value throws in both.
        /// </summary>
        public int instid
        {
            get
            {
                string instIdString;
                if (Parameters.TryGetValue(StringDecoder.GetString207(), out instIdString))
                {
                    return Convert.ToInt32(instIdString);
                }

                return 0;
            }
        }

        internal string RequiredMethodName => this.Parameters[StringDecoder.GetString51()];


        public override int InstanceID
        {
            get => Convert.ToInt32(this.Parameters[StringDecoder.GetString207()]);
            set => this.Parameters[StringDecoder.GetString207()] = value.ToString();
        }

        public DataRequestV3()
        {
        }

        /// <summary>
        /// Parses message through the RequestString setter, which clears Parameters first.
        /// </summary>
        internal DataRequestV3(string message)
        {
            this.RequestString = message;
        }

        public override BinaryPack ToBinaryPack()
        {
            if(string.IsNullOrEmpty(this.JsonString))
                return LineProtocolCodec.EncodeBinary(this.Parameters);
            return LineProtocolCodec.EncodeBinaryWithBody(this.Parameters, this.JsonString);
        }
    }
}

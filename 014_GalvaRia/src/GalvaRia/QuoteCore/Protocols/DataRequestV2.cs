/*
 * Keeps the request as query parameters: RequestString builds or parses query text through
 * QueryStringCodec, and ToBinaryPack encodes the same dictionary.
 */
using System;
using App.Core;
using App.Strings;

namespace GalvaRia.QuoteCore.Protocols
{
    public class DataRequestV2 : DataRequest
    {
        public override string RequestString
        {
            get => QueryStringCodec.BuildQuery(this.Parameters);
            set => QueryStringCodec.ParseQueryInto(value, this.Parameters);
        }

        /// <summary>
        /// Throws when the GetString40 entry is missing or is not a valid unsigned number.
        /// </summary>
        public RequestTypeV2 RequestType =>
            new RequestTypeV2(Convert.ToUInt32(this.Parameters[StringDecoder.GetString40()]));

        public override int InstanceID
        {
            // Stored as text under GetString302, the key that BuildQuery fills when it is absent.
            get => Convert.ToInt32(this.Parameters[StringDecoder.GetString302()]);
            set => this.Parameters[StringDecoder.GetString302()] = value.ToString();
        }

        public override QuoteCore.BinaryPack ToBinaryPack()
        {
            return QueryStringCodec.EncodeBinary(this.Parameters);
        }
    }
}

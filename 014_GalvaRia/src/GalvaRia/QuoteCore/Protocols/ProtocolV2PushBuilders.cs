/*
 * Builds V2 protocol requests that carry an encoded binary payload. Each public method picks a
 * numeric request type and Base64-encodes the payload; C8Cbas sends it uncompressed, and the other
 * methods Snappy-compress it first. The text is then wrapped as REQTYPE==type&02&e0==base64 and
 * passed to ProtocolRequest.CreateV2.
 */
using System.Buffers;
using System.Collections.Frozen;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Net.Sockets;
using App.Interop;
using GalvaRia.QuoteCore.Metadata;
using GalvaRia.QuoteCore.Snappy;

namespace GalvaRia.QuoteCore.Protocols
{
    /// <summary>
    /// 协议主动请求构造工具，仅处理 SDK 可直接发送的业务请求。
    /// </summary>
    public static class ProtocolV2PushBuilders
    {
        /// <summary>
        /// Cbas
        /// </summary>
        public static ProtocolRequest Cbas(byte[] payload)
        {
            return ProtocolRequest.CreateV2(BuildRequestText(1507, EncodePayload(payload, compress: true)));
        }

        /// <summary>
        /// C13 设备标识上报。
        /// </summary>
        public static ProtocolRequest CbasC13(byte[] payload)
        {
            return ProtocolRequest.CreateV2(BuildRequestText(1509, EncodePayload(payload, compress: true)));
        }
        
        /// <summary>
        /// PC 评估易知版主动硬件采集请求。
        /// </summary>
        public static ProtocolRequest HardwareCbas(byte[] payload)
        {
            return ProtocolRequest.CreateV2(BuildRequestText(1508, EncodePayload(payload, compress: true)));
        }

        /// <summary>
        /// 用户操作轨迹（明文 Base64）
        /// </summary>
        public static ProtocolRequest C8Cbas(byte[] payload)
        {
            return ProtocolRequest.CreateV2(BuildRequestText(1504, EncodePayload(payload, compress: false)));
        }

        private static string EncodePayload(byte[] payload, bool compress)
        {
            // Compression is applied before Base64, so the receiver must Base64-decode and then
            // decompress.
            return Convert.ToBase64String(compress ? Snappy.Snappy.Compress(payload) : payload);
        }

        private static string BuildRequestText(int requestType, string body)
        {
            // Example: type 1504 with body "QUJD" gives "REQTYPE==1504&02&e0==QUJD". The "02"
            // segment is bare, with no "==".
            return StringJoiner.JoinParts(StringJoiner.JoinPair("REQTYPE", requestType.ToString()), "02", StringJoiner.JoinPair("e0", body));
        }
    }
}

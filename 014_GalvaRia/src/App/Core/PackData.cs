using System.Buffers.Binary;
using App.Interop;
using App.Strings;
using GalvaRia.QuoteCore;

namespace App.Core
{
    /// <summary>
    /// A pack received from the quote server, read in place. Every body starts with a 2-byte
    /// little-endian pack kind: <see cref="ToggleKind.Off"/> is the logon reply (GBK text of
    /// NUL-separated "key=value" entries) and <see cref="ToggleKind.On"/> carries data, laid out
    /// as <see cref="BinaryResponse"/> (V2) or <see cref="ResponseData"/> (V3) describe.
    /// </summary>
    internal class PackData
    {
        protected const int KindSize = 2;

        internal PackData(BinaryPack pack)
        {
            SerializedPack = pack;
            PayloadPack = pack;
            BodyStart = pack.BodyStartIndex;
            // The header's length may claim more than arrived, so reads stop at the array's end.
            BodyEnd = Math.Min(pack.FullBytes.Length, pack.BodyStartIndex + pack.BodyLength);
            // A body too short for the kind gets a value outside ToggleKind, which callers reject.
            Kind = BodyEnd - BodyStart >= KindSize
                ? (ToggleKind)BinaryPrimitives.ReadUInt16LittleEndian(pack.FullBytes.AsSpan(BodyStart))
                : (ToggleKind)(-1);
        }

        internal ToggleKind Kind { get; }

        /// <summary>
        /// The pack as received, header included.
        /// </summary>
        internal BinaryPack SerializedPack { get; }

        /// <summary>
        /// The pack whose bytes the payload offsets index; the received pack itself.
        /// </summary>
        internal BinaryPack PayloadPack { get; }

        /// <summary>
        /// <see cref="SerializedPack"/> under the name the V3 response reads.
        /// </summary>
        internal BinaryPack Jt => SerializedPack;

        /// <summary>
        /// <see cref="PayloadPack"/> under the name the V3 response reads.
        /// </summary>
        internal BinaryPack JS => PayloadPack;

        protected int BodyStart { get; }

        protected int BodyEnd { get; }

        /// <summary>
        /// Splits an uncompressed payload into its length-prefixed segments: each one is a 4-byte
        /// little-endian length followed by that many bytes. The offsets point at the length
        /// prefixes. Splitting stops at the first segment that does not fit.
        /// </summary>
        protected static List<int> SplitSegments(byte[] bytes, int start, int length)
        {
            var offsets = new List<int>();
            int end = start + length;
            int position = start;
            while (end - position >= 4)
            {
                int segmentLength = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(position));
                if (segmentLength < 0 || segmentLength > end - position - 4)
                {
                    break;
                }

                offsets.Add(position);
                position += 4 + segmentLength;
            }

            return offsets;
        }
    }

    /// <summary>
    /// V2 data pack. After the pack kind the body holds the 17-byte response info
    /// (<see cref="PackedOrderRecord"/>: info length, instance id, business response type, format
    /// flag, total records length, record count), then the payload of total-records-length bytes.
    /// The format flag's low byte is the data format (<see cref="LinkState"/>: Open = hx file,
    /// Busy = GBK string, Shut = binary) and bits 8 and 9 the compression
    /// (<see cref="SessionFlag"/>: Active = Snappy, Paused = zlib). A compressed payload starts
    /// with a 4-byte length, then the compressed stream; an uncompressed one is a run of
    /// length-prefixed records.
    /// </summary>
    internal sealed class BinaryResponse : PackData
    {
        internal unsafe BinaryResponse(BinaryPack pack) : base(pack)
        {
            int infoStart = BodyStart + KindSize;
            // A pack too short for the info keeps a zero header, which reads as bad.
            if (BodyEnd - infoStart < sizeof(PackedOrderRecord))
            {
                return;
            }

            MessageHeader = ByteArrayHelpers.ReadStruct<PackedOrderRecord>(pack.FullBytes, infoStart);
            InstanceID = MessageHeader.Price;
            DataFormat = (LinkState)(MessageHeader.Flags & 0x00FF);
            Compress = (SessionFlag)(MessageHeader.Flags & 0xFF00);
            PayloadOffset = infoStart + sizeof(PackedOrderRecord);
            PayloadLength = Math.Clamp(MessageHeader.Timestamp, 0, BodyEnd - PayloadOffset);
            // Records are located only in an uncompressed payload.
            if (Compress == SessionFlag.NoFlag)
            {
                RecordOffsets = SplitSegments(pack.FullBytes, PayloadOffset, PayloadLength);
            }
        }

        internal PackedOrderRecord MessageHeader { get; }

        internal int InstanceID { get; }

        internal LinkState DataFormat { get; }

        internal SessionFlag Compress { get; }

        internal int PayloadOffset { get; }

        internal int PayloadLength { get; }

        /// <summary>
        /// Offsets of the records' length prefixes in <see cref="PackData.PayloadPack"/>.
        /// </summary>
        internal IReadOnlyList<int> RecordOffsets { get; } = Array.Empty<int>();
    }

    /// <summary>
    /// V3 data pack. After the pack kind the body holds the response headers as GBK "key=value"
    /// lines separated by '\n' and ended by a NUL byte; then a 2-byte format flag whose low byte
    /// is the body format (<see cref="QuoteFieldKind"/>: Unknown = hq file, Low = string, Bid =
    /// JSON) and whose bits 8 and 9 are the compression (<see cref="ReportFlag"/>: Flagged =
    /// Snappy, Extended = zlib); then a 4-byte body length and the body. An uncompressed body is a
    /// run of length-prefixed segments. A Snappy body starts with a 4-byte length, then the
    /// stream; a zlib body with two 4-byte lengths, the first counting the second plus the stream.
    /// The member names are the ones the V3 response reads.
    /// </summary>
    internal sealed class ResponseData : PackData
    {
        internal ResponseData(BinaryPack pack) : base(pack)
        {
            byte[] bytes = pack.FullBytes;
            int headerStart = BodyStart + KindSize;
            int terminator = headerStart < BodyEnd ? Array.IndexOf(bytes, (byte)0, headerStart, BodyEnd - headerStart) : -1;
            // Without a terminated header, or without room for flag and length, jM stays 0 (bad).
            if (terminator < 0 || BodyEnd - terminator - 1 < 6)
            {
                return;
            }

            jM = terminator - headerStart;
            LineProtocolCodec.ParseLinesInto(TextEncodings.Encoding.GetString(bytes, headerStart, jM), jN);
            jn = jN.TryGetValue(StringDecoder.GetString51(), out var method) ? method : string.Empty;
            jL = jN.TryGetValue(StringDecoder.GetString207(), out var instanceId) && int.TryParse(instanceId, out var id) ? id : 0;

            ushort flag = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(terminator + 1));
            jO = (QuoteFieldKind)(flag & 0x00FF);
            jm = (ReportFlag)(flag & 0xFF00);
            jo = terminator + 7;
            jP = Math.Clamp(BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(terminator + 3)), 0, BodyEnd - jo);
            if (jm == ReportFlag.NoFlag)
            {
                jp = SplitSegments(bytes, jo, jP);
            }
        }

        /// <summary>
        /// Response headers.
        /// </summary>
        internal Dictionary<string, string> jN { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// The method header: the command this pack answers or pushes.
        /// </summary>
        internal string jn { get; } = string.Empty;

        /// <summary>
        /// The instance id header, or 0 when absent.
        /// </summary>
        internal int jL { get; }

        /// <summary>
        /// Length of the header text; 0 for a pack that could not be read.
        /// </summary>
        internal int jM { get; }

        /// <summary>
        /// Body format.
        /// </summary>
        internal QuoteFieldKind jO { get; }

        /// <summary>
        /// Body compression.
        /// </summary>
        internal ReportFlag jm { get; }

        /// <summary>
        /// Offset of the body in <see cref="PackData.JS"/>.
        /// </summary>
        internal int jo { get; }

        /// <summary>
        /// Length of the body.
        /// </summary>
        internal int jP { get; }

        /// <summary>
        /// Offsets of the body segments' length prefixes; empty for a compressed body.
        /// </summary>
        internal List<int> jp { get; } = [];
    }
}

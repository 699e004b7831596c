/*
 * Wraps a received version-3 pack, built either from PackReceivedEventArgs or from FromBinaryPack,
 * and reads its payload. The response info is a string dictionary. Its "method" entry is looked up
 * in the request type catalog to decide whether the pack is a subscription push. DecompressedBytes
 * inflates a zlib data segment after an 8-byte header or a Snappy one after a 4-byte header and
 * caches the result. Any other method leaves it null, which AsString takes as a sign to decode the
 * raw segment. HqFile payloads are decoded once per segment offset.
 */
using GalvaRia.QuoteCore.Metadata;
using GalvaRia.QuoteCore.Serialization;
using GalvaRia.QuoteCore.Snappy;
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace GalvaRia.QuoteCore.Protocols
{
    /// <summary>
    /// 通过此类进一步解析报文
    /// </summary>
    public abstract class ProtocolDataResponseV3 : DataResponse
    {
        /// <summary>
        /// Cache behind DecompressedBytes. FromBinaryPack clears it whenever the layout is
        /// replaced.
        /// </summary>
        private byte[] _decompressedBytes;
        internal BinaryPackLayoutV3 PackLayout { get; private set; }

        /// <summary>
        /// 空包为-1
        /// </summary>
        private int _instanceID = -1;

        /// <summary>
        /// 空包为-1
        /// </summary>
        public override int InstanceID
        {
            get => PackLayout != null ? PackLayout.InstanceID : _instanceID;
            set => _instanceID = value;
        }

        /// <summary>
        /// True only when a "method" entry exists, the catalog knows it, and the catalog marks it
        /// as a subscription. Unknown methods count as replies.
        /// </summary>
        public override bool IsPushResponse => PackLayout?.ResponseInfo != null &&
                                               PackLayout.ResponseInfo.TryGetValue("method", out string method) &&
                                               ProtocolRequestTypeCatalog.RequestTypeV3Dictionary.TryGetValue(new RequestTypeV3(method), out RequestTypeV3Info value) &&
                                               value.IsSubscription;

        /// <summary>
        /// A pack with a zero-length response info counts as bad, the same as having no pack at
        /// all.
        /// </summary>
        public override bool IsBad => PackLayout == null || PackLayout.ResponseInfoLength == 0;

        public int Size => PackLayout?._OriginalPack.FullBytes.Length ?? 0;
        
        /// <summary>
        /// Returns null with no pack or with an uncompressed pack. Because null is never cached,
        /// those cases run the check again on each read.
        /// </summary>
        internal unsafe byte[] DecompressedBytes
        {
            get
            {
                if (_decompressedBytes == null)
                {
                    if (PackLayout == null) return null;
                    fixed (byte* b = PackLayout.FullPack.FullBytes)
                    {
                        if (PackLayout.CompressionMethod == CompressMethodV3.Zlib)
                        {
                            // The zlib header is two ints: the uncompressed length, then the
                            // compressed length. The input count is the first int minus 4, capped
                            // at the bytes left after the header. Example: a 100-byte pack with
                            // DataStart 20 leaves 72 bytes. A first int of 50 inflates 46 bytes
                            // from offset 28, and a first int of 200 inflates 72.
                            EnsureDataSegmentInPack(8);
                            int unCompressLen = *(int*)(b + PackLayout.DataStart);
                            int compressLen = *(int*)(b + PackLayout.DataStart + 4);
                            int available = PackLayout.FullPack.FullBytes.Length - (PackLayout.DataStart + 8);
                            int count = Math.Min(unCompressLen - 4, available);
                            // A first length field below 4 makes the count negative, and the
                            // getter throws instead of passing it on.
                            if (count < 0)
                            {
                                throw new InvalidDataException("Compressed length is outside the pack.");
                            }
                            this._decompressedBytes = PackUnzipper.DecompressZipBytes(PackLayout.FullPack.FullBytes, PackLayout.DataStart + 8, count);
                        }
                        else if (PackLayout.CompressionMethod == CompressMethodV3.Snappy)
                        {
                            // Snappy uses a single 4-byte length prefix, and the remaining
                            // DataLength - 4 bytes are decompressed.
                            EnsureDataSegmentInPack(4);
                            int unCompressLen = *(int*)(b + PackLayout.DataStart);
                            this._decompressedBytes = Snappy.Snappy.PublicSnappyDecompressor.Decompress(PackLayout.FullPack.FullBytes, PackLayout.DataStart + 4, PackLayout.DataLength - 4);
                        }
                    }
                }
                return _decompressedBytes;
            }
        }

        /// <summary>
        /// Throws InvalidDataException when the segment starts before the pack, is shorter than
        /// headerLength, or runs past the pack end. The comparison uses subtraction so that
        /// DataStart + DataLength cannot overflow.
        /// </summary>
        private void EnsureDataSegmentInPack(int headerLength)
        {
            byte[] fullBytes = PackLayout.FullPack.FullBytes;
            if (PackLayout.DataStart < 0 || PackLayout.DataLength < headerLength || PackLayout.DataLength > fullBytes.Length - PackLayout.DataStart)
            {
                throw new InvalidDataException("Data segment is outside the pack.");
            }
        }

        internal string Method => PackLayout?.Method ?? string.Empty;

        internal DataFormatV3 Format => PackLayout?.Format ?? default;

        protected string V3Method => Method;
        protected IReadOnlyDictionary<string, string> V3ResponseInfo => ResponseInfo;
        protected bool IsV3HqFile => Format == DataFormatV3.HqFile;
        protected bool IsV3String => Format == DataFormatV3.String;
        protected bool IsV3Json => Format == DataFormatV3.Json;

        /// <summary>
        /// With no pack, each read returns a fresh empty dictionary, so changes made to it are not
        /// kept.
        /// </summary>
        internal Dictionary<string, string> ResponseInfo => PackLayout?.ResponseInfo ?? new Dictionary<string, string>();
        internal IReadOnlyList<int> DataSegOffsets => PackLayout?.DataSegOffsets ?? Array.Empty<int>();
        internal byte[] FullBytes => PackLayout?.FullPack.FullBytes ?? Array.Empty<byte>();
        internal int DataStart => PackLayout?.DataStart ?? 0;
        internal int DataLength => PackLayout?.DataLength ?? 0;

        public ProtocolDataResponseV3() { }
        protected ProtocolDataResponseV3(PackReceivedEventArgs packReceivedEventArgs)
        {
            this.PackLayout = new BinaryPackLayoutV3(packReceivedEventArgs.ReceivedPack);
        }
        public override BinaryPack ExportBinaryPack()
        {
            return this.PackLayout._OriginalPack;
        }

        /// <summary>
        /// Replaces the layout and drops the cached payload, so the next read decompresses the new
        /// pack.
        /// </summary>
        public override void FromBinaryPack(BinaryPack binaryPack)
        {
            this.PackLayout = new(binaryPack);
            this._decompressedBytes = null;
        }

        /// <summary>
        /// 以字符串形式读取解析之后的Response
        /// 
        /// 对于特殊包（如：心跳包）需要进一步解析
        /// </summary>
        public string AsString()
        {
            // Compressed payloads are decoded from the inflated bytes as a whole. Otherwise the
            // raw segment is decoded from DataStart for DataLength bytes, with no prefix skipped.
            if (IsBad)
            {
                return "空包，AsString失败";
            }
            else if (DecompressedBytes != null)
            {
                return ProtocolEncodingHelper.GbkEncoding.GetString(DecompressedBytes);
            }
            else
            {
                return ProtocolEncodingHelper.GbkEncoding.GetString(PackLayout.FullPack.FullBytes, PackLayout.DataStart, PackLayout.DataLength);
            }
        }

        /// <summary>
        /// Reads from the first segment offset, skips a 4-byte prefix and decodes everything up to
        /// the pack end as UTF-8, without regard to DataLength. Example: a 100-byte pack whose
        /// first offset is 10 decodes 86 bytes starting at 14. It returns null when there is no
        /// pack or no segment.
        /// </summary>
        public string AsBodyString()
        {
            if (PackLayout == null || PackLayout.DataSegOffsets == null) return null;

            int? startOffset = PackLayout.DataSegOffsets.FirstOrDefault();
            // FirstOrDefault yields 0 on an empty list, so this check must run before startOffset
            // is used.
            if (PackLayout.DataSegOffsets.Count == 0)
            {
                return null;
            }

            return System.Text.Encoding.UTF8.GetString(PackLayout.FullPack.FullBytes, startOffset.Value + 4, PackLayout.FullPack.FullBytes.Length-4 - startOffset.Value);
        }

        /// <summary>
        /// Produces one decoded file per segment offset, in order. Any format other than HqFile
        /// yields an empty list.
        /// </summary>
        protected IReadOnlyList<QuoteDecodedFile> DecodeHqFiles(QuoteDecodeOptions options)
        {
            if (PackLayout == null || Format != DataFormatV3.HqFile)
            {
                return Array.Empty<QuoteDecodedFile>();
            }

            var result = new List<QuoteDecodedFile>();
            foreach (int segOffset in DataSegOffsets)
            {
                result.Add(ProtocolHqDecodedFileReader.Decode(FullBytes, segOffset, options));
            }

            return result;
        }

    }
}

/*
 * Wraps a received version-2 binary pack and reads its payload. FromBinaryPack parses the pack
 * into a BinaryPackLayoutV2 and clears the decompression cache. Null-safe properties then expose
 * the header fields. DecompressedBytes inflates a zlib or Snappy data segment once and keeps the
 * result. The readers turn the payload into text, stock order records, Hx files or a first full
 * code by walking DataSegmentOffsets over FullBytes. IsPushResponse, derived from the instance ID,
 * is passed into the value conversions, so push and reply packs decode differently.
 */
using GalvaRia.QuoteCore.Serialization;
using GalvaRia.QuoteCore.Snappy;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Xml.Serialization;

namespace GalvaRia.QuoteCore.Protocols
{
    public abstract partial class ProtocolDataResponseV2 : DataResponse
    {
        /// <summary>
        /// Cache behind DecompressedBytes; null means not yet computed. FromBinaryPack resets it so
        /// a new pack never returns the previous payload.
        /// </summary>
        private byte[] _decompressedBytes;
        internal BinaryPackLayoutV2 PackLayout { get; private set; }
        public bool IsString => PackLayout?.DataFormat == DataFormatV2.GbkString;
        public bool IsHxFile => PackLayout?.DataFormat == DataFormatV2.HxFile;
        public bool IsBinary => PackLayout?.DataFormat == DataFormatV2.Binary;
        public bool IsCompress => PackLayout?.CompressionMethod != CompressMethodV2.None;
        /// <summary>
        /// Measured on the pack as originally received (_OriginalPack), while FullBytes reads
        /// FullPack.
        /// </summary>
        public int Size => PackLayout?._OriginalPack.FullBytes.Length ?? 0;
        /// <summary>
        /// These accessors fall back to default, zero or empty values while no pack is loaded, so
        /// they can be read before FromBinaryPack without a null check.
        /// </summary>
        internal DataFormatV2 DataFormat => PackLayout?.DataFormat ?? default;
        internal ResponseInfoV2 ResponseInfo => PackLayout?.ResponseInfo ?? default;
        internal IReadOnlyList<int> DataSegmentOffsets => PackLayout?.DataSegmentOffsets ?? Array.Empty<int>();
        internal byte[] FullBytes => PackLayout?.FullPack.FullBytes ?? Array.Empty<byte>();
        internal int DataStart => PackLayout?.DataStart ?? 0;
        internal int DataLength => PackLayout?.DataLength ?? 0;
        internal CompressMethodV2 CompressionMethod => PackLayout?.CompressionMethod ?? CompressMethodV2.None;
        protected uint V2BizRspType => ResponseInfo.BizRspType;
        protected int V2RecordCount => ResponseInfo.RecordCount;
        protected int V2TotalRecordsLength => ResponseInfo.TotalRecordsLength;
        protected string V2DataFormatName => PackLayout?.DataFormat.ToString() ?? string.Empty;
        /// <summary>
        /// Computed on first read and cached. A compressed segment starts with a 4-byte length
        /// field, and decompression covers the rest: DataStart 40 and DataLength 100 inflate bytes
        /// 44 to 139, which is 96 bytes. With no pack it returns an empty array. An uncompressed
        /// pack throws NotImplementedException, so callers only come here when CompressionMethod is
        /// Zlib or Snappy.
        /// </summary>
        internal unsafe byte[] DecompressedBytes
        {
            get
            {
                if (_decompressedBytes == null)
                {
                    if (PackLayout == null) return Array.Empty<byte>();
                    // Pins the pack array so the 4-byte prefix can be read through a raw pointer.
                    fixed (byte* b = PackLayout.FullPack.FullBytes)
                    {
                        if (PackLayout.CompressionMethod == CompressMethodV2.Zlib)
                        {
                            // Bounds check before the pointer read. Without it a bad DataStart or
                            // DataLength would read past the array.
                            EnsureDataSegmentInPackV2(4);
                            int originalLen = *(int*)(b + PackLayout.DataStart);
                            this._decompressedBytes = PackUnzipper.DecompressZipBytes(PackLayout.FullPack.FullBytes, PackLayout.DataStart + 4, PackLayout.DataLength - 4);
                        }
                        else if (PackLayout.CompressionMethod == CompressMethodV2.Snappy)
                        {
                            EnsureDataSegmentInPackV2(4);
                            int uncompressLen = *(int*)(b + PackLayout.DataStart);
                            this._decompressedBytes = Snappy.Snappy.PublicSnappyDecompressor.Decompress(PackLayout.FullPack.FullBytes, PackLayout.DataStart + 4, PackLayout.DataLength - 4);
                        }
                        else
                        {
                            throw new NotImplementedException("Unknown compress method.");
                        }
                    }
                }
                return _decompressedBytes;
            }
        }

        /// <summary>
        /// Throws InvalidDataException when DataStart is negative, when the segment is shorter than
        /// headerLength, or when it runs past the pack end. Example: a 120-byte pack with DataStart
        /// 40 allows DataLength up to 80. Comparing against fullBytes.Length - DataStart avoids the
        /// int overflow that DataStart + DataLength could cause.
        /// </summary>
        private void EnsureDataSegmentInPackV2(int headerLength)
        {
            byte[] fullBytes = PackLayout.FullPack.FullBytes;
            if (PackLayout.DataStart < 0 || PackLayout.DataLength < headerLength || PackLayout.DataLength > fullBytes.Length - PackLayout.DataStart)
            {
                throw new InvalidDataException("Data segment is outside the pack.");
            }
        }

        /// <summary>
        /// Value set through the setter. It is returned only while no pack is loaded; after that
        /// the pack's own InstanceID takes over.
        /// </summary>
        private int _instanceID = -1;

        public override int InstanceID
        {
            get => PackLayout != null ? PackLayout.InstanceID : _instanceID;
            set => _instanceID = value;
        }

        /// <summary>
        /// An instance ID of 0 marks a server push. The flag also selects the number conversion in
        /// DecodeStockOrders and TryReadFirstHxFullCode.
        /// </summary>
        public override bool IsPushResponse => InstanceID == 0;

        /// <summary>
        /// A pack whose total records length is zero counts as bad, the same as having no pack at
        /// all.
        /// </summary>
        public override bool IsBad => (PackLayout == null) || PackLayout.ResponseInfo.TotalRecordsLength == 0;
        /// <summary>
        /// Needs a loaded pack, because PackLayout is dereferenced without a null check.
        /// </summary>
        public override BinaryPack ExportBinaryPack()
        {
            return this.PackLayout._OriginalPack;
        }

        public override void FromBinaryPack(BinaryPack binaryPack)
        {
            this.PackLayout = new BinaryPackLayoutV2(binaryPack);
            this._decompressedBytes = null;
        }
        /// <summary>
        /// With no compression, it decodes the data segment as GBK after its 4-byte prefix. With
        /// compression, the first 4 bytes of the inflated data are a length in machine byte order,
        /// and that many bytes follow. Example: prefix 4 followed by "abcd" yields "abcd". A bad
        /// pack yields a fixed Chinese message instead of throwing.
        /// </summary>
        public unsafe string AsString()
        {
            if (IsBad)
                return "空包，AsString失败";
            if (PackLayout.CompressionMethod == CompressMethodV2.None)
            {
                if (PackLayout.DataLength == 0)
                    return string.Empty;
                else
                    return ProtocolEncodingHelper.GbkEncoding.GetString(PackLayout.FullPack.FullBytes, PackLayout.DataStart + 4, PackLayout.DataLength - 4);
            }
            byte[] decompressed = DecompressedBytes;
            // Fewer than 4 bytes cannot hold the length prefix, so the text is treated as empty.
            if (decompressed.Length < 4)
            {
                return string.Empty;
            }
            fixed (byte* pDecomBytes = decompressed)
            {
                int len = *(int*)pDecomBytes;
                if (len > 0)
                {
                    // Subclasses choose UTF-8 by overriding ShouldReadStringAsUtf8; otherwise the
                    // text is read as GBK.
                    return ShouldReadStringAsUtf8()
                        ? System.Text.Encoding.UTF8.GetString(DecompressedBytes, 4, len)
                        : ProtocolEncodingHelper.GbkEncoding.GetString(DecompressedBytes, 4, len);
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public override string AsProtocolString()
        {
            return AsString();
        }

        protected virtual bool ShouldReadStringAsUtf8()
        {
            return false;
        }

        protected byte[] GetDecompressedBytes()
        {
            return DecompressedBytes;
        }

        /// <summary>
        /// Tries the segments in offset order and stops at the first HdFile that yields a market
        /// and code. It returns false when there is no pack or no segment matches.
        /// </summary>
        protected bool TryReadFirstStockOrderSecurity(out byte market, out string code)
        {
            market = 0;
            code = string.Empty;
            if (PackLayout == null)
            {
                return false;
            }

            foreach (int segOffset in DataSegmentOffsets)
            {
                var segment = new HdFile(FullBytes, segOffset);
                if (segment.TryReadFirstStockOrderSecurity(out market, out code))
                {
                    return true;
                }
            }

            return false;
        }

        protected List<QuoteDecodedStockOrder> DecodeStockOrders()
        {
            bool isPush = IsPushResponse;
            var result = new List<QuoteDecodedStockOrder>();
            foreach (var item in DecodeStockOrderDataList())
            {
                result.Add(new QuoteDecodedStockOrder(
                    item.info.m_lTime,
                    item.info.m_hxPrice.ToDouble(isPush),
                    item.info.m_hxCount.ToDouble(isPush),
                    item.info.m_nRecord,
                    item.info.m_nTotal,
                    item.info.m_nOrderLength,
                    item.Market,
                    item.code,
                    item.volumes));
            }

            return result;
        }

        /// <summary>
        /// Segments that HdFile reports as bad are skipped, and the records of the others keep
        /// segment order.
        /// </summary>
        private List<StockOrderData> DecodeStockOrderDataList()
        {
            var result = new List<StockOrderData>();
            if (PackLayout == null)
            {
                return result;
            }

            foreach (int segOffset in DataSegmentOffsets)
            {
                var segment = new HdFile(FullBytes, segOffset);
                if (!segment.isBad)
                {
                    result.AddRange(segment.AsStockOrderDataList());
                }
            }

            return result;
        }

        /// <summary>
        /// Produces one decoded file per segment offset, in order. It returns an empty list when
        /// the format is not HxFile.
        /// </summary>
        protected IReadOnlyList<QuoteDecodedFile> DecodeHxFiles(QuoteDecodeOptions options)
        {
            if (!IsHxFile || PackLayout == null)
            {
                return Array.Empty<QuoteDecodedFile>();
            }

            var result = new List<QuoteDecodedFile>();
            foreach (int segOffset in DataSegmentOffsets)
            {
                result.Add(ProtocolHxDecodedFileReader.Decode(FullBytes, segOffset, options));
            }

            return result;
        }

        /// <summary>
        /// Returns null when no Hx file was decoded.
        /// </summary>
        protected QuoteDecodedFile DecodeFirstHxFile(QuoteDecodeOptions options)
        {
            IReadOnlyList<QuoteDecodedFile> files = DecodeHxFiles(options);
            return files.Count == 0 ? null : files[0];
        }

        /// <summary>
        /// The conversion is V100 for push packs and V20 otherwise. Segments that are bad, of
        /// unknown version or without records are skipped and not counted. With limitToRecordCount,
        /// V2RecordCount caps how many usable segments are tried. Example: a count of 2 tries at
        /// most two segments, and a count of 0 is raised to 1 so that one segment is still tried. A
        /// negative count returns false at the first usable segment.
        /// </summary>
        protected bool TryReadFirstHxFullCode(bool limitToRecordCount, out string fullCode)
        {
            fullCode = string.Empty;
            if (!IsHxFile || PackLayout == null)
            {
                return false;
            }

            HxLongConversion version = IsPushResponse ? HxLongConversion.V100 : HxLongConversion.V20;
            int remainingRecordCount = limitToRecordCount ? V2RecordCount : int.MaxValue;
            foreach (int segOffset in DataSegmentOffsets)
            {
                var segment = new ProtocolHxFileReader(FullBytes, segOffset);
                if (segment.IsBad || segment.Version == HxVersion.UnKnow || segment.Head.RecordCount <= 0)
                {
                    continue;
                }

                if (limitToRecordCount && remainingRecordCount == 0)
                {
                    remainingRecordCount = 1;
                }

                if (limitToRecordCount && remainingRecordCount < 0)
                {
                    return false;
                }

                if (TryReadHxRecordFullCode(segment, version, out fullCode))
                {
                    return true;
                }

                if (limitToRecordCount && --remainingRecordCount <= 0)
                {
                    break;
                }
            }

            return false;
        }
    }
}

/*
 * Wraps a received binary response and exposes its header, payload and content in several forms.
 * FromBinaryPack builds the BinaryResponse and clears cached state. After that, accessors read the
 * header through ResponseBody, and the payload through PayloadBytes with PayloadOffset,
 * PayloadLength and RecordOffsets. DecompressedPayload unpacks the payload once for AsString and
 * GetDecompressedBytes, while DecodeHxFiles turns records into decoded tables cached in one of two
 * slots for TryReadFirstHxFullCode, the push-route code and derived types.
 */
using System;
using System.Collections.Generic;
using App.Core;
using App.Interop;
using App.Strings;

namespace GalvaRia.QuoteCore.Protocols
{
    public abstract partial class ProtocolDataResponseV2 : DataResponse
    {
        /// <summary>
        /// Beyond what the base resets, only the two decoded-file caches are cleared; the body and
        /// the decompressed bytes remain until FromBinaryPack replaces them.
        /// </summary>
        public override void Reset()
        {
            base.Reset();

            m_CachedFiles = m_CachedVFiles = null;
        }

        #region V2 semantic accessors

        internal BinaryResponse? ResponseBody
        {
            get => m_Message;
            private set => m_Message = value;
        }

        public ProtocolFieldSource? CandleFieldSource =>
            ProtocolResponseSemantics.GetFieldSource(Request);

        /// <summary>
        /// The payload kind comes from DataFormat: Busy marks text, Open marks decoded tables and
        /// Shut marks binary; all three are false when no body is loaded.
        /// </summary>
        public Boolean IsString => ResponseBody?.DataFormat == LinkState.Busy;

        public Boolean IsHxFile => ResponseBody?.DataFormat == LinkState.Open;

        public Boolean IsBinary => ResponseBody?.DataFormat == LinkState.Shut;

        public Boolean IsCompress => ResponseBody?.Compress != 0;

        public Int32 Size => ResponseBody is {} message ? ((PackData)message).SerializedPack.FullBytes.Length : 0;

        internal LinkState DataFormat => ResponseBody?.DataFormat ?? default;

        internal PackedOrderRecord Header => ResponseBody?.MessageHeader ?? default;

        internal IReadOnlyList<Int32> RecordOffsets => ResponseBody?.RecordOffsets ?? Array.Empty<Int32>();

        /// <summary>
        /// PayloadBytes is the payload pack's whole backing array; the payload lies at
        /// PayloadOffset for PayloadLength bytes, and RecordOffsets are used as positions in this
        /// same array.
        /// </summary>
        internal Byte[] PayloadBytes => ((PackData)ResponseBody)?.PayloadPack.FullBytes ?? Array.Empty<Byte>();

        internal Int32 PayloadOffset => ResponseBody?.PayloadOffset ?? 0;

        internal Int32 PayloadLength => ResponseBody?.PayloadLength ?? 0;

        internal SessionFlag PayloadKind => ResponseBody?.Compress ?? SessionFlag.NoFlag;

        #endregion

        #region V2 meta & data

        /// <summary>
        /// Header fields are read under protocol names here: Quantity as the business response
        /// type, Level as the record count and Timestamp as the total records length.
        /// </summary>
        protected UInt32 V2BizRspType => Header.Quantity;

        protected Int32 V2RecordCount => Header.Level;

        protected Int32 V2TotalRecordsLength => Header.Timestamp;

        protected String V2DataFormatName => ResponseBody?.DataFormat.ToString() ?? String.Empty;

        /// <summary>
        /// Computed once and cached until FromBinaryPack. Both supported modes skip a 4-byte prefix
        /// at PayloadOffset, so a 100-byte payload gives 96 input bytes. Paused copies those bytes
        /// as they are, Active Snappy-decompresses them, and any other flag throws. Without a body
        /// an empty array is returned uncached.
        /// </summary>
        internal unsafe Byte[] DecompressedPayload
        {
            get
            {
                if (m_DecompressedData == null)
                {
                    if (ResponseBody is not { } message)
                    {
                        return Array.Empty<Byte>();
                    }

                    fixed (Byte* bytes = ((PackData)message).PayloadPack.FullBytes)
                    {
                        if (message.Compress == SessionFlag.Paused)
                        {
                            var message_length = BitConverter.ToInt32(((PackData)message).PayloadPack.FullBytes, message.PayloadOffset);

                            m_DecompressedData = BitDecoder.Slice(
                                ((PackData)message).PayloadPack.FullBytes,
                                message.PayloadOffset + 4,
                                message.PayloadLength - 4);
                        }
                        else if (message.Compress == SessionFlag.Active)
                        {
                            var message_length = BitConverter.ToInt32(((PackData)message).PayloadPack.FullBytes, message.PayloadOffset);

                            m_DecompressedData = GalvaRia.QuoteCore.Snappy.Snappy.PublicSnappyDecompressor.Decompress(
                                ((PackData)message).PayloadPack.FullBytes,
                                message.PayloadOffset + 4,
                                message.PayloadLength - 4);
                        }
                        else
                        {
                            throw new NotImplementedException(StringDecoder.GetString385());
                        }
                    }
                }

                return m_DecompressedData;
            }
        }

        /// <summary>
        /// Once a body is loaded its own id wins, and the value from the setter only matters while
        /// no body is loaded; the default is -1.
        /// </summary>
        public override Int32 InstanceID
        {
            get
            {
                if (ResponseBody != null)
                {
                    return ResponseBody.InstanceID;
                }

                return m_nInstanceID;
            }
            set => m_nInstanceID = value;
        }

        public override Boolean IsPushResponse => InstanceID == 0;

        /// <summary>
        /// Timestamp is the same header field as V2TotalRecordsLength, so a response whose total
        /// records length is zero also counts as bad.
        /// </summary>
        public override Boolean IsBad => ResponseBody == null || ResponseBody.MessageHeader.Timestamp == 0;

        #endregion

        #region V2 serialization & content

        public override BinaryPack ExportBinaryPack()
        {
            return ((PackData)ResponseBody).SerializedPack;
        }

        public override void FromBinaryPack(BinaryPack binaryPack)
        {
            // Reset runs first so the base state and both caches are cleared before the new body
            // is attached; the decompressed bytes are dropped here because Reset keeps them.
            Reset();

            ResponseBody       = new BinaryResponse(binaryPack);
            m_DecompressedData = null;
            m_CachedFiles      = m_CachedVFiles = null;
        }

        /// <summary>
        /// Text comes in two layouts. An uncompressed payload holds a 4-byte prefix followed by
        /// text that fills the rest, decoded with the protocol encoding. A compressed payload is
        /// decompressed first and then starts with a native-order Int32 length. For example, 05 00
        /// 00 00 followed by five bytes decodes exactly those five bytes on a little-endian
        /// machine, and a zero or negative length gives an empty string.
        /// </summary>
        public unsafe String AsString()
        {
            if (IsBad)
            {
                return StringDecoder.GetString386();
            }

            if (ResponseBody.Compress == 0)
            {
                if (ResponseBody.PayloadLength == 0)
                {
                    return string.Empty;
                }

                return TextEncodings.Encoding.GetString(((PackData)ResponseBody).PayloadPack.FullBytes, ResponseBody.PayloadOffset + 4, ResponseBody.PayloadLength - 4);
            }

            var payload = DecompressedPayload;

            if (payload.Length < 4)
            {
                return string.Empty;
            }

            fixed (Byte* bytes = payload)
            {
                var string_length = *(Int32*)bytes;

                if (string_length > 0)
                {
                    return ShouldReadStringAsUtf8()
                        ? System.Text.Encoding.UTF8.GetString(payload, 4, string_length)
                        : TextEncodings.Encoding.GetString(payload, 4, string_length);
                }

                return string.Empty;
            }
        }

        public override String AsProtocolString() => AsString();

        /// <summary>
        /// Lets a derived response read compressed text as UTF-8 instead of the protocol encoding.
        /// </summary>
        protected virtual Boolean ShouldReadStringAsUtf8() => false;

        protected Byte[] GetDecompressedBytes() => DecompressedPayload;

        /// <summary>
        /// Scans records in order and returns at the first block whose security can be read;
        /// without a body it returns false with market 0 and an empty code.
        /// </summary>
        protected Boolean TryReadFirstStockOrderSecurity(out Byte market, out String code)
        {
            market = 0;
            code = string.Empty;

            if (ResponseBody == null)
            {
                return false;
            }

            foreach (var dataOffset in RecordOffsets)
            {
                var operation = new StockOrderBlock(PayloadBytes, dataOffset);

                if (operation.TryReadSecurity(out market, out code))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Flattens every detailed stock-order block into decoded orders, passing the push flag to
        /// both the price and the count conversions.
        /// </summary>
        protected List<QuoteDecodedStockOrder> DecodeStockOrders()
        {
            var is_push  = IsPushResponse;
            var stockOrders = new List<QuoteDecodedStockOrder>();

            foreach (var data in CollectStockOrders())
            {
                stockOrders.Add(new QuoteDecodedStockOrder(
                    data.info.m_lTime,
                    data.info.m_hxPrice.ToDouble(is_push),
                    data.info.m_hxCount.ToDouble(is_push),
                    data.info.m_nRecord,
                    data.info.m_nTotal,
                    data.info.m_nOrderLength,
                    data.Market,
                    data.code,
                    data.volumes));
            }

            return stockOrders;
        }

        private List<StockOrderData> CollectStockOrders()
        {
            var stockOrders = new List<StockOrderData>();

            if (ResponseBody == null)
            {
                return stockOrders;
            }

            foreach (var dataOffset in RecordOffsets)
            {
                var operation = new StockOrderBlock(PayloadBytes, dataOffset);

                if (!operation.IsStockOrderWithoutDetail)
                {
                    stockOrders.AddRange(operation.GetStockOrders());
                }
            }

            return stockOrders;
        }

        /// <summary>
        /// There are two cache slots, one for table projection and one for ordinary decoding. A
        /// slot is reused when IsPush and UseInt64Time match its stored options; other option
        /// fields are not compared. A response that is not a table response returns an empty list
        /// that is not cached. Otherwise one decoded file is built per record offset, in record
        /// order.
        /// </summary>
        protected IReadOnlyList<QuoteDecodedFile> DecodeHxFiles(QuoteDecodeOptions options)
        {
            var cachedFiles = options.ForTableProjection ? m_CachedVFiles : m_CachedFiles;
            var cachedOptions = options.ForTableProjection ? m_CachedVDecodeOptions : m_CachedDecodeOptions;

            if (cachedFiles != null &&
                cachedOptions.IsPush == options.IsPush &&
                cachedOptions.UseInt64Time == options.UseInt64Time)
            {
                return cachedFiles;
            }

            if (!IsHxFile || ResponseBody == null)
            {
                return Array.Empty<QuoteDecodedFile>();
            }

            var files = new List<QuoteDecodedFile>();

            foreach (var dataOffset in RecordOffsets)
            {
                files.Add(QuoteTableDecoder.DecodeTable(PayloadBytes, dataOffset, options));
            }

            if (options.ForTableProjection)
            {
                m_CachedVFiles = files;
                m_CachedVDecodeOptions = options;
            }
            else
            {
                m_CachedFiles = files;
                m_CachedDecodeOptions = options;
            }

            return files;
        }

        protected QuoteDecodedFile DecodeFirstHxFile(QuoteDecodeOptions options)
        {
            var files = DecodeHxFiles(options);
            return files.Count > 0 ? files[0] : null;
        }

        /// <summary>
        /// Tries records in order, skipping empty blocks, closed operations and blocks without
        /// full-code values; skipped blocks do not use up the budget. With limitToRecordCount the
        /// budget is V2RecordCount, and a budget of 0 is raised to 1 so one qualifying block is
        /// still tried. For example, a count of 2 tries at most two qualifying blocks before
        /// returning false.
        /// </summary>
        protected Boolean TryReadFirstHxFullCode(Boolean limitToRecordCount, out String fullCode)
        {
            fullCode = string.Empty;

            if (!IsHxFile || ResponseBody == null)
            {
                return false;
            }

            // Pushes are read with the push value rules (Buy), replies with the reply rules (Sell).
            OrderSide permission = IsPushResponse ? OrderSide.Buy : OrderSide.Sell;
            var remaining = limitToRecordCount ? V2RecordCount : int.MaxValue;

            foreach (var dataOffset in RecordOffsets)
            {
                HxFileBlock header = new(PayloadBytes, dataOffset);

                if (header.IsEmpty ||
                    header.OperationType == ConnectionState.Closed ||
                    header.FullCode.Length <= 0)
                {
                    continue;
                }

                if (limitToRecordCount && remaining == 0)
                {
                    remaining = 1;
                }

                // A negative record count ends the search with false at the first qualifying
                // block, without reading it.
                if (limitToRecordCount && remaining < 0)
                {
                    return false;
                }

                if (TryReadHxFullCode(header, permission, out fullCode))
                {
                    return true;
                }

                if (limitToRecordCount && --remaining <= 0)
                {
                    break;
                }
            }

            return false;
        }

        /// <summary>
        /// The first non-empty full code among the table's rows, read with the given value rules.
        /// </summary>
        private static unsafe Boolean TryReadHxFullCode(HxFileBlock header, OrderSide permission, out String fullCode)
        {
            fullCode = string.Empty;

            fixed (Byte* bytes = header.Data)
            {
                foreach (var valueOffset in header.FullCode)
                {
                    // A value counts only when it reads successfully and its tag category is
                    // Timeout; its label then becomes the full code.
                    if (ValueReader.TryRead(header.FullCodeColumn!, bytes + valueOffset, permission, false, out var tag) &&
                        tag.Category == OrderState.Timeout &&
                        !string.IsNullOrEmpty(tag.Label))
                    {
                        fullCode = tag.Label;
                        return true;
                    }
                }
            }

            return false;
        }

        #endregion

        #region V3 helpers

        /// <summary>
        /// String responses report 0; all others report the business response type from the header.
        /// </summary>
        public UInt32 PushBusinessId => IsString ? 0 : V2BizRspType;
        #endregion
    }
}

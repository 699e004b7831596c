namespace App.Interop;

using GalvaRia.QuoteCore.Protocols;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

/// <summary>
/// Reads an hq file, one segment of a V3 hq-file body. The offset points at the segment's 4-byte
/// length; the segment then holds a 12-byte head (1-byte tier, 1 reserved byte, 2-byte field
/// count, 4-byte row count, 4-byte block count), the field definitions (see
/// <see cref="TableColumn"/>), for the Advanced tier the blocks, and the rows. Each block
/// (<see cref="PackedBlock"/>) names a security in its first 16 bytes (market id, then the
/// code) and gives the count (Checksum) and first index (Length) of that security's rows.
/// All numbers are little-endian.
/// </summary>
internal sealed class QuoteFileReader
{
    private const int HeadSize = 12;

    private int _rowSize;

    internal QuoteFileReader(byte[] data, int offset)
    {
        Data = data;
        if (!QuoteRecord.TryGetBounds(data, offset, HeadSize, out int start, out int end))
        {
            HasError = true;
            return;
        }

        Header = new FileHeader(
            (MarketTier)data[start],
            BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(start + 2)),
            BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(start + 4)),
            BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(start + 8)));

        int position = start + HeadSize;
        if (!QuoteRecord.TryReadColumns(data, ref position, end, Header.FieldCount, Fields, ref _rowSize) || Header.RowCount < 0)
        {
            HasError = true;
            return;
        }

        if (Header.Tier == MarketTier.Advanced)
        {
            int blockSize = System.Runtime.CompilerServices.Unsafe.SizeOf<PackedBlock>();
            if (Header.BlockCount < 0 || Header.BlockCount > (end - position) / blockSize)
            {
                HasError = true;
                return;
            }

            Blocks = ByteArrayHelpers.ReadStructList<PackedBlock>(data, position, Header.BlockCount);
            position += Header.BlockCount * blockSize;
            foreach (var block in Blocks)
            {
                // Every block's rows must lie among the file's rows.
                if (block.Length < 0 || block.Checksum < 0 || (long)block.Length + block.Checksum > Header.RowCount)
                {
                    HasError = true;
                    return;
                }
            }
        }

        if ((long)Header.RowCount * _rowSize > end - position)
        {
            HasError = true;
            return;
        }

        DataOffset = position;
    }

    internal readonly record struct FileHeader(MarketTier Tier, int FieldCount, int RowCount, int BlockCount);

    internal byte[] Data { get; }

    internal bool HasError { get; }

    internal FileHeader Header { get; }

    internal List<TableColumn> Fields { get; } = [];

    internal List<PackedBlock> Blocks { get; } = [];

    /// <summary>
    /// Offset of the first row in <see cref="Data"/>.
    /// </summary>
    internal int DataOffset { get; }

    internal int GetRowOffset(int row) => DataOffset + row * _rowSize;
}

internal static partial class RawQuoteDecoder
{
    /// <summary>
    /// Strings go through DecodeStringValue, so field 5 gives a security reference. Date and
    /// date-pair fields give Int64 time stamps, converted from their packed Int32 form.
    /// </summary>
    private static unsafe QuoteDecodedValue DecodeValue(byte* valueStart, TableColumn field, QuoteDecodeOptions options)
    {
        if (field.DataType == HxDataType.String)
        {
            return DecodeStringValue(valueStart, field.Size, field.Id);
        }

        bool isDate = FieldKinds.IsDateOrPairField(field.Id);
        if (!ValueReader.TryRead(field, valueStart, options.Mode, isDate, out var tag))
        {
            return QuoteDecodedValue.DbNull();
        }

        return tag.Category switch
        {
            OrderState.Urgent when isDate => QuoteDecodedValue.FromInt64(TimeStampConverter.ToTimestamp(tag.Number)),
            OrderState.Urgent => QuoteDecodedValue.FromInt32(tag.Number),
            OrderState.Deferred => QuoteDecodedValue.FromInt64(tag.Volume),
            OrderState.Retry => QuoteDecodedValue.FromDouble(tag.Ratio),
            _ => QuoteDecodedValue.DbNull(),
        };
    }
}

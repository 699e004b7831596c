namespace App.Interop;

using App.Core;
using GalvaRia.QuoteCore.Protocols;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

/// <summary>
/// Definition of one column of an hx table (V2) or hq file (V3), 8 bytes as sent: 4-byte field
/// id, 1-byte data type, 1 reserved byte, 2-byte value size. All numbers are little-endian.
/// </summary>
internal sealed class TableColumn
{
    internal const int DefinitionSize = 8;

    internal TableColumn(uint id, HxDataType dataType, int size)
    {
        Id = id;
        DataType = dataType;
        Size = size;
    }

    internal uint Id { get; }

    internal HxDataType DataType { get; }

    /// <summary>
    /// Bytes the value takes in every row.
    /// </summary>
    internal int Size { get; }

    internal static TableColumn Read(byte[] data, int offset) => new(
        BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset)),
        (HxDataType)data[offset + 4],
        BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset + 6)));
}

/// <summary>
/// Records and segments of a payload start with their 4-byte little-endian length.
/// </summary>
internal static class QuoteRecord
{
    /// <summary>
    /// The bounds of the content after the length, when it lies within data and holds at least
    /// minLength bytes.
    /// </summary>
    internal static bool TryGetBounds(byte[] data, int offset, int minLength, out int start, out int end)
    {
        start = end = 0;
        if (offset < 0 || data.Length - offset < 4)
        {
            return false;
        }

        int length = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset));
        if (length < minLength || length > data.Length - offset - 4)
        {
            return false;
        }

        start = offset + 4;
        end = start + length;
        return true;
    }

    /// <summary>
    /// Reads count column definitions from position, adding up the row size; false when they run
    /// past end.
    /// </summary>
    internal static bool TryReadColumns(byte[] data, ref int position, int end, int count, List<TableColumn> columns, ref int rowSize)
    {
        for (int i = 0; i < count; i++)
        {
            if (end - position < TableColumn.DefinitionSize)
            {
                return false;
            }

            var column = TableColumn.Read(data, position);
            columns.Add(column);
            rowSize += column.Size;
            position += TableColumn.DefinitionSize;
        }

        return true;
    }
}

/// <summary>
/// Reads an hx table, one record of a V2 hx-file payload. The offset points at the record's
/// 4-byte length; the record then holds a 12-byte head (1-byte version, 1 reserved byte, 2-byte
/// column count, 4-byte row count, 2-byte extra-field count, 2 reserved bytes), the column
/// definitions, the extra fields (each a column definition followed by its value) and the rows,
/// each row holding its values in column order.
/// </summary>
internal class QuoteTableReader
{
    private const int HeadSize = 12;

    private readonly int _rowStart;
    private int _rowSize;

    internal QuoteTableReader(byte[] data, int offset)
    {
        Data = data;
        if (!QuoteRecord.TryGetBounds(data, offset, HeadSize, out int start, out int end))
        {
            HasError = true;
            return;
        }

        // Versions past the last known one cannot be read.
        byte version = data[start];
        State = version <= (byte)ConnectionState.Subscribed ? (ConnectionState)version : ConnectionState.Closed;
        Header = new TableHeader(
            BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(start + 4)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(start + 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(start + 8)));

        int position = start + HeadSize;
        if (!QuoteRecord.TryReadColumns(data, ref position, end, Header.ColumnCount, Columns, ref _rowSize))
        {
            HasError = true;
            return;
        }

        for (int i = 0; i < Header.ExtraFieldCount; i++)
        {
            if (end - position < TableColumn.DefinitionSize)
            {
                HasError = true;
                return;
            }

            var field = TableColumn.Read(data, position);
            position += TableColumn.DefinitionSize;
            if (end - position < field.Size)
            {
                HasError = true;
                return;
            }

            ExtraFields.Add((field, position));
            position += field.Size;
        }

        if (Header.RowCount < 0 || (long)Header.RowCount * _rowSize > end - position)
        {
            HasError = true;
            return;
        }

        _rowStart = position;
    }

    internal readonly record struct TableHeader(int RowCount, int ColumnCount, int ExtraFieldCount);

    internal byte[] Data { get; }

    internal bool HasError { get; }

    /// <summary>
    /// The table's version; Closed for a version this reader does not know.
    /// </summary>
    internal ConnectionState State { get; }

    internal TableHeader Header { get; }

    internal List<TableColumn> Columns { get; } = [];

    /// <summary>
    /// Table-wide values, such as the full code of the security the table is about, with the
    /// offset of each value in <see cref="Data"/>.
    /// </summary>
    internal List<(TableColumn Field, int Offset)> ExtraFields { get; } = [];

    internal int GetRowOffset(int row) => _rowStart + row * _rowSize;
}

/// <summary>
/// An hx table read only for its full code: <see cref="FullCode"/> holds, for each row, the
/// offset of its full-code value (field 5), and is empty when the table has no such column.
/// </summary>
internal sealed class HxFileBlock : QuoteTableReader
{
    internal HxFileBlock(byte[] data, int offset) : base(data, offset)
    {
        if (HasError)
        {
            return;
        }

        int offsetInRow = 0;
        foreach (var column in Columns)
        {
            if (FieldKinds.IsTimeField(column.Id))
            {
                FullCodeColumn = column;
                FullCode = new int[Header.RowCount];
                for (int row = 0; row < FullCode.Length; row++)
                {
                    FullCode[row] = GetRowOffset(row) + offsetInRow;
                }

                return;
            }

            offsetInRow += column.Size;
        }
    }

    internal bool IsEmpty => HasError;

    internal ConnectionState OperationType => State;

    internal TableColumn? FullCodeColumn { get; }

    internal int[] FullCode { get; } = [];
}

/// <summary>
/// Reads one value of a column into a tagged value. Numbers are little-endian.
/// </summary>
internal static class ValueReader
{
    /// <summary>
    /// False when the value has no managed form: a bad hx number for the given mode (Buy reads
    /// push markers, Sell response markers), binary and array columns, and values narrower than
    /// their type. Int32 columns of eight bytes are read as Int64 when useInt64Time is set, and
    /// by their low four bytes otherwise.
    /// </summary>
    internal static unsafe bool TryRead(TableColumn field, byte* valueStart, OrderSide mode, bool useInt64Time, out MarketEntry tag)
    {
        tag = default;
        switch (field.DataType)
        {
            case HxDataType.String when field.Size > 0:
                tag.Category = OrderState.Timeout;
                tag.Label = BufferHelper.ReadStringUntil(valueStart, TextEncodings.Encoding, field.Size, 0xFF);
                return true;
            case HxDataType.Hxlong when field.Size >= 4:
                var number = new HxLong(Unsafe.ReadUnaligned<uint>(valueStart));
                bool isPush = mode == OrderSide.Buy;
                if (number.IsBad(isPush))
                {
                    return false;
                }

                tag.Category = OrderState.Retry;
                tag.Ratio = number.ToDouble(isPush);
                return true;
            case HxDataType.Double when field.Size >= 8:
                tag.Category = OrderState.Retry;
                tag.Ratio = Unsafe.ReadUnaligned<double>(valueStart);
                return true;
            case HxDataType.Int32 when field.Size >= 8 && useInt64Time:
                tag.Category = OrderState.Deferred;
                tag.Volume = Unsafe.ReadUnaligned<long>(valueStart);
                return true;
            case HxDataType.Int32 when field.Size >= 4:
                tag.Category = OrderState.Urgent;
                tag.Number = Unsafe.ReadUnaligned<int>(valueStart);
                return true;
            default:
                return false;
        }
    }
}

/// <summary>
/// The .NET type that a column's values decode to.
/// </summary>
internal static class ColumnTypeResolver
{
    internal static Type Resolve(HxDataType dataType) => dataType switch
    {
        HxDataType.String => typeof(string),
        HxDataType.Hxlong or HxDataType.Double => typeof(double),
        HxDataType.Int32 => typeof(int),
        _ => typeof(object),
    };
}

internal static partial class QuoteTableDecoder
{
    /// <summary>
    /// Decodes the table-wide values the same way as row values.
    /// </summary>
    private static unsafe void AppendExtraFields(QuoteTableReader definition, QuoteDecodeOptions options, List<QuoteDecodedField> output)
    {
        bool hasInt64TimeProjection = HasInt64TimeProjection(definition.Columns);
        fixed (byte* source = definition.Data)
        {
            foreach (var (field, offset) in definition.ExtraFields)
            {
                output.Add(new QuoteDecodedField(field.Id, DecodeValue(field, source + offset, options, hasInt64TimeProjection)));
            }
        }
    }
}

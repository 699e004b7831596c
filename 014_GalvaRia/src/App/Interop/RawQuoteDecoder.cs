/*
 * Turns a raw quote file buffer into a QuoteDecodedFile. DecodeFile checks the reader and builds
 * the columns. DecodeBlocks picks the row runs by header tier. DecodeRows then reads each run
 * field by field from a pinned pointer and tags every row with the run's target string.
 */
namespace App.Interop;

using App.Core;
using GalvaRia.QuoteCore.Protocols;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Decode raw quote file bytes into database-ready rows.
/// </summary>
internal static partial class RawQuoteDecoder
{
    #region Internal Methods

    internal static QuoteDecodedFile DecodeFile(byte[] tag, int offset, QuoteDecodeOptions options)
    {
        var definition = new QuoteFileReader(tag, offset);
        var result = new QuoteDecodedFile();

        // Rejected when the reader reports an error, the data offset is past the end of the
        // buffer, or the header declares no fields.
        if (definition.HasError || definition.DataOffset >= definition.Data.Length || definition.Header.FieldCount == 0)
        {
            result.IsValid = false;
            return result;
        }

        result.IsValid = true;
        foreach (var field in definition.Fields)
        {
            uint fieldId = field.Id;
            result.FieldIds.Add(fieldId);
            result.Columns.Add(new QuoteDecodedColumn(
                fieldId,
                FieldKinds.IsDateOrPairField(fieldId)
                    ? typeof(long)
                    : ColumnTypeResolver.Resolve(field.DataType),
                FieldKinds.IsDateOrPairField(fieldId)));
        }

        DecodeBlocks(definition, options, result.Rows);

        return result;
    }

    #endregion

    #region Private Methods

    private static unsafe void DecodeBlocks(
        QuoteFileReader definition,
        QuoteDecodeOptions options,
        List<QuoteDecodedRow> output)
    {
        // Tier 0 is one run of RowCount rows from row index 0 with an empty target. Advanced reads
        // one run per block. Any other tier gives valid columns but no rows.
        if (definition.Header.Tier == 0)
        {
            DecodeRows(definition, options, 0, definition.Header.RowCount, string.Empty, output);
            return;
        }

        if (definition.Header.Tier != MarketTier.Advanced)
            return;

        foreach (var block in definition.Blocks)
        {
            var current = block;
            // Each block's target is read as up to 15 ASCII bytes starting one byte past
            // Padding.Start. Length serves as the starting row index and Checksum as the row
            // count.
            string target = ReadAscii(&current.Padding.Start + 1);
            DecodeRows(definition, options, current.Length, current.Checksum, target, output);
        }
    }

    private static unsafe void DecodeRows(
        QuoteFileReader definition,
        QuoteDecodeOptions options,
        int sourceIndex,
        int rowCount,
        string target,
        List<QuoteDecodedRow> output)
    {
        List<TableColumn> fields = definition.Fields;
        int fieldCount = fields.Count;
        int rowStart = definition.GetRowOffset(sourceIndex);

        fixed (byte* source = definition.Data)
        {
            for (int row = 0; row < rowCount; row++)
            {
                QuoteDecodedValue[] values = new QuoteDecodedValue[fieldCount];
                for (int column = 0; column < fieldCount; column++)
                {
                    TableColumn field = fields[column];
                    // A zero-size field reads nothing and leaves rowStart where it was.
                    values[column] = field.Size == 0
                        ? QuoteDecodedValue.DbNull()
                        : DecodeValue(source + rowStart, field, options);
                    rowStart += field.Size;
                }

                output.Add(new QuoteDecodedRow(values, target));
            }
        }
    }

    private static unsafe QuoteDecodedValue DecodeStringValue(
        byte* valueStart,
        int size,
        uint id)
    {
        // A time field whose first byte is not the placeholder is split in two: the first byte
        // becomes the code and the remaining size - 1 bytes become the text.
        if (FieldKinds.IsTimeField(id) && !IsPlaceholder(*valueStart))
        {
            byte code = *valueStart;
            valueStart += 1;
            string text = ReadAscii(valueStart, size - 1);

            return QuoteDecodedValue.FromSecurityRef(code, text);
        }

        return QuoteDecodedValue.FromString(ReadAscii(valueStart, size));
    }

    private static bool IsPlaceholder(byte ch)
        => ch == 0x55;

    private static unsafe string ReadAscii(byte* ptr, int size)
        => BufferHelper.ReadStringUntil(ptr, Encoding.ASCII, size, 255);

    private static unsafe string ReadAscii(byte* ptr)
        => ReadAscii(ptr, 15);
    #endregion
}

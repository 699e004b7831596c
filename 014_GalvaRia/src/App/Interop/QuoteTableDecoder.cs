/*
 * Turns a table-form quote buffer into a QuoteDecodedFile. DecodeTable checks the reader, adds one
 * column entry per field, then walks every row and decodes each field in declared order from a
 * pointer pinned over the reader's data. Int32 values may be rewritten by ProjectTime into
 * second-based timestamps. Whether that happens depends on the options and on whether the table
 * holds both a date and a settlement field, which is worked out once per table and passed down.
 */
namespace App.Interop;

using App.Strings;
using GalvaRia.QuoteCore.Protocols;
using System;
using System.Collections.Generic;

/// <summary>
/// Decode table-form quote bytes into database-ready rows.
/// </summary>
internal static partial class QuoteTableDecoder
{
    #region Internal Methods

    /// <summary>
    /// Reads field definitions, converts each value according to the definition,
    /// and returns a <see cref="QuoteDecodedFile"/>.
    /// </summary>
    internal static unsafe QuoteDecodedFile DecodeTable(byte[] tag, int offset, QuoteDecodeOptions options)
    {
        var definition = new QuoteTableReader(tag, offset);
        var result = new QuoteDecodedFile();

        // A failed or closed reader gives an invalid result with empty lists, so callers must
        // check IsValid before reading rows.
        if (definition.HasError || definition.State == ConnectionState.Closed)
        {
            result.IsValid = false;
            return result;
        }

        result.IsValid = true;
        List<TableColumn> fields = definition.Columns;
        foreach (var field in fields)
        {
            result.FieldIds.Add(field.Id);
            result.Columns.Add(new QuoteDecodedColumn(
                field.Id,
                ResolveColumnType(field, options),
                FieldKinds.IsDateOrPairField(field.Id)));
        }
        // Worked out once here instead of per value, because it depends on the whole field set and
        // is the same for every row.
        bool hasInt64TimeProjection = HasInt64TimeProjection(fields);
        DecodeRows(definition, fields, options, hasInt64TimeProjection, result.Rows);
        AppendExtraFields(definition, options, result.ExtraFields);

        return result;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Resolve the declared result type for a field.
    /// </summary>
    private static Type ResolveColumnType(
        TableColumn field,
        QuoteDecodeOptions options)
    {
        // Only date-id fields switch to long here; settlement fields keep the resolver's type even
        // though ProjectTime also rewrites them.
        if (options.UseInt64Time && FieldKinds.IsDateField(field.Id))
            return typeof(long);

        return ColumnTypeResolver.Resolve(field.DataType);
    }

    private static unsafe void DecodeRows(
        QuoteTableReader definition,
        List<TableColumn> fields,
        QuoteDecodeOptions options,
        bool hasInt64TimeProjection,
        List<QuoteDecodedRow> output)
    {
        int fieldCount = fields.Count;
        // Rows are read back to back from the first row offset. rowStart keeps growing by each
        // field's Size across rows, so fields and rows must follow each other with no gaps.
        int rowStart = definition.GetRowOffset(0);

        fixed (byte* source = definition.Data)
        {
            for (int row = 0; row < definition.Header.RowCount; row++)
            {
                QuoteDecodedValue[] values = new QuoteDecodedValue[fieldCount];
                for (int column = 0; column < fieldCount; column++)
                {
                    TableColumn field = fields[column];
                    byte* valueStart = source + rowStart;
                    values[column] = DecodeValue(
                        field,
                        valueStart,
                        options,
                        hasInt64TimeProjection);
                    rowStart += field.Size;
                }
                output.Add(new QuoteDecodedRow(values, StringDecoder.GetString98()));
            }
        }
    }

    /// <summary>
    /// Decode one field according to its declared primitive type.
    /// </summary>
    private static unsafe QuoteDecodedValue DecodeValue(TableColumn field, byte* valueStart, QuoteDecodeOptions options, bool hasInt64TimeProjection)
    {
        // This flag for the value reader comes from ForTableProjection or IsPush, not from
        // UseInt64Time, which only matters later in ProjectTime.
        bool useInt64Time = options.ForTableProjection || options.IsPush;
        if (!ValueReader.TryRead(field, valueStart, options.Mode, useInt64Time, out var tag))
            return QuoteDecodedValue.DbNull();

        // Only Int32 values can be projected; other categories pass through unchanged.
        if (tag.Category == OrderState.Urgent)
            ProjectTime(field.Id, options, hasInt64TimeProjection, ref tag);

        return ToDecodedValue(tag);
    }

    private static void ProjectTime(
        uint fieldId,
        QuoteDecodeOptions options,
        bool hasInt64TimeProjection,
        ref MarketEntry tag)
    {
        int rawValue = tag.Number;
        bool isInt64Time = FieldKinds.IsDateField(fieldId);
        bool isDateOnly = FieldKinds.IsSettlementField(fieldId);

        if (options.ForTableProjection)
        {
            // Example: with ForTableProjection set, UseInt64Time false and a table holding both a
            // date and a settlement field, a date value keeps its raw number while a settlement
            // value is converted; if the settlement field is absent, the date value is converted
            // as well.
            if (isInt64Time && (options.UseInt64Time || !hasInt64TimeProjection))
            {
                if (options.UseInt64Time)
                {
                    // Switching the category to Deferred makes ToDecodedValue emit the Int64
                    // Volume instead of Number.
                    tag.Category = OrderState.Deferred;
                    tag.Volume = TimeStampConverter.ToTimestamp(rawValue);
                    return;
                }

                tag.Number = TimeStampConverter.ToTimestampInt(rawValue);
                return;
            }

            if (isDateOnly)
                tag.Number = TimeStampConverter.ToTimestampInt(rawValue);

            return;
        }

        // Outside table projection, both date and settlement ids are converted to Int32 seconds,
        // whatever the other flags say.
        if (isInt64Time || isDateOnly)
            tag.Number = TimeStampConverter.ToTimestampInt(rawValue);
    }

    /// <summary>
    /// Materialize a prepared tagged value into a managed payload.
    /// </summary>
    private static QuoteDecodedValue ToDecodedValue(MarketEntry tag) => tag.Category switch
    {
        OrderState.Urgent => QuoteDecodedValue.FromInt32(tag.Number),
        OrderState.Deferred => QuoteDecodedValue.FromInt64(tag.Volume),
        OrderState.Retry => QuoteDecodedValue.FromDouble(tag.Ratio),
        OrderState.Timeout => QuoteDecodedValue.FromString(tag.Label),
        OrderState.Cancelled => QuoteDecodedValue.DbNull(),
        _ => QuoteDecodedValue.DbNull(),
    };

    /// <summary>
    /// Returns true as soon as one date-id field and one settlement-id field have both been seen,
    /// and false for an empty list.
    /// </summary>
    private static bool HasInt64TimeProjection(List<TableColumn> fields)
    {
        bool hasSequenceNumber = false;
        bool hasWarning = false;

        foreach (var field in fields)
        {
            if (FieldKinds.IsDateField(field.Id))
                hasSequenceNumber = true;
            else if (FieldKinds.IsSettlementField(field.Id))
                hasWarning = true;

            if (hasSequenceNumber && hasWarning)
                return true;
        }

        return false;
    }

    #endregion
}

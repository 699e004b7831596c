/*
 * Turns trend and tick quote replies into rows keyed by field ID strings plus a "time" entry read
 * from field 1. For trends, the first reply fixes the set of timestamps and later replies only
 * fill in fields for those timestamps. Tick and single-time projections build one row per item,
 * holding only the requested fields that were actually present.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalvaRia.Model;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal static class DshTrendTickReplies
{
    internal static IReadOnlyList<IReadOnlyDictionary<string, object?>> MergeTrend(
        IEnumerable<GalvaRia.Interface.QuoteResponse.ITrendReplyData>? replies, IReadOnlyList<uint> fields)
    {
        var list = replies?.ToArray();
        // Throws when there are no replies or any reply has null data.
        if (list is null || list.Length == 0 || list.Any(reply => reply?.data is null))
            throw new InvalidOperationException("Invalid trend reply.");
        var rows = new Dictionary<long, Dictionary<string, object?>>();
        foreach (var item in list[0].data)
        {
            var time = ReadTime(item.field_values);
            if (!rows.TryGetValue(time, out var row))
            {
                // Each new row starts with null for every requested field, so fields missing from
                // every reply still appear as null.
                row = fields.Distinct().ToDictionary(id => id.ToString(CultureInfo.InvariantCulture), _ => (object?)null,
                    StringComparer.Ordinal);
                row["time"] = time;
                rows.Add(time, row);
            }
            AddFields(row, item.field_values, fields);
        }
        // Timestamps that are not in the first reply are dropped.
        foreach (var reply in list.Skip(1))
            foreach (var item in reply.data)
            {
                var time = ReadTime(item.field_values);
                if (rows.TryGetValue(time, out var row))
                    AddFields(row, item.field_values, fields);
            }
        return rows.Values.Cast<IReadOnlyDictionary<string, object?>>().ToArray();
    }

    internal static IReadOnlyList<IReadOnlyDictionary<string, object?>> ProjectTick(
        GalvaRia.Interface.QuoteResponse.IHistoryTradeReplyData? reply, IReadOnlyList<uint> fields)
    {
        // Unlike trends, no null placeholders are added, and items with the same time stay
        // separate rows.
        if (reply?.data is null) throw new InvalidOperationException("Invalid tick reply.");
        return reply.data.Select(item =>
        {
            var row = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["time"] = ReadTime(item.values)
            };
            AddFields(row, item.values, fields);
            return (IReadOnlyDictionary<string, object?>)row;
        }).ToArray();
    }

    internal static IReadOnlyDictionary<string, object?> ProjectTimeRow(
        IReadOnlyDictionary<QuoteField, FieldValue>? values, IReadOnlyList<uint> fields)
    {
        var row = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["time"] = ReadTime(values)
        };
        AddFields(row, values, fields);
        return row;
    }

    /// <summary>
    /// Throws when field 1 is missing, is not Int64, or values is null, because the default pair
    /// has a null key.
    /// </summary>
    private static long ReadTime(IReadOnlyDictionary<QuoteField, FieldValue>? values)
    {
        var time = values is null ? default : values.FirstOrDefault(pair => pair.Key.FieldID == 1);
        if (time.Key is null || time.Value.Kind != FieldValueKind.Int64)
            throw new InvalidOperationException("Missing trend/tick timestamp.");
        return time.Value.ValueAsInt64();
    }

    /// <summary>
    /// Only requested IDs are copied, and a later value for the same ID replaces an earlier one;
    /// null values add nothing.
    /// </summary>
    private static void AddFields(Dictionary<string, object?> row,
        IReadOnlyDictionary<QuoteField, FieldValue>? values, IReadOnlyList<uint> fields)
    {
        foreach (var (field, value) in values ?? new Dictionary<QuoteField, FieldValue>())
            if (fields.Contains(field.FieldID))
                row[field.FieldID.ToString(CultureInfo.InvariantCulture)] = DshHostApi.Scalar(value.value);
    }
}

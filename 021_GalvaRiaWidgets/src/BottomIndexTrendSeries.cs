/*
 * Keeps the latest trend snapshot and a set of quote field values, and merges them into the
 * TrendItem list and previous-close price that the plot draws. Apply and UpdateQuote both feed
 * _fields. WithQuote overlays those values onto a copy of the snapshot extras, and Rebuild turns
 * the reply rows and push rows into one time-ordered list. _snapshotFields marks which held values
 * came from snapshot extras rather than from quotes.
 */
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.Widgets.Chart;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.Widgets;

/// <summary>
/// Converts bottom index trend snapshots and quote fields into plot items.
/// </summary>
/// <remarks>
/// Quote fields overlay the snapshot extras on every rebuild; a quote update rebuilds
/// only when the resolved baseline or previous-close line price changed.
/// </remarks>
internal sealed class BottomIndexTrendSeries
{
    private readonly Security _security;
    private BottomIndexTrendSnapshot _snapshot;
    /// <summary>
    /// Raw values from either quotes or snapshot extras; WithQuote converts each one to a
    /// FieldValue.
    /// </summary>
    private readonly Dictionary<QuoteField, object> _fields = new Dictionary<QuoteField, object>();
    /// <summary>
    /// A quote write removes a field from this set, so later snapshots leave that field's value
    /// alone.
    /// </summary>
    private readonly HashSet<QuoteField> _snapshotFields = new HashSet<QuoteField>();
    private double _baseline = double.NaN;

    internal IReadOnlyList<TrendItem> Items { get; private set; } = Array.Empty<TrendItem>();

    internal double PreviousClose { get; private set; } = double.NaN;

    internal BottomIndexTrendSeries(Security security, IReadOnlyDictionary<QuoteField, object> fields = null)
    {
        _security = security;
        if (fields != null)
        {
            foreach ((QuoteField field, object value) in fields)
            {
                _fields[field] = value;
            }
        }
    }

    /// <summary>
    /// Returns the live dictionary, not a copy; writes through it do not update _snapshotFields.
    /// </summary>
    internal Dictionary<QuoteField, object> Fields => _fields;

    internal void Apply(BottomIndexTrendSnapshot snapshot)
    {
        foreach ((QuoteField field, FieldValue value) in snapshot.data_ex)
        {
            if (!value.IsBad && (_snapshotFields.Contains(field) || !_fields.ContainsKey(field)))
            {
                // Quote fields already held are kept, so snapshot extras never override newer
                // quote values; values held from an earlier snapshot are replaced.
                _fields[field] = value.value;
                _snapshotFields.Add(field);
            }
        }
        _snapshot = snapshot;
        Rebuild(WithQuote(snapshot));
    }

    internal bool UpdateQuote(IReadOnlyDictionary<QuoteField, object> fields)
    {
        foreach ((QuoteField field, object value) in fields)
        {
            _fields[field] = value;
            _snapshotFields.Remove(field);
        }

        // Without a snapshot, the quote values are only stored, for the next Apply to use.
        if (_snapshot == null)
        {
            return false;
        }

        BottomIndexTrendSnapshot quoted = WithQuote(_snapshot);
        double baseline = TrendChartWidget.ResolvePreClose(_security, quoted);
        double previousClose = TrendChartWidget.ResolvePreviousCloseLinePrice((ITrendReplyData)quoted);
        // double.Equals treats NaN as equal to NaN, so a baseline that stays unresolved does not
        // trigger a rebuild.
        if (_baseline.Equals(baseline) && PreviousClose.Equals(previousClose))
        {
            return false;
        }

        Rebuild(quoted);
        return true;
    }

    private BottomIndexTrendSnapshot WithQuote(BottomIndexTrendSnapshot source)
    {
        BottomIndexTrendSnapshot result = new BottomIndexTrendSnapshot
        {
            data = source.data,
            data_ex = new Dictionary<QuoteField, FieldValue>(source.data_ex),
            PushData = source.PushData,
        };

        foreach ((QuoteField field, object raw) in _fields)
        {
            // Other types map to default(FieldValue), which is written only if it is not bad.
            FieldValue value = raw switch
            {
                double number => new FieldValue(number),
                decimal number => new FieldValue((double)number),
                int number => new FieldValue(number),
                FieldValue existing => existing,
                _ => default(FieldValue),
            };
            if (!value.IsBad)
            {
                result.data_ex[field] = value;
            }
        }
        return result;
    }

    private void Rebuild(BottomIndexTrendSnapshot snapshot)
    {
        // The reply conversion also sets _baseline, which the push conversion below then uses.
        List<TrendItem> replyItems = TrendChartWidget.ConvertReplyToTrendItems(_security, snapshot, out _baseline, false, null, null);
        TrendItem last = replyItems.Count > 0 ? replyItems[replyItems.Count - 1] : null;
        SortedDictionary<DateTime, TrendItem> byTime = new SortedDictionary<DateTime, TrendItem>();
        foreach (TrendItem item in replyItems)
        {
            byTime[item.Time] = item;
        }
        // Pushes continue from the last reply row's average, cumulative volume and time. A push
        // row at a time already present in the reply replaces that row.
        foreach (TrendItem item in TrendChartWidget.ConvertPushToTrendItems(_security, snapshot.PushData, _baseline, last?.AveragePrice ?? double.NaN, last?.CumulativeVolume ?? double.NaN, last?.Time ?? default(DateTime), null, null))
        {
            byTime[item.Time] = item;
        }
        Items = byTime.Values.ToList();
        PreviousClose = TrendChartWidget.ResolvePreviousCloseLinePrice((ITrendReplyData)snapshot);
    }
}

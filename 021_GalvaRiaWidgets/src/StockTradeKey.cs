/*
 * Identifies a trade row for sorting and de-duplication in the trade-history cache. From builds
 * the key from a row's quote fields, and CompareTo orders keys by time, then counter, marker,
 * Level-2 flag, price, volume and direction.
 */
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Widgets;

internal readonly record struct StockTradeKey(
    DateTime Time,
    int? Counter,
    int? Marker,
    bool IsLevel2,
    double Price,
    double Volume,
    int Direction) : IComparable<StockTradeKey>
{
    internal static StockTradeKey From(TradeHistroyDataItem item)
    {
        var volClass = GetField(item, QuoteFields.volclass).ValueAsInt32();
        // Volume classes 16, 17 and 21 mark a Level-2 trade; only these rows read the marker
        // field.
        var isLevel2 = volClass is 16 or 17 or 21;
        var counter = ReadCounter(GetField(item, QuoteFields.transaction_count));
        var marker = isLevel2
            ? ReadCounter(GetField(item, QuoteFields.QZXCCBHL))
            : (int?)null;
        // When a counter or marker exists, price, volume and direction are zeroed so they affect
        // neither ordering nor equality; otherwise they are the only tie-breakers after time.
        var hasIdentity = counter.HasValue || marker.HasValue;

        return new StockTradeKey(
            item.date_time,
            counter,
            marker,
            isLevel2,
            hasIdentity
                ? 0
                : GetField(item, QuoteFields.latest).ValueAsDouble(),
            hasIdentity
                ? 0
                : GetField(item, QuoteFields.latest_transaction_volume).ValueAsDouble(),
            hasIdentity ? 0 : volClass);
    }

    private static FieldValue GetField(TradeHistroyDataItem item, QuoteField field)
    {
        return item.values.TryGetValue(field, out var value) ? value : default;
    }

    /// <summary>
    /// Returns null for bad, non-finite, negative or above-int.MaxValue values; other values
    /// truncate, e.g. 12.7 gives 12.
    /// </summary>
    private static int? ReadCounter(FieldValue value)
    {
        var number = value.ValueAsDouble();
        return value.IsBad || !double.IsFinite(number)
            || number < 0.0d || number > int.MaxValue
                ? null : (int)number;
    }

    public int CompareTo(StockTradeKey other)
    {
        var compared = Time.CompareTo(other.Time);
        // Nullable.Compare puts a missing counter before any present value.
        if (compared == 0) compared = Nullable.Compare(Counter, other.Counter);
        if (compared == 0) compared = Nullable.Compare(Marker, other.Marker);
        if (compared == 0) compared = IsLevel2.CompareTo(other.IsLevel2);
        if (compared == 0) compared = Price.CompareTo(other.Price);
        return compared != 0 ? compared : Volume.CompareTo(other.Volume)
            != 0 ? Volume.CompareTo(other.Volume)
            : Direction.CompareTo(other.Direction);
    }
}

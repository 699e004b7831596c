/*
 * Exposes two host request APIs, trade history and short-term events, that check their JSON
 * parameters strictly, query an IDshWindowDataSource, and return rows whose values pass through
 * DshHostApi.Scalar. Invalid input is logged and answered with DshHostApi.Fail and a specific
 * error code; data-source exceptions become a generic failure code, while cancellation of the
 * caller's token propagates. DshHostWindowDataReplies turns quote-service reply items into row
 * dictionaries keyed by field ID string.
 */
using System.Text.Json;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;
internal static class DshHostWindowData
{
    /// <summary>
    /// The allowed short-term event type codes; the size of the set (eight) also caps how many
    /// types one request may list.
    /// </summary>
    private static readonly HashSet<int> EventTypes =
    [1074269398,1074269399,1074269400,1074269401,1074269402,1074269403,1074269404,1074269405];
    /// <summary>
    /// Each API is available only while the source reports IsAvailable and the optional extra
    /// check, when given, returns true.
    /// </summary>
    internal static IReadOnlyList<IDshHostRequestApi> Create(IDshWindowDataSource source,
        Func<bool>? available = null) =>
    [
        new Api("RequestTradeHistoryDataAsync", source, available, TradeHistoryAsync),
        new Api("RequestShortTermEventsDataAsync", source, available, ShortTermAsync)
    ];
    private static async Task<object> TradeHistoryAsync(IDshWindowDataSource source, JsonElement p,
        CancellationToken token)
    {
        // Validation runs before any fetch: only the securities and count parameters pass the Only
        // check, at most 100 securities are read, and count must pass ReadCount.
        if (!DshBlockParameters.Only(p, "securities", "count") ||
            !DshHostApi.TryReadProperty(p, "securities", out var securities) ||
            !DshHostApi.TryReadSecurities(securities, 100, "host_trade_history",
                out var queues, out _) ||
            ReadCount(p) is not { } count)
            return Bad("RequestTradeHistoryDataAsync", "host_trade_history_invalid_request");
        var requests = new List<(string Key, GalvaRia.Model.Security Security)>();
        // Every security is checked before the first data call, so one bad entry fails the request
        // without partial fetches.
        foreach (var queue in queues)
        {
            var security = new GalvaRia.Model.Security(queue.Market, queue.Code);
            if (!GalvaRia.Model.Security.IsGood(security))
                return Bad("RequestTradeHistoryDataAsync", "host_invalid_security");
            requests.Add((queue.Key, security));
        }
        var result = new Dictionary<string, object?>(StringComparer.Ordinal);
        try
        {
            // Securities are fetched one after another and keyed by each queue's Key with ordinal
            // comparison, so a repeated key keeps the last reply; one failing fetch discards all
            // results.
            foreach (var request in requests)
                result[request.Key] = (await source.TradeHistoryAsync(request.Security, count, token)
                    .ConfigureAwait(false)).Select(Sanitize).ToArray();
            return DshHostApi.Ok(result);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch
        {
            // Any other exception, including a cancellation not caused by this token, is reported
            // as host_trade_history_failed without its details.
            DshHostApi.LogFailure("RequestTradeHistoryDataAsync", "host_trade_history_failed");
            return DshHostApi.Fail("host_trade_history_failed");
        }
    }

    private static async Task<object> ShortTermAsync(IDshWindowDataSource source, JsonElement p,
        CancellationToken token)
    {
        // count is read before dataTypes, and an array longer than the allowed set is rejected
        // before its items are inspected.
        if (!DshBlockParameters.Only(p, "count", "dataTypes") ||
            ReadCount(p) is not { } count ||
            !DshHostApi.TryReadProperty(p, "dataTypes", out var eventsElement) ||
            eventsElement.ValueKind != JsonValueKind.Array ||
            eventsElement.GetArrayLength() > EventTypes.Count)
            return Bad("RequestShortTermEventsDataAsync", "host_short_term_invalid_request");
        var events = new List<int>();
        var seen = new HashSet<int>();
        foreach (var item in eventsElement.EnumerateArray())
        {
            // Each entry must be a JSON number that fits in Int32, belong to EventTypes and appear
            // only once; a repeated code fails on its second occurrence.
            if (item.ValueKind != JsonValueKind.Number || !item.TryGetInt32(out var type) ||
                !EventTypes.Contains(type) || !seen.Add(type))
                return Bad("RequestShortTermEventsDataAsync", "host_short_term_invalid_type");
            events.Add(type);
        }
        // An empty dataTypes array succeeds with no rows and never calls the source.
        if (events.Count == 0) return DshHostApi.Ok(Array.Empty<object>());
        try
        {
            var rows = await source.ShortTermEventsAsync(count, events, token).ConfigureAwait(false);
            return DshHostApi.Ok(rows.Select(Sanitize).ToArray());
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch
        {
            DshHostApi.LogFailure("RequestShortTermEventsDataAsync", "host_short_term_failed");
            return DshHostApi.Fail("host_short_term_failed");
        }
    }
    /// <summary>
    /// A missing count defaults to 100; a present one must be a whole number from 1 to 10,000, so
    /// 0, 10001, 2.5 or "5" yield null and the caller rejects the request.
    /// </summary>
    private static int? ReadCount(JsonElement p)
    {
        if (!p.TryGetProperty("count", out var element)) return 100;
        return element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var count) &&
            count is >= 1 and <= 10_000 ? count : null;
    }

    /// <summary>
    /// Copies the row into a new ordinal-keyed dictionary with every value passed through
    /// DshHostApi.Scalar.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> Sanitize(
        IReadOnlyDictionary<string, object?> row) =>
        row.ToDictionary(pair => pair.Key, pair => DshHostApi.Scalar(pair.Value),
            StringComparer.Ordinal);
    private static object Bad(string api, string error)
    {
        DshHostApi.LogFailure(api, error);
        return DshHostApi.Fail(error);
    }
    /// <summary>
    /// Binds one handler to its name and source so it can be called through IDshHostRequestApi.
    /// </summary>
    private sealed class Api(string name, IDshWindowDataSource source, Func<bool>? available,
        Func<IDshWindowDataSource, JsonElement, CancellationToken, Task<object>> handler)
        : IDshHostRequestApi
    {
        public string Name { get; } = name;
        public bool IsAvailable() => source.IsAvailable && (available?.Invoke() ?? true);
        public Task<object> HandleAsync(JsonElement parameters, CancellationToken token) =>
            handler(source, parameters, token);
    }
}

internal static class DshHostWindowDataReplies
{
    /// <summary>
    /// A null sequence throws InvalidOperationException. Each row holds all item fields plus time
    /// and timestamp, both set from the date_time field as Int64 or null when absent; ToArray
    /// enumerates the items once, eagerly.
    /// </summary>
    internal static IReadOnlyList<IReadOnlyDictionary<string, object?>> TradeHistory(
        IEnumerable<TradeHistroyDataItem> items)
    {
        if (items == null) throw new InvalidOperationException("Invalid trade history reply.");
        return items.Select(item =>
        {
            var values = Values(item.values);
            long? time = item.values.TryGetValue(QuoteFields.date_time, out var value) ?
                value.ValueAsInt64() : null;
            values["time"] = time;
            values["timestamp"] = time;
            return values;
        }).ToArray();
    }

    internal static IReadOnlyList<IReadOnlyDictionary<string, object?>> ShortTermEvents(
        IEnumerable<UnusualEventReplyDataItem> items, IReadOnlyList<int> dataTypes)
    {
        // Items whose unusual_type field is missing, not an Int32, or not among dataTypes are
        // skipped rather than rejected.
        if (items == null) throw new InvalidOperationException("Invalid short-term event reply.");
        var allowed = dataTypes.ToHashSet();
        var rows = new List<IReadOnlyDictionary<string, object?>>();
        foreach (var item in items)
        {
            if (!item.field_values.TryGetValue(QuoteFields.unusual_type, out var type) ||
                !type.TryValueAsInt32(out var eventType) || !allowed.Contains(eventType)) continue;
            var row = Values(item.field_values);
            // Only timestamp is added here, whereas trade history rows also carry time.
            row["timestamp"] = item.field_values.TryGetValue(QuoteFields.date_time, out var time) ?
                time.ValueAsInt64() : null;
            rows.Add(row);
        }
        return rows;
    }
    /// <summary>
    /// Keys are each field's FieldID formatted with the invariant culture, so they do not vary with
    /// the current locale; the raw values are copied unchanged.
    /// </summary>
    private static Dictionary<string, object?> Values(
        Dictionary<GalvaRia.Model.QuoteField, GalvaRia.Model.FieldValue> values)
    {
        var row = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var pair in values)
            row[pair.Key.FieldID.ToString(System.Globalization.CultureInfo.InvariantCulture)] =
                pair.Value.value;
        return row;
    }
}

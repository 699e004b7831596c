/*
 * Exposes trend, tick and call-auction lookups as named host request APIs, each built from a name,
 * an optional availability check and a handler that takes JSON parameters. Every handler checks
 * all of its parameters before it calls a source, then queries the source for one security at a
 * time. It turns each row's values into scalars with DshHostApi.Scalar and returns DshHostApi.Ok
 * around a dictionary keyed by the caller's keys. Bad input and source exceptions are logged and
 * returned as DshHostApi.Fail codes, while a cancellation of the caller's token is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Model;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal static class DshHostTrendTick
{
    /// <summary>
    /// Values accepted as tradeClass during checking; only 1 is served, so 2 and 3 get
    /// host_trend_unsupported_type instead of host_trend_invalid_request.
    /// </summary>
    private static readonly HashSet<int> TrendTypes = [1, 2, 3];
    /// <summary>
    /// UTC+8 offset used to work out "today" for auction queries, so the valid date range follows
    /// that clock and not the machine's.
    /// </summary>
    internal static readonly TimeSpan AuctionOffset = TimeSpan.FromHours(8);
    /// <summary>
    /// Always returns the four trend and tick APIs, and adds the two auction APIs only when an
    /// auction source is given; all six share the same availability delegate, and each handler gets
    /// its own API name so failures are logged under it.
    /// </summary>
    internal static IReadOnlyList<IDshHostRequestApi> Create(
        IDshTrendSource trends,
        IDshTickSource ticks,
        Func<bool>? available = null,
        IDshAuctionSource? auction = null) =>
        [new Api("RequestIntradayTrendDataAsync", available,
                (p, ct) => TrendAsync("RequestIntradayTrendDataAsync", p, ct, trends)),
            new Api("RequestTrendDataAsync", available,
                (p, ct) => TrendAsync("RequestTrendDataAsync", p, ct, trends)),
            new Api("RequestIntradayTickDataAsync", available,
                (p, ct) => TickAsync("RequestIntradayTickDataAsync", p, ct, ticks)),
            new Api("RequestTickDataAsync", available,
                (p, ct) => TickAsync("RequestTickDataAsync", p, ct, ticks)),
            .. auction is null ? Array.Empty<IDshHostRequestApi>() : new IDshHostRequestApi[] {
                new Api("RequestCallAuctionDataAsync", available,
                    (parameters, ct) => AuctionAsync(parameters, ct, auction)),
                new Api("QueryCallAuctionDataAsync", available,
                    (parameters, ct) => QueryAuctionAsync(parameters, ct, auction))
            }];

    private sealed class Api(string name, Func<bool>? available,
        Func<JsonElement, CancellationToken, Task<object?>> handler) : IDshHostRequestApi
    {
        public string Name { get; } = name;
        /// <summary>
        /// A null availability delegate means the API is always available.
        /// </summary>
        public bool IsAvailable() => available?.Invoke() ?? true;
        public Task<object?> HandleAsync(JsonElement parameters, CancellationToken token) =>
            handler(parameters, token);
    }

    /// <summary>
    /// tradeClass defaults to 1 when absent, and the date is "0" when timeRange is absent; all
    /// checks run before any source call, so a bad parameter never causes a partial request.
    /// </summary>
    private static async Task<object?> TrendAsync(string api, JsonElement p,
        CancellationToken token, IDshTrendSource source)
    {
        if (!DshHostApi.TryReadOptionalInt(p, "tradeClass", 1, out int type) ||
            !TrendTypes.Contains(type) || !TrySecurities(p, out var securities,
                out var fields, out var error) || !TryDate(p, out var date, out error))
            return Bad(api, "host_trend_invalid_request");
        if (type != 1) return Bad(api, "host_trend_unsupported_type");
        var result = new Dictionary<string, object?>(StringComparer.Ordinal);
        try
        {
            // Securities are requested one after another in request order; if two items share a
            // key, the later rows replace the earlier ones.
            foreach (var sec in securities)
            {
                var rows = await source.RequestAsync(sec.Security, date, fields, token)
                    .ConfigureAwait(false);
                result[sec.Key] = rows.Select(Sanitize).ToArray();
            }
            // Reached only when every security succeeded; one failing request throws away the rows
            // already collected, and only a cancellation of this token escapes the catch.
            return DshHostApi.Ok(result);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        { throw; } catch { DshHostApi.LogFailure(api, "host_trend_failed");
            return DshHostApi.Fail("host_trend_failed"); }
    }

    private static async Task<object?> TickAsync(string api, JsonElement p,
        CancellationToken token, IDshTickSource source)
    {
        // Same flow as the trend handler, with a row count that defaults to 100 and must be
        // between 1 and 10000.
        if (!TrySecurities(p, out var securities, out var fields, out var error) ||
            !TryDate(p, out var date, out error) || !TryCount(p, out int count, out error))
            return Bad(api, "host_tick_invalid_request");
        var result = new Dictionary<string, object?>(StringComparer.Ordinal);
        try
        {
            foreach (var sec in securities)
            {
                var rows = await source.RequestAsync(sec.Security, date, count, fields, token)
                    .ConfigureAwait(false);
                result[sec.Key] = rows.Select(Sanitize).ToArray();
            }
            return DshHostApi.Ok(result);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        { throw; } catch { DshHostApi.LogFailure(api, "host_tick_failed");
            return DshHostApi.Fail("host_tick_failed"); }
    }

    /// <summary>
    /// Copies a row, passing each value through DshHostApi.Scalar and keeping the original keys
    /// with ordinal comparison.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> Sanitize(IReadOnlyDictionary<string, object?> row) =>
        row.ToDictionary(pair => pair.Key, pair => DshHostApi.Scalar(pair.Value),
            StringComparer.Ordinal);

    /// <summary>
    /// Pairs the caller's key for a security with the parsed Security, so results are keyed the way
    /// they were requested.
    /// </summary>
    private sealed record RequestedSecurity(string Key, Security Security);

    /// <summary>
    /// Allows up to 100 securities and requires a fields array of at most 32 unsigned integers; an
    /// empty array passes here and duplicate IDs are kept.
    /// </summary>
    private static bool TrySecurities(JsonElement p, out List<RequestedSecurity> securities,
        out List<uint> fields, out string error)
    {
        securities = []; fields = []; error = "host_invalid_request";
        if (!DshHostApi.TryReadProperty(p, "securities", out var raw) ||
            !DshHostApi.TryReadSecurities(raw, 100, "host_trend", out var items, out error))
            return false;
        foreach (var item in items)
        {
            var security = new Security(item.Market, item.Code);
            // A single invalid security rejects the whole request.
            if (!Security.IsGood(security)) { error = "host_invalid_security"; return false; }
            securities.Add(new RequestedSecurity(item.Key, security));
        }
        if (!DshHostApi.TryReadProperty(p, "fields", out var rawFields) ||
            rawFields.ValueKind != JsonValueKind.Array || rawFields.GetArrayLength() > 32)
        { error = "host_invalid_fields"; return false; }
        foreach (var f in rawFields.EnumerateArray())
        {
            // TryGetUInt32 rejects negative, fractional and too-large numbers, so -1, 1.5 and
            // 4294967296 all fail.
            if (f.ValueKind != JsonValueKind.Number || !f.TryGetUInt32(out var id))
            { error = "host_invalid_fields"; return false; }
            fields.Add(id);
        }
        return true;
    }

    private static async Task<object?> AuctionAsync(JsonElement parameters,
        CancellationToken token, IDshAuctionSource source)
    {
        // On top of the shared checks, at most 8 securities and at least one field are allowed.
        if (!TrySecurities(parameters, out var securities, out var fields, out var error) ||
            securities.Count > 8 || fields.Count == 0)
            return Bad("RequestCallAuctionDataAsync", "host_auction_invalid_request");
        try
        {
            var result = new Dictionary<string, object?>(StringComparer.Ordinal);
            // Source results are stored as returned, without Sanitize.
            foreach (var sec in securities)
                result[sec.Key] = await source.RequestAuctionAsync(sec.Security, fields, token)
                    .ConfigureAwait(false);
            return DshHostApi.Ok(result);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception) { return Bad("RequestCallAuctionDataAsync", "host_auction_failed"); }
    }

    private static async Task<object?> QueryAuctionAsync(JsonElement parameters,
        CancellationToken token, IDshAuctionSource source)
    {
        // Only the four listed property names are passed to DshBlockParameters.Only, and exactly
        // one security must be given.
        if (!DshBlockParameters.Only(parameters, "securities", "date", "auctionType", "fields") ||
            !DshHostApi.TryReadProperty(parameters, "securities", out var rawSecurities) ||
            !DshHostApi.TryReadSecurities(rawSecurities, 1, "host_auction", out var items, out var error) ||
            items.Count != 1)
        { return Bad("QueryCallAuctionDataAsync", "host_auction_invalid_request"); }
        var item = items[0];
        var security = new Security(item.Market, item.Code);
        // Besides passing Security.IsGood, the market must be one of the three listed codes.
        if (!Security.IsGood(security) || item.Market is not ("USHA" or "USZA" or "USTM"))
            return Bad("QueryCallAuctionDataAsync", "host_auction_unsupported_market");
        // At 20:00 UTC it is already 04:00 the next day at UTC+8, so "today" moves forward a day.
        var now = DateTimeOffset.UtcNow.ToOffset(AuctionOffset);
        var today = DateOnly.FromDateTime(now.DateTime);
        var date = today;
        // Presence is checked with TryGetProperty, so an explicit null date counts as given and
        // fails; a given date must be yyyy-MM-dd and not later than today.
        if (parameters.TryGetProperty("date", out _) &&
            (!DshHostApi.TryReadString(parameters, "date", 10, out var rawDate) ||
                !DateOnly.TryParseExact(rawDate, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out date) || date > today))
            return Bad("QueryCallAuctionDataAsync", "host_auction_invalid_date");
        // Defaults to the opening auction; the length limit of 7 fits both "opening" and
        // "closing".
        string auctionType = "opening";
        if (parameters.TryGetProperty("auctionType", out _) &&
            (!DshHostApi.TryReadString(parameters, "auctionType", 7, out auctionType) ||
             auctionType is not ("opening" or "closing")))
            return Bad("QueryCallAuctionDataAsync", "host_auction_invalid_request");
        // Field 1 always comes first; given IDs drop duplicates and reject 0, so [10, 1, 10]
        // becomes [1, 10].
        var fields = new List<uint> { 1 };
        if (parameters.TryGetProperty("fields", out var fieldsRaw))
        {
            if (fieldsRaw.ValueKind != JsonValueKind.Array ||
                fieldsRaw.GetArrayLength() is > 32 or 0)
                return Bad("QueryCallAuctionDataAsync", "host_invalid_fields");
            foreach (var raw in fieldsRaw.EnumerateArray())
            {
                if (raw.ValueKind != JsonValueKind.Number || !raw.TryGetUInt32(out var id) || id == 0)
                    return Bad("QueryCallAuctionDataAsync", "host_invalid_fields");
                if (!fields.Contains(id)) fields.Add(id);
            }
        }
        else fields.AddRange([10, 13, 19]);
        try
        {
            var snapshot = await source.QueryAuctionAsync(security, date,
                auctionType == "closing", fields, token).ConfigureAwait(false);
            var rows = snapshot.Rows.Select(Sanitize).ToArray();
            // The rows go under a key joining market and code, such as "USHA" plus the code;
            // notification is set when the day is not a trading day or when there are no rows, and
            // is null otherwise.
            return DshHostApi.Ok(new
            {
                success = true,
                tradeDate = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                timezone = "Asia/Shanghai",
                auctionType,
                isTradeDay = snapshot.IsTradeDay,
                rowCount = rows.Length,
                source = "snapshot",
                notification = !snapshot.IsTradeDay ? "当天不是交易日"
                    : rows.Length == 0 ? "暂无集合竞价数据" : (string?)null,
                dates = new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    [$"{item.Market}{item.Code}"] = rows
                }
            });
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception) { return Bad("QueryCallAuctionDataAsync", "host_auction_failed"); }
    }

    /// <summary>
    /// Without timeRange the date is "0" and the check passes; tradeDate must be an integer with
    /// eight digits that parses as yyyyMMdd, so 1234567 fails on length.
    /// </summary>
    private static bool TryDate(JsonElement p, out string date, out string error)
    {
        date = "0"; error = "host_invalid_date";
        if (!DshHostApi.TryReadProperty(p, "timeRange", out var tr)) return true;
        if (tr.ValueKind != JsonValueKind.Object || !tr.TryGetProperty("tradeDate", out var v) ||
            v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out var d))
            return false;
        var s = d.ToString(CultureInfo.InvariantCulture);
        if (s.Length != 8 || !DateTime.TryParseExact(s, "yyyyMMdd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out _))
            return false;
        date = s;
        return true;
    }

    /// <summary>
    /// Returns true with 100 when count is absent; a present count that is not a number, or falls
    /// outside 1 to 10000, fails.
    /// </summary>
    private static bool TryCount(JsonElement p, out int count, out string error)
    {
        count = 100; error = "host_tick_invalid_count";
        if (!DshHostApi.TryReadProperty(p, "count", out var raw)) return true;
        return raw.ValueKind == JsonValueKind.Number && raw.TryGetInt32(out count) &&
               count is >= 1 and <= 10000;
    }
    /// <summary>
    /// Logs the code under the API name and returns the matching failure object.
    /// </summary>
    private static object? Bad(string api, string code)
    {
        DshHostApi.LogFailure(api, code); return DshHostApi.Fail(code);
    }
}

/*
 * Serves three host requests for stock data: trade status or nearby trade days, recent event lists
 * for one security, and an overview of a market's main indices. Each handler validates the JSON
 * request strictly, queries the quote service, the block source or the trade calendar, and returns
 * a DshHostApi Ok or Fail payload. Create wraps every handler in the private Api class. That class
 * reports availability through the shared online callback and turns any exception, other than the
 * caller's own cancellation, into a generic failure result. The handlers keep no mutable state of
 * their own.
 */
using System.Globalization;
using System.Text.Json;
using GalvaRia.Business.TradeDayAndTimeManager;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal static class DshPublicStockApis
{
    private const string StockStatus = "Dsh.Host.StockStatus";
    private const string StockEvents = "Dsh.Host.StockInfoEvents";
    private const string MarketOverview = "Dsh.Host.MarketOverview";

    /// <summary>
    /// All three Api instances share one online predicate; the quote service and block source are
    /// captured in closures when Create runs.
    /// </summary>
    internal static IReadOnlyList<IDshHostRequestApi> Create(
        IQuoteDataCore quote,
        IDshBlockSource blocks,
        Func<bool> online)
        => [
            new Api(StockStatus, online, TradeStatusAsync),
            new Api(StockEvents, online, (request, token) => StockEventsAsync(quote, request, token)),
            new Api(MarketOverview, online,
                (request, token) => MarketOverviewAsync(quote, blocks, request, token))
        ];

    private static async Task<object> TradeStatusAsync(JsonElement request, CancellationToken token)
    {
        // Validation runs left to right: the allowed key list, then the security, then an action
        // of at most 20 characters that must be one of the two names.
        if (!DshBlockParameters.Only(request, "action", "market", "code", "date", "prev", "next")
            || !DshHostApi.TryReadSecurity(request, out var identity)
            || !DshHostApi.TryReadString(request, "action", 20, out var action)
                || action is not ("getTradeStatus" or "getTradeDays"))
            return DshHostApi.Fail("host_stock_status_invalid_request");
        // Only these three market codes are accepted, and the check happens before any calendar
        // lookup.
        if (identity.Market is not ("USHA" or "USZA" or "USTM"))
            return DshHostApi.Fail("host_stock_status_unsupported_market");
        // By default the clock is the current UTC time shifted by AuctionOffset and kept as a
        // plain wall-clock DateTime. A "date" property replaces it, and a date-only value such as
        // "2024-01-05" parses to midnight.
        var clock = DateTimeOffset.UtcNow.ToOffset(DshHostTrendTick.AuctionOffset).DateTime;
        if (request.TryGetProperty("date", out _) && (!DshHostApi.TryReadString(request, "date", 19, out var dateText)
            || !DateTime.TryParseExact(dateText, ClockFormats, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out clock))) return DshHostApi.Fail("host_stock_status_invalid_date");
        // prev and next default to 0 and must each lie in 0..60. getTradeDays needs at least one
        // of them above zero, so prev=0 with next=0 fails. getTradeStatus rejects either key if it
        // is present at all, even with the value 0.
        if (!DshHostApi.TryReadOptionalInt(request, "prev", 0, out var prev) || prev is < 0 or > 60
            || !DshHostApi.TryReadOptionalInt(request, "next", 0, out var next) || next is < 0 or > 60
            || (action == "getTradeDays"
                ? prev + next == 0
                : request.TryGetProperty("next", out _) || request.TryGetProperty("prev", out _)))
            return DshHostApi.Fail("host_stock_status_invalid_range");
        var security = new Security(identity.Market, identity.Code);
        if (!Security.IsGood(security)) return DshHostApi.Fail("host_invalid_security");
        // ReadCalendarAsync throws when the calendar is missing, and the Api wrapper turns that
        // into a failure result.
        var calendar = await ReadCalendarAsync(security, clock, token).ConfigureAwait(false);
        // Trade days are yyyyMMdd strings, so ordinal comparison matches chronological order.
        var day = clock.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        var open = calendar.TradeDays.Contains(day);
        if (action == "getTradeDays")
        {
            // With prev=2, next=1 and a trading day 20240105, this takes the two latest days
            // before it, adds the day itself, takes the earliest day after it, and returns at most
            // 4 entries newest-first as "yyyy-MM-ddT00:00:00". On a non-trading day only the
            // neighbouring days are returned.
            var before = calendar.TradeDays.Where(value => string.CompareOrdinal(value, day) < 0)
                .OrderDescending().Take(prev);
            var after = calendar.TradeDays.Where(value => string.CompareOrdinal(value, day) > 0)
                .Order().Take(next);
            var days = before.Concat(open ? [day] : Array.Empty<string>()).Concat(after).OrderDescending()
                .Select(value => DateTime.ParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture)
                    .ToString("yyyy-MM-dd'T'00:00:00", CultureInfo.InvariantCulture)).ToArray();
            return DshHostApi.Ok(new
            {
                code = identity.Code,
                market = identity.Market,
                date = clock.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                after = next,
                before = prev,
                days
            });
        }
        var manager = TradeDayAndTimeManager.GetInstance();
        // Sessions are fetched only on a trade day; each session is then tested as a half-open
        // interval from Item1 up to, but not including, Item2.
        var sessions = open ? manager.GetTradeTimeListByTradeDay(calendar, day,
            manager.GetBeijingTimeConvertArg(calendar, day, security)) : [];
        // A trade day without sessions is treated as a calendar failure rather than reported as
        // Closed.
        if (open && sessions.Count == 0)
            return DshHostApi.Fail("host_stock_status_calendar_unavailable");
        var at = TimeOnly.FromDateTime(clock);
        // The call-auction windows are fixed and inclusive, and they are checked before session
        // membership. So 09:20 on a trade day, or exactly 15:00, gives CallAuction even if a
        // session covers that time.
        var call = open && ((at >= new TimeOnly(9, 15) && at <= new TimeOnly(9, 25))
            || (at >= new TimeOnly(14, 57) && at <= new TimeOnly(15, 0)));
        var trading = open && sessions.Any(session => clock >= session.Item1 && clock < session.Item2);
        var status = call ? "CallAuction" : trading ? "InTrading" : "Closed";
        // The status value collapses non-trading hours and non-trade days into Closed, while the
        // text keeps the two cases apart.
        var text = call ? "集合竞价" : trading ? "盘中交易" : open ? "非交易时段" : "非交易日";
        return DshHostApi.Ok(new
        {
            code = identity.Code,
            market = identity.Market,
            now = clock.ToString(ClockFormats[0], CultureInfo.InvariantCulture),
            isTradeDay = open,
            tradeStatusType = status,
            tradeStatusName = text,
            statusName = status,
            inCallAuction = call,
            utcOffsetSeconds = "28800",
            marketTimeText = text
        });
    }
    private static async Task<object> StockEventsAsync(
        IQuoteDataCore quote, JsonElement request, CancellationToken token)
    {
        // max_count must lie in 0..100, and 0 means up to 100 rows for each list.
        if (!DshBlockParameters.Only(request, "market", "code", "type", "max_count")
            || !DshHostApi.TryReadSecurity(request, out var identity)
            || !DshHostApi.TryReadOptionalInt(request, "max_count", 0, out var count)
                || count is < 0 or > 100)
            return DshHostApi.Fail("host_stock_events_invalid_request");
        // type defaults to "all". When the key is present, the read replaces the default and must
        // give one of the four names.
        var type = "all";
        if (request.TryGetProperty("type", out _) && (!DshHostApi.TryReadString(request, "type", 16, out type)
            || type is not ("all" or "news" or "announcement" or "courier")))
            return DshHostApi.Fail("host_stock_events_invalid_request");
        var security = new Security(identity.Market, identity.Code);
        if (!Security.IsGood(security)) return DshHostApi.Fail("host_invalid_security");
        var result = new Dictionary<string, object>
        {
            ["code"] = identity.Code,
            ["market"] = identity.Market
        };
        // Query keeps rows that have a non-blank title and an absolute http or https URL. It
        // orders them newest-first by time, falling back to ctime when time is default, caps the
        // count and formats the time. A null response or null data throws, so one failing group
        // fails the whole request.
        async Task<StockEvent[]> Query(InfoType group)
        {
            var response = await quote.RequestSecurityInfoListV2(security, group).WaitAsync(token)
                .ConfigureAwait(false);
            return response?.data is { } data ? data.Where(row => !string.IsNullOrWhiteSpace(row.title)
            && Uri.TryCreate(row.url, UriKind.Absolute, out var uri)
            && uri.Scheme is "https" or "http")
                .OrderByDescending(row => row.time == default ? row.ctime : row.time)
                .Take(count == 0 ? 100 : count).Select(row => new StockEvent(row.id, row.title,
                    (row.time == default ? row.ctime : row.time)
                    .ToString(ClockFormats[0], CultureInfo.InvariantCulture), row.url,
                    row.summary, row.extra_name)).ToArray() : throw new InvalidOperationException("Stock events unavailable.");
        }
        if (type is "all" or "news") result["news"] = await Query(InfoType.stock_info).ConfigureAwait(false);
        if (type is "all" or "announcement")
        {
            // Announcements and research reports are fetched concurrently and each list is already
            // capped. The merged list is re-sorted by its fixed-width time text and capped again,
            // so count=5 gives up to 10 rows, of which 5 are kept.
            var parts = await Task.WhenAll(Query(InfoType.announcement), Query(InfoType.stock_research_report))
                .ConfigureAwait(false);
            result["announcements"] = parts.SelectMany(part => part)
                .OrderByDescending(row => row.time).Take(count == 0 ? 100 : count).ToArray();
        }
        if (type is "all" or "courier") result["courier"] = await Query(InfoType.into_kxyd).ConfigureAwait(false);
        return DshHostApi.Ok(result);
    }
    private static async Task<object> MarketOverviewAsync(
        IQuoteDataCore quote, IDshBlockSource blocks, JsonElement request, CancellationToken token)
    {
        // market defaults to "ashare", and each include flag defaults to true through TryReadFlag.
        string market = "ashare";
        if (!DshBlockParameters.Only(request,
            "market", "includeLimit", "includeHotIndex", "includeMarketState")
            || (request.TryGetProperty("market", out _) && (!DshHostApi.TryReadString(
                request, "market", 7, out market) || market is not ("ashare" or "hkshare" or "usshare")))
            || !TryReadFlag(request, "includeLimit", out var includeLimit)
            || !TryReadFlag(request, "includeHotIndex", out var includeHot)
            || !TryReadFlag(request, "includeMarketState", out var includeState))
            return DshHostApi.Fail("host_market_overview_invalid_request");
        // Each market has a fixed index list. indices[0] is the one read later for marketState.
        var indices = market switch
        {
            "ashare" => new[] { new Security("USHI", "1A0001"), new Security("USZI", "399001"),
                new Security("USTI", "899050") },
            "hkshare" => new[] { new Security("UHKI", "HSI") },
            _ => new[] { new Security("UFII", "SPX"), new Security("UFII", "DJI"), new Security("UFII", "NDX") }
        };
        var hot = Array.Empty<Security>();
        // For US markets the hot list is just the indices. Other markets take the securities
        // returned by a block sort on rise_percentage, dropping any string that does not give a
        // good Security.
        if (includeHot)
        {
            if (market == "usshare")
                hot = indices;
            else
            {
                var page = await blocks.SortAsync(market == "ashare" ? Blocks.hy_index_bk.id : 52297,
                    (int)QuoteFields.rise_percentage.FieldID, 1, 0, 5, token).ConfigureAwait(false);
                hot = page.Securities.Select(Security.FromString).Where(Security.IsGood).ToArray();
            }
        }
        QuoteField[] fields =
        [
            QuoteFields.security_name, QuoteFields.rise_percentage,
            QuoteFields.transaction_amount, QuoteFields.rise_count, QuoteFields.fall_count
        ];
        // Limit counts are requested only for non-US markets, so for usshare limitUpCount and
        // limitDownCount are always null.
        if (includeLimit && market != "usshare") fields =
        [
            .. fields, QuoteFields.rise_limit_count, QuoteFields.fall_limit_count
        ];
        // One realtime request covers the indices and the hot securities. Distinct removes the
        // duplicates that appear when hot equals indices.
        var response = await quote.RequestRealtimeV2(
            indices.Concat(hot).Distinct(), fields).WaitAsync(token).ConfigureAwait(false);
        var data = response?.data;
        if (data == null || data.Count <= 0)
            return DshHostApi.Fail("host_market_overview_unavailable");
        // Number returns null when the security or field is missing, when the value does not
        // convert to double, or when the result is NaN or infinite. A raw value is wrapped in a
        // FieldValue unless it already is one.
        double? Number(Security security, QuoteField field)
        {
            if (!data.TryGetValue(security, out var row) || !row.TryGetValue(field, out var raw))
                return null;
            var value = raw is FieldValue already ? already : new FieldValue(raw);
            return value.TryValueAsDouble(out var number) && double.IsFinite(number) ? number : null;
        }
        // Rows are built only for indices that appear in the response.
        var rows = indices.Where(data.ContainsKey).Select(index => new
        {
            market = index.Market.ToString(),
            code = index.Code.ToString(),
            name = data[index].GetValueOrDefault(QuoteFields.security_name)?.ToString(),
            changePercent = Number(index, QuoteFields.rise_percentage),
            turnover = Number(index, QuoteFields.transaction_amount),
            riseCount = Number(index, QuoteFields.rise_count),
            fallCount = Number(index, QuoteFields.fall_count),
            limitUpCount = Number(index, QuoteFields.rise_limit_count),
            limitDownCount = Number(index, QuoteFields.fall_limit_count)
        }).ToArray();
        // The request fails when no index has a change percent, and that includes the case of no
        // rows at all.
        if (rows.All(row => !row.changePercent.HasValue))
            return DshHostApi.Fail("host_market_overview_unavailable");
        // Enumerable.Sum over nullable doubles skips nulls, so an index without limit counts adds
        // nothing. If every count is null, the total is 0 rather than null.
        var valued = rows.Where(row => row.changePercent.HasValue).ToArray();
        return DshHostApi.Ok(new
        {
            marketType = market.ToUpperInvariant(),
            upLimit = valued.Length == 0 ? (double?)null : valued.Sum(row => row.limitUpCount),
            downLimit = valued.Length == 0 ? (double?)null : valued.Sum(row => row.limitDownCount),
            labels = valued.Length == 0 ? null : valued.Select(row => row.market).ToArray(),
            hotIndices = includeHot ? hot.Where(data.ContainsKey).Select(index => new
            {
                code = index.Code.ToString(),
                name = data[index].GetValueOrDefault(QuoteFields.security_name)?.ToString(),
                riseRate = Number(index, QuoteFields.rise_percentage)
            }).ToArray() : null,
            marketState = includeState ? new
            {
                sh000001_riseRate = Number(indices[0], QuoteFields.rise_percentage)
            } : null,
            indices = rows
        });
    }

    /// <summary>
    /// An absent key counts as true. A present key must be a JSON boolean, so "yes" or 1 makes the
    /// request invalid.
    /// </summary>
    private static bool TryReadFlag(JsonElement request, string key, out bool value)
    {
        value = true; if (!request.TryGetProperty(key, out var item)) return true;
        if (item.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return false;
        value = item.GetBoolean(); return true;
    }
    /// <summary>
    /// Adapts a handler delegate to IDshHostRequestApi, giving it a fixed name, an availability
    /// check and uniform error handling.
    /// </summary>
    private sealed class Api : IDshHostRequestApi
    {
        private readonly string name;
        private readonly Func<bool> online;
        private readonly Func<JsonElement, CancellationToken, Task<object>> execute;
        public Api(string name, Func<bool> online,
            Func<JsonElement, CancellationToken, Task<object>> execute)
        {
            this.name = name; this.online = online; this.execute = execute;
        }
        public string Name => name;
        public bool IsAvailable() => online();
        public async Task<object> HandleAsync(JsonElement parameters, CancellationToken token)
        {
            // An OperationCanceledException is rethrown only when this call's token was cancelled.
            // Any other cancellation is logged and returned as a failure, like every other
            // exception.
            try { return await execute(parameters, token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception) { DshHostApi.LogFailure(name, "host_public_stock_query_failed"); return DshHostApi.Fail("host_public_stock_query_failed"); }
        }
    }
    /// <summary>
    /// Loads the trade calendar for a security and date. The calendar must hold at least one trade
    /// day beginning with the date's year, so a date in 2025 needs some "2025…" entry; otherwise
    /// this throws.
    /// </summary>
    internal static async Task<TradeDayTime> ReadCalendarAsync(Security security,
        DateTime date, CancellationToken token)
    {
        var calendar = await TradeDayAndTimeManager.GetInstance().GetTradeDayTime(security, date)
            .WaitAsync(token).ConfigureAwait(false);
        var year = date.ToString("yyyy", CultureInfo.InvariantCulture);
        if (calendar == null || !calendar.TradeDays.Any(day => day.StartsWith(year, StringComparison.Ordinal)))
            throw new InvalidOperationException("Trade calendar unavailable.");
        return calendar;
    }
    /// <summary>
    /// The first format serves both as the output layout and as the first layout tried when
    /// parsing, so the order of the two formats matters.
    /// </summary>
    private static readonly string[] ClockFormats = ["yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd"];
    private sealed record StockEvent(string id, string title, string time,
        string url, string @abstract, string type);
}

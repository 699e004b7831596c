/*
 * Wraps the quote core's trend, trade-history and auction requests and turns each reply into rows
 * of field-id-to-value dictionaries through DshTrendTickReplies. Each method builds QuoteField
 * descriptors from the caller's numeric ids and awaits the core call through WaitAsync, so the
 * token can end the wait. It then projects the reply against the caller's original field list. The
 * auction methods first compute a Unix-second window, and QueryAuctionAsync also checks the
 * trading calendar and reformats each row's time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>通过行情核心请求日内分时、分笔与集合竞价数据。</summary>
internal sealed class DshQuoteTrendTickSource(IQuoteDataCore core) : IDshTrendSource, IDshTickSource,
    IDshAuctionSource
{
    /// <summary>
    /// Field 10 is always added to the request, and Distinct keeps it from appearing twice, while
    /// MergeTrend still receives only the caller's fields.
    /// </summary>
    public async Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> RequestAsync(
        Security security,
        string date,
        IReadOnlyList<uint> fields,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        QuoteField[] qfields = fields.Append(10u).Distinct()
            .Select(id => new QuoteField(id, "", FieldDataType.Integer, 1)).ToArray();
        IEnumerable<ITrendReplyData> replies = await core.RequestTrendV2(security, date, qfields)
            .WaitAsync(token).ConfigureAwait(false);
        // WaitAsync only stops waiting on cancellation, so this second check also catches a token
        // cancelled just as the reply arrived.
        token.ThrowIfCancellationRequested();
        return DshTrendTickReplies.MergeTrend(replies, fields);
    }

    /// <summary>
    /// Implemented explicitly, so this overload is reachable only through an IDshTickSource
    /// reference.
    /// </summary>
    async Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> IDshTickSource.RequestAsync(
        Security security,
        string date,
        int count,
        IReadOnlyList<uint> fields,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        List<QuoteField> qfields = fields.Select(id => new QuoteField(id, "", FieldDataType.Integer, 1)).ToList();
        // A date of "0" is sent as null; any other string is passed through unchanged.
        IHistoryTradeReplyData? reply = await core.RequestTradeHistoryV2(security, 0, count, qfields,
                date == "0" ? null : date, true, null)
            .WaitAsync(token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        return DshTrendTickReplies.ProjectTick(reply, fields);
    }

    /// <summary>集合竞价按上海时区当日 9:15 起十分钟请求。</summary>
    public async Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> RequestAuctionAsync(
        Security security, IReadOnlyList<uint> fields, CancellationToken token)
    {
        TimeSpan offset = TimeSpan.FromHours(8);
        // The day comes from the current UTC instant shifted to UTC+8. At 17:00 UTC it is already
        // 01:00 the next day there, so that next day's window is requested.
        DateTimeOffset shanghai = DateTimeOffset.UtcNow.ToOffset(offset);
        DateTime day = shanghai.Date;
        // Start is 09:15 at UTC+8 (01:15 UTC) in Unix seconds, and end adds 600 seconds, closing
        // the window at 09:25.
        long start = new DateTimeOffset(day.AddHours(9).AddMinutes(15), offset).ToUnixTimeSeconds();
        long end = start + 10 * 60;
        // Field 1 is always requested first and is deduplicated if the caller also asked for it.
        IEnumerable<QuoteField> qfields = fields.Prepend(1u).Distinct()
            .Select(id => new QuoteField(id, "", FieldDataType.Integer, 1));
        IAuctionReplyData reply = await core.RequestAuctionV2(security,
                start.ToString(CultureInfo.InvariantCulture), end.ToString(CultureInfo.InvariantCulture), qfields)
            .WaitAsync(token).ConfigureAwait(false);
        return reply.data.Select(row => DshTrendTickReplies.ProjectTimeRow(row, fields)).ToArray();
    }

    /// <summary>非交易日返回空快照；开盘竞价自 9:15 起十分钟，收盘竞价自 14:57 起三分钟。</summary>
    public async Task<DshAuctionSnapshot> QueryAuctionAsync(
        Security security,
        DateOnly date,
        bool closing,
        IReadOnlyList<uint> fields,
        CancellationToken token)
    {
        var calendar = await DshPublicStockApis.ReadCalendarAsync(security, date.ToDateTime(TimeOnly.MinValue),
            token).ConfigureAwait(false);
        // Trading days are matched as yyyyMMdd strings. A date absent from the calendar returns an
        // unavailable, empty snapshot without any quote request.
        if (!calendar.TradeDays.Contains(date.ToString("yyyyMMdd", CultureInfo.InvariantCulture)))
        {
            return new DshAuctionSnapshot(false, []);
        }

        TimeSpan offset = DshHostTrendTick.AuctionOffset;
        DateTime d = date.ToDateTime(TimeOnly.MinValue);
        // The closing auction starts at 14:57 and spans 180 seconds, and the opening auction
        // starts at 09:15 and spans 600 seconds, both in the AuctionOffset zone.
        long start = new DateTimeOffset(d.AddHours(closing ? 14 : 9).AddMinutes(closing ? 57 : 15), offset)
            .ToUnixTimeSeconds();
        long end = start + (closing ? 3 : 10) * 60;
        IAuctionReplyData reply = await core.RequestAuctionV2(security,
                start.ToString(CultureInfo.InvariantCulture), end.ToString(CultureInfo.InvariantCulture),
                fields.Select(id => new QuoteField(id, "", FieldDataType.Integer, 1)))
            .WaitAsync(token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        IReadOnlyDictionary<string, object?>[] rows = reply.data.Select(values =>
        {
            IReadOnlyDictionary<string, object?> row = DshTrendTickReplies.ProjectTimeRow(values, fields);
            // Each projected row must carry a boxed long under "time". A missing key or another
            // type throws here and fails the whole snapshot.
            long time = (long)row["time"]!;
            Dictionary<string, object?> projected = row.Where(pair => pair.Key != "time")
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            // The time column is dropped and its value reappears under key "1" as "yyyy-MM-dd
            // HH:mm:ss" in the auction offset, replacing any projected field 1.
            projected["1"] = DateTimeOffset.FromUnixTimeSeconds(time).ToOffset(offset)
                .ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return (IReadOnlyDictionary<string, object?>)projected;
        }).ToArray();
        return new DshAuctionSnapshot(true, rows);
    }
}

/*
 * Loads A-share quote-header values that come from separate queries: an industry name, one concept
 * name, the trailing cash dividend per share, and the previous session's 09:25 trade amount and
 * daily volume. Each requested key starts its own query through ReadAsync, which adds a timeout
 * and turns any failure into a null value. The auction keys first need the trade calendar to find
 * the previous trading day. All queries are then awaited together. The result holds only non-null
 * values and a refresh time. By default that time is next day 09:15 China time. It moves to
 * today's 09:15 when auction keys are loaded before the auction, and to one minute from now after
 * a failure or a missing calendar.
 */
using GalvaRia.Business.Formatting;
using GalvaRia.Business.TradeDayAndTimeManager;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using System.Globalization;

namespace GalvaRia.Product.Pages;

/// <summary>
/// A 股行情头附加查询。将不同数据形态转换为表头项可读取的值。
/// </summary>
internal static class QuoteHeaderStockSupplement
{
    /// <summary>
    /// These constants are compared ordinally against QuoteHeaderField.Key.
    /// </summary>
    internal const string Industry = "industry";
    internal const string Concepts = "concepts";
    internal const string DividendYield = "dividend-yield";
    internal const string AuctionAmountRatio = "auction-price-ratio";
    internal const string AuctionVolumeRatio = "auction-volume-ratio";

    /// <summary>
    /// Returns true for exactly the five keys above, so a caller can tell which fields need
    /// LoadAsync.
    /// </summary>
    internal static bool NeedsSupplement(QuoteHeaderField field)
        => field.Key is Industry or Concepts or DividendYield or AuctionAmountRatio or AuctionVolumeRatio;

    internal static async Task<QuoteHeaderSupplement> LoadAsync(
        Security security,
        IReadOnlyList<QuoteHeaderField> fields,
        CancellationToken cancellationToken)
    {
        var quote = ServiceLocator.GetService<IQuoteDataCore>();
        // A fixed +8 offset gives China wall-clock time, so today is the China date. For example,
        // 01:30 UTC becomes 09:30 on the same China day.
        var now = DateTimeOffset.UtcNow.ToOffset(ChinaOffset);
        var today = DateOnly.FromDateTime(now.DateTime);
        // Duplicate field keys collapse, so each query is started at most once.
        var keys = fields.Select(field => field.Key).ToHashSet(StringComparer.Ordinal);
        var pending = new List<Task<(string Key, object? Value, bool Failed)>>();
        var refreshAfter = new DateTimeOffset(today.AddDays(1).ToDateTime(AuctionStart), ChinaOffset);
        if (keys.Contains(Industry))
        {
            pending.Add(ReadAsync(Industry, async () => ParseIndustry(await quote.RequestIndustryNameV2([security]).ConfigureAwait(false)), cancellationToken));
        }
        if (keys.Contains(Concepts))
        {
            pending.Add(ReadAsync(Concepts, async () => ParseConcepts(await quote.RequestSecurityBlockNamesV2(security).ConfigureAwait(false)), cancellationToken));
        }
        if (keys.Contains(DividendYield))
        {
            pending.Add(ReadAsync(DividendYield, async () =>
            {
                var dividend = await ServiceLocator.GetService<IF10QueryPort>()
                    .GetTrailingCashDividendPerShareAsync(security, today, cancellationToken)
                    .ConfigureAwait(false);
                return dividend.HasValue ? (double?)dividend.Value : null;
            }, cancellationToken));
        }
        if (keys.Contains(AuctionAmountRatio) || keys.Contains(AuctionVolumeRatio))
        {
            // The calendar is awaited before the auction queries because they depend on it. Its
            // window starts 14 days back. A failed read gives a null Value, and its Failed flag is
            // handled by the null check below rather than in results.
            var calendar = await ReadAsync("交易日历", async () => await TradeDayAndTimeManager.GetInstance().GetTradeDayTime(security, today.AddDays(-14).ToDateTime(TimeOnly.MinValue)).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
            if (calendar.Value is TradeDayTime tradeDays)
            {
                // Before 09:15 the session is still yesterday's date. At 08:00 it is yesterday,
                // and at 10:00 it is today.
                var session = TimeOnly.FromDateTime(now.DateTime) < AuctionStart ? today.AddDays(-1) : today;
                // yyyyMMdd strings sort chronologically under ordinal comparison. The code keeps
                // days up to the session, dedupes them, sorts newest first and takes two. For
                // example, a Monday session with trade days Thursday, Friday, Monday gives
                // [Monday, Friday], and sessions[1] is Friday.
                var sessions = tradeDays.TradeDays.Where(day => string.CompareOrdinal(day, FormatDay(session)) <= 0).Distinct(StringComparer.Ordinal).OrderDescending(StringComparer.Ordinal).Take(2).ToArray();
                // With fewer than two trading days in the window, or an unparseable day, no
                // auction query starts and those keys stay absent.
                if (sessions.Length == 2 && DateOnly.TryParseExact(sessions[1], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var previous))
                {
                    if (keys.Contains(AuctionAmountRatio))
                    {
                        pending.Add(ReadAsync(AuctionAmountRatio, () => ReadPreviousAuctionAsync(quote, security, previous), cancellationToken));
                    }
                    if (keys.Contains(AuctionVolumeRatio))
                    {
                        pending.Add(ReadAsync(AuctionVolumeRatio, () => ReadPreviousVolumeAsync(quote, security, sessions[1]), cancellationToken));
                    }
                }
            }
            // Before the auction starts, the header refreshes at today's 09:15 instead of
            // tomorrow's.
            if (TimeOnly.FromDateTime(now.DateTime) < AuctionStart)
            {
                refreshAfter = new DateTimeOffset(today.ToDateTime(AuctionStart), ChinaOffset);
            }
            // A missing calendar shortens the refresh to one minute unless an earlier refresh is
            // already set.
            if (calendar.Value is null && now.AddMinutes(1) < refreshAfter)
            {
                refreshAfter = now.AddMinutes(1);
            }
        }
        // ReadAsync catches every exception, so WhenAll here does not fault.
        var results = await Task.WhenAll(pending).ConfigureAwait(false);
        var values = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var result in results)
        {
            // Null results are left out, so an absent key means no value. Each key is queued at
            // most once, so Add cannot hit a duplicate.
            if (result.Value is not null)
            {
                values.Add(result.Key, result.Value);
            }
            if (result.Failed && now.AddMinutes(1) < refreshAfter)
            {
                refreshAfter = now.AddMinutes(1);
            }
        }
        return new QuoteHeaderSupplement(values, refreshAfter);
    }

    /// <summary>
    /// Waits at most 12 seconds. A timeout or any other error is logged and marked Failed.
    /// Cancellation by the caller's own token returns null without Failed.
    /// </summary>
    private static async Task<(string Key, object? Value, bool Failed)> ReadAsync(string key, Func<Task<object?>> read, CancellationToken cancellationToken)
    {
        try
        {
            return (key, await read().WaitAsync(Timeout, cancellationToken).ConfigureAwait(false), false);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return (key, null, false);
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged.
            LogHelper.Quote.LogWarn($"[QuoteHeaderStockSupplement] {key} 查询失败: {ex.GetType().Name}");
            return (key, null, true);
        }
    }

    /// <summary>
    /// Needs at least three comma-separated fields and returns the trimmed second one. For example,
    /// "A,B,C" gives "B".
    /// </summary>
    private static string? ParseIndustry(IDataResponseV2 response)
    {
        if (response.IsBad) return null;
        var fields = response.AsString().Trim().Split(',');
        return fields.Length >= 3 && !string.IsNullOrWhiteSpace(fields[1]) ? fields[1].Trim() : null;
    }

    /// <summary>
    /// Records split on ';' and fields on ','. The code keeps records with at least five fields
    /// whose fifth field is "3", and returns the first distinct second field in response order. For
    /// example, "x,Alpha,y,z,3;x,Beta,y,z,2" gives "Alpha".
    /// </summary>
    private static string? ParseConcepts(IDataResponseV2 response)
    {
        if (response.IsBad) return null;
        var concepts = response.AsString().Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(static record => record.Trim().Split(','))
            .Where(static fields => fields.Length >= 5 && fields[4] == "3" && !string.IsNullOrWhiteSpace(fields[1]))
            .Select(static fields => fields[1].Trim())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return concepts.Length > 0 ? concepts[0] : null;
    }

    /// <summary>
    /// Requests one daily candle for the previous day. It keeps the row whose date string equals
    /// that day and returns its positive volume, or null if no row matches.
    /// </summary>
    private static async Task<object?> ReadPreviousVolumeAsync(IQuoteDataCore quote, Security security, string previous)
    {
        var history = await quote.RequestCandleV2(security, Periods.day, 1, previous, [QuoteFields.date_time, QuoteFields.transaction_volume], new RightArgs()).ConfigureAwait(false);
        return history.data.Where(row => row.TryGetValue(QuoteFields.date_time, out var day) && day.ValueAsString() == previous)
            .Select(row => PositiveNumber(row, QuoteFields.transaction_volume)).FirstOrDefault();
    }

    /// <summary>
    /// Looks for trades in [09:25:00, 09:26:00) of the previous day, newest first, and returns the
    /// first positive amount, or null.
    /// </summary>
    private static async Task<object?> ReadPreviousAuctionAsync(IQuoteDataCore quote, Security security, DateOnly previous)
    {
        var match = previous.ToDateTime(AuctionMatch);
        var rows = await quote.RequestTradeHistoryV2(security, match.AddSeconds(59), 1, new List<QuoteField>(2) { QuoteFields.date_time, QuoteFields.transaction_amount }, FormatDay(previous), false).ConfigureAwait(false);
        return rows.data.Where(item => item.date_time >= match && item.date_time < match.AddMinutes(1))
            .OrderByDescending(static item => item.date_time)
            .Select(static item => PositiveNumber(item.values, QuoteFields.transaction_amount))
            .FirstOrDefault(static amount => amount.HasValue);
    }

    /// <summary>
    /// A missing, NaN, infinite, zero or negative value becomes null. For example, 0 gives null and
    /// 1500 gives 1500.
    /// </summary>
    private static double? PositiveNumber(Dictionary<QuoteField, FieldValue> values, QuoteField field)
    {
        var number = values.TryGetValue(field, out var value) ? value.ValueAsDouble() : double.NaN;
        return double.IsFinite(number) && number > 0 ? number : null;
    }

    private static string FormatDay(DateOnly date) => date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

    /// <summary>
    /// The fixed offset has no daylight saving.
    /// </summary>
    private static readonly TimeSpan ChinaOffset = TimeSpan.FromHours(8);
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(12);
    private static readonly TimeOnly AuctionStart = new(9, 15), AuctionMatch = new(9, 25);
}

/*
 * Finds the time of the most recent US after-hours trade for the quote header. NYSE and AMEX
 * securities are queried on the BATS NYSE market, and Nasdaq securities on BATS Nasdaq. The loop
 * walks back weekday sessions for up to seven calendar days. For each session, ReadSessionAsync
 * searches from 16:00:01 to 20:00 Eastern, or to now if that session is still running. A found
 * trade is stored as HH:mm Eastern time. The header refreshes every 15 seconds while after-hours
 * trading is live. Otherwise it refreshes at today's regular close, or an hour later once that
 * close has passed.
 */
using GalvaRia.Business.Formatting;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using System.Globalization;

namespace GalvaRia.Product.Pages;

/// <summary>
/// 美股行情头附加查询，读取最近一笔盘后成交时间。
/// </summary>
internal static class QuoteHeaderUsSupplement
{
    internal const string ExtendedTradeTime = "us-time";
    private static readonly TimeZoneInfo Eastern = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");
    /// <summary>
    /// These are the regular close, the early close and the end of after-hours trading, all in
    /// Eastern time.
    /// </summary>
    private static readonly TimeOnly RegularClose = new(16, 0), EarlyClose = new(13, 0), ExtendedClose = new(20, 0);
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    internal static async Task<QuoteHeaderSupplement> LoadAsync(
        Security security,
        IReadOnlyList<QuoteHeaderField> fields,
        CancellationToken cancellationToken)
    {
        var now = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, Eastern);
        var firstDay = DateOnly.FromDateTime(now.DateTime);
        var market = security.Market.IsOneOf(Markets.UsaNyse, Markets.UsaAmes) ? Markets.UsaBatsNyse
            : security.Market.IsOneOf(Markets.UsaNasdaqQ, Markets.UsaNasdaqS) ? Markets.UsaBatsNsdq : security.Market;
        var quoteSecurity = new Security(market, security.Code);
        var quote = ServiceLocator.GetService<IQuoteDataCore>();
        var values = new Dictionary<string, object>(StringComparer.Ordinal);
        var regularClose = AtEastern(firstDay, RegularClose);
        // Before 16:00, today's after-hours has not started, so the search begins with yesterday
        // and refreshes at 16:00 today.
        var session = now < regularClose ? firstDay.AddDays(-1) : firstDay;
        var refresh = now < regularClose ? regularClose : now.AddHours(1);

        // Weekends are skipped but holidays are not. A holiday simply yields no trade, and the
        // loop moves to the day before.
        for (var days = 0; days < 7; days++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (session.DayOfWeek is not DayOfWeek.Sunday and not DayOfWeek.Saturday)
            {
                var extendedClose = AtEastern(session, ExtendedClose);
                // This is true only when now falls between today's 16:00 and 20:00, because every
                // older session's 20:00 has already passed.
                var inSession = now < extendedClose;
                var trade = await ReadSessionAsync(quote, security, quoteSecurity, session, inSession ? now : extendedClose, cancellationToken).ConfigureAwait(false);
                if (trade is { } latest)
                {
                    values[ExtendedTradeTime] = TimeZoneInfo.ConvertTime(latest, Eastern).ToString("HH:mm", CultureInfo.InvariantCulture);
                    return new QuoteHeaderSupplement(values, inSession ? now.AddSeconds(15) : refresh);
                }
                // While the session is live, an empty result retries in 15 seconds instead of
                // falling back to an older session.
                if (inSession)
                {
                    return new QuoteHeaderSupplement(values, now.AddSeconds(15));
                }
            }
            session = session.AddDays(-1);
        }
        return new QuoteHeaderSupplement(values, refresh);
    }

    private static async Task<DateTimeOffset?> ReadSessionAsync(
        IQuoteDataCore quote,
        Security security,
        Security quoteSecurity,
        DateOnly session,
        DateTimeOffset end,
        CancellationToken cancellationToken)
    {
        // The after-hours window starts one second after the regular close, and an end before that
        // returns null.
        var regularClose = AtEastern(session, RegularClose);
        var sessionBegin = regularClose.AddSeconds(1);
        if (end < sessionBegin)
        {
            return null;
        }
        // The code first tries the last three minutes. An end of 20:00 gives 19:57–20:00, and an
        // end of 16:01 gives 16:00:01–16:01.
        var firstWindowStart = end.AddMinutes(-3) > sessionBegin ? end.AddMinutes(-3) : sessionBegin;
        var trade = await WaitForRequestAsync(quote.RequestLatestUsExtendedTradeV2(quoteSecurity, firstWindowStart, end), cancellationToken).ConfigureAwait(false);
        if (!trade.HasValue && firstWindowStart > sessionBegin)
        {
            trade = await WaitForRequestAsync(quote.RequestLatestUsExtendedTradeV2(quoteSecurity, sessionBegin, firstWindowStart), cancellationToken).ConfigureAwait(false);
        }
        // This runs only for a finished session. If the last regular-session trend point is 13:00,
        // the day is treated as an early close and 13:00:01–16:00:01 is searched. Empty trend data
        // gives 00:00, which never matches. Null data throws out of LoadAsync.
        if (!trade.HasValue && end == AtEastern(session, ExtendedClose))
        {
            var trend = await WaitForRequestAsync(quote.RequestTrendSnapshotV2(security, session.ToString("yyyyMMdd", CultureInfo.InvariantCulture), [QuoteFields.date_time, QuoteFields.latest]), cancellationToken).ConfigureAwait(false);
            var points = trend.data ?? throw new InvalidOperationException("US regular-session trend query failed.");
            var lastTrend = TimeOnly.FromDateTime(points.Where(item => DateOnly.FromDateTime(item.date_time) == session).Select(item => item.date_time).DefaultIfEmpty().Max());
            if (lastTrend == EarlyClose)
            {
                trade = await WaitForRequestAsync(quote.RequestLatestUsExtendedTradeV2(quoteSecurity, AtEastern(session, EarlyClose).AddSeconds(1), sessionBegin), cancellationToken).ConfigureAwait(false);
            }
        }
        return trade;
    }

    /// <summary>
    /// Waits up to 10 seconds. A timeout or cancellation is rethrown, so it ends LoadAsync, and
    /// other errors pass straight through.
    /// </summary>
    private static async Task<T> WaitForRequestAsync<T>(Task<T> request, CancellationToken cancellationToken)
    {
        try
        {
            return await request.WaitAsync(Timeout, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException)
        {
            // 超时或取消后仍观察原请求的失败异常，避免后台任务成为未观察异常。
            request.ContinueWith(
                static failed => { _ = failed.Exception; },
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            throw;
        }
    }

    /// <summary>
    /// The offset is taken for that wall-clock time, so daylight saving applies. For example, 16:00
    /// is UTC-4 in summer and UTC-5 in winter.
    /// </summary>
    private static DateTimeOffset AtEastern(DateOnly day, TimeOnly time)
    {
        var local = day.ToDateTime(time);
        return new DateTimeOffset(local, Eastern.GetUtcOffset(local));
    }
}

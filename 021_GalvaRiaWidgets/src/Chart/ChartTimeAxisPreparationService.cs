/*
 * Makes sure a security's trading-session axis is cached and registered before a chart uses it. It
 * checks the cached session string, the registered trade spans and the cached trade date against
 * the trade date expected now, and returns early when nothing is missing or stale. Otherwise it
 * fetches today's time info through the quote core, sharing one in-flight task per security, saves
 * it to TimeZoneMarketInfoService, and registers spans from the session with
 * SecurityTradeTimeManager.
 */
using GalvaRia.Business.TradeDayAndTimeManager;
using GalvaRia.Interface.Quote;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Widgets.Chart;

internal static class ChartTimeAxisPreparationService
{
    /// <summary>
    /// Holds one pending reload task per security so that concurrent callers await the same
    /// request; RunAxisReloadAsync removes its entry when it finishes.
    /// </summary>
    private static readonly ConcurrentDictionary<Security, Task<string>> _inflightAxisReloads = new();

    public static async Task EnsureTimeAxisReadyAsync(
        IQuoteDataCore? quoteCore,
        Security? security,
        CancellationToken token)
    {
        if (quoteCore == null || Security.IsNullOrBad(security)) return;

        var cachedSession = TimeZoneMarketInfoService.instance.GetSession(security, 0);
        // Holds whether a session string is already cached; it is passed as hasSession below and
        // set true once a fetch returns data.
        var needsReload = !string.IsNullOrEmpty(cachedSession);
        var hasRegisteredSpans = SecurityTradeTimeManager.GetCurrentSecurityTradeTime(security, 0).Count > 0;
        var cachedTradeDate = NormalizeTradeDate(TimeZoneMarketInfoService.instance.GetTradeDate(security));
        var expectedTradeDate = ResolveExpectedTradeDate(security);
        bool shouldReloadTradeAxis = ShouldReloadTradeAxis(
            needsReload,
            hasRegisteredSpans,
            cachedTradeDate,
            expectedTradeDate);

        if (!shouldReloadTradeAxis) return;

        bool tradeDateStale = IsTradeDateStale(cachedTradeDate, expectedTradeDate);

        // Fetch when no session is cached or the date is stale; a cached session with missing
        // spans and a current date skips the fetch and just registers the cached session.
        if (!needsReload || tradeDateStale)
        {
            // WaitAsync(token) cancels only this caller's wait, not the shared fetch; an empty
            // result keeps the old session and flag.
            var data = await GetOrStartAxisReloadAsync(quoteCore, security).WaitAsync(token).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(data))
            {
                cachedSession = data;
                needsReload = true;
            }
        }

        if (!needsReload) return;

        // Register when spans are missing or the date moved; registration errors are logged
        // instead of thrown.
        if (!hasRegisteredSpans || tradeDateStale)
        {
            try
            {
                var convertArg = TradeTimeConvertArgFactory.GetTimeConvertArg(security, false, security);
                TradeTimeSpanCollection spans = default;
                SecurityTradeTimeManager.TrySetTradeTime(security, cachedSession, convertArg, out spans, 0);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($@"[ChartTimeAxis] register failed, security={security}, error={ex}");
            }
        }
    }

    /// <summary>
    /// Determines whether the cached Trade axis must be reloaded from the topic.
    /// It must be reloaded when:
    /// 1. No session string is cached for this security, OR
    /// 2. No trade spans are registered, OR
    /// 3. The cached trade date is stale compared to the expected trade date.
    /// </summary>
    internal static bool ShouldReloadTradeAxis(
        bool hasSession,
        bool hasRegisteredSpans,
        string cachedTradeDate,
        string expectedTradeDate)
    {
        if (!hasSession || !hasRegisteredSpans)
        {
            return true;
        }

        return IsTradeDateStale(cachedTradeDate, expectedTradeDate);
    }

    /// <summary>
    /// Determines whether the cached trade date is stale compared to the expected trade date.
    /// Both dates must be non-empty to make a valid comparison.
    /// </summary>
    private static bool IsTradeDateStale(string cachedTradeDate, string expectedTradeDate)
    {
        // An empty date on either side counts as not stale, so an unknown date alone never forces
        // a reload.
        return !string.IsNullOrEmpty(cachedTradeDate)
            && !string.IsNullOrEmpty(expectedTradeDate)
            && !string.Equals(cachedTradeDate, expectedTradeDate, StringComparison.Ordinal);
    }

    private static Task<string> GetOrStartAxisReloadAsync(
        IQuoteDataCore quoteCore,
        Security security)
    {
        // The static factory takes its inputs through the state tuple; the dictionary keeps one
        // task per key even if the factory runs more than once under contention.
        var task = _inflightAxisReloads.GetOrAdd(
            security,
            static (s, state) => RunAxisReloadAsync(state.quoteCore, s),
            (quoteCore, security));
        // If the fetch finished synchronously, its finally may have run before GetOrAdd stored the
        // task, which would leave a completed entry behind; the key-value overload removes that
        // entry only if it still maps to this task.
        if (task.IsCompleted)
        {
            _inflightAxisReloads.TryRemove(new KeyValuePair<Security, Task<string>>(security, task));
        }

        return task;
    }

    private static async Task<string> RunAxisReloadAsync(IQuoteDataCore quoteCore, Security security)
    {
        try
        {
            var data = await quoteCore.RequestTodayTimeInfoV2(security).ConfigureAwait(false);
            // Empty or null response: nothing is saved and callers see an empty string.
            if (string.IsNullOrEmpty(data))
            {
                return string.Empty;
            }

            TimeZoneMarketInfoService.instance.SaveData(security, data);
            // Returns the session read back after saving rather than the raw response.
            return TimeZoneMarketInfoService.instance.GetSession(security, 0) ?? string.Empty;
        }
        finally
        {
            // Runs on success or exception, so a failed fetch is attempted again by the next
            // caller; exceptions still reach the awaiting callers.
            _inflightAxisReloads.TryRemove(security, out _);
        }
    }

    private static string ResolveExpectedTradeDate(Security security)
    {
        try
        {
            var tradeDate = TradeDayAndTimeManager.GetInstance().GetTradeDate(security, DateTime.Now, Periods.one_min);
            // A default date maps to empty; otherwise the result is yyyyMMdd, the same eight-digit
            // shape that NormalizeTradeDate produces.
            return tradeDate == default ? string.Empty : tradeDate.ToString("yyyyMMdd");
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError(
                $@"[ChartTimeAxis] resolve trade date failed, security={security}, error={ex}");
            return string.Empty;
        }
    }

    private static string NormalizeTradeDate(string? raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return string.Empty;
        }

        // Keeps only digits and takes the first eight; e.g. ab12-34-5678x gives 12345678, while
        // fewer than eight digits gives empty.
        var characters = raw.Where(char.IsDigit).ToArray();
        if (characters.Length < 8)
        {
            return string.Empty;
        }

        return new string(characters, 0, 8);
    }
}

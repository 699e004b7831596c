/*
 * Turns raw market-initialization events into debounced, readiness-checked MarketInitial
 * notifications raised on the UI thread. Each event invalidates that market's cache and bumps a
 * per-market version. Unless the market is already waiting, it is also put on a shared queue. At
 * most one background loop drains the queue: it waits a random delay before its first item and a
 * retry delay before each later one, then asks the quote core whether the market is ready.
 * Depending on the answer it publishes, requeues, or stops waiting and publishes anyway, and a
 * newer event supersedes a check that is already in flight.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Avalonia.Threading;
using GalvaRia.Business.TradeDayAndTimeManager;
using GalvaRia.Interface.Quote;
using GalvaRia.Logging;
using GalvaRia.Util;
using GalvaRia.Interface.QuoteResponse;

namespace GalvaRia.Business.MarketInitialNotify;

public sealed class QuoteMarketInitialNotificationService
    : IQuoteMarketInitialNotificationService, IDisposable
{
    /// <summary>
    /// Defaults for the public constructor: a random 4 to 6 s settle delay, 3 s between queued
    /// checks, and five attempts before an inconclusive market is published anyway.
    /// </summary>
    private const int InitialNotificationDelayMinMs = 4000;
    private const int InitialNotificationDelayMaxMs = 6000;
    private const int ReadyCheckRetryDelayMs = 3000;
    private const int MaxReadyCheckAttempts = 5;
    private readonly IQuoteDataCore _quoteDataCore;
    private readonly IQuoteMarketInitializationNotificationService _marketInitializationNotificationService;
    private readonly IQuoteMarketCacheInvalidationService _marketCacheInvalidationService;
    private readonly int _initialNotificationDelayMinMs;
    private readonly int _initialNotificationDelayMaxMs;
    private readonly int _readyCheckRetryDelayMs;
    private readonly int _maxReadyCheckAttempts;
    /// <summary>
    /// Runs publication callbacks; it can be injected through the internal constructor and
    /// otherwise uses the Avalonia UI dispatcher.
    /// </summary>
    private readonly Action<Action> _postToUiThread;
    /// <summary>
    /// Per-market state keyed by the exact market code, with each entry carrying its own lock.
    /// </summary>
    private readonly ConcurrentDictionary<string, MarketPendingState> _pendingStates =
        new ConcurrentDictionary<string, MarketPendingState>(StringComparer.Ordinal);
    /// <summary>
    /// A market appears here at most once, because every enqueue first flips its state's IsQueued
    /// from false to true under that state's lock.
    /// </summary>
    private readonly ConcurrentQueue<string> _pendingMarkets = new ConcurrentQueue<string>();
    /// <summary>
    /// Guards _isSchedulerRunning so that at most one ProcessPendingMarketsAsync loop is active.
    /// </summary>
    private readonly object _schedulerSyncRoot = new object();
    private bool _isSchedulerRunning;
    private volatile bool _disposed;

    public event Action<string>? MarketInitial;

    public QuoteMarketInitialNotificationService(
        IQuoteDataCore quoteDataCore,
        IQuoteMarketInitializationNotificationService marketInitializationNotificationService,
        IQuoteMarketCacheInvalidationService marketCacheInvalidationService)
        : this(
            quoteDataCore,
            marketInitializationNotificationService,
            marketCacheInvalidationService,
            InitialNotificationDelayMinMs,
            InitialNotificationDelayMaxMs,
            ReadyCheckRetryDelayMs,
            MaxReadyCheckAttempts)
    {
    }

    internal QuoteMarketInitialNotificationService(
        IQuoteDataCore quoteDataCore,
        IQuoteMarketInitializationNotificationService marketInitializationNotificationService,
        IQuoteMarketCacheInvalidationService marketCacheInvalidationService,
        int initialNotificationDelayMinMs,
        int initialNotificationDelayMaxMs,
        int readyCheckRetryDelayMs,
        int maxReadyCheckAttempts,
        Action<Action>? postToUiThread = null)
    {
        _quoteDataCore = quoteDataCore ?? throw new ArgumentNullException(nameof(quoteDataCore));
        _marketInitializationNotificationService = marketInitializationNotificationService
                                                   ?? throw new ArgumentNullException(
                                                       nameof(marketInitializationNotificationService));
        _marketCacheInvalidationService = marketCacheInvalidationService
                                          ?? throw new ArgumentNullException(nameof(marketCacheInvalidationService));
        // Arguments are clamped rather than rejected: negative delays become 0, a maximum below
        // the minimum becomes the minimum, and fewer than one attempt becomes one.
        _initialNotificationDelayMinMs = Math.Max(0, initialNotificationDelayMinMs);
        _initialNotificationDelayMaxMs = Math.Max(
            _initialNotificationDelayMinMs,
            initialNotificationDelayMaxMs);
        _readyCheckRetryDelayMs = Math.Max(0, readyCheckRetryDelayMs);
        _maxReadyCheckAttempts = Math.Max(1, maxReadyCheckAttempts);
        _postToUiThread = postToUiThread ?? PostToDispatcher;

        // This handler is the only entry point for new markets, and Dispose removes it.
        _marketInitializationNotificationService.MarketInitialized += OnMarketInitialized;
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _marketInitializationNotificationService.MarketInitialized -= OnMarketInitialized;
        // Setting the flag stops the scheduler at its next check, but a check already in flight
        // may still finish and publish.
        _disposed = true;
        GC.SuppressFinalize(this);
    }

    private void OnMarketInitialized(QuoteMarketInitializationInfo info)
    {
        if (_disposed)
            return;

        // Market codes must be exactly two characters and a time-index day must be present;
        // anything else is logged with NULs shown as '@' and dropped.
        if (string.IsNullOrWhiteSpace(info.Market)
            || info.Market.Length != 2
            || string.IsNullOrWhiteSpace(info.TimeIndexDay))
        {
            LogHelper.Quote.LogError(
                $"QuoteMarketInitialNotificationService.OnMarketInitialized: 非法市场初始化消息。market={info.Market}, timeIndexDay={info.TimeIndexDay}, raw={info.RawMessage.Replace('\0', '@')}");
            return;
        }

        // The cache is invalidated at once, even when the notification itself is later merged or
        // delayed.
        _marketCacheInvalidationService.InvalidateMarketCache(info.Market);

        MarketPendingState state = _pendingStates.GetOrAdd(
            info.Market,
            static _ => new MarketPendingState());

        bool shouldEnqueue = false;
        int version;

        // Each event raises Version and resets RetryCount, so a check still running for an older
        // version is treated as stale and retries start over.
        lock (state.SyncRoot)
        {
            state.TimeIndexDay = info.TimeIndexDay;
            state.Version += 1;
            state.RetryCount = 0;
            version = state.Version;

            // If the market is already queued, the new day and version are merged into the waiting
            // entry instead of adding a second one.
            if (!state.IsQueued)
            {
                state.IsQueued = true;
                shouldEnqueue = true;
            }
        }

        string queueAction = shouldEnqueue ? "enqueued" : "merged";
        LogHelper.Quote.LogInfo(
            $"QuoteMarketInitialNotificationService.OnMarketInitialized: market={info.Market}, version={version}, timeIndexDay={info.TimeIndexDay}, queueAction={queueAction}, raw={NormalizeLogText(info.RawMessage)}");

        if (!shouldEnqueue)
            return;

        _pendingMarkets.Enqueue(info.Market);

        EnsureSchedulerRunning();
    }

    /// <summary>
    /// Starts the loop only when none is running; the flag is set under the lock, and the loop is
    /// started outside it without being awaited.
    /// </summary>
    private void EnsureSchedulerRunning()
    {
        lock (_schedulerSyncRoot)
        {
            if (_disposed || _isSchedulerRunning)
                return;

            _isSchedulerRunning = true;
        }

        _ = ProcessPendingMarketsAsync();
    }

    private async Task ProcessPendingMarketsAsync()
    {
        // This flag is local to one run of the loop, so each fresh run waits the random delay once
        // before its first check.
        bool shouldApplyInitialDelay = true;

        try
        {
            while (!_disposed)
            {
                string? market = TryDequeueNextMarket();
                if (string.IsNullOrWhiteSpace(market))
                {
                    // The empty queue is checked again under the scheduler lock before the flag is
                    // cleared. An enqueue that lands before this recheck is picked up here, and
                    // one that lands after it finds the flag cleared and starts a new loop.
                    lock (_schedulerSyncRoot)
                    {
                        market = TryDequeueNextMarket();
                        if (string.IsNullOrWhiteSpace(market))
                        {
                            _isSchedulerRunning = false;
                            return;
                        }
                    }
                }

                if (shouldApplyInitialDelay)
                {
                    // Random.Next excludes its upper bound, hence the +1, so with the defaults the
                    // delay is 4000 to 6000 ms inclusive.
                    int delayMs = Random.Shared.Next(_initialNotificationDelayMinMs, _initialNotificationDelayMaxMs + 1);
                    LogHelper.Quote.LogInfo(
                        $"QuoteMarketInitialNotificationService: 全局调度进入随机延迟，delayMs={delayMs}");
                    await Task.Delay(delayMs).ConfigureAwait(false);
                    shouldApplyInitialDelay = false;
                }
                else
                {
                    // Every later item waits the retry delay, whichever market it is, so queued
                    // markets are checked one at a time at that spacing.
                    await Task.Delay(_readyCheckRetryDelayMs).ConfigureAwait(false);
                }

                if (_disposed)
                    return;

                await ProcessSingleMarketAttemptAsync(market).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // Any unexpected exception clears the running flag and restarts the loop, so the
            // markets still queued are processed.
            lock (_schedulerSyncRoot)
            {
                _isSchedulerRunning = false;
            }

            LogHelper.Quote.LogError(
                $"QuoteMarketInitialNotificationService.ProcessPendingMarketsAsync Error: ex={ex}");
            EnsureSchedulerRunning();
        }
    }

    private string? TryDequeueNextMarket()
    {
        if (_pendingMarkets.TryDequeue(out string? market))
            return market;

        return null;
    }

    private async Task ProcessSingleMarketAttemptAsync(string market)
    {
        if (!_pendingStates.TryGetValue(market, out MarketPendingState? state))
            return;

        string timeIndexDay;
        int version;
        int attempt;

        lock (state.SyncRoot)
        {
            // IsQueued is cleared before the check so that an event arriving during the check can
            // queue the market again.
            state.IsQueued = false;
            timeIndexDay = state.TimeIndexDay;
            version = state.Version;
            attempt = state.RetryCount + 1;
        }

        if (ShouldLogReadyCheckDetail(attempt))
        {
            LogHelper.Quote.LogInfo(
                $"QuoteMarketInitialNotificationService.ReadyCheckStart: market={market}, version={version}, attempt={attempt}, timeIndexDay={timeIndexDay}");
        }

        // The check runs outside the state lock, and its outcome is applied only after comparing
        // it with the version snapshot taken above.
        MarketReadyCheckResult readyCheckResult = await CheckMarketReadyAsync(market, timeIndexDay, attempt)
            .ConfigureAwait(false);

        bool shouldPublish = false;
        bool shouldRequeue = false;
        bool isStaleVersion = false;
        int latestVersion = version;
        bool isExplicitNotReady = false;

        lock (state.SyncRoot)
        {
            // A newer event arrived during the check, so the result is ignored and the market is
            // requeued without counting an attempt.
            if (state.Version != version)
            {
                isStaleVersion = true;
                latestVersion = state.Version;

                if (!state.IsQueued)
                {
                    state.IsQueued = true;
                    shouldRequeue = true;
                }
            }
            else if (readyCheckResult == MarketReadyCheckResult.Ready)
            {
                state.RetryCount = 0;
                shouldPublish = true;
            }
            else
            {
                // ExplicitNotReady requeues with no attempt cap, while Unknown requeues until the
                // limit and is then published anyway. For example, with five attempts, Unknown on
                // attempts 1 to 4 requeues and Unknown on attempt 5 publishes.
                state.RetryCount = attempt;

                if (readyCheckResult == MarketReadyCheckResult.ExplicitNotReady)
                {
                    isExplicitNotReady = true;
                    if (!state.IsQueued)
                    {
                        state.IsQueued = true;
                        shouldRequeue = true;
                    }
                }
                else if (attempt < _maxReadyCheckAttempts)
                {
                    if (!state.IsQueued)
                    {
                        state.IsQueued = true;
                        shouldRequeue = true;
                    }
                }
                else
                {
                    state.RetryCount = 0;
                    shouldPublish = true;
                }
            }
        }

        if (isStaleVersion)
        {
            LogHelper.Quote.LogInfo(
                $"QuoteMarketInitialNotificationService.Decision: market={market}, version={version}, latestVersion={latestVersion}, attempt={attempt}, result={readyCheckResult}, action=requeue-stale-version");
        }

        if (shouldRequeue)
        {
            _pendingMarkets.Enqueue(market);
        }

        if (isExplicitNotReady && ShouldLogExplicitNotReadyWait(attempt))
        {
            LogHelper.Quote.LogError(
                $"QuoteMarketInitialNotificationService.Decision: market={market}, version={version}, attempt={attempt}, result={readyCheckResult}, action=wait-explicit-not-ready, timeIndexDay={timeIndexDay}");
        }

        if (!shouldPublish)
            return;

        // Only Unknown can reach publication without a Ready result, so it is logged as an error.
        if (readyCheckResult == MarketReadyCheckResult.Unknown)
        {
            LogHelper.Quote.LogError(
                $"QuoteMarketInitialNotificationService.Decision: market={market}, version={version}, attempt={attempt}, result={readyCheckResult}, action=fail-open-publish, timeIndexDay={timeIndexDay}");
        }
        else
        {
            LogHelper.Quote.LogInfo(
                $"QuoteMarketInitialNotificationService.Decision: market={market}, version={version}, attempt={attempt}, result={readyCheckResult}, action=publish, timeIndexDay={timeIndexDay}");
        }

        PublishMarketInitial(market);
    }

    /// <summary>
    /// Request failures never escape: exceptions from the quote core are logged and reported as
    /// Unknown, which counts toward the attempt limit.
    /// </summary>
    private async Task<MarketReadyCheckResult> CheckMarketReadyAsync(string market, string timeIndexDay, int attempt)
    {
        try
        {
            IDataResponseV2 response = await _quoteDataCore.RequestMarketCheck(market, timeIndexDay)
                .ConfigureAwait(false);
            string responseText = response?.AsString() ?? string.Empty;
            MarketReadyCheckResult readyCheckResult = GetMarketReadyCheckResult(response, responseText);

            if (readyCheckResult == MarketReadyCheckResult.Ready)
            {
                LogHelper.Quote.LogInfo(
                    $"QuoteMarketInitialNotificationService.ReadyCheckResult: market={market}, attempt={attempt}, result=ready, isBad={response?.IsBad}, raw={NormalizeLogText(responseText)}");
                return readyCheckResult;
            }

            if (ShouldLogReadyCheckDetail(attempt))
            {
                LogHelper.Quote.LogInfo(
                    $"QuoteMarketInitialNotificationService.ReadyCheckResult: market={market}, attempt={attempt}, result={readyCheckResult}, isBad={response?.IsBad}, raw={NormalizeLogText(responseText)}");
            }

            return readyCheckResult;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError(
                $"QuoteMarketInitialNotificationService.WaitForMarketReadyAsync Error: market={market}, attempt={attempt}, ex={ex}");
        }

        return MarketReadyCheckResult.Unknown;
    }

    private static MarketReadyCheckResult GetMarketReadyCheckResult(IDataResponseV2? response, string responseText)
    {
        // A null or bad response, or a blank body, is treated as inconclusive rather than as a
        // refusal.
        if (response is not { IsBad: false })
            return MarketReadyCheckResult.Unknown;

        if (string.IsNullOrWhiteSpace(responseText))
            return MarketReadyCheckResult.Unknown;

        string cleaned = responseText.Replace("\0", string.Empty);

        // The body is read as '&'-separated key-value pairs after NULs are removed. Only a
        // timeindexinit value of "fail", in any letter case, means not ready; any other value, or
        // an absent key, means ready.
        var dict = TextHelper.ParseKeyValuePairs(cleaned, separators: new[] { '&' });

        if (dict.TryGetValue("timeindexinit", out string? rawValue))
        {
            return string.Equals(rawValue, "fail", StringComparison.OrdinalIgnoreCase)
                ? MarketReadyCheckResult.ExplicitNotReady
                : MarketReadyCheckResult.Ready;
        }

        return MarketReadyCheckResult.Ready;
    }

    private void PublishMarketInitial(string market)
    {
        // The time-zone service is told first, on the scheduler's thread. The event itself is
        // posted so handlers run on the UI thread, and their exceptions are logged instead of
        // escaping.
        TimeZoneMarketInfoService.instance.MarketChanged(market);

        _postToUiThread(() =>
        {
            try
            {
                LogHelper.Quote.LogInfo("QuoteMarketInitialNotificationService.PublishMarketInitial: market=" + market);
                MarketInitial?.Invoke(market);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError(
                    $"QuoteMarketInitialNotificationService.PublishMarketInitial Error: market={market}, ex={ex}");
            }
        });
    }

    private static void PostToDispatcher(Action action)
    {
        // Background priority lets the dispatcher handle higher-priority work before it raises the
        // event.
        Dispatcher.UIThread.Post(action, DispatcherPriority.Background);
    }

    private bool ShouldLogReadyCheckDetail(int attempt)
    {
        // With five attempts this logs attempts 1 to 5 and then every tenth, so a market stuck on
        // ExplicitNotReady does not flood the log.
        return attempt <= _maxReadyCheckAttempts || attempt % 10 == 0;
    }

    private bool ShouldLogExplicitNotReadyWait(int attempt)
    {
        // Logs an explicit not-ready wait once when the attempt count reaches the limit, and then
        // on every tenth attempt.
        return attempt == _maxReadyCheckAttempts || attempt % 10 == 0;
    }

    private static string NormalizeLogText(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        string cleaned = value.Replace('\0', '@');
        // Caps log text at 512 characters followed by "...".
        return cleaned.Length <= 512 ? cleaned : cleaned[..512] + "...";
    }

    private sealed class MarketPendingState
    {
        public object SyncRoot { get; } = new object();
        /// <summary>
        /// Version only grows, by one per accepted event, while RetryCount counts not-ready
        /// attempts since the last event or publication.
        /// </summary>
        public int Version { get; set; }
        public int RetryCount { get; set; }
        public bool IsQueued { get; set; }
        public string TimeIndexDay { get; set; } = string.Empty;
    }

    private enum MarketReadyCheckResult
    {
        Ready,
        ExplicitNotReady,
        Unknown
    }
}

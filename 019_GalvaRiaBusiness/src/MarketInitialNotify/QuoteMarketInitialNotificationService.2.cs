/*
 * Turns market-initialized messages into MarketInitial events raised on the UI thread, but only
 * after the market's readiness has been checked. Each incoming message invalidates the market
 * cache at once. It then updates a per-market pending state (latest day, version, retry count,
 * queued flag) and puts the market on a queue at most once. A single background loop drains the
 * queue. Before the first market of each run it waits a random delay, and before every later item
 * it waits a fixed retry delay. For each market it sends a readiness request and then decides
 * whether to publish, requeue or drop the item. The version counter lets a newer message that
 * arrives during a check replace the result of that check.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Avalonia.Threading;
using GalvaRia.Business.TradeDayAndTimeManager;
using GalvaRia.Interface.Quote;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.Business.MarketInitialNotify;

public sealed class QuoteMarketInitialNotificationService : IQuoteMarketInitialNotificationService, IDisposable
{
    private const int InitialNotificationDelayMinMs = 4000;
    private const int InitialNotificationDelayMaxMs = 6000;
    private const int ReadyCheckRetryDelayMs = 3000;
    private const int MaxReadyCheckAttempts = 5;

    /// <summary>
    /// Keyed by the two-character market code with ordinal comparison. Each state object is guarded
    /// by its own SyncRoot.
    /// </summary>
    private readonly ConcurrentDictionary<string, MarketPendingState> _pendingStates = new(StringComparer.Ordinal);
    /// <summary>
    /// The IsQueued flag keeps each market in this queue at most once at a time.
    /// </summary>
    private readonly ConcurrentQueue<string> _pendingMarkets = new();
    private readonly IQuoteDataCore _quoteDataCore;
    private readonly IQuoteMarketInitializationNotificationService _marketInitializationNotificationService;
    private readonly IQuoteMarketCacheInvalidationService _marketCacheInvalidationService;
    private readonly int _initialNotificationDelayMinMs;
    private readonly int _initialNotificationDelayMaxMs;
    private readonly int _readyCheckRetryDelayMs;
    private readonly int _maxReadyCheckAttempts;
    private readonly Action<Action> _postToUiThread;
    private readonly object _schedulerSyncRoot = new();
    /// <summary>
    /// Guarded by _schedulerSyncRoot. While true, one ProcessPendingMarketsAsync loop owns the
    /// queue.
    /// </summary>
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

    /// <summary>
    /// Clamps its inputs. For example, min 5000 and max 3000 turns max into 5000, so the random
    /// delay is always 5000 ms. A maxReadyCheckAttempts of 0 becomes 1.
    /// </summary>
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
            ?? throw new ArgumentNullException(nameof(marketInitializationNotificationService));
        _marketCacheInvalidationService = marketCacheInvalidationService
            ?? throw new ArgumentNullException(nameof(marketCacheInvalidationService));
        _initialNotificationDelayMinMs = Math.Max(0, initialNotificationDelayMinMs);
        _initialNotificationDelayMaxMs = Math.Max(_initialNotificationDelayMinMs, initialNotificationDelayMaxMs);
        _readyCheckRetryDelayMs = Math.Max(0, readyCheckRetryDelayMs);
        _maxReadyCheckAttempts = Math.Max(1, maxReadyCheckAttempts);
        // By default, work is posted to the Avalonia UI dispatcher at Background priority.
        _postToUiThread = postToUiThread ?? PostToDispatcher;

        _marketInitializationNotificationService.MarketInitialized += OnMarketInitialized;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _marketInitializationNotificationService.MarketInitialized -= OnMarketInitialized;
        // _disposed is volatile so the loop sees it. A check that is already running still
        // completes and may still publish.
        _disposed = true;
        GC.SuppressFinalize(this);
    }

    private void OnMarketInitialized(QuoteMarketInitializationInfo info)
    {
        if (_disposed)
        {
            return;
        }

        // Market must be exactly two characters and TimeIndexDay must not be blank; anything else
        // is logged and dropped.
        if (string.IsNullOrWhiteSpace(info.Market) ||
            info.Market.Length != 2 ||
            string.IsNullOrWhiteSpace(info.TimeIndexDay))
        {
            LogHelper.Quote.LogError($"QuoteMarketInitialNotificationService.OnMarketInitialized: 非法市场初始化消息。market={info.Market}, timeIndexDay={info.TimeIndexDay}, raw={info.RawMessage.Replace('\0', '@')}");
            return;
        }

        // Invalidation happens right away, before any delay or readiness check.
        _marketCacheInvalidationService.InvalidateMarketCache(info.Market);

        var pendingState = _pendingStates.GetOrAdd(info.Market, _ => new MarketPendingState());
        var shouldEnqueue = false;
        int version;

        // Each message keeps only the latest day, bumps Version and resets retries. If the market
        // is already queued, the message is merged. Example: three messages for one market before
        // the loop reaches it move Version from 1 to 3 and leave one queue entry.
        lock (pendingState.SyncRoot)
        {
            pendingState.TimeIndexDay = info.TimeIndexDay;
            pendingState.Version += 1;
            pendingState.RetryCount = 0;
            version = pendingState.Version;

            if (!pendingState.IsQueued)
            {
                pendingState.IsQueued = true;
                shouldEnqueue = true;
            }
        }

        var queueAction = shouldEnqueue ? "enqueued" : "merged";
        LogHelper.Quote.LogInfo(
            $"QuoteMarketInitialNotificationService.OnMarketInitialized: market={info.Market}, version={version}, timeIndexDay={info.TimeIndexDay}, queueAction={queueAction}, raw={NormalizeLogText(info.RawMessage)}");

        if (shouldEnqueue)
        {
            // Enqueued outside the state lock. EnsureSchedulerRunning then starts the loop if it
            // is idle.
            _pendingMarkets.Enqueue(info.Market);
            EnsureSchedulerRunning();
        }
    }

    private void EnsureSchedulerRunning()
    {
        lock (_schedulerSyncRoot)
        {
            if (_disposed || _isSchedulerRunning)
            {
                return;
            }

            _isSchedulerRunning = true;
        }

        // Fire-and-forget call. The loop catches its own exceptions and clears the running flag
        // itself.
        _ = ProcessPendingMarketsAsync();
    }

    private async Task ProcessPendingMarketsAsync()
    {
        var shouldApplyInitialDelay = true;

        try
        {
            while (!_disposed)
            {
                var market = TryDequeueNextMarket();
                if (string.IsNullOrWhiteSpace(market))
                {
                    // Dequeue again under the scheduler lock before stopping. An enqueuer's
                    // EnsureSchedulerRunning either runs before this lock, so its item is found
                    // here, or after the flag is cleared, so it starts a new loop. This way no
                    // item is left on the queue with no loop running.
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

                // The random delay applies only before the first market of a run; every later
                // item, including requeued ones, waits the fixed retry delay. With the defaults,
                // the first item waits 4000–6000 ms and each later item waits 3000 ms. The upper
                // bound of Random.Next is exclusive, hence the +1.
                if (shouldApplyInitialDelay)
                {
                    var initialDelayMs = Random.Shared.Next(
                        _initialNotificationDelayMinMs,
                        _initialNotificationDelayMaxMs + 1);
                    LogHelper.Quote.LogInfo($"QuoteMarketInitialNotificationService: 全局调度进入随机延迟，delayMs={initialDelayMs}");
                    await Task.Delay(initialDelayMs).ConfigureAwait(false);
                    shouldApplyInitialDelay = false;
                }
                else
                {
                    await Task.Delay(_readyCheckRetryDelayMs).ConfigureAwait(false);
                }

                if (_disposed)
                {
                    return;
                }

                await ProcessSingleMarketAttemptAsync(market).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // Unexpected errors clear the flag and start a fresh loop, which applies the random
            // initial delay again.
            lock (_schedulerSyncRoot)
            {
                _isSchedulerRunning = false;
            }

            LogHelper.Quote.LogError($"QuoteMarketInitialNotificationService.ProcessPendingMarketsAsync Error: ex={ex}");
            EnsureSchedulerRunning();
        }
    }

    private string? TryDequeueNextMarket()
    {
        return _pendingMarkets.TryDequeue(out var market) ? market : null;
    }

    private async Task ProcessSingleMarketAttemptAsync(string market)
    {
        if (!_pendingStates.TryGetValue(market, out var state))
        {
            return;
        }

        string timeIndexDay;
        int version;
        int attempt;

        lock (state.SyncRoot)
        {
            // IsQueued is cleared before the check starts, so a message that arrives during the
            // check queues the market again.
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

        var attemptResult = await CheckMarketReadyAsync(market, timeIndexDay, attempt).ConfigureAwait(false);

        var shouldPublish = false;
        var shouldRequeue = false;
        var staleRequeue = false;
        var shouldLogExplicitNotReadyWait = false;
        var latestVersion = version;

        // If Version changed, this result belongs to an older day: it is not published, and the
        // market is requeued if needed. Ready publishes. ExplicitNotReady requeues with no cap.
        // Unknown retries until attempt reaches the maximum and then publishes anyway. With the
        // default of 5, Unknown requeues on attempts 1–4 and publishes on attempt 5.
        lock (state.SyncRoot)
        {
            if (state.Version != version)
            {
                staleRequeue = true;
                latestVersion = state.Version;

                if (!state.IsQueued)
                {
                    state.IsQueued = true;
                    shouldRequeue = true;
                }
            }
            else if (attemptResult == MarketReadyCheckResult.Ready)
            {
                state.RetryCount = 0;
                shouldPublish = true;
            }
            else
            {
                // RetryCount keeps growing while the check reports explicitly not ready; the
                // growing count drives the log throttling below.
                state.RetryCount = attempt;
                if (attemptResult == MarketReadyCheckResult.ExplicitNotReady)
                {
                    shouldLogExplicitNotReadyWait = true;
                    if (!state.IsQueued)
                    {
                        state.IsQueued = true;
                        shouldRequeue = true;
                    }
                }
                else if (attempt >= _maxReadyCheckAttempts)
                {
                    state.RetryCount = 0;
                    shouldPublish = true;
                }
                else if (!state.IsQueued)
                {
                    state.IsQueued = true;
                    shouldRequeue = true;
                }
            }
        }

        if (staleRequeue)
        {
            LogHelper.Quote.LogInfo(
                $"QuoteMarketInitialNotificationService.Decision: market={market}, version={version}, latestVersion={latestVersion}, attempt={attempt}, result={attemptResult}, action=requeue-stale-version");
        }

        if (shouldRequeue)
        {
            _pendingMarkets.Enqueue(market);
        }

        // Explicit not-ready waits are logged only at attempt == max and at every tenth attempt.
        if (shouldLogExplicitNotReadyWait &&
            ShouldLogExplicitNotReadyWait(attempt))
        {
            LogHelper.Quote.LogError(
                $"QuoteMarketInitialNotificationService.Decision: market={market}, version={version}, attempt={attempt}, result={attemptResult}, action=wait-explicit-not-ready, timeIndexDay={timeIndexDay}");
        }

        if (!shouldPublish)
        {
            return;
        }

        // An Unknown result that reaches publishing is the fail-open case after the last attempt,
        // so it is logged as an error.
        if (attemptResult == MarketReadyCheckResult.Unknown)
        {
            LogHelper.Quote.LogError(
                $"QuoteMarketInitialNotificationService.Decision: market={market}, version={version}, attempt={attempt}, result={attemptResult}, action=fail-open-publish, timeIndexDay={timeIndexDay}");
        }
        else
        {
            LogHelper.Quote.LogInfo(
                $"QuoteMarketInitialNotificationService.Decision: market={market}, version={version}, attempt={attempt}, result={attemptResult}, action=publish, timeIndexDay={timeIndexDay}");
        }

        PublishMarketInitial(market);
    }

    /// <summary>
    /// Any exception, a null response or an empty response text ends as Unknown, which counts
    /// toward the retry limit.
    /// </summary>
    private async Task<MarketReadyCheckResult> CheckMarketReadyAsync(string market, string timeIndexDay, int attempt)
    {
        try
        {
            var response = await _quoteDataCore.RequestMarketCheck(market, timeIndexDay).ConfigureAwait(false);
            var responseText = response?.AsString() ?? string.Empty;
            var attemptResult = GetMarketReadyCheckResult(response, responseText);

            if (attemptResult == MarketReadyCheckResult.Ready)
            {
                LogHelper.Quote.LogInfo(
                    $"QuoteMarketInitialNotificationService.ReadyCheckResult: market={market}, attempt={attempt}, result=ready, isBad={response?.IsBad}, raw={NormalizeLogText(responseText)}");
                return attemptResult;
            }

            if (ShouldLogReadyCheckDetail(attempt))
            {
                LogHelper.Quote.LogInfo(
                    $"QuoteMarketInitialNotificationService.ReadyCheckResult: market={market}, attempt={attempt}, result={attemptResult}, isBad={response?.IsBad}, raw={NormalizeLogText(responseText)}");
            }

            return attemptResult;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"QuoteMarketInitialNotificationService.WaitForMarketReadyAsync Error: market={market}, attempt={attempt}, ex={ex}");
        }

        return MarketReadyCheckResult.Unknown;
    }

    /// <summary>
    /// Null, IsBad or blank responses give Unknown. Null characters are removed and the text is
    /// split on '&amp;' into key/value pairs. A missing "timeindexinit" key, or any value other
    /// than "fail" (case-insensitive), counts as Ready. Example: "timeindexinit=fail&amp;x=1" gives
    /// ExplicitNotReady.
    /// </summary>
    private static MarketReadyCheckResult GetMarketReadyCheckResult(GalvaRia.Interface.QuoteResponse.IDataResponseV2? response, string responseText)
    {
        if (response is null || response.IsBad)
        {
            return MarketReadyCheckResult.Unknown;
        }

        if (string.IsNullOrWhiteSpace(responseText))
        {
            return MarketReadyCheckResult.Unknown;
        }

        var parsedResponse = TextHelper.ParseKeyValuePairs(
            responseText.Replace("\0", string.Empty),
            false,
            '&');

        if (!parsedResponse.TryGetValue("timeindexinit", out var initResult))
        {
            return MarketReadyCheckResult.Ready;
        }

        if (string.Equals(initResult, "fail", StringComparison.OrdinalIgnoreCase))
        {
            return MarketReadyCheckResult.ExplicitNotReady;
        }

        return MarketReadyCheckResult.Ready;
    }

    private void PublishMarketInitial(string market)
    {
        // Runs on the scheduler's thread before the UI post, so time-zone info is updated before
        // subscribers hear about the change.
        TimeZoneMarketInfoService.instance.MarketChanged(market);

        // Handler exceptions are caught and logged so they do not escape the dispatcher callback.
        _postToUiThread(() =>
        {
            try
            {
                LogHelper.Quote.LogInfo($"QuoteMarketInitialNotificationService.PublishMarketInitial: market={market}");
                MarketInitial?.Invoke(market);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"QuoteMarketInitialNotificationService.PublishMarketInitial Error: market={market}, ex={ex}");
            }
        });
    }

    private static void PostToDispatcher(Action action)
    {
        Dispatcher.UIThread.Post(action, DispatcherPriority.Background);
    }

    /// <summary>
    /// All members except SyncRoot are read and written only while SyncRoot is locked.
    /// </summary>
    private sealed class MarketPendingState
    {
        public object SyncRoot { get; } = new();

        public int Version { get; set; }

        public int RetryCount { get; set; }

        public bool IsQueued { get; set; }

        public string TimeIndexDay { get; set; } = string.Empty;
    }

    /// <summary>
    /// Logs every attempt up to the maximum, then every tenth. With a maximum of 5, attempts 1–5,
    /// 10, 20 and so on are logged.
    /// </summary>
    private bool ShouldLogReadyCheckDetail(int attempt)
    {
        return attempt <= _maxReadyCheckAttempts || attempt % 10 == 0;
    }

    private bool ShouldLogExplicitNotReadyWait(int attempt)
    {
        return attempt == _maxReadyCheckAttempts || attempt % 10 == 0;
    }

    /// <summary>
    /// Null characters become '@', and text longer than 512 characters is cut to 512 with "..."
    /// appended.
    /// </summary>
    private static string NormalizeLogText(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var normalized = value.Replace('\0', '@');
        return normalized.Length <= 512
            ? normalized
            : normalized[..512] + "...";
    }

    private enum MarketReadyCheckResult
    {
        Ready,
        ExplicitNotReady,
        Unknown
    }
}

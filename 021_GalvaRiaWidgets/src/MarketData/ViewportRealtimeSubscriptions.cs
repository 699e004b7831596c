/*
 * Keeps the realtime push subscriptions for one viewport's set of securities and fields, all under
 * one lock. Update either keeps the current subscriptions when both sets are unchanged, or stops
 * everything and subscribes afresh. A fresh subscription registers each group that came back with
 * a job and parks the rest in _pending. Parked groups are retried by a backoff timer, once by a
 * repeated unchanged Update, and by RecoverMarket for a named market. Each retry pass runs only
 * while the viewport callback still reports current.
 */
using Avalonia.Threading;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace GalvaRia.Widgets.MarketData;

/// <summary>
/// Owns one viewport's realtime group generation. Successful groups register
/// immediately; failed groups retry on conservative backoff and after a market
/// is recovered. Retries stop once the viewport is no longer current.
/// </summary>
internal sealed class ViewportRealtimeSubscriptions : IDisposable
{
    private readonly WidgetFeedScope _feeds;
    private readonly string _keyPrefix;
    private readonly PushedEventHandler<IRealTimePushData> _onPushed;
    private readonly Action? _onRegistered;
    private readonly Action? _onStopped;
    private readonly Lock _gate = new();
    /// <summary>
    /// Groups still without a job, keyed by their position in the list from subscribe; that index
    /// is also part of the feed key.
    /// </summary>
    private readonly Dictionary<int, RealtimeSubscriptionGroupResult> _pending = new();
    /// <summary>
    /// Markets with a recovery pass already posted; timer passes skip their groups.
    /// </summary>
    private readonly HashSet<string> _recoveryMarkets = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<Security> _securities = [];
    private readonly HashSet<QuoteField> _fields = [];
    private IDisposable? _retryTimer;
    private Func<bool>? _isCurrentViewport;
    /// <summary>
    /// Incremented by every Stop; posted work and push callbacks compare it against a captured copy
    /// so that work from an older round does nothing.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Lets a timer callback that was already queued see that it was cancelled or replaced.
    /// </summary>
    private int _timerVersion;
    private int _timedRetries;
    private const int MaxTimedRetries = 5;
    private bool _retriedOnViewportUpdate;
    private bool _disposed;

    public ViewportRealtimeSubscriptions(WidgetFeedScope feeds,
        string keyPrefix,
        PushedEventHandler<IRealTimePushData> onPushed,
        Action? onRegistered = null,
        Action? onStopped = null)
    {
        _feeds = feeds;
        _keyPrefix = keyPrefix;
        _onPushed = onPushed;
        _onRegistered = onRegistered;
        _onStopped = onStopped;
    }

    internal void Update(IReadOnlyList<Security> securities,
        IReadOnlyList<QuoteField> fields,
        Func<IReadOnlyList<RealtimeSubscriptionGroupResult>> subscribe,
        Func<bool> isCurrentViewport)
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            if (securities.Count == 0)
            {
                Stop();
                return;
            }

            if (_securities.SetEquals(securities) && _fields.SetEquals(fields))
            {
                _isCurrentViewport = isCurrentViewport;
                // With unchanged sets, pending groups are retried at once only on the first such
                // update, and only when no market recovery is queued. Otherwise the update just
                // makes sure the backoff timer runs.
                if (_pending.Count > 0 && !_retriedOnViewportUpdate && _recoveryMarkets.Count == 0)
                {
                    _retriedOnViewportUpdate = true;
                    RunRetry();
                }
                else
                {
                    ScheduleRetry();
                }
                return;
            }

            // Stop clears the old sets and increments _generation before subscribing, so the new
            // registrations capture the new generation.
            Stop();
            var groups = subscribe();
            var index = 0;
            try
            {
                while (index < groups.Count)
                {
                    var current = index++;
                    var group = groups[current];
                    var job = group.Job;
                    if (job != null)
                    {
                        // For example, the third group is registered under the key
                        // prefix:2:security.
                        Register(current, group, job);
                    }
                    else
                    {
                        _pending.Add(current, group);
                    }
                }

                // The sets are filled only after every group is handled, so after a throw they
                // stay empty and the next Update subscribes again.
                _securities.UnionWith(securities);
                _fields.UnionWith(fields);
                _isCurrentViewport = isCurrentViewport;
                ScheduleRetry();
            }
            catch
            {
                Stop();
                // index already points past the group being handled when the exception came, so
                // this loop stops only the jobs of groups not yet reached.
                for (; index < groups.Count; index++)
                {
                    groups[index].Job?.Stop();
                }
                throw;
            }
        }
    }

    internal bool HasPendingMarket(string market)
    {
        lock (_gate)
            return _pending.Count > 0 && _isCurrentViewport?.Invoke() == true && ContainsPendingMarket(market);
    }

    internal void RecoverMarket(string market)
    {
        int generation;
        lock (_gate)
        {
            if (!ContainsPendingMarket(market) || _isCurrentViewport?.Invoke() != true)
                return;
            // Only the first market added to an empty set posts a pass; later markets join the set
            // and are taken by that same pass.
            if (!_recoveryMarkets.Add(market) || _recoveryMarkets.Count > 1)
                return;
            generation = _generation;
        }

        // Let queued state notifications finish before retrying the groups of
        // the recovered markets.
        Dispatcher.UIThread.Post(() =>
        {
            lock (_gate)
            {
                // A Stop since posting (new subscription, empty update or dispose) makes this pass
                // stale.
                if (generation != _generation)
                    return;

                var markets = _recoveryMarkets.ToArray();
                _recoveryMarkets.Clear();
                RunRetry(group => markets.Any(market => MatchesMarket(group, market)));
            }
        }, DispatcherPriority.Background);
    }

    private bool ContainsPendingMarket(string market)
        => _pending.Values.Any(group => MatchesMarket(group, market));

    private static bool MatchesMarket(RealtimeSubscriptionGroupResult group, string market)
        => group.RepresentativeSecurity.Market.IsMatchMainMarketName(market) ||
           string.Equals(((object)group.RepresentativeSecurity.Market).ToString(), market, StringComparison.OrdinalIgnoreCase);

    private void RunRetry(Func<RealtimeSubscriptionGroupResult, bool>? matches = null)
    {
        try
        {
            if (_isCurrentViewport?.Invoke() != true)
            {
                CancelRetryTimer();
                return;
            }
            // Iterates a snapshot because registered groups are removed from _pending inside the
            // loop.
            foreach (var (index, group) in _pending.ToArray())
            {
                if (matches is not null && !matches(group))
                    continue;
                // A group with no Retry delegate, or whose retry yields no job, stays pending.
                var job = group.Retry?.Invoke();
                if (job != null)
                {
                    Register(index, group, job);
                    _pending.Remove(index);
                }
            }

            if (_pending.Count == 0)
                CancelRetryTimer();
            else
                ScheduleRetry();
        }
        catch (Exception ex)
        {
            // After an exception, timer and update-triggered retries are switched off until Stop
            // resets these counters.
            _timedRetries = MaxTimedRetries;
            _retriedOnViewportUpdate = true;
            CancelRetryTimer();
            LogHelper.Quote.LogWarn($"[{_keyPrefix}] Realtime group recovery failed: {ex.GetType().Name}");
        }
    }

    private void Register(int index, RealtimeSubscriptionGroupResult group, IPushJob<IRealTimePushData> job)
    {
        // Active retries occur on the Avalonia UI thread. Drop any callback
        // copied by an older trigger before it can enter application code.
        var generation = _generation;
        var representative = group.RepresentativeSecurity;
        var added = _feeds.TryRegisterPushJob<IRealTimePushData>($"{_keyPrefix}:{index}:{representative}",
            representative,
            job,
            (sender, data) =>
            {
                // Push data for a job registered before the latest Stop is dropped. The check uses
                // Volatile.Read because callbacks don't take the lock.
                if (generation == Volatile.Read(ref _generation))
                    _onPushed(sender, data);
            });
        // The onRegistered callback runs only when the feed scope accepted the key.
        if (added)
            _onRegistered?.Invoke();
    }

    private void ScheduleRetry()
    {
        if (_pending.Count == 0 || _retryTimer != null || _timedRetries >= MaxTimedRetries)
            return;

        var timerVersion = unchecked(++_timerVersion);
        // The delay doubles per timed retry: 250, 500, 1000, 2000 and 4000 ms for retries 0 to 4.
        // The timer stops after five.
        var delay = TimeSpan.FromMilliseconds(250 * (1 << _timedRetries));
        _retryTimer = DispatcherTimer.RunOnce(() =>
        {
            lock (_gate)
            {
                if (timerVersion != _timerVersion)
                    return;
                _retryTimer = null;
                _timedRetries++;
                // Groups of markets with a queued recovery are left to that pass.
                RunRetry(group => !_recoveryMarkets.Any(market => MatchesMarket(group, market)));
            }
        }, delay, DispatcherPriority.Background);
    }

    private void CancelRetryTimer()
    {
        // Cancel any callback copied before this lock entry could dispose it.
        unchecked { _timerVersion++; }
        _retryTimer?.Dispose();
        _retryTimer = null;
    }

    internal void Stop()
    {
        lock (_gate)
        {
            // Interlocked pairs with the Volatile.Read in push callbacks that run outside the
            // lock.
            Interlocked.Increment(ref _generation);
            CancelRetryTimer();
            _pending.Clear();
            _isCurrentViewport = null;
            _securities.Clear();
            _fields.Clear();
            _timedRetries = 0;
            _retriedOnViewportUpdate = false;
            _recoveryMarkets.Clear();
            // Jobs that were registered with the feed scope are stopped here together.
            _feeds.StopAll();
            _onStopped?.Invoke();
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            Stop();
            // After disposal, the feed scope is gone and any later Update returns early.
            _feeds.Dispose();
        }
    }
}

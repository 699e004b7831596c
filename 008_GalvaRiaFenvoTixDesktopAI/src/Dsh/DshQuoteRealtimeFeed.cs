/*
 * Adapts a quote data core to the Dsh realtime contract: one-shot snapshot requests, grouped
 * realtime push subscriptions and single-security trend subscriptions. Requested entries become
 * market/code securities, and bad ones are dropped. Several caller keys can share one security, so
 * each reply row fans out to every key. The feed keeps an online gate and raises OnlineChanged
 * only when the gate's answer flips. Each Scope owns the leases made by Subscribe and
 * SubscribeTrend and forwards connection and market interruptions to them. A released lease stops
 * its job keys, and the scope's widget feed is disposed once the scope is disposed and no lease
 * remains.
 */
using System.Collections.Concurrent;
using System.Globalization;
using GalvaRia.Business.Layout;
using GalvaRia.Model;
using System.Threading;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed class DshQuoteRealtimeFeed : IDshRealtimeFeed
{
    private readonly IQuoteDataCore _quotes;
    private readonly IQuoteReconnectNotificationService? _connection;
    private readonly IQuoteMarketInitialNotificationService? _marketInitial;
    private readonly DshQuoteOnlineGate _onlineGate;
    private readonly object _onlineEventLock = new();
    private Action? _onlineChanged;

    internal DshQuoteRealtimeFeed(
        IQuoteDataCore quotes,
        IQuoteMarketInitialNotificationService? marketInitial = null,
        IQuoteReconnectNotificationService? connection = null)
    {
        _quotes = quotes;
        // When no connection service is passed, the quote core is used if it implements one;
        // otherwise the connection stays null and every check below treats it as connected (true).
        _connection = connection ?? quotes as IQuoteReconnectNotificationService;
        _marketInitial = marketInitial ?? quotes as IQuoteMarketInitialNotificationService;
        // The gate is seeded with the connection state at construction time.
        _onlineGate = new DshQuoteOnlineGate(_connection?.IsQuoteConnected ?? true);
        if (_connection is { } connection1)
        {
            connection1.Onlined += HandleOnlined;
            connection1.Offlined += HandleOfflined;
        }
        if (_marketInitial is { } marketInitial1)
            marketInitial1.MarketInitial += HandleMarketInitial;
    }

    public bool SupportsTrend => true;

    /// <summary>
    /// The answer comes from the gate, given the live connection flag read on each call.
    /// </summary>
    public bool IsOnline => _onlineGate.IsOnline(_connection?.IsQuoteConnected ?? true);

    /// <summary>
    /// Custom accessors take _onlineEventLock so UpdateOnlineGate can copy a consistent delegate
    /// under the same lock; null handlers are ignored.
    /// </summary>
    public event Action? OnlineChanged
    {
        add
        {
            if (value is null) return;
            lock (_onlineEventLock)
                _onlineChanged += value;
        }
        remove
        {
            if (value is null) return;
            lock (_onlineEventLock)
                _onlineChanged -= value;
        }
    }

    private void HandleOnlined() => UpdateOnlineGate(true);
    /// <summary>
    /// A market-initial event counts as coming online; the market name is not used.
    /// </summary>
    private void HandleMarketInitial(string _) => UpdateOnlineGate(true);
    private void HandleOfflined() => UpdateOnlineGate(false);

    /// <summary>
    /// The gate is queried with the same connection flag before and after the change, so handlers
    /// fire only when the answer actually flips. The delegate is copied inside the lock and invoked
    /// outside it, so handler code never runs while the lock is held.
    /// </summary>
    private void UpdateOnlineGate(bool online)
    {
        bool notify;
        Action? handlers;
        lock (_onlineEventLock)
        {
            var current = _connection?.IsQuoteConnected ?? true;
            var previous = _onlineGate.IsOnline(current);
            if (online) _onlineGate.SetOnline();
            else _onlineGate.SetOffline();
            notify = previous != _onlineGate.IsOnline(current);
            handlers = _onlineChanged;
        }
        if (notify) handlers?.Invoke();
    }

    public IDshRealtimeScope CreateScope(string ownerName) => new Scope(this, ownerName);

    public async Task<IReadOnlyDictionary<string, Dictionary<string, object?>>> RequestAsync(
        IReadOnlyList<DshRealtimeSecurity> securities,
        IReadOnlyList<uint> fields,
        CancellationToken token)
    {
        // Cancellation is checked before any work is done.
        token.ThrowIfCancellationRequested();
        var map = BuildMap(securities);
        var result = new Dictionary<string, Dictionary<string, object?>>(StringComparer.Ordinal);
        // If no requested security is valid, the core is not called and an empty result goes on to
        // Complete.
        if (map.Count > 0)
        {
            // Each field id is wrapped as a QuoteField with an empty name, Floating type and 1.
            // WaitAsync cancels only this wait, not the core request.
            var reply = await _quotes.RequestRealtimeV2(
                    map.Keys,
                    fields.Select(static id => new GalvaRia.Model.QuoteField(id, "", GalvaRia.Model.FieldDataType.Floating, 1)).ToArray())
                .WaitAsync(token).ConfigureAwait(false);
            if (reply?.data is { } replyData)
            {
                foreach (var (security, data) in replyData)
                {
                    // Reply rows for securities that were not requested are skipped. Project runs
                    // once per key, so keys sharing a security get separate dictionaries.
                    if (!map.TryGetValue(security, out var keys)) continue;
                    foreach (var key in keys)
                        result[key] = Project(data, fields);
                }
            }
        }
        return DshRealtimeFeed.Complete(securities, fields, result);
    }

    /// <summary>
    /// Groups caller keys by security. For example, keys "a" and "b" with the same market and code
    /// give one entry holding ["a","b"]. A repeated key for one security is stored once, and bad
    /// securities are skipped.
    /// </summary>
    private static Dictionary<Security, List<string>> BuildMap(IReadOnlyList<DshRealtimeSecurity> securities)
    {
        var map = new Dictionary<Security, List<string>>();
        foreach (var item in securities)
        {
            var security = new Security(item.Market, item.Code);
            if (Security.IsNullOrBad(security)) continue;
            if (!map.TryGetValue(security, out var keys)) map.Add(security, keys = []);
            if (!keys.Contains(item.Key, StringComparer.Ordinal)) keys.Add(item.Key);
        }
        return map;
    }

    /// <summary>
    /// Keeps only requested field ids, keyed by their invariant decimal text (field 10 becomes
    /// "10"), with each value passed through NormalizeValue.
    /// </summary>
    private static Dictionary<string, object?> Project(Dictionary<GalvaRia.Model.QuoteField, object?> row, IReadOnlyList<uint> fields)
    {
        var result = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var (field, value) in row)
        {
            if (fields.Contains(field.FieldID))
                result[field.FieldID.ToString(CultureInfo.InvariantCulture)] = DshRealtimeFeed.NormalizeValue(value);
        }
        return result;
    }

    private IQuoteDataCore QuoteCore => _quotes;

    private static void LogCallbackFailure(Exception exception)
        => LogHelper.Quote.LogWarn($"[Dsh] host_realtime_callback_failed type={exception.GetType().Name}");

    /// <summary>
    /// Groups the subscriptions of one owner. Each key maps to one lease, and a key is free again
    /// only after its lease is released.
    /// </summary>
    private sealed class Scope : IDshRealtimeScope
    {
        private readonly DshQuoteRealtimeFeed _owner;
        private readonly WidgetFeedScope _feeds;
        /// <summary>
        /// A concurrent dictionary lets Notify enumerate leases without taking _gate while
        /// subscriptions add or remove them.
        /// </summary>
        private readonly ConcurrentDictionary<string, Lease> _leases = new(StringComparer.Ordinal);
        private readonly object _gate = new();
        private bool _disposed;

        internal Scope(DshQuoteRealtimeFeed owner, string ownerName)
        {
            _owner = owner;
            _feeds = new WidgetFeedScope(ownerName);
            if (owner._connection is { } connection)
            {
                connection.Offlined += Offlined;
                connection.Onlined += Onlined;
                // Unlike the feed itself, each scope also listens to ResumeRecovered.
                connection.ResumeRecovered += ResumeRecovered;
            }
            if (owner._marketInitial is { } marketInitial)
                marketInitial.MarketInitial += MarketInitial;
        }

        public IDisposable Subscribe(
            string key,
            IReadOnlyList<DshRealtimeSecurity> securities,
            IReadOnlyList<uint> fields,
            Action<IReadOnlyDictionary<string, Dictionary<string, object?>>> onData,
            Action<DshRealtimeInterruption> onInterrupted)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(key);
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                var map = BuildMap(securities);
                // A lease starts with Initializing set, so a Dispose during setup defers Release
                // until the finally block clears the flag.
                var lease = new Lease(this, key, map.Keys.ToArray(), onInterrupted);
                if (!_leases.TryAdd(key, lease))
                    throw new ArgumentException("Duplicate realtime scope key.", nameof(key));
                // For each push, every mapped security with a non-empty row is projected to each
                // of its keys. Only a non-empty filtered result reaches onData, and callback
                // exceptions are logged and swallowed.
                PushedEventHandler<IRealTimePushData> handler = (_, data) =>
                {
                    if (lease.IsDisposed) return;
                    var values = new Dictionary<string, Dictionary<string, object?>>(StringComparer.Ordinal);
                    foreach (var (security, keys) in map)
                    {
                        if (data?.FindDataBySecurity(security) is not { Count: > 0 } row) continue;
                        foreach (var keyName in keys) values[keyName] = Project(row, fields);
                    }
                    var filtered = DshRealtimeFeed.Filter(securities, fields, values);
                    // Liveness is checked again because the lease may be disposed while the push
                    // is being projected.
                    if (!lease.IsDisposed && filtered.Count > 0)
                    {
                        try { onData(filtered); }
                        catch (Exception exception) { LogCallbackFailure(exception); }
                    }
                };
                var jobs = new List<IPushJob<IRealTimePushData>>();
                var started = 0;
                try
                {
                    if (map.Count > 0)
                    {
                        var groups = _owner.QuoteCore.SubscribeRealtimeGroupsV2(
                            map.Keys,
                            fields.Select(static id => new GalvaRia.Model.QuoteField(id, "", GalvaRia.Model.FieldDataType.Floating, 1)));
                        foreach (var jobGroup in groups)
                            if (jobGroup.Job is { } job) jobs.Add(job);
                        // Any group without a job, or no groups at all, fails the whole
                        // subscription.
                        if (jobs.Count != groups.Count || groups.Count == 0)
                            throw new InvalidOperationException("A required realtime subscription group was rejected.");
                        foreach (var job in jobs)
                        {
                            // Job keys are the caller key plus an index: key "w" with two jobs
                            // gives "w#0" and "w#1". Each key is recorded before registration, so
                            // Release will stop it.
                            var jobKey = key + "#" + started++;
                            lease.JobKeys.Add(jobKey);
                            // Every job is registered under the lease's first security; map.Count
                            // > 0 guarantees one exists.
                            if (!_feeds.TryRegisterPushJob(jobKey, lease.Securities[0], job, handler))
                                throw new InvalidOperationException("Duplicate realtime job key.");
                        }
                    }
                    return lease;
                }
                catch
                {
                    // Jobs the registration loop never reached are stopped directly. Registered
                    // ones are stopped through their job keys when the lease is released.
                    foreach (var job in jobs.Skip(started))
                    {
                        try { job.Stop(); }
                        catch (Exception ex) { LogCallbackFailure(ex); }
                    }
                    // Release returns early here because Initializing is still set. The finally
                    // block performs it.
                    lease.Dispose();
                    throw;
                }
                finally
                {
                    lease.Initializing = false;
                    // After a failure the disposed lease is released here, which removes its key
                    // from _leases and stops its job keys.
                    if (lease.IsDisposed) Release(lease);
                }
            }
        }

        public IDisposable SubscribeTrend(
            string key,
            DshRealtimeSecurity requested,
            IReadOnlyList<uint> fields,
            Action<IReadOnlyList<IReadOnlyDictionary<string, object?>>> onData,
            Action<DshRealtimeInterruption> onInterrupted)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(key);
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                var security = new Security(requested.Market, requested.Code);
                // Only a good security is accepted; unlike Subscribe, a bad one throws instead of
                // being skipped.
                if (!Security.IsGood(security)) throw new ArgumentException("Invalid trend security.", nameof(requested));
                var lease = new Lease(this, key, new[] { security }, onInterrupted);
                if (!_leases.TryAdd(key, lease))
                    throw new ArgumentException("Duplicate trend scope key.", nameof(key));
                try
                {
                    // Field 1 is always included and duplicates are removed. For example, fields
                    // [5,1] become [1,5].
                    var fieldSet = fields
                        .Prepend(1u)
                        .Distinct()
                        .Select(static id => new GalvaRia.Model.QuoteField(id, "", GalvaRia.Model.FieldDataType.Floating, 1))
                        .ToArray();
                    var job = _owner.QuoteCore.SubscribeTrendV2(security, fieldSet);
                    // The trend job uses the plain key, with no "#" suffix.
                    lease.JobKeys.Add(key);
                    if (!_feeds.TryRegisterPushJob(key, security, job, (_, push) =>
                        {
                            // Pushes for another security, or with no rows, are ignored. Rows are
                            // projected with the caller's original field list.
                            if (lease.IsDisposed || push?.FullCode != security || push.data is not { Count: > 0 } data) return;
                            try { onData(data.Select(item => DshTrendTickReplies.ProjectTimeRow(item.field_values, fields)).ToArray()); }
                            catch (Exception exception) { LogCallbackFailure(exception); lease.Notify(DshRealtimeInterruption.Offlined); }
                        }))
                        throw new InvalidOperationException("Duplicate trend job key.");
                    return lease;
                }
                catch
                {
                    lease.Dispose();
                    throw;
                }
                finally
                {
                    lease.Initializing = false;
                    if (lease.IsDisposed) Release(lease);
                }
            }
        }

        private void Offlined() => Notify(DshRealtimeInterruption.Offlined);
        private void Onlined() => Notify(DshRealtimeInterruption.Onlined);
        private void ResumeRecovered() => Notify(DshRealtimeInterruption.ResumeRecovered);
        private void MarketInitial(string market) => Notify(DshRealtimeInterruption.MarketInitial, market);

        /// <summary>
        /// With a market, only leases holding a security whose market matches that main market name
        /// are notified; without one, every lease is. This runs without taking _gate.
        /// </summary>
        private void Notify(DshRealtimeInterruption interruption, string? market = null)
        {
            foreach (var lease in _leases.Values)
            {
                if (market is not null && !lease.Securities.Any(security => security.Market.IsMatchMainMarketName(market))) continue;
                lease.Notify(interruption);
            }
        }

        private void Release(Lease lease)
        {
            lock (_gate)
            {
                // Nothing happens while the lease is initializing, or if the key now belongs to a
                // different lease object, so a stale lease cannot stop a newer lease with the same
                // key.
                if (lease.Initializing || !_leases.TryGetValue(lease.Key, out var existing) || !ReferenceEquals(existing, lease)) return;
                foreach (var jobKey in lease.JobKeys) _feeds.Stop(jobKey);
                _leases.TryRemove(lease.Key, out _);
                // The last release after the scope is disposed disposes the widget feed.
                if (_disposed && _leases.IsEmpty) _feeds.Dispose();
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                // Repeated calls do nothing.
                if (_disposed) return;
                _disposed = true;
                if (_owner._connection is { } connection)
                {
                    connection.Offlined -= Offlined;
                    connection.Onlined -= Onlined;
                    connection.ResumeRecovered -= ResumeRecovered;
                }
                if (_owner._marketInitial is { } marketInitial)
                    marketInitial.MarketInitial -= MarketInitial;
                // Each lease disposal re-enters _gate on the same thread through Release, which
                // removes it from _leases. The concurrent dictionary allows this during
                // enumeration.
                foreach (var lease in _leases.Values) lease.Dispose();
                // Covers the case where no lease was left to trigger the disposal from Release.
                if (_leases.IsEmpty) _feeds.Dispose();
            }
        }

        private sealed class Lease(Scope scope, string key, Security[] securities, Action<DshRealtimeInterruption> onInterrupted) : IDisposable
        {
            internal readonly List<string> JobKeys = [];
            internal bool Initializing = true;
            /// <summary>
            /// An int allows Interlocked.Exchange, so only the first Dispose calls Release.
            /// </summary>
            private int _disposed;
            internal bool IsDisposed => Volatile.Read(ref _disposed) != 0;
            internal string Key => key;
            internal Security[] Securities => securities;
            /// <summary>
            /// Interruptions are dropped once the lease is disposed, and callback exceptions are
            /// logged rather than rethrown.
            /// </summary>
            internal void Notify(DshRealtimeInterruption interruption)
            {
                if (IsDisposed) return;
                try { onInterrupted(interruption); }
                catch (Exception exception) { LogCallbackFailure(exception); }
            }
            public void Dispose()
            {
                if (Interlocked.Exchange(ref _disposed, 1) == 0) scope.Release(this);
            }
        }
    }
}

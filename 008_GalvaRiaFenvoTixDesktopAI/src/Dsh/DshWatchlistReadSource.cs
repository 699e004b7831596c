/*
 * Exposes the stock watch list as a read source. ReadAsync fetches fresh securities,
 * ObserveChanges forwards list-change events, and the source counts as available when the
 * watch-list service resolver returns non-null. The resolver is called again each time, because
 * the service may appear, disappear or be replaced. One lazily created watcher, shared by all
 * observers, polls that resolver. Each change subscription also listens to the watcher so it can
 * move its event handler to whichever service is current.
 */
using GalvaRia.Capabilities.WatchList;
using GalvaRia.Interface.WatchList;
using GalvaRia.Model;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed class DshWatchlistReadSource(
    Func<IWatchListService?> resolveWatchList) : IDshWatchlistReadSource
{
    /// <summary>
    /// The watcher is created on first use, so no timer runs until someone observes.
    /// </summary>
    private readonly Lazy<DshAvailabilityWatcher> _availability = new(() =>
        new DshAvailabilityWatcher(() => Probe(resolveWatchList)));

    public IDisposable ObserveAvailability(Action changed) => _availability.Value.Observe(changed);

    public IDisposable ObserveChanges(Action changed) =>
        new WatchlistSubscription(resolveWatchList, _availability.Value, changed);

    public bool IsAvailable => Probe(resolveWatchList);

    private static bool Probe(Func<IWatchListService?> watchList)
    {
        try { return watchList() is not null; }
        catch (Exception) { return false; }
    }

    public async Task<DshWatchlistReadResult> ReadAsync(CancellationToken token)
    {
        IWatchListService? watchList;
        // A throwing resolver is treated like a missing service.
        try { watchList = resolveWatchList(); }
        catch (Exception) { return DshWatchlistReadResult.Unavailable(); }
        if (watchList is null)
            return DshWatchlistReadResult.Unavailable();

        // On cancellation, WaitAsync abandons only the wait and throws OperationCanceledException;
        // the query itself keeps running.
        WatchListQueryResult queried = await watchList.QueryStockFreshAsync()
            .WaitAsync(token).ConfigureAwait(false);
        // On a transport failure (a timeout among them), a successful loaded snapshot is used
        // instead. Otherwise the failure falls through to Failed.
        if (queried.Status == WatchListQueryStatus.TransportError)
        {
            WatchListQueryResult snapshot = watchList.GetLoadedSnapshot();
            if (snapshot.IsSuccess)
                queried = snapshot;
        }

        // A transport error whose snapshot also failed reaches the default arm and becomes Failed.
        // Securities that fail Security.IsGood are dropped, and the rest are reduced to market and
        // code strings.
        return queried.Status switch
        {
            WatchListQueryStatus.Success => DshWatchlistReadResult.Ok(
                [.. queried.Securities.Where(Security.IsGood)
                              .Select(security => new DshRealtimeSecurity(
                                  security.Market.ToString(),
                                  security.Code.ToString()))]),
            WatchListQueryStatus.MissingCredential => DshWatchlistReadResult.Unavailable(),
            _ => DshWatchlistReadResult.Failed()
        };
    }

    private sealed class WatchlistSubscription : IDisposable
    {
        private readonly Func<IWatchListService?> _resolve;
        private readonly Lock _gate = new();
        private readonly Action _changed;
        private readonly Action _availabilityChanged;
        private readonly IDisposable _availability;
        private IWatchListService? _service;
        private bool _disposed;

        public WatchlistSubscription(
            Func<IWatchListService?> resolve,
            DshAvailabilityWatcher watcher,
            Action changed)
        {
            _resolve = resolve;
            _changed = changed;
            // This is kept in a field because the watcher holds only a weak reference. The
            // delegate must live as long as this subscription, or it would be collected and
            // availability flips would be missed.
            _availabilityChanged = AvailabilityChanged;
            // Hooks the current service before observing availability, so list events arrive from
            // the start.
            Bind();
            _availability = watcher.Observe(_availabilityChanged);
        }

        private void Bind()
        {
            lock (_gate)
            {
                if (_disposed)
                    return;

                IWatchListService? next;
                try { next = _resolve(); }
                catch (Exception) { next = null; }
                // The same instance, or still null, means the handler is already in place; adding
                // it again would deliver each event twice.
                if (ReferenceEquals(next, _service))
                    return;

                if (_service is not null)
                    _service.WatchListChanged -= OnChanged;
                _service = next;
                if (_service is not null)
                    _service.WatchListChanged += OnChanged;
            }
        }

        private void AvailabilityChanged()
        {
            // An availability flip may mean a new or different service, so the handler is rebound
            // and the consumer is told to read again.
            Bind();
            _changed();
        }

        private void OnChanged(
            WatchListType type,
            WatchListMutationResult result)
        {
            // Only stock watch-list changes are forwarded.
            if (type != WatchListType.StockWatchList)
                return;
            lock (_gate)
            {
                if (_disposed)
                    return;
            }
            // The callback is invoked outside the lock, so the consumer cannot block Bind or
            // Dispose.
            _changed();
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed)
                    return;
                _disposed = true;
                if (_service is not null)
                    _service.WatchListChanged -= OnChanged;
                _service = null;
            }
            // This is disposed outside the lock; if it is the watcher's last observer, it stops
            // the shared timer.
            _availability.Dispose();
        }
    }
}

/*
 * Polls the workspace host on the Avalonia UI dispatcher and publishes an immutable snapshot of
 * page key, page path, current security and displayed widget keys, with a revision that grows by
 * one per change. Observe and Subscription.Dispose count observers under a lock; the first
 * observer starts a DispatcherTimer and the last one stops it, each through a posted operation
 * that carries a generation number. Poll reads the host and reuses the previous widget list unless
 * a refresh is due. Publish swaps in a new snapshot only if no publication happened since the
 * poll's read and some field differs, then calls observers outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using GalvaRia.Interface.AI;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// Observes the runtime's current page and content snapshot on the
/// Avalonia UI thread. Widget identity is expensive, so widgets are
/// refreshed on a slower cadence and whenever the active page changes;
/// every other tick reuses the last known list. When no host is available,
/// an empty context is published.
/// </summary>
internal sealed class DshRuntimeContextSource : IDshRuntimeContextSource
{
    /// <summary>
    /// With 500 ms ticks and WidgetRefreshTicks of 4, unforced widget reads happen about every two
    /// seconds.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);
    private const int WidgetRefreshTicks = 4;
    private const int MaxWidgets = 32;

    private readonly Func<IAIWorkspaceHost?> _resolveHost;
    private readonly object _gate = new();
    private readonly List<Action> _observers = new();
    private DshRuntimeContext _current;
    private DispatcherTimer? _timer;
    private int _generation;
    private int _tick;

    public DshRuntimeContextSource(Func<IAIWorkspaceHost?> resolveHost)
    {
        _resolveHost = resolveHost;
        // Revision 0 with empty values stands until the first differing poll.
        _current = new DshRuntimeContext(0, DateTimeOffset.UtcNow, null, Array.Empty<string>(), null, Array.Empty<string>());
    }

    public bool IsAvailable
    {
        get
        {
            // A resolver that throws is reported as unavailable rather than propagating.
            try { return _resolveHost() is not null; }
            catch (Exception) { return false; }
        }
    }

    public DshRuntimeContext Read()
    {
        lock (_gate) return _current;
    }

    public async Task RefreshAsync(CancellationToken token)
    {
        await Dispatcher.UIThread.InvokeAsync(
            () => Poll(force: true), DispatcherPriority.Normal, token);
    }

    /// <summary>
    /// The timer runs on the Avalonia dispatcher; lifecycle operations queue
    /// onto that same dispatcher thread and revalidate a generation. A
    /// pending, not-yet-started timer Stop posted by a discarded generation
    /// is ignored even if a new generation starts before its queued
    /// operation runs, so it cannot leave the new generation unobserved.
    /// </summary>
    public IDisposable Observe(Action changed)
    {
        int generation;
        bool starts;
        lock (_gate)
        {
            _observers.Add(changed);
            starts = _observers.Count == 1;
            // Example: at generation 3 the first observer bumps it to 4, and StartTimer(4)
            // proceeds only if no Unobserve has since bumped it to 5.
            generation = starts ? ++_generation : _generation;
        }
        if (starts)
            Dispatcher.UIThread.Post(() => StartTimer(generation));
        return new Subscription(this, changed);
    }

    private void Unobserve(Action changed)
    {
        int generation;
        bool stops;
        lock (_gate)
        {
            // An unknown or already removed callback changes nothing; a callback added twice needs
            // two removals.
            if (!_observers.Remove(changed)) return;
            stops = _observers.Count == 0;
            generation = stops ? ++_generation : _generation;
        }
        if (stops)
            Dispatcher.UIThread.Post(() => StopTimer(generation));
    }

    private void StartTimer(int generation)
    {
        // A start posted by an outdated generation is dropped.
        lock (_gate) { if (generation != _generation) return; }
        // Any timer left from an earlier generation is stopped before being replaced.
        _timer?.Stop();
        _tick = 0;
        _timer = new DispatcherTimer { Interval = PollInterval };
        _timer.Tick += (_, _) => Poll(force: false);
        _timer.Start();
        // The immediate forced poll gives new observers a snapshot without waiting a full
        // interval.
        Poll(force: true);
    }

    private void StopTimer(int generation)
    {
        lock (_gate) { if (generation != _generation) return; }
        _timer?.Stop();
        _timer = null;
    }

    private void Poll(bool force)
    {
        try
        {
            var previous = _resolveHost();
            DshRuntimeContext captured;
            lock (_gate) captured = _current;
            string? pageKey = null;
            IReadOnlyList<string> path = Array.Empty<string>();
            DshRuntimeSecurity? security = null;
            IReadOnlyList<string> widgets = Array.Empty<string>();
            // A host with no page keys is treated like no host, so empty values are published.
            if (previous is { } host && host.GetAvailablePageKeys().Count > 0)
            {
                pageKey = host.CurrentPageKey;
                if (host is IAIWorkspacePagePathHost pathHost &&
                    pathHost.CurrentPagePath is { } currentPath)
                    path = new[] { currentPath.PageKey, currentPath.PrimaryTab, currentPath.SecondaryTab }
                        .Where(item => !string.IsNullOrWhiteSpace(item))
                        .Select(item => item!)
                        .ToArray();
                if (host.CurrentSecurity is { } current)
                {
                    DshAssetTypes.TryResolve(current.Market, current.StableId, out var category);
                    security = new DshRuntimeSecurity(current.Market, current.Code, current.Name,
                        category.Length > 0 ? category : null);
                }
                // Short-circuit means forced polls do not advance _tick; widgets are re-read when
                // forced, on every fourth unforced tick, or when page key or path changed.
                if (force || ++_tick % WidgetRefreshTicks == 0 ||
                    pageKey != captured.PageKey || !captured.PagePath.SequenceEqual(path))
                    widgets = ReadWidgets(host);
                else widgets = captured.Widgets;
            }
            Publish(captured, pageKey, path, security, widgets);
        }
        catch (Exception)
        {
            // A replacement or disposal race leaves the last snapshot in place.
        }
    }

    private static IReadOnlyList<string> ReadWidgets(IAIWorkspaceHost host)
    {
        try
        {
            // Expected shape is an object whose "widgets" array holds objects with a string
            // "widgetKey"; anything else is skipped.
            using var document = JsonDocument.Parse(host.GetDisplayedWidgetsSnapshot(host.CurrentPageKey));
            if (!document.RootElement.TryGetProperty("widgets", out var widgets) ||
                widgets.ValueKind != JsonValueKind.Array)
                return Array.Empty<string>();
            var keys = new List<string>();
            foreach (var item in widgets.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object ||
                    !item.TryGetProperty("widgetKey", out var key) ||
                    key.ValueKind != JsonValueKind.String)
                    continue;
                var value = key.GetString();
                // Blank keys are skipped and duplicates keep their first position, preserving
                // display order.
                if (!string.IsNullOrWhiteSpace(value) && !keys.Contains(value))
                    keys.Add(value);
                // At most MaxWidgets distinct keys are kept; later entries are ignored.
                if (keys.Count >= MaxWidgets) break;
            }
            return keys;
        }
        catch (JsonException)
        {
            // Malformed JSON yields an empty list, which publishes as a change if widgets were
            // known before.
            return Array.Empty<string>();
        }
    }

    private void Publish(
        DshRuntimeContext previous,
        string? pageKey,
        IReadOnlyList<string> path,
        DshRuntimeSecurity? security,
        IReadOnlyList<string> widgets)
    {
        Action[] observers;
        lock (_gate)
        {
            // A newer publication superseded the snapshot this poll read.
            if (previous.Revision != _current.Revision) return;
            // An identical snapshot neither bumps the revision nor notifies observers.
            if (pageKey == _current.PageKey && path.SequenceEqual(_current.PagePath) &&
                Equals(security, _current.Security) && widgets.SequenceEqual(_current.Widgets))
                return;
            _current = new DshRuntimeContext(
                _current.Revision + 1, DateTimeOffset.UtcNow, pageKey, path, security, widgets);
            observers = _observers.ToArray();
        }
        foreach (var observer in observers)
        {
            // Observer exceptions are swallowed so one failing observer does not skip the rest.
            try { observer(); }
            catch (Exception) { }
        }
    }

    private sealed class Subscription : IDisposable
    {
        private DshRuntimeContextSource _owner;
        private readonly Action _changed;
        private int _disposed;

        public Subscription(DshRuntimeContextSource owner, Action changed)
        {
            _owner = owner;
            _changed = changed;
        }

        public void Dispose()
        {
            // The atomic exchange makes Dispose take effect once even when called concurrently or
            // repeatedly.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                _owner.Unobserve(_changed);
        }
    }
}

/*
 * Holds a bounded set of commit waiters for drawings, each under a random ticket and expiring
 * after a retention time (defaults: 64 entries, 5 minutes). A caller first reserves a slot with
 * TryReserve, then either consumes it with Attach or returns it with ReleaseReservation. Attach
 * starts the observer's wait at once and arms a one-shot timer that expires the ticket. Entries
 * leave by ticket, by local id, by timer or on Dispose, and each is disposed outside the lock.
 */
using System.Collections.Concurrent;
using GalvaRia.Business.Chart.DrawingSync;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>Bounded pre-registered committed-result readers between the drawing tool and component response.</summary>
internal sealed class DshPendingDrawings : IDisposable
{
    private sealed class Entry(string localId, DrawLineCommitObserver observer, Task<DrawLineCommitIdentity> identity) : IDisposable
    {
        internal string LocalId { get; } = localId;
        internal async Task<DrawLineCommitIdentity> WaitAsync(CancellationToken token)
        {
            var result = await identity.WaitAsync(token).ConfigureAwait(false);
            // A completed identity is still rejected when the observer reports the drawing as
            // deleted.
            if (observer.IsDeleted) throw new DrawLineCommitDeletedException();
            return result;
        }
        internal Timer? Timer { get; set; }
        public void Dispose() { Timer?.Dispose(); observer.Dispose(); }
    }

    private readonly TimeSpan _retention;
    private readonly int _capacity;
    private readonly Lock _gate = new();
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private bool _disposed;
    private int _reservations;

    internal DshPendingDrawings(int capacity = 64, TimeSpan? retention = null)
    {
        _capacity = capacity;
        _retention = retention ?? TimeSpan.FromMinutes(5);
        if (capacity <= 0 || _retention <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(capacity));
    }

    internal bool TryReserve()
    {
        lock (_gate)
        {
            // Reservations count against capacity with live entries: with capacity 64, 60 entries
            // and 4 reservations, the next reserve fails.
            if (_disposed || _entries.Count + _reservations >= _capacity) return false;
            _reservations++;
            return true;
        }
    }

    internal void ReleaseReservation()
    {
        lock (_gate) _reservations--;
    }

    internal string Attach(string localId, DrawLineCommitObserver observer)
    {
        string ticket;
        lock (_gate)
        {
            if (_reservations <= 0) throw new InvalidOperationException("A drawing reservation is required.");
            ObjectDisposedException.ThrowIf(_disposed, this);
            ticket = Guid.NewGuid().ToString("N");
            // The underlying wait uses no token, so a caller cancelling one WaitAsync ends only
            // its own await, not the shared identity task.
            var entry = new Entry(localId, observer, observer.WaitAsync(localId, CancellationToken.None));
            _entries.Add(ticket, entry);
            // The timer is created after the entry is added, so its single firing finds the
            // ticket; Expire does nothing once the ticket is gone.
            entry.Timer = new Timer(_ => Expire(ticket), null, _retention, Timeout.InfiniteTimeSpan);
            _reservations--;
            return ticket;
        }
    }

    internal Task<DrawLineCommitIdentity>? WaitAsync(string ticket, CancellationToken cancellationToken)
    {
        // Null means the ticket is unknown or already expired.
        lock (_gate) return _entries.TryGetValue(ticket, out var entry) ? entry.WaitAsync(cancellationToken) : null;
    }

    internal void Remove(string ticket) => Expire(ticket);

    internal void RemoveDrawing(string localId)
    {
        Entry[] expired;
        lock (_gate)
        {
            var keys = _entries.Where(row => row.Value.LocalId == localId).Select(row => row.Key).ToArray();
            expired = keys.Select(key => _entries[key]).ToArray();
            foreach (var key in keys) _entries.Remove(key);
        }
        foreach (var entry in expired) entry.Dispose();
    }

    private void Expire(string ticket)
    {
        Entry? entry;
        // Remove with out lets only one caller obtain, and so dispose, each entry.
        lock (_gate) { if (!_entries.Remove(ticket, out entry)) return; }
        entry.Dispose();
    }

    public void Dispose()
    {
        Entry[] expired;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            expired = _entries.Values.ToArray();
            _entries.Clear();
        }
        foreach (var entry in expired) entry.Dispose();
    }
}

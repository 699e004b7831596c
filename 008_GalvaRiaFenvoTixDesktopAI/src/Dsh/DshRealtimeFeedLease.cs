/*
 * Wraps an inner realtime feed so that everything subscribed or created through the wrapper can be
 * undone by one Dispose call. OnlineChanged handlers are forwarded to the inner feed and also
 * combined into a local delegate, and created scopes are kept in a list, both under one lock.
 * Dispose sets the closed flag and snapshots both collections inside the lock, then unsubscribes
 * and disposes outside it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// Lends a realtime feed to a single owner. Closing the lease revokes the
/// handlers registered through it and then disposes the scopes it created.
/// Calls that race with closure fail synchronously with a disposed-object
/// exception.
/// </summary>
internal sealed class DshRealtimeFeedLease : IDshRealtimeFeed, IDisposable
{
    private readonly System.Threading.Lock _gate = new();
    private readonly List<IDshRealtimeScope> _scopes = new();
    private IDshRealtimeFeed? _inner;
    private Action? _handlers;
    private bool _closed;

    public DshRealtimeFeedLease(IDshRealtimeFeed inner)
    {
        _inner = inner;
    }

    /// <summary>
    /// Unlike the other members, this reads without the lock or the closed check, so it still
    /// answers after Dispose.
    /// </summary>
    public bool SupportsTrend => _inner!.SupportsTrend;

    public bool IsOnline
    {
        get
        {
            using var _ = _gate.EnterScope();
            // After closure this reports offline whatever the inner feed says.
            return !_closed && _inner!.IsOnline;
        }
    }

    public event Action? OnlineChanged
    {
        add
        {
            using var _ = _gate.EnterScope();
            ObjectDisposedException.ThrowIf(_closed, this);
            _inner!.OnlineChanged += value;
            // Recording the handler lets Dispose remove exactly those added here; a handler added
            // twice appears twice in the invocation list and is removed twice.
            _handlers += value;
        }
        remove
        {
            using var _ = _gate.EnterScope();
            // After closure removal is a silent no-op, since Dispose already unsubscribed every
            // recorded handler.
            if (_closed) return;
            _inner!.OnlineChanged -= value;
            _handlers -= value;
        }
    }

    public IDshRealtimeScope CreateScope(string ownerName)
    {
        using var _ = _gate.EnterScope();
        ObjectDisposedException.ThrowIf(_closed, this);
        var scope = _inner!.CreateScope(ownerName);
        _scopes.Add(scope);
        return scope;
    }

    public Task<IReadOnlyDictionary<string, Dictionary<string, object?>>> RequestAsync(
        IReadOnlyList<DshRealtimeSecurity> securities,
        IReadOnlyList<uint> fields,
        System.Threading.CancellationToken token)
    {
        using var _ = _gate.EnterScope();
        ObjectDisposedException.ThrowIf(_closed, this);
        return _inner!.RequestAsync(securities, fields, token);
    }

    public void Dispose()
    {
        IDshRealtimeScope[] scopes;
        Delegate[] handlers;
        using (var _ = _gate.EnterScope())
        {
            if (_closed) return;
            _closed = true;
            scopes = _scopes.ToArray();
            _scopes.Clear();
            // GetInvocationList splits the combined delegate into single handlers; with nothing
            // subscribed the delegate is null and an empty array is used.
            handlers = _handlers?.GetInvocationList() ?? Array.Empty<Delegate>();
            _handlers = null;
        }

        var failures = new List<Exception>();
        // Each undo step runs in isolation, so one throwing handler or scope does not stop the
        // rest; all failures surface together afterwards.
        void Revoke(Action revoke)
        {
            try { revoke(); }
            catch (Exception exc) { failures.Add(exc); }
        }

        foreach (var handler in handlers)
            Revoke(() => _inner!.OnlineChanged -= (Action)handler);
        // Handlers are revoked before the scopes are disposed.
        foreach (var scope in scopes) Revoke(scope.Dispose);
        if (failures.Count > 0) throw new AggregateException(failures);
    }
}

/*
 * Tracks the single current component connection and hands out opaque grant strings, each mapping
 * a key plus object instance to a read callback. Attach installs a connection and retires the
 * previous one, which clears its grants and resolves its waiting opens as false; cancelling the
 * connection's token retires it the same way. OpenAsync reuses or creates a grant, sends a notify
 * carrying the grant and a fresh id, then waits up to 20 seconds for Complete to report that id.
 * ReadAsync runs the stored callback and answers "deleted" once the grant or connection is gone.
 */
using System.Collections.Concurrent;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>Opaque active-conversation grants handed out per component instance.</summary>
internal sealed class DshLocalChatContexts
{
    private sealed record Target(string Key, object Instance, Func<Task<object?>> Read);

    private sealed class Connection(Func<object, CancellationToken, Task> send, CancellationToken token)
    {
        internal readonly Func<object, CancellationToken, Task> Send = send;
        internal readonly CancellationToken Token = token;
        internal readonly ConcurrentDictionary<string, Target> Targets = new();
        /// <summary>
        /// Receipt ids of opens that are still waiting; Complete resolves them with the component's
        /// answer, and Retire resolves them false so a waiting open fails at once instead of
        /// running to its timeout.
        /// </summary>
        internal readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> Pending = new();

        internal void Retire()
        {
            Targets.Clear();
            foreach (var row in Pending.Values) row.TrySetResult(false);
        }
    }

    private Connection? _connection;

    internal void Attach(Func<object, CancellationToken, Task> send, CancellationToken token)
    {
        var current = new Connection(send, token);
        // Swap first, then retire the old connection, so nothing can read the old one back from
        // the field after its waiters are released.
        Interlocked.Exchange(ref _connection, current)?.Retire();
        // CompareExchange clears the field only while it still holds this connection, so a later
        // Attach is not undone; the retire itself always runs.
        token.Register(() => { Interlocked.CompareExchange(ref _connection, null, current); current.Retire(); });
    }

    internal async Task OpenAsync(string key, object instance, Func<Task<object?>> read)
    {
        var connection = Volatile.Read(ref _connection);
        // At most 16 opens may wait at once, and at most 8 grants exist per connection.
        if (connection == null || connection.Token.IsCancellationRequested || connection.Pending.Count >= 16) throw new InvalidOperationException("Component conversation unavailable");
        // Same key and the same instance reference reuse the existing grant; with no match,
        // FirstOrDefault yields a default pair whose Key is null.
        var grant = connection.Targets.FirstOrDefault(row => row.Value.Key == key && ReferenceEquals(row.Value.Instance, instance)).Key;
        var created = grant == null;
        if (grant == null)
        {
            if (connection.Targets.Count >= 8) throw new InvalidOperationException("Component conversation limit reached");
            grant = Guid.NewGuid().ToString("N");
            connection.Targets[grant] = new Target(key, instance, read);
        }

        var id = Guid.NewGuid().ToString("N");
        var receipt = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        connection.Pending[id] = receipt;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(connection.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        try
        {
            // Rechecked after the receipt is registered: a connection replaced in between has
            // already been retired and would never complete this id.
            if (!ReferenceEquals(connection, Volatile.Read(ref _connection))) throw new InvalidOperationException("Component connection retired");
            await connection.Send(new { type = "notify", method = "Dsh.Host.LocalChatOpen", @params = new { grant, id } }, timeout.Token).ConfigureAwait(false);
            if (!await receipt.Task.WaitAsync(timeout.Token).ConfigureAwait(false)) throw new InvalidOperationException("Component conversation was not created");
        }
        catch
        {
            // Only a grant made by this call is rolled back, so a failed reopen leaves an existing
            // grant in place.
            if (created) connection.Targets.TryRemove(grant, out _);
            throw;
        }
        finally { connection.Pending.TryRemove(id, out _); }
    }

    internal async Task<object?> ReadAsync(string grant)
    {
        var connection = Volatile.Read(ref _connection);
        if (connection == null || !connection.Targets.TryGetValue(grant, out var target)) return new { error = "deleted" };
        var result = await target.Read().ConfigureAwait(false);
        // The callback may finish after the grant was released, replaced, or the connection
        // swapped; any of these yields "deleted" instead of the result.
        return ReferenceEquals(connection, Volatile.Read(ref _connection)) && connection.Targets.TryGetValue(grant, out var current) && ReferenceEquals(target, current)
            ? result : new { error = "deleted" };
    }
    /// <summary>
    /// True only when the id is still pending and its result was not already set.
    /// </summary>
    internal bool Complete(string id, bool ok) => Volatile.Read(ref _connection)?.Pending.TryGetValue(id, out var row) == true && row.TrySetResult(ok);
    internal void Release(string grant) => Volatile.Read(ref _connection)?.Targets.TryRemove(grant, out _);
}

using GalvaRia.Interface.CloudWarn;
using System.Collections.Concurrent;
using System.Text.Json;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

using GalvaRia.Ai.Runtime;

// DSH reaches the analysis UI through the connection it is serving: it sends a
// notification frame down the live host connection and waits for the consumer's
// acknowledgement.
internal sealed class DshCloudWarnAnalysis
{
    /// <summary>
    /// Null until Attach, and again after the attached connection is cancelled.
    /// </summary>
    private Func<object, CancellationToken, Task>? _send;
    // Cancelled when this connection closes: a request never acknowledged
    // would otherwise keep DSH waiting for its full deadline.
    private CancellationToken _connection;

    internal void Attach(Func<object, CancellationToken, Task> send, CancellationToken token)
    {
        _connection = token;
        Volatile.Write(ref _send, send);
        token.Register(() =>
        {
            // This clears _send only if it still holds this connection's delegate, so a stale
            // cancellation cannot detach a newer connection.
            if (!ReferenceEquals(Interlocked.CompareExchange(ref _send, null, send), send)) return;
            // Waiters get false at once instead of running to their deadline.
            foreach (var wait in _pending)
                wait.Value.TrySetResult(false);
        });
    }
    internal async Task<bool> OpenAsync(CloudWarnTriggerNotification notification)
    {
        var send = Volatile.Read(in _send);
        // No live consumer, a cancelled connection, or too many requests not
        // yet answered: refuse at once.
        if (send is null || _connection.IsCancellationRequested || _pending.Count >= 8) return false;
        var requestId = Guid.NewGuid().ToString("N");
        // Continuations run asynchronously, so the caller of Complete never runs the rest of
        // OpenAsync inline.
        var wait = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[requestId] = wait;

        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_connection);
        // The consumer is told the request expires after 25 s while the host waits 30 s. A reply
        // sent just before expiry still has 5 s to arrive.
        deadline.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            await send(new
            {
                type = "notify",
                source = "Dsh.Host.CloudWarnAnalysis",
                payload = new
                {
                    requestId,
                    expiresAtUnixMs = DateTimeOffset.UtcNow.AddSeconds(25).ToUnixTimeMilliseconds(),
                    cardId = notification.NotificationId,
                    warnId = notification.WarnId,
                    marketId = notification.MarketId,
                    code = notification.Code,
                    title = Clip(notification.Title, 256),
                    message = Clip(notification.Message, 2048),
                    triggerTime = notification.TriggerTime?.ToString("O"),
                    triggerType = notification.TriggerType.ToString()
                }
            }, deadline.Token).ConfigureAwait(false);
            return await wait.Task.WaitAsync(deadline.Token).ConfigureAwait(false);
        }
        catch
        {
            return false;   // shutdown, connection closed, or no response within the deadline
        }
        finally
        {
            // Removal on every path keeps the limit of 8 counting only requests still waiting.
            _pending.TryRemove(requestId, out _);
        }
    }
    /// <summary>
    /// Returns false for an unknown, finished or already completed requestId.
    /// </summary>
    internal bool Complete(string requestId, bool ok) => _pending.TryGetValue(requestId, out var wait) && wait.TrySetResult(ok);
    private static string Clip(string value, int max) => value.Length <= max ? value : value[..max];
    private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> _pending = new();
}

internal sealed record DshCustomPage(string Id, string Name, IReadOnlyList<string> Components);
internal sealed record DshCustomPageOutcome(string? Error, string? Id = null);

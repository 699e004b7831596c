/*
 * Two background loops for one host session: one pushes draw-line projection updates for a
 * subscription lease, the other sends periodic heartbeats over the framed connection.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.Quote;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed partial class DshHostSession
{
    /// <summary>推送图表画线云快照投影。</summary>
    private async Task PumpDrawLineAsync(
        DshFramedConnection connection,
        DrawLease lease,
        CancellationToken token)
    {
        // The linked token ends the queue read when either the session token is cancelled or the
        // lease's own stop source fires.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token, lease.StopSource.Token);
        // Cancellation is swallowed only once the lease reports stopped; otherwise it propagates
        // to the caller.
        try
        {
            // Each snapshot passes through the lease's projection, and only a projection that
            // changed what the plugin last saw is pushed.
            await foreach (DrawLineCloudSnapshot snapshot in lease.Queue.Reader
                               .ReadAllAsync(cts.Token).ConfigureAwait(false))
            {
                DshDrawLineProjection.Update? update = lease.Projection.Apply(snapshot);
                // The write check runs here and is also passed to WriteIfAsync, so the lease is
                // tested again at write time.
                if (update is null || !CanWriteDrawLine(lease, token)) continue;
                await connection.WriteIfAsync(JsonSerializer.SerializeToElement(new
                {
                    type = "push",
                    subscribeId = lease.Id,
                    data = update
                }), token, () => CanWriteDrawLine(lease, token), lease.StopSource.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (lease.Stopped)
        {
        }
        finally
        {
            // Runs on every exit, including queue completion, cancellation and errors, so the
            // lease is always stopped.
            StopDrawLine(lease.Id, lease);
        }
    }

    /// <summary>立即并每 3 秒发送心跳，携带初始化状态与服务端时间。</summary>
    private async Task HeartbeatAsync(
        DshFramedConnection connection,
        CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(3));
        // The do-while sends the first heartbeat at once, then one per timer tick.
        do
        {
            CheckIdentity(token);
            await SendAsync(connection, new
            {
                type = "heartbeat", available = IsInitialized(),
                serverTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            }, token).ConfigureAwait(false);
        }
        while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false));
    }
}

using System.Collections.Concurrent;
using System.Text.Json;
using GalvaRia.Ai.Contracts;
using GalvaRia.Ai.Tools;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.Ui;
using GalvaRia.Logging.DataFlow;
using GalvaRia.Logging.Performance;
using GalvaRia.Model.Model;
using GalvaRia.Util.Network;
using GalvaRia.Workspace.Model.Layout;
using ServiceBaseCategoryBrowser = GalvaRia.ServiceBase.CategoryBrowser.CategoryBrowser;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed partial class DshHostSession
{
    /// <summary>推送图表画线云快照投影。</summary>
    private async Task PublishDrawLineCloudAsync(
        DshFramedConnection connection,
        DrawLease lease,
        CancellationToken token)
    {
        IAsyncEnumerable<DrawLineCloudSnapshot>? stream = _sources.DrawLineCloud!();
        // Linking both tokens lets either session cancellation or the end of the subscription stop
        // the enumeration.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token, lease.StopToken);
        DshDrawLineProjection.Update? update = null;
        try
        {
            // Each snapshot replaces the previous projection, so only the last one is pushed, and
            // only after the stream finishes.
            await foreach (DrawLineCloudSnapshot snapshot in stream
                               .WithCancellation(cts.Token).ConfigureAwait(false))
                update = _drawLineProjection.ProcessSuccessful(
                    DshExecutionRequestKind.ChartBind,
                    snapshot,
                    null,
                    DateTimeOffset.UtcNow);
        }
        catch (OperationCanceledException) when (lease.StopToken.IsCancellationRequested)
        {
            // Only a subscription stop ends quietly; session cancellation still propagates to the
            // caller.
            return;
        }
        // An empty stream yields no update, so nothing is pushed.
        if (update is null || !CanWriteDrawLine(lease, token)) return;
        await connection.WriteIfAsync(JsonSerializer.SerializeToElement(new
        {
            type = "push",
            subscribeId = lease.SubscribeId,
            data = update
        }), token, () => CanWriteDrawLine(lease, token), lease.StopToken).ConfigureAwait(false);
    }

    /// <summary>立即并每 3 秒发送心跳，携带初始化状态与服务端时间。</summary>
    private async Task HeartbeatAsync(
        DshFramedConnection connection,
        CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(3));
        // A do-while sends the first heartbeat immediately instead of waiting for the first
        // three-second tick.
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

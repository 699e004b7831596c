using System.Text.Json;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed partial class DshHostSession
{
    /// <summary>
    /// Pushes one topic lease until it stops: each burst of change signals waits out the topic's
    /// debounce, then the current version is pushed. The pump owns the observer and lifetime of a
    /// lease it was started for, and disposes them when it ends.
    /// </summary>
    private async Task PumpPushTopicAsync(DshFramedConnection connection, PushLease lease, CancellationToken token)
    {
        var scope = new TopicPushScope
        {
            host = this, connection = connection, lease = lease, sessionToken = token, token = lease.Lifetime.Token
        };
        try
        {
            while (await lease.Changes.Reader.WaitToReadAsync(scope.token).ConfigureAwait(false))
            {
                lease.Changes.Reader.TryRead(out _);
                if (lease.Topic.Debounce > TimeSpan.Zero)
                    await Task.Delay(lease.Topic.Debounce, scope.token).ConfigureAwait(false);
                long version;
                lock (_pushGate)
                {
                    if (lease.Stopped) break;
                    version = lease.FullVersion;
                }
                try
                {
                    await scope.PushAsync(version).ConfigureAwait(false);
                }
                catch (PushSourceException)
                {
                    // A failing source loses this push only; the next change tries again.
                    LogHostError("host_push_failed");
                }
            }
        }
        catch (OperationCanceledException) when (scope.token.IsCancellationRequested || token.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            _requestFailure.TrySetException(error);
        }
        finally
        {
            lock (_pushGate) StopPushLease(lease);
            DisposePushObserver(lease);
            lease.Lifetime.Dispose();
        }
    }

    /// <summary>State of one topic pump: what was delivered last, and the numbering of its frames.</summary>
    private sealed partial class TopicPushScope
    {
        internal DshHostSession host;
        internal DshFramedConnection connection;
        internal PushLease lease;
        /// <summary>Ends the whole session's writes.</summary>
        internal CancellationToken sessionToken;
        /// <summary>The lease lifetime: ends waiting once the lease stops.</summary>
        internal CancellationToken token;
        internal long sequence;
        internal long baselineVersion = -1;
        internal JsonElement? baseline;
        internal string? lastSnapshot;
    }

    private sealed partial class QuotePushScope
    {
        /// <summary>A lease with a gap may still write its terminal gap frame.</summary>
        private bool CanWriteQuotes(string kind) =>
            realtime.host.CanWriteRealtime(realtime.lease, realtime.token, kind == "gap");

        /// <summary>Ends a stream whose continuity broke with a gap frame, as the snapshot stream does.</summary>
        private Task StartQuotePushAsync() =>
            DeliverQuotePushAsync("gap", new Dictionary<string, Dictionary<string, object>>());
    }
}

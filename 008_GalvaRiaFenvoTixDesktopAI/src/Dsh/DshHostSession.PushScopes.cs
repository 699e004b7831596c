/*
 * Pushes topic snapshots and realtime quote updates over a framed connection, with each write
 * gated by a host check so the connection only writes when that check passes. TopicPushScope reads
 * a snapshot and skips content that has not changed. It lets the topic shape the delivery, retries
 * once through the topic's handler when the frame is too large, and advances its sequence and
 * baseline only after a write succeeds. RealtimePushScope sends the subscribe result and marks the
 * lease started. QuotePushScope then drains the lease queue until a gap or the end of the queue.
 */
using System.Text.Json;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed partial class DshHostSession
{
    private sealed partial class TopicPushScope
    {
        internal async Task PushAsync(long version)
        {
            host.CheckIdentity(token);
            if (!ReadPushSource(lease.Topic.IsAvailable))
            {
                return;
            }

            // A version change forces a push even when the serialized text matches the last one,
            // and it also withholds the old baseline from PrepareDelivery.
            var versionChanged = version != baselineVersion;
            var value = await ReadPushSourceAsync(() => lease.Topic.ReadSnapshot(token), token).ConfigureAwait(false);
            var currentSnapshot = ReadPushSource(() => JsonSerializer.SerializeToElement(value));
            var snapshotText = currentSnapshot.GetRawText();
            // For example, with baselineVersion 5, a call with version 5 and identical raw text
            // returns without writing, while version 6 pushes.
            if (!versionChanged && snapshotText == lastSnapshot)
            {
                return;
            }

            // The next sequence is only proposed here and is stored later, only if the write
            // succeeds. The checked arithmetic makes a long overflow throw instead of wrapping.
            var context = new PushContext(currentSnapshot, versionChanged ? null : baseline, checked(sequence + 1L));
            // If there is no PrepareDelivery, or it returns null, the full snapshot serves as both
            // the data sent and the next baseline.
            var delivery = ReadPushSource(() => lease.Topic.PrepareDelivery?.Invoke(context))
                ?? new PushDelivery(currentSnapshot, currentSnapshot);
            // This is captured before writing and replaces the stored baseline only when the write
            // goes through.
            var deliveryBaseline = ReadPushSource(() => delivery.Baseline?.Clone());
            bool written;
            try
            {
                written = await WriteDeliveryAsync(delivery).ConfigureAwait(false);
            }
            catch (DshFrameTooLargeException ex)
            {
                LogHostError("host_push_too_large");
                // Without a handler the push is dropped and no state changes, so a later call
                // compares against the previous snapshot again.
                if (lease.Topic.HandleTooLarge is null)
                {
                    return;
                }

                // The handler receives the same context, so a rebuilt delivery keeps the proposed
                // sequence. There is only one retry, and a second oversize is logged and dropped.
                var rebuilt = await ReadPushSourceAsync(
                    () => lease.Topic.HandleTooLarge(context, ex, token), token).ConfigureAwait(false);
                if (rebuilt is null)
                {
                    return;
                }

                delivery = rebuilt;
                deliveryBaseline = ReadPushSource(() => delivery.Baseline?.Clone());
                try
                {
                    written = await WriteDeliveryAsync(delivery).ConfigureAwait(false);
                }
                catch (DshFrameTooLargeException)
                {
                    LogHostError("host_push_too_large");
                    return;
                }
            }
            // A false result means the gate refused the write. The state is left as it was, so the
            // same content is attempted again on the next push.
            if (written)
            {
                sequence = context.Sequence;
                baseline = deliveryBaseline;
                lastSnapshot = snapshotText;
                baselineVersion = version;
            }

            // Only the delivery's Data goes into the frame; its baseline is kept locally.
            async Task<bool> WriteDeliveryAsync(PushDelivery candidate)
            {
                return await WritePushFrameAsync(
                    new { type = "notify", topic = lease.Topic.Name, data = candidate.Data },
                    version).ConfigureAwait(false);
            }
        }

        internal async Task<bool> WritePushFrameAsync(object frame, long version)
        {
            // The write depends on host.CanWritePush for this lease and version, which is passed
            // as a delegate rather than checked here.
            return await connection.WriteIfAsync(
                ReadPushSource(() => JsonSerializer.SerializeToElement(frame)),
                sessionToken,
                () => host.CanWritePush(lease, version, token),
                token).ConfigureAwait(false);
        }
    }

    private sealed class RealtimePushScope
    {
        internal DshFramedConnection connection;
        internal RealtimeLease lease;
        internal CancellationToken token;
        internal DshHostSession host;
        internal bool isTrend;

        internal async Task StartPushAsync(bool success)
        {
            await connection.WriteIfAsync(
                JsonSerializer.SerializeToElement(new
                {
                    type = "subscribe_result",
                    subscribeId = lease.SubscribeId,
                    ok = success
                }),
                token,
                () => host.CanWriteRealtime(lease, token, true),
                lease.StopToken).ConfigureAwait(false);
            // The lease is marked started after the write attempt whether or not the gate allowed
            // it. TrySetResult does not throw if Started was already completed.
            lease.Started.TrySetResult();
        }
    }

    private sealed partial class QuotePushScope
    {
        internal long sequence;
        internal RealtimePushScope realtime;

        internal async Task<bool> DeliverQuotePushAsync(
            string kind,
            IReadOnlyDictionary<string, Dictionary<string, object>> quotes)
        {
            // The frame carries sequence + 1, but the field only advances when sent is true, so a
            // refused write reuses the same number.
            var sent = await realtime.connection.WriteIfAsync(
                JsonSerializer.SerializeToElement(new
                {
                    type = "push",
                    subscribeId = realtime.lease.SubscribeId,
                    payload = new
                    {
                        ok = true,
                        quotes = new
                        {
                            generation = realtime.lease.Generation,
                            sequence = sequence + 1L,
                            kind,
                            quotes
                        }
                    }
                }),
                realtime.token,
                () => CanWriteQuotes(kind),
                realtime.lease.StopToken).ConfigureAwait(false);
            if (sent)
            {
                sequence++;
            }

            return sent;
        }

        internal async Task PumpPushAsync()
        {
            var lease = realtime.lease;
            // A lease that already has a gap reports ok as false.
            await realtime.StartPushAsync(!lease.HasGap).ConfigureAwait(false);
            // Only the first security is used, and each update is keyed by its Market and Code
            // joined together.
            var security = lease.Securities[0];
            while (true)
            {
                // HasGap is rechecked before every read, so a gap stops draining even when items
                // remain queued.
                while (!lease.HasGap && lease.Queue.Reader.TryRead(out var update))
                {
                    var quotes = new Dictionary<string, object>
                    {
                        [security.Market + security.Code] = update
                    };
                    await realtime.connection.WriteIfAsync(
                        JsonSerializer.SerializeToElement(new
                        {
                            type = "push",
                            subscribeId = lease.SubscribeId,
                            payload = new
                            {
                                ok = true,
                                quotes
                            }
                        }),
                        realtime.token,
                        () => realtime.host.CanWriteRealtime(lease, realtime.token, false),
                        lease.StopToken).ConfigureAwait(false);
                }

                // WaitToReadAsync returns false once the channel is completed and no items remain,
                // which ends the loop. Cancelling StopToken throws instead.
                if (!lease.HasGap && await lease.Queue.Reader.WaitToReadAsync(lease.StopToken).ConfigureAwait(false)) continue;
                break;
            }

            // The handle is released and the push restarted only for a gap while the lease has not
            // stopped.
            if (lease.HasGap && !lease.Stopped)
            {
                lease.ReleaseHandle();
                await StartQuotePushAsync().ConfigureAwait(false);
            }
        }
    }
}

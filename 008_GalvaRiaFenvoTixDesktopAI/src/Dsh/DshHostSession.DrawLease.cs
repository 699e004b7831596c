/*
 * Holds the records and the lease type that a host session uses to manage draw-line cloud
 * subscriptions and push topics. A DrawLease pairs one cloud scope and numeric id with a bounded
 * snapshot queue, a cancellation source and a subscription handle. The handle arrives later
 * through Attach. Stop tears the lease down at most once. PushTopic bundles delegates for checking
 * availability, reading a snapshot and observing changes, with optional delivery shaping.
 * PushContext and PushDelivery carry a snapshot, a prior baseline and a sequence number into and
 * out of those delegates.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading.Channels;
using GalvaRia.Business.Chart;
using GalvaRia.Interface.Chart;
using AvaloniaApplication = Avalonia.Application;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh
{
    internal sealed partial class DshHostSession
    {
        private sealed record CapabilitySnapshot(
            string Requests,
            string Subscriptions,
            string Notifications,
            string RealtimeDelivery,
            bool Initialized);

        private sealed class DrawLease
        {
            internal readonly string Id;
            internal readonly DrawLineCloudScope Scope;
            internal readonly string CloudId;
            internal readonly string Indicator;
            internal readonly DshDrawLineProjection Projection;
            internal readonly Channel<DrawLineCloudSnapshot> Queue;
            internal readonly CancellationTokenSource StopSource;
            private readonly System.Threading.Lock _gate = new();
            private IDisposable? _handle;
            private bool _stopped;

            public DrawLease(
                string id,
                DrawLineCloudScope scope,
                long cloudId,
                string indicator)
            {
                Id = id;
                Scope = scope;
                // Formatted with the invariant culture so the text form of the id does not vary
                // with the current thread culture.
                CloudId = cloudId.ToString(CultureInfo.InvariantCulture);
                Indicator = indicator;
                Projection = new DshDrawLineProjection(scope, cloudId);
                // The capacity is MaxPushSubscriptions, and with Wait mode a writer waits for
                // space instead of dropping snapshots. SingleReader allows the channel to assume
                // one consumer.
                Queue = Channel.CreateBounded<DrawLineCloudSnapshot>(new BoundedChannelOptions(
                    MaxPushSubscriptions)
                {
                    SingleReader = true,
                    FullMode = BoundedChannelFullMode.Wait
                });
                StopSource = new CancellationTokenSource();
            }

            internal bool Stopped
            {
                get
                {
                    using System.Threading.Lock.Scope _ = _gate.EnterScope();
                    return _stopped;
                }
            }

            internal void Attach(IDisposable handle)
            {
                using (System.Threading.Lock.Scope _ = _gate.EnterScope())
                {
                    // If Stop already ran, the handle is not stored. It is disposed just after the
                    // lock is released, so a late attach cannot outlive the lease.
                    if (!_stopped)
                    {
                        _handle = handle;
                        return;
                    }
                }

                handle.Dispose();
            }

            internal void Stop()
            {
                IDisposable? handle;
                using (System.Threading.Lock.Scope _ = _gate.EnterScope())
                {
                    // A repeated Stop call returns here, so cancellation, queue completion and
                    // disposal each happen only once.
                    if (_stopped)
                    {
                        return;
                    }

                    _stopped = true;
                    handle = _handle;
                    _handle = null;
                    // Cancelling and completing under the gate means any Attach that runs
                    // afterwards sees _stopped set and disposes its handle itself.
                    StopSource.Cancel();
                    Queue.Writer.TryComplete();
                }

                // The handle is disposed outside the gate, so its disposal code does not run while
                // the lock is held.
                handle?.Dispose();
            }
        }

        internal sealed record PushTopic(
            string Name,
            Func<bool> IsAvailable,
            TimeSpan Debounce,
            Func<CancellationToken, ValueTask<object?>> ReadSnapshot,
            Func<Action, IDisposable> ObserveChanges,
            Func<PushContext, PushDelivery>? PrepareDelivery = null,
            Func<PushContext, DshFrameTooLargeException, CancellationToken, ValueTask<PushDelivery>>?
                HandleTooLarge = null)
        {
        }

        internal sealed record PushContext(
            JsonElement Snapshot,
            JsonElement? PreviousBaseline,
            long Sequence);

        internal sealed record PushDelivery(
            object? Data,
            JsonElement? Baseline);
    }
}

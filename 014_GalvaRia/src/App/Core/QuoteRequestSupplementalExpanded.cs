/*
 * Sends subscriptions one at a time on a background worker and merges repeat submissions that
 * share a key, so only the newest one is sent. Submit stores the subscription in a keyed entry
 * table and queues the key once. A semaphore wakes the worker, which dequeues a key, sends through
 * the supplied delegate, and then calls Complete to drop the entry or requeue it. While
 * disconnected, wake-ups are counted rather than released, and FlushPending releases them later.
 * Stop cancels the worker and clears all queued state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using App.Core;
using App.Interop;
using App.Strings;
using GalvaRia.QuoteCore.Protocols;

namespace App.Core
{
    internal sealed class SubscriptionDispatcher
    {
        private readonly ConcurrentQueue<string> queue = new();
        private readonly object queueLock = new();
        /// <summary>
        /// Guarded by queueLock, like queue and deferredSignals. A key has an entry from its first
        /// Submit until Complete removes it or Stop clears the table, so the entry outlives a
        /// dequeue while its send is in flight.
        /// </summary>
        private readonly Dictionary<string, PendingEntry> entries = new(StringComparer.Ordinal);
        private readonly object workerLock = new();
        /// <summary>
        /// Released once for each key queued while connected, and once for each requeue. The worker
        /// can still wake and find the queue empty after Stop has drained it; TryDequeueNext then
        /// returns null.
        /// </summary>
        private readonly SemaphoreSlim signal = new(0, int.MaxValue);
        private readonly Func<string> connectionName;
        private readonly Func<bool> isConnected;
        private readonly Func<IPEndPoint?> connectedEndpoint;
        private readonly Func<DataSubscription, Task> send;
        /// <summary>
        /// Wake-ups owed for keys queued while isConnected() was false; FlushPending releases them
        /// and Stop discards them.
        /// </summary>
        private int deferredSignals;
        private CancellationTokenSource? workerCancellation;
        private Task? workerTask;

        internal SubscriptionDispatcher(Func<string> connectionName, Func<bool> isConnected, Func<IPEndPoint?> connectedEndpoint, Func<DataSubscription, Task> send)
        {
            this.connectionName = connectionName;
            this.isConnected = isConnected;
            this.connectedEndpoint = connectedEndpoint;
            this.send = send;
        }

        /// <summary>
        /// Repeat calls with the same key only replace the stored subscription and bump Version. A
        /// key already queued keeps one queue slot, and a key in flight is requeued by Complete
        /// instead of here, so for example three quick submits of one key send at most the latest,
        /// plus whatever was already being sent.
        /// </summary>
        internal void Submit(DataSubscription subscription)
        {
            var enqueued = false;
            var queuedCount = 0;
            var key = GetKey(subscription);
            // Read before taking the lock, so one call's decision to signal or defer rests on this
            // single reading.
            var connected = isConnected();
            lock (queueLock)
            {
                if (!entries.TryGetValue(key, out var value))
                {
                    value = new PendingEntry();
                    entries.Add(key, value);
                }
                value.Subscription = subscription;
                value.Version++;
                if (!value.Queued && !value.InFlight)
                {
                    value.Queued = true;
                    queue.Enqueue(key);
                    enqueued = true;
                }
                if (enqueued)
                {
                    queuedCount = queue.Count;
                    if (!connected)
                    {
                        deferredSignals++;
                    }
                }
            }
            if (!enqueued)
            {
                return;
            }
            // The semaphore is not released when disconnected; the key waits in the queue until
            // FlushPending.
            if (connected)
            {
                signal.Release();
                EnsureWorker(StringDecoder.GetString318(), queuedCount);
            }
        }

        /// <summary>
        /// Releases every deferred wake-up in one call and makes sure a worker is running. It does
        /// nothing further when the queue is empty, though the deferred count is reset either way.
        /// </summary>
        internal void FlushPending()
        {
            int queuedCount;
            lock (queueLock)
            {
                queuedCount = queue.Count;
                var pendingSignals = deferredSignals;
                deferredSignals = 0;
                if (queuedCount > 0 && pendingSignals > 0)
                {
                    signal.Release(pendingSignals);
                }
            }
            if (queuedCount <= 0)
            {
                return;
            }
            EnsureWorker(StringDecoder.GetString319(), queuedCount);
        }

        /// <summary>
        /// The worker fields are detached under workerLock before cancelling, so a later
        /// EnsureWorker starts a fresh worker. A send still in flight finishes, and its Complete
        /// finds no entry and returns without requeueing.
        /// </summary>
        internal (bool WasRunning, int ClearedQueueCount, int ClearedPendingNotices) Stop(string reason, IPEndPoint? endpoint)
        {
            CancellationTokenSource? cancellation;
            bool wasRunning;
            lock (workerLock)
            {
                wasRunning = workerTask != null && !workerTask.IsCompleted;
                cancellation = workerCancellation;
                workerTask = null;
                workerCancellation = null;
            }
            var clearedQueueCount = 0;
            var clearedPendingNotices = 0;
            lock (queueLock)
            {
                while (queue.TryDequeue(out _))
                {
                    clearedQueueCount++;
                }
                entries.Clear();
                clearedPendingNotices = deferredSignals;
                deferredSignals = 0;
            }
            if (cancellation != null)
            {
                cancellation.Cancel();
                cancellation.Dispose();
            }
            return (wasRunning, clearedQueueCount, clearedPendingNotices);
        }

        /// <summary>
        /// Starts a worker only if none exists or the last one has completed, so at most one
        /// RunAsync loop drains the queue at a time.
        /// </summary>
        private void EnsureWorker(string reason, int queuedCount)
        {
            lock (workerLock)
            {
                if (workerTask != null && !workerTask.IsCompleted)
                {
                    return;
                }
                var fo = new CancellationTokenSource();
                workerCancellation = fo;
                // StartNew on an async lambda yields a task of a task; Unwrap makes workerTask
                // track the whole loop rather than its first await.
                workerTask = Task.Factory.StartNew(() => RunAsync(fo.Token), TaskCreationOptions.LongRunning).Unwrap();
            }
        }

        private async Task RunAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (true)
                {
                    // Cancellation ends the loop through the OperationCanceledException caught
                    // below, whether it happens during the wait or at the checks after it.
                    await signal.WaitAsync(cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();
                    await Task.Yield();
                    cancellationToken.ThrowIfCancellationRequested();
                    var item = TryDequeueNext();
                    if (item == null)
                    {
                        continue;
                    }
                    try
                    {
                        // Sends the subscription captured at dequeue, not the entry's current one,
                        // so a newer Submit during the send is picked up by Complete.
                        await send(item.Subscription!);
                    }
                    catch (Exception ex)
                    {
                        ProtocolLog.WriteError(StringDecoder.GetString397() + connectionName() + StringDecoder.GetString379() + item.Subscription?.RequestId + StringDecoder.GetString341() + ex);
                    }
                    finally
                    {
                        // Runs even when send throws, so the entry never stays marked InFlight and
                        // blocks later submissions of the key.
                        Complete(item);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private DispatchItem? TryDequeueNext()
        {
            lock (queueLock)
            {
                // A key left in the queue without an entry, or an entry with no subscription,
                // yields null; the worker then goes back to waiting.
                if (queue.TryDequeue(out var value) && entries.TryGetValue(value, out var value2) && value2.Subscription != null)
                {
                    value2.Queued = false;
                    value2.InFlight = true;
                    return new DispatchItem(value, value2.Subscription, value2.Version);
                }
                return null;
            }
        }

        /// <summary>
        /// Compares the entry's Version with the one captured at dequeue. Example: dequeued at
        /// version 2, one Submit during the send moves it to 3, so the key is requeued and
        /// signalled. If it is still 2 and not queued, the entry is removed.
        /// </summary>
        private void Complete(DispatchItem item)
        {
            var requeued = false;
            lock (queueLock)
            {
                if (!entries.TryGetValue(item.Key, out var value))
                {
                    return;
                }
                value.InFlight = false;
                if (value.Version != item.Version)
                {
                    if (!value.Queued)
                    {
                        value.Queued = true;
                        queue.Enqueue(item.Key);
                        requeued = true;
                    }
                }
                else if (!value.Queued)
                {
                    entries.Remove(item.Key);
                }
            }
            if (requeued)
            {
                signal.Release();
            }
        }

        /// <summary>
        /// Subscriptions without a shared push key get a per-instance key from the identity hash,
        /// so they are not merged with other instances, though distinct instances can share a hash.
        /// </summary>
        private static string GetKey(DataSubscription subscription)
        {
            var text = subscription?.PushKey?.SharedKey;
            if (!string.IsNullOrEmpty(text))
            {
                return text;
            }
            return StringDecoder.GetString320() + RuntimeHelpers.GetHashCode(subscription).ToString();
        }

        private sealed class PendingEntry
        {
            internal DataSubscription? Subscription { get; set; }

            internal int Version { get; set; }

            internal bool Queued { get; set; }

            internal bool InFlight { get; set; }
        }

        private sealed record DispatchItem(string Key, DataSubscription? Subscription, int Version);
    }
}

namespace GalvaRia.QuoteCore.Protocols
{
    public class ProtocolSubscriptionV2 : DataSubscription
    {
        public override string SubscriptionString
        {
            get => QueryStringCodec.BuildQuery(ParameterDictionary);
            set => ParameterDictionary = QueryStringCodec.ParseQuery(value);
        }

        /// <summary>
        /// Null unless the request type's catalog info marks it as shared push; see
        /// RequestTypeV2.GeneratePushKey.
        /// </summary>
        public override DataPushKey? PushKey => RequestType.GeneratePushKey(ParameterDictionary);

        /// <summary>
        /// Builds a new RequestTypeV2 from one parameter on every access, so changes to
        /// ParameterDictionary are reflected right away.
        /// </summary>
        public RequestTypeV2 RequestType => new RequestTypeV2(System.Convert.ToUInt32(ParameterDictionary[StringDecoder.GetString40()]));

        public override bool UsesActionMerge => true;

        public override bool IsSharedPushSubscription => RequestType.Info.IsSharedPush;

        public override BinaryPack ToBinaryPack()
        {
            return QueryStringCodec.EncodeBinary(ParameterDictionary);
        }
    }

    public sealed class ProtocolSubscriptionV3 : DataSubscription
    {
        /// <summary>
        /// Upper-cases only values whose first character is 'U' or 'u'. For example "uabc" becomes
        /// "UABC", while "xabc" and empty strings pass through unchanged.
        /// </summary>
        private static string NormalizeValue(string value)
        {
            if (string.IsNullOrEmpty(value) || (value[0] != 'U' && value[0] != 'u'))
            {
                return value;
            }
            return value.ToUpper();
        }

        public override string SubscriptionString
        {
            get => LineProtocolCodec.BuildLines(ParameterDictionary);
            set => ParameterDictionary = LineProtocolCodec.ParseLines(value);
        }

        /// <summary>
        /// Unlike the V2 class, this always returns a key. It joins one required parameter, a
        /// separator and the normalised second parameter, which falls back to a fixed default when
        /// absent.
        /// </summary>
        public override DataPushKey? PushKey
        {
            get
            {
                if (!ParameterDictionary.TryGetValue(StringDecoder.GetString80(), out var value))
                {
                    value = StringDecoder.GetString390();
                }
                string d = ParameterDictionary[StringDecoder.GetString51()] + StringDecoder.GetString62() + NormalizeValue(value);
                var pushKey = new DataPushKey();
                if (ParameterDictionary.TryGetValue(StringDecoder.GetString194(), out var value2))
                {
                    // The optional third parameter is appended with no separator in front.
                    d += value2;
                }
                pushKey.SharedKey = d;
                return pushKey;
            }
        }

        public override BinaryPack ToBinaryPack()
        {
            return LineProtocolCodec.EncodeBinary(ParameterDictionary);
        }
    }
}

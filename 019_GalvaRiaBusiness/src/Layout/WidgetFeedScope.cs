/*
 * Tracks the push-job subscriptions owned by one widget under string keys, each entry holding a
 * stop action that detaches the handler and then stops the job. Registration decides under a lock
 * and attaches the handler outside it, and the stop paths remove entries under the lock and run
 * the stop actions outside it, logging failures instead of throwing. WidgetFeedDiagnostics keeps a
 * process-wide table of started feeds keyed by owner name and key, and logs a start whose pair is
 * still active. After Dispose every registered feed has been stopped, and any later registration
 * stops its job and throws ObjectDisposedException.
 */
namespace GalvaRia.Business.Layout
{
    using GalvaRia.Interface.QuoteResponse;
    using GalvaRia.Logging;
    using GalvaRia.Model;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// Widget 自有行情订阅的停止隔离器：订阅线程只投递停止请求；StopAll 停止已登记的全部任务。
    /// </summary>
    public sealed class WidgetFeedScope : IDisposable
    {
        /// <summary>
        /// Stop detaches the handler and stops the job; Key and Security are kept for logging and
        /// diagnostics.
        /// </summary>
        private sealed record FeedEntry(string Key, Security Security, Action Stop);

        /// <summary>
        /// Shared by every scope built from an owner object and incremented atomically, so each one
        /// gets its own name suffix.
        /// </summary>
        private static int _ownerSequence;

        private readonly object _sync = new();
        /// <summary>
        /// Keys are compared ordinally, so "Kline" and "kline" are separate entries.
        /// </summary>
        private readonly Dictionary<string, FeedEntry> _entries = new(StringComparer.Ordinal);
        private bool _disposed;

        /// <summary>
        /// Widget 必须持有稳定实例作为 owner；类型名仅作为阻止非稳定并发 owner 的防线。
        /// </summary>
        public WidgetFeedScope(object owner)
            : this(BuildOwnerName(owner))
        {
        }

        /// <summary>
        /// 生产构造必须使用稳定实例 owner；此构造仅供诊断和测试代码兼容。
        /// </summary>
        public WidgetFeedScope(string ownerName)
        {
            // A blank name becomes "unknown", so scopes built this way share diagnostic keys.
            OwnerName = string.IsNullOrWhiteSpace(ownerName) ? "unknown" : ownerName;
        }

        public string OwnerName { get; }

        public int ActiveCount
        {
            get
            {
                lock (_sync)
                {
                    return _entries.Count;
                }
            }
        }

        /// <summary>
        /// Returns true when the job is registered and its handler attached; a duplicate key
        /// returns false after stopping the new job, and a blank key throws ArgumentException.
        /// </summary>
        public bool TryRegisterPushJob<TPushData>(
            string key,
            Security security,
            IPushJob<TPushData> pushJob,
            PushedEventHandler<TPushData> pushedHandler)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentException("订阅 key 不能为空。", nameof(key));
            }

            ArgumentNullException.ThrowIfNull(pushJob);
            ArgumentNullException.ThrowIfNull(pushedHandler);

            // Built before the lock so the job can be stopped on every rejection path; removing a
            // handler that was never attached is harmless.
            var entry = new FeedEntry(key, security, Stop: () =>
            {
                // 先退订业务事件，再停止外部任务；禁止用 task.UnPushAll 反向触发回调重入 scope。
                pushJob.Pushed -= pushedHandler;
                pushJob.Stop();
            });

            bool duplicate = false;
            bool disposed = false;
            // The lock only decides the outcome; stopping and diagnostics run outside it.
            lock (_sync)
            {
                if (_disposed)
                {
                    disposed = true;
                }
                else if (!_entries.TryAdd(key, entry))
                {
                    duplicate = true;
                }
            }

            if (disposed)
            {
                StopUnregisteredEntry(entry);
                throw new ObjectDisposedException(nameof(WidgetFeedScope));
            }

            if (duplicate)
            {
                // The existing entry for this key stays as it is; only the job passed in is
                // stopped.
                StopUnregisteredEntry(entry);
                WidgetFeedDiagnostics.RecordDuplicate(OwnerName, key, security);
                return false;
            }

            try
            {
                // If attaching throws, the entry is removed again, the job stopped and the
                // exception rethrown.
                pushJob.Pushed += pushedHandler;
                WidgetFeedDiagnostics.RecordStarted(OwnerName, key, security);
                return true;
            }
            catch
            {
                lock (_sync)
                {
                    _entries.Remove(key);
                }

                // 退订外部行情任务，但不写入“已注销”诊断；失败路径仍需避免并发 owner 残留。
                StopUnregisteredEntry(entry);
                throw;
            }
        }

        public void Stop(string key)
        {
            FeedEntry? entry = null;
            lock (_sync)
            {
                // An unknown key leaves entry null, and StopRegisteredEntry then does nothing.
                if (_entries.Remove(key, out var removed))
                {
                    entry = removed;
                }
            }

            StopRegisteredEntry(entry);
        }

        public void StopAll()
        {
            List<FeedEntry> entriesToStop;
            lock (_sync)
            {
                if (_entries.Count == 0)
                {
                    return;
                }

                // Copied and cleared under the lock so stop actions run outside it and a second
                // StopAll finds nothing to stop.
                entriesToStop = _entries.Values.ToList();
                _entries.Clear();
            }

            foreach (var entry in entriesToStop)
            {
                StopRegisteredEntry(entry);
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }

                // Set under the same lock TryRegisterPushJob checks, so no registration can be
                // added once StopAll has begun.
                _disposed = true;
            }

            StopAll();
            GC.SuppressFinalize(this);
        }

        private static string BuildOwnerName(object owner)
        {
            ArgumentNullException.ThrowIfNull(owner);
            // The tenth scope built for a ChartWidget owner, counting all owners, is named
            // "ChartWidget#a", since the counter is written in hex.
            return $"{owner.GetType().Name}#{Interlocked.Increment(ref _ownerSequence):x}";
        }

        /// <summary>
        /// Registered entries also clear their diagnostic record; the static StopUnregisteredEntry
        /// does not touch diagnostics.
        /// </summary>
        private void StopRegisteredEntry(FeedEntry? entry)
        {
            if (entry is null)
            {
                return;
            }

            StopEntry(entry);
            WidgetFeedDiagnostics.RecordStopped(OwnerName, entry.Key);
        }

        private static void StopUnregisteredEntry(FeedEntry entry)
        {
            StopEntry(entry);
        }

        /// <summary>
        /// Exceptions from the stop action are logged, so one failing job does not stop the rest in
        /// StopAll.
        /// </summary>
        private static void StopEntry(FeedEntry entry)
        {
            try
            {
                entry.Stop();
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"WidgetFeedScope.StopEntry failed: key={entry.Key}, security={entry.Security}, ex={ex}");
            }
        }
    }

    /// <summary>
    /// Process-wide record of active feeds, shared by all scopes and guarded by SyncRoot.
    /// </summary>
    public static class WidgetFeedDiagnostics
    {
        private static readonly object SyncRoot = new();
        private static readonly Dictionary<string, WidgetFeedDiagnosticEntry> ActiveEntries = new(StringComparer.Ordinal);

        public static void RecordStarted(string ownerName, string key, Security security)
        {
            var diagnosticKey = BuildDiagnosticKey(ownerName, key);
            lock (SyncRoot)
            {
                // A second start for the same owner and key is logged and then replaces the
                // earlier record.
                if (ActiveEntries.ContainsKey(diagnosticKey))
                {
                    LogHelper.Quote.LogError($"WidgetFeedDiagnostics: duplicate active feed owner={ownerName}, key={key}, security={security}");
                }

                ActiveEntries[diagnosticKey] = new WidgetFeedDiagnosticEntry(
                    ownerName,
                    key,
                    security.ToString(),
                    DateTimeOffset.Now);
            }
        }

        public static void RecordStopped(string ownerName, string key)
        {
            lock (SyncRoot)
            {
                ActiveEntries.Remove(BuildDiagnosticKey(ownerName, key));
            }
        }

        public static void RecordDuplicate(string ownerName, string key, Security security)
        {
            LogHelper.Quote.LogError($"WidgetFeedDiagnostics: duplicate feed rejected owner={ownerName}, key={key}, security={security}");
        }

        public static IReadOnlyList<WidgetFeedDiagnosticEntry> Snapshot()
        {
            lock (SyncRoot)
            {
                // Returns a copy, so callers can iterate without holding the lock.
                return ActiveEntries.Values.ToList();
            }
        }

        public static void ClearForTests()
        {
            lock (SyncRoot)
            {
                ActiveEntries.Clear();
            }
        }

        private static string BuildDiagnosticKey(string ownerName, string key)
        {
            // Example: owner "ChartWidget#a" and key "kline" give "ChartWidget#a|kline".
            return ownerName + "|" + key;
        }
    }

    public sealed record WidgetFeedDiagnosticEntry(
        string OwnerName,
        string Key,
        string Security,
        DateTimeOffset StartedAt);
}

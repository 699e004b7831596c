/*
 * Pairs asynchronous gateway callbacks with the requests that caused them. A caller takes an id
 * from NextRequestId and calls RegisterAsync to get a Task, then sends the request. Callbacks feed
 * AppendPage for each paged fragment and Complete for the final answer. The shared _pending map
 * decides the outcome: whichever of Complete, the timeout, cancellation or FailAll removes the
 * entry first sets the result, and later callbacks for that id are logged with throttling and
 * dropped.
 */
using System.Collections.Concurrent;
using System.Threading;
using GalvaRia.Model;
using GalvaRia.TradeAdapter.Helpers;

namespace GalvaRia.TradeAdapter.ConditionOrders
{
    /// <summary>
    /// 条件单请求号、异步等待和分页回报聚合。
    /// </summary>
    internal sealed class ConditionRequestCorrelator : IDisposable
    {
        /// <summary>
        /// Default wait, in milliseconds, offered to callers of RegisterAsync.
        /// </summary>
        internal const int DefaultTimeoutMilliseconds = 5000;
        /// <summary>
        /// Minimum gap between two late-callback warnings.
        /// </summary>
        private const int LateCallbackLogIntervalMilliseconds = 10000;

        private readonly string _apiId;
        private int _requestId;
        private long _lastLateCallbackLogTicks;
        private volatile bool _disposed;
        private readonly ConcurrentDictionary<int, PendingRequest> _pending = new();

        internal ConditionRequestCorrelator(string apiId)
        {
            _apiId = apiId;
        }

        /// <summary>
        /// Returns ids counting up from 1 and never returns 0, negatives or int.MaxValue; when the
        /// counter reaches int.MaxValue it resets to 1. After the reset an id may still be pending,
        /// and RegisterAsync then reports a conflict.
        /// </summary>
        internal int NextRequestId()
        {
            var value = Interlocked.Increment(ref _requestId);
            if (value > 0 && value != int.MaxValue)
            {
                return value;
            }

            Interlocked.Exchange(ref _requestId, 1);
            return 1;
        }

        /// <summary>
        /// Registration must happen before the request is sent, because callbacks for an unknown id
        /// are treated as late and dropped. Returns -101 after Dispose and -1 when the id is
        /// already registered. A timeout of zero or less means no timeout.
        /// </summary>
        internal Task<ResultInfo<object>> RegisterAsync(int requestId, bool isPaged, int timeoutMilliseconds, CancellationToken cancellationToken)
        {
            if (_disposed)
            {
                return Task.FromResult(new ResultInfo<object>(-101, "条件单未初始化或已退出，请重新登录", null));
            }
            var pending = new PendingRequest(isPaged);
            if (!_pending.TryAdd(requestId, pending))
            {
                return Task.FromResult(new ResultInfo<object>(-1, $"条件单请求号冲突: {requestId}", null));
            }

            // Timeout and cancellation both go through Complete, so only the first path to remove
            // the entry sets the result. A token that is already canceled fires during this call
            // and completes with -3 at once.
            pending.AttachTimeoutAndCancellation(
                () => Complete(requestId, -2, "条件单等待应答超时", null),
                () => Complete(requestId, -3, "条件单请求已取消", null),
                timeoutMilliseconds,
                cancellationToken);
            return pending.Task;
        }

        /// <summary>
        /// Removes the entry and releases its timer and registration, but the Task returned by
        /// RegisterAsync is not completed by this call.
        /// </summary>
        internal void Abandon(int requestId)
        {
            if (_pending.TryRemove(requestId, out var pending))
            {
                pending.Dispose();
            }
        }

        /// <summary>
        /// Null items are ignored. Fragments for ids that are no longer pending only produce a
        /// throttled log line.
        /// </summary>
        internal void AppendPage(int requestId, object item)
        {
            if (item is null)
            {
                return;
            }
            if (_pending.TryGetValue(requestId, out var pending))
            {
                pending.AppendPage(item);
            }
            else
            {
                LogLateCallback(requestId, "分片结果");
            }
        }

        /// <summary>
        /// For paged requests the data argument is ignored, and the collected pages become the
        /// payload; that list is empty if no page arrived. Returns false when the entry was already
        /// completed, timed out, canceled or abandoned.
        /// </summary>
        internal bool Complete(int requestId, int errorNo, string errorMsg, object data)
        {
            if (!_pending.TryRemove(requestId, out var pending))
            {
                LogLateCallback(requestId, $"应答(code={errorNo})");
                return false;
            }

            var payload = pending.IsPaged ? pending.TakePages() : data;
            pending.Complete(errorNo, errorMsg, payload);
            return true;
        }

        internal void FailAll(int errorNo, string errorMsg)
        {
            // Copies the keys first so the loop is not affected by entries being removed
            // concurrently.
            foreach (var requestId in new List<int>(_pending.Keys))
            {
                if (_pending.TryRemove(requestId, out var pending))
                {
                    pending.Complete(errorNo, errorMsg, null);
                }
            }
        }

        /// <summary>
        /// After this, RegisterAsync returns -101 immediately, and every still-pending request
        /// completes with -101.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            FailAll(-101, "条件单连接已释放");
        }

        /// <summary>
        /// Logs at most about once per interval. For example, a warning at tick 20000 suppresses
        /// calls at 25000 and lets one through at 30000. The CompareExchange ensures only one of
        /// several concurrent callers logs.
        /// </summary>
        private void LogLateCallback(int requestId, string kind)
        {
            var now = Environment.TickCount64;
            var previous = Interlocked.Read(ref _lastLateCallbackLogTicks);
            if (now - previous < LateCallbackLogIntervalMilliseconds)
            {
                return;
            }
            if (Interlocked.CompareExchange(ref _lastLateCallbackLogTicks, now, previous) != previous)
            {
                return;
            }
            AdapterLogger.Warn($"Condition late callback dropped, apiId:{_apiId}, requestId:{requestId}, kind:{kind}");
        }

        private sealed class PendingRequest : IDisposable
        {
            private List<object> _pages;
            private CancellationTokenSource _timeoutSource;
            private CancellationTokenRegistration _cancellationRegistration;
            /// <summary>
            /// RunContinuationsAsynchronously keeps awaiting code from running inline on the
            /// callback thread that completes the request.
            /// </summary>
            private readonly TaskCompletionSource<ResultInfo<object>> _tcs =
                new(TaskCreationOptions.RunContinuationsAsynchronously);
            private readonly object _pageLock = new();

            internal PendingRequest(bool isPaged)
            {
                IsPaged = isPaged;
            }

            internal bool IsPaged { get; }

            internal Task<ResultInfo<object>> Task => _tcs.Task;

            internal void AttachTimeoutAndCancellation(
                Action onTimeout,
                Action onCanceled,
                int timeoutMilliseconds,
                CancellationToken cancellationToken)
            {
                if (timeoutMilliseconds > 0)
                {
                    _timeoutSource = new CancellationTokenSource(timeoutMilliseconds);
                    _timeoutSource.Token.Register(onTimeout);
                }

                if (cancellationToken.CanBeCanceled)
                {
                    _cancellationRegistration = cancellationToken.Register(onCanceled);
                }
            }

            /// <summary>
            /// Callbacks may arrive on different threads, so the page list is created lazily and
            /// changed only under the lock.
            /// </summary>
            internal void AppendPage(object item)
            {
                lock (_pageLock)
                {
                    _pages ??= [];
                    _pages.Add(item);
                }
            }

            /// <summary>
            /// Hands over the collected list and clears the field, so a later AppendPage would
            /// start a new list.
            /// </summary>
            internal List<object> TakePages()
            {
                lock (_pageLock)
                {
                    var pages = _pages ?? [];
                    _pages = null;
                    return pages;
                }
            }

            /// <summary>
            /// TrySetResult makes any second completion a no-op; the timer and token registration
            /// are released afterwards.
            /// </summary>
            internal void Complete(int errorNo, string errorMsg, object data)
            {
                _tcs.TrySetResult(new ResultInfo<object>(errorNo, errorMsg, data));
                Dispose();
            }

            /// <summary>
            /// Resets both fields, so disposing twice is harmless.
            /// </summary>
            public void Dispose()
            {
                _cancellationRegistration.Dispose();
                _cancellationRegistration = default;
                _timeoutSource?.Dispose();
                _timeoutSource = null;
            }
        }
    }
}

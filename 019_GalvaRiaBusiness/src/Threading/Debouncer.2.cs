/*
 * Delays an async action per string key, and when the same key is scheduled again before the delay
 * ends, it cancels the earlier wait so only the latest action for that key runs. Each call stores
 * a fresh CancellationTokenSource under the key and starts a task that waits, runs the action and
 * then cleans up. All map changes happen under one lock, and cleanup removes a key's entry only if
 * it still belongs to the task that is finishing. After Dispose, new calls are ignored and pending
 * waits are cancelled.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Business.Threading
{
    /// <summary>
    /// 防抖器 - 用于限制高频回调的执行频率
    /// 同一个key的多次调用会被合并，只执行最后一次
    /// </summary>
    public class Debouncer : IDisposable
    {
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _cancellationTokens = new();
        private readonly ConcurrentDictionary<string, Task> _runningTasks = new();
        private readonly object _lockObject = new();
        private bool _disposed = false;

        /// <summary>
        /// 防抖执行方法
        /// </summary>
        /// <param name="key">防抖键，相同key的请求会被合并</param>
        /// <param name="action">要执行的异步操作</param>
        /// <param name="delay">延迟时间</param>
        public void Debounce(string key, Func<Task> action, TimeSpan delay)
        {
            if (_disposed)
                return;

            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("Key cannot be null or empty", nameof(key));

            if (action == null)
                throw new ArgumentNullException(nameof(action));

            lock (_lockObject)
            {
                if (_disposed)
                    return;

                // 取消之前的任务
                if (_cancellationTokens.TryGetValue(key, out var existingCts))
                {
                    // Cancelling the older source ends that task's delay. The token is not passed
                    // to the action, so an action that has already started is not interrupted.
                    existingCts.Cancel();
                }

                // 创建新的状态
                var newCts = new CancellationTokenSource();
                // Example with a 300 ms delay: calls at 0 ms and 100 ms for one key cancel the
                // first wait, and only the second action runs, at about 400 ms.
                _cancellationTokens[key] = newCts;

                // 创建新任务
                var task = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(delay, newCts.Token);

                        // Covers the gap between the delay finishing and this check, during which
                        // another call may have cancelled this source.
                        if (!newCts.IsCancellationRequested)
                        {
                            await action();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // 预期的取消，忽略
                    }
                    catch (Exception ex)
                    {
                        // Action failures are logged with the key instead of propagating out of
                        // the task.
                        GalvaRia.Logging.APMException.AddQuoteExceptionAndLocal(ex, $"Debouncer action failed for key: {key}");
                    }
                    finally
                    {
                        CleanupKey(key, newCts);
                    }
                });

                _runningTasks[key] = task;
            }
        }

        /// <summary>
        /// 取消待处理的防抖任务
        /// </summary>
        /// <param name="key">防抖键</param>
        public void Flush(string key)
        {
            // Cancels the pending wait, so the action for that key does not run at all; it is not
            // run early.
            if (_disposed || string.IsNullOrEmpty(key))
                return;

            lock (_lockObject)
            {
                if (_cancellationTokens.TryGetValue(key, out var cts))
                {
                    cts.Cancel();
                }
            }
        }

        private void CleanupKey(string key, CancellationTokenSource ownedCts)
        {
            lock (_lockObject)
            {
                // The reference check keeps a newer call's source in the map when an older,
                // cancelled task finishes later.
                if (_cancellationTokens.TryGetValue(key, out var currentCts) && ReferenceEquals(currentCts, ownedCts))
                {
                    _cancellationTokens.TryRemove(key, out _);
                }

                try
                {
                    ownedCts.Dispose();
                }
                catch
                {
                }

                _runningTasks.TryRemove(key, out _);
            }
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            lock (_lockObject)
            {
                if (_disposed)
                    return;

                _disposed = true;

                // 取消所有待处理的任务
                foreach (var cts in _cancellationTokens.Values)
                {
                    try
                    {
                        cts.Cancel();
                    }
                    catch
                    {
                        // 忽略取消时的异常
                    }
                }

                _cancellationTokens.Clear();
                _runningTasks.Clear();
            }
        }
    }
}

/*
 * Keeps a lock-guarded set of unfinished background tasks so that shutdown can wait for them.
 * Track adds a running task and attaches a continuation that removes it once it completes and
 * observes any exception. DrainAsync repeatedly copies the set and awaits that copy until the set
 * is empty, which returns true. It returns false only when its own timeout expires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Interface.Chart;

/// <summary>
/// 차트 기능이 시작한 fire-and-forget 작업을 추적해 종료 완료 보장에 사용한다.
/// </summary>
public static class DrawLineBackgroundWorkRegistry
{
    private static readonly object Gate = new();
    private static readonly HashSet<Task> PendingTasks = new();

    public static int PendingCount
    {
        get
        {
            lock (Gate)
            {
                return PendingTasks.Count;
            }
        }
    }

    public static void Track(Task task)
    {
        ArgumentNullException.ThrowIfNull(task);
        // A task that has already finished is never added; reading Exception marks any fault as
        // observed.
        if (task.IsCompleted)
        {
            _ = task.Exception;
            return;
        }

        lock (Gate)
        {
            PendingTasks.Add(task);
        }

        // The continuation runs synchronously when the task completes and removes it under the
        // same lock. If the task finishes between the IsCompleted check and Add, the continuation
        // still fires and removes it.
        _ = task.ContinueWith(
            completedTask =>
            {
                _ = completedTask.Exception;
                lock (Gate)
                {
                    PendingTasks.Remove(completedTask);
                }
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    public static async Task<bool> DrainAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        // Timeout.InfiniteTimeSpan is -1 ms, so it is the only negative value accepted.
        if (timeout < TimeSpan.Zero && timeout != Timeout.InfiniteTimeSpan)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }

        using var timeoutCancellation = timeout == Timeout.InfiniteTimeSpan
            ? null
            : new CancellationTokenSource(timeout);
        using var linkedCancellation = timeoutCancellation is null
            ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)
            : CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCancellation.Token);

        try
        {
            while (true)
            {
                Task[] snapshot;
                lock (Gate)
                {
                    snapshot = PendingTasks.ToArray();
                }

                if (snapshot.Length == 0)
                {
                    return true;
                }

                try
                {
                    // A faulted or canceled task makes WhenAll throw. The filter swallows that
                    // only when every task in the copy is done, and the loop then takes a new
                    // copy. Cancellation while tasks still run propagates out.
                    await Task.WhenAll(snapshot).WaitAsync(linkedCancellation.Token).ConfigureAwait(false);
                }
                catch when (snapshot.All(task => task.IsCompleted))
                {
                    // 새 작업이 들어왔을 수 있으므로 다시 스냅샷 전체를 확인한다.
                }
            }
        }
        catch (OperationCanceledException) when (timeoutCancellation?.IsCancellationRequested == true &&
                                                 !cancellationToken.IsCancellationRequested)
        {
            // Only the timeout maps to false; cancellation by the caller rethrows
            // OperationCanceledException.
            return false;
        }
    }
}

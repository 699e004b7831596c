/*
 * Provides an awaitable mutual-exclusion lock on a one-slot SemaphoreSlim. LockAsync yields a
 * handle whose Dispose releases the slot, so it is used with using around an awaited LockAsync. It
 * is not reentrant: a holder that awaits it again waits on itself.
 */
namespace GalvaRia.Util;

public sealed class AsyncLock : IDisposable
{
    private readonly SemaphoreSlim m_semaphoreSlim = new SemaphoreSlim(1, 1);
    private readonly Task<IDisposable> m_releaser;
    public int CurrentCount { get { return m_semaphoreSlim.CurrentCount; } }

    private bool disposedValue;

    public AsyncLock()
    {
        // One shared releaser, wrapped once in a completed task, is handed to every caller.
        // Disposing it more than once per acquisition releases the slot again, and releasing while
        // the slot is free makes the semaphore throw.
        m_releaser = Task.FromResult((IDisposable)new Releaser(this));
    }
    /// <summary>
    ///     lock
    /// </summary>
    public Task<IDisposable> LockAsync()
    {
        var wait = m_semaphoreSlim.WaitAsync();
        // The uncontended fast path returns the cached task without allocating.
        if (wait.IsCompleted)
        {
            return m_releaser;
        }
        else
        {
            return wait.ContinueWith(
                (_, state) => (IDisposable)state!,
                m_releaser.Result,
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default
            );
        }
    }
    private void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                m_semaphoreSlim.Dispose();
            }
            disposedValue = true;
        }
    }
    public void Dispose()
    {
        // 不要更改此代码。请将清理代码放入“Dispose(bool disposing)”方法中
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
    private sealed class Releaser(AsyncLock toRelease) : IDisposable
    {
        public void Dispose()
        {
            toRelease.m_semaphoreSlim.Release();
        }
    }
}

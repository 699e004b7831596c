/*
 * An awaitable mutual-exclusion lock built on a one-slot semaphore. LockAsync waits for the slot
 * and yields a disposable whose Dispose frees the slot, so callers hold the lock in a using block.
 * Every acquirer receives the same Releaser instance, created once in the constructor. Disposing
 * the lock disposes the semaphore.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Util
{
    public sealed class AsyncLock : IDisposable
    {
        private readonly SemaphoreSlim m_semaphoreSlim = new SemaphoreSlim(1, 1);
        private readonly Task<IDisposable> m_releaser;

        public int CurrentCount => m_semaphoreSlim.CurrentCount;

        public AsyncLock()
        {
            m_releaser = Task.FromResult((IDisposable)new Releaser(this));
        }

        public Task<IDisposable> LockAsync()
        {
            var wait = m_semaphoreSlim.WaitAsync();
            // If the wait completed synchronously, the free slot was taken at once and the cached,
            // already-completed task is returned. Otherwise a continuation hands over the same
            // releaser when the wait finishes.
            return wait.IsCompleted ?
                    m_releaser :
                    wait.ContinueWith(
                      (_, state) => (IDisposable)state!,
                      m_releaser.Result,
                      CancellationToken.None,
                      TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        private sealed class Releaser : IDisposable
        {
            private readonly AsyncLock m_toRelease;
            internal Releaser(AsyncLock toRelease) { m_toRelease = toRelease; }
            public void Dispose() { m_toRelease.m_semaphoreSlim.Release(); }
        }

        private bool disposedValue;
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
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}

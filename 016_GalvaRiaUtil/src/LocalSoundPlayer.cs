/*
 * Plays local sound files one at a time through a shared queue. LocalSoundPlayer owns one queue
 * allowing 16 requests, each with 3 seconds to reach the front and 30 seconds to play, and turns
 * the listed exceptions into false. The queue serializes callers with a single-slot semaphore and
 * resolves the path only when a request's turn comes. PlayCoreAsync then accepts only existing
 * fully qualified paths before calling MacAvAudioPlayer.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Util;

public static class LocalSoundPlayer
{
  const int MaxPendingRequests = 16;
  static readonly TimeSpan QueueTimeout = TimeSpan.FromSeconds(3);
  static readonly TimeSpan PlaybackTimeout = TimeSpan.FromSeconds(30);
  static readonly LocalSoundPlaybackQueue s_queue = new(PlayCoreAsync, QueueTimeout, PlaybackTimeout, MaxPendingRequests);

  public static Task<bool> TryPlayAsync(string path, CancellationToken cancellationToken, CancellationToken waitingCancellationToken = default) => TryPlayAsync(() => path, cancellationToken, waitingCancellationToken);

  public static async Task<bool> TryPlayAsync(Func<string> resolvePath, CancellationToken cancellationToken, CancellationToken waitingCancellationToken = default)
  {
    try
    {
      return await s_queue.TryPlayAsync(resolvePath, cancellationToken, waitingCancellationToken).ConfigureAwait(false);
    }
    catch (Exception ex) when (ex is IOException or Win32Exception or OperationCanceledException or InvalidOperationException or UnauthorizedAccessException or DllNotFoundException or EntryPointNotFoundException)
    {
      return false;
    }
  }

  static async Task<bool> PlayCoreAsync(string path, CancellationToken cancellationToken)
  {
    cancellationToken.ThrowIfCancellationRequested();
    if (!(Path.IsPathFullyQualified(path) && File.Exists(path)))
    {
      return false;
    }

    return await MacAvAudioPlayer.PlayAsync(path, cancellationToken).ConfigureAwait(false);
  }
}

internal sealed class LocalSoundPlaybackQueue : IDisposable
{
  readonly SemaphoreSlim _gate = new(1, 1);
  readonly Func<string, CancellationToken, Task<bool>> _play;
  readonly TimeSpan _maxWait;
  readonly TimeSpan _maxPlayback;
  readonly int _capacity;
  readonly TimeProvider _clock;
  /// <summary>
  /// Counts requests currently waiting or playing; it is changed with Interlocked because callers
  /// run concurrently.
  /// </summary>
  int _requestCount;

  internal LocalSoundPlaybackQueue(Func<string, CancellationToken, Task<bool>> play, TimeSpan maxWait, TimeSpan maxPlayback, int capacity, TimeProvider? clock = null)
  {
    _play = play;
    _maxWait = maxWait;
    _maxPlayback = maxPlayback;
    _capacity = capacity;
    _clock = clock ?? TimeProvider.System;
  }

  internal Task<bool> TryPlayAsync(string path, CancellationToken cancellationToken, CancellationToken waitingCancellationToken = default) => TryPlayAsync(() => path, cancellationToken, waitingCancellationToken);

  internal async Task<bool> TryPlayAsync(Func<string> resolvePath, CancellationToken cancellationToken, CancellationToken waitingCancellationToken = default)
  {
    long queuedAt = _clock.GetTimestamp();
    bool entered = false;
    int requestCount = Interlocked.Increment(ref _requestCount);
    try
    {
      // The count is raised before this check. With capacity 16, a 17th concurrent request sees 17
      // and returns false, and the finally block restores the count.
      if (requestCount > _capacity)
      {
        return false;
      }

      using CancellationTokenSource expiry = new(_maxWait, _clock);
      using CancellationTokenSource waiting = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, waitingCancellationToken, expiry.Token);
      // The wait ends on caller cancellation, the waiting token or the maxWait expiry. Each of
      // these throws OperationCanceledException, which is turned into false.
      await _gate.WaitAsync(waiting.Token).ConfigureAwait(false);
      entered = true;
      using CancellationTokenSource playback = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
      return await Task.Run(async () =>
      {
        waiting.Token.ThrowIfCancellationRequested();
        // The wait limit runs from queuedAt, so a request that gets the gate too late is dropped.
        // The check repeats after resolvePath because resolving may take time.
        if (_clock.GetElapsedTime(queuedAt) >= _maxWait)
        {
          return false;
        }

        string path = resolvePath();
        waiting.Token.ThrowIfCancellationRequested();
        if (_clock.GetElapsedTime(queuedAt) >= _maxWait)
        {
          return false;
        }

        // The playback limit starts now, not when the request was queued.
        playback.CancelAfter(_maxPlayback);
        return await _play(path, playback.Token).ConfigureAwait(false);
      }, cancellationToken).ConfigureAwait(false);
    }
    catch (OperationCanceledException)
    {
      return false;
    }
    finally
    {
      if (entered)
      {
        // Releasing only after a successful WaitAsync keeps a cancelled wait from freeing a slot
        // it never took.
        _gate.Release();
      }

      Interlocked.Decrement(ref _requestCount);
    }
  }

  public void Dispose() => _gate.Dispose();
}

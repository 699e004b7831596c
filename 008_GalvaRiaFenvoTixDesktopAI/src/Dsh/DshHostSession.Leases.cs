/*
 * Holds the per-subscription state that DshHostSession keeps for pushed topics and realtime market
 * feeds. A PushLease collapses repeated change signals into a single pending slot and tracks full
 * versus acknowledged versions. A RealtimeLease owns a subscription handle, a bounded row queue,
 * and stop and interrupt flags. Those flags decide when incoming rows are dropped and when readers
 * are woken. Small records carry notify handlers, frame revisions, security matches and watchlist
 * lookups.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using GalvaRia.Interface.Auth;
using GalvaRia.Capabilities.Market;
using GalvaRia.Interface.Capabilities.Ports;
using Avalonia;

#nullable enable

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed partial class DshHostSession
{
  internal sealed record NotifyHandler(string Name, Func<bool> IsAvailable, Func<JsonElement, CancellationToken, Task> Handle);
  private sealed class PushLease(PushTopic topic, CancellationToken token)
  {
    internal readonly HashSet<string> SubscriptionIds = new(StringComparer.Ordinal);
    internal readonly PushTopic Topic = topic;
    /// <summary>
    /// Linked to the token passed in, so cancelling that token also cancels this lease's Lifetime.
    /// </summary>
    internal readonly CancellationTokenSource Lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
    /// <summary>
    /// Capacity one with TryWrite in Signal means that while a signal is unread, further signals
    /// are dropped instead of queued, so the reader sees at most one pending change.
    /// </summary>
    internal readonly Channel<bool> Changes = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
    {
      FullMode = BoundedChannelFullMode.Wait,
      SingleReader = true,
    });
    internal bool Stopped;
    internal bool PumpStarted;
    internal IDisposable? Observer;
    internal long FullVersion;
    internal long AcknowledgedVersion;
    internal void Signal() { Changes.Writer.TryWrite(true); }
  }
  private sealed class PushSourceException(Exception inner)
      : Exception("Dsh push source failed.", inner);
  private sealed class RealtimeLease
  {
    private IDisposable? _handle;
    internal readonly string SubscribeId;
    internal readonly IReadOnlyList<DshRealtimeSecurity> Securities;
    internal readonly IReadOnlyList<uint> Fields;
    /// <summary>
    /// Sixteen random bytes rendered as 32 hex characters, created anew for each lease instance.
    /// </summary>
    internal readonly string Generation = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    internal readonly Channel<object> Queue = Channel.CreateBounded<object>(new BoundedChannelOptions(RealtimeQueueCapacity)
    {
      FullMode = BoundedChannelFullMode.Wait,
      SingleReader = true,
    });
    internal readonly TaskCompletionSource Started = new(TaskCreationOptions.RunContinuationsAsynchronously);
    internal readonly TaskCompletionSource Interrupted = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _stopWaiting = new();
    private readonly object _handleGate = new();
    private bool _waitingDisposed;
    private int _stopped;
    private int _interrupted;
    internal readonly CancellationToken StopToken;
    internal bool Stopped => Volatile.Read(ref _stopped) != 0;
    internal bool HasGap => Volatile.Read(ref _interrupted) != 0;

    internal RealtimeLease(string subscribeId, IReadOnlyList<DshRealtimeSecurity> securities, IReadOnlyList<uint> fields)
    {
      SubscribeId = subscribeId;
      Securities = securities;
      Fields = fields;
      StopToken = _stopWaiting.Token;
    }

    /// <summary>
    /// If Stop has already run, the handle is disposed at once instead of stored, so a handle that
    /// arrives late is not kept alive; the lock orders this against ReleaseHandle.
    /// </summary>
    internal void Attach(IDisposable handle)
    {
      lock (_handleGate)
      {
        if (!Stopped)
        {
          _handle = handle;
          return;
        }
      }
      handle.Dispose();
    }

    /// <summary>
    /// Swaps the handle out under the lock and disposes it outside it, so a repeated call finds
    /// null and does nothing.
    /// </summary>
    internal void ReleaseHandle()
    {
      IDisposable? handle;
      lock (_handleGate)
      {
        handle = _handle;
        _handle = null;
      }
      handle?.Dispose();
    }

    /// <summary>
    /// Once stopped or after a gap, rows are discarded; a full queue makes TryWrite fail, which
    /// becomes an interruption rather than blocking the producer.
    /// </summary>
    internal void Push(object rows)
    {
      if (Stopped)
        return;
      if (HasGap)
        return;
      if (!Queue.Writer.TryWrite(rows))
        Interrupt();
    }

    internal void Interrupt()
    {
      // The exchange lets only the first call set Interrupted and complete the queue, and nothing
      // happens after Stop.
      if (Stopped || Interlocked.Exchange(ref _interrupted, 1) != 0)
        return;
      Interrupted.TrySetResult();
      Queue.Writer.TryComplete();
    }

    /// <summary>
    /// Only the first call acts: completing the writer lets the reader drain and finish, and
    /// StopToken is cancelled unless DisposeWaiting already disposed its source, where Cancel would
    /// throw ObjectDisposedException.
    /// </summary>
    internal void Stop()
    {
      if (Interlocked.Exchange(ref _stopped, 1) != 0)
        return;
      Queue.Writer.TryComplete();
      lock (_handleGate)
      {
        if (!_waitingDisposed)
          _stopWaiting.Cancel();
      }
      ReleaseHandle();
    }

    /// <summary>
    /// Shares the lock with Stop so Cancel and Dispose on the same source never overlap.
    /// </summary>
    internal void DisposeWaiting()
    {
      lock (_handleGate)
      {
        _waitingDisposed = true;
        _stopWaiting.Dispose();
      }
    }
  }
  /// <summary>
  /// Pairs a revision number with a Consumed flag that starts false.
  /// </summary>
  private sealed class FrameCheck(long revision)
  {
    internal readonly long Revision = revision;
    internal bool Consumed;
  }

  private sealed record SecurityMatch(
      string Market, string Code, string Name, string DisplayCode, string AssetType);

  private sealed record WatchlistResolution(DshWatchlistCandidate? Candidate, string Error);
}

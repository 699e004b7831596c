using GalvaRia.Interface.Chart;
using GalvaRia.Logging;

namespace GalvaRia.Business.Chart.DrawingSync;

/// <summary>
/// Outbox drain: picks the next due item, sends it (SendOutboxItemAsync), and records the result or
/// the failure with a retry backoff. Mirrors the delete-all drain in the part beside it.
/// </summary>
public sealed partial class DrawLineCloudSyncService
{
    private const string PermanentErrorCategory = "invalid-parameter";

    /// <summary>
    /// Takes the earliest due outbox item that is not already in flight and marks it in flight. A
    /// clone is returned so the caller can work on it outside the lock; CompleteOutboxFlight must
    /// release it afterwards.
    /// </summary>
    private bool TryGetNextOutboxItem(out DrawLineSyncOutboxItem? item, out long generation, out CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            item = _state?.Outbox?
                .Where(entry => !_inFlightSequences.Contains(entry.Sequence) && entry.NextRetryAt <= DateTimeOffset.UtcNow)
                .OrderBy(entry => entry.Sequence)
                .FirstOrDefault();
            if (item != null)
            {
                _inFlightSequences.Add(item.Sequence);
                item = CloneOutboxItem(item);
            }
            generation = _generation;
            cancellationToken = _sessionCancellation?.Token ?? _shutdown.Token;
            return item != null;
        }
    }

    private void CompleteOutboxFlight(long sequence)
    {
        lock (_gate)
        {
            _inFlightSequences.Remove(sequence);
        }
    }

    private Task ProcessOutboxItemAsync(DrawLineSyncOutboxItem item, long generation, CancellationToken cancellationToken)
        => SendOutboxItemAsync(item, generation, cancellationToken);

    /// <summary>
    /// Stores a newly taken cloud id on the queued item, so a retry uploads under the same id. The
    /// item becomes an add, because the cloud has not received the line under that id yet.
    /// </summary>
    private void ReserveCloudLineId(DrawLineSyncOutboxItem item, long generation, long cloudLineId)
    {
        lock (_gate)
        {
            EnsureGenerationLocked(generation);
            DrawLineSyncOutboxItem? current = _state!.Outbox.FirstOrDefault(entry => entry.Sequence == item.Sequence);
            if (current == null)
            {
                return;
            }

            current.CloudLineId = cloudLineId;
            current.Kind = DrawLineCloudMutationKind.Add;
            SaveStateLocked();
        }
    }

    /// <summary>
    /// Records an acknowledged upload or delete: the line state takes the cloud id and version (or
    /// is dropped after a delete), the item leaves the outbox unless a newer edit replaced it, and
    /// an "upload-ack" snapshot tells subscribers the line's cloud identity.
    /// </summary>
    private void CompleteOutboxItem(
        DrawLineSyncOutboxItem item,
        long generation,
        long? cloudLineId,
        string version,
        string lineXml,
        long idMilliseconds,
        long requestMilliseconds,
        string reason)
    {
        DrawLineCloudSnapshot snapshot;
        lock (_gate)
        {
            EnsureGenerationLocked(generation);
            bool superseded = _state!.Outbox.RemoveAll(entry => entry.Sequence == item.Sequence) == 0;
            if (item.Kind == DrawLineCloudMutationKind.Delete)
            {
                if (!superseded)
                {
                    _state.Lines.Remove(item.LocalId);
                }
                snapshot = CreateSnapshotLocked(item.Scope, [], new HashSet<string>(StringComparer.Ordinal) { item.LocalId }, false, "upload-ack");
            }
            else
            {
                _state.Lines.TryGetValue(item.LocalId, out DrawLineSyncLineState? existing);
                _state.Lines[item.LocalId] = new DrawLineSyncLineState
                {
                    LocalId = item.LocalId,
                    CloudLineId = cloudLineId,
                    Version = version,
                    Scope = existing?.Scope ?? item.Scope,
                    LineType = existing?.LineType ?? item.LineType,
                    LastSyncedHash = CreateContentHash(lineXml)
                };
                snapshot = CreateSnapshotLocked(
                    item.Scope,
                    [new DrawLineCloudLine(item.LocalId, cloudLineId ?? 0, version, lineXml)],
                    new HashSet<string>(StringComparer.Ordinal),
                    false,
                    "upload-ack");
            }

            AdvanceLocalStateVersionLocked(item.Scope);
            SaveStateLocked();
        }

        LogHelper.Quote.LogInfo($"[DrawLineSync][OutboxCompleted] sequence={item.Sequence}, line={CreateShortHash(item.LocalId)}, kind={item.Kind}, scope={item.Scope.DiagnosticKey}, idMs={idMilliseconds}, requestMs={requestMilliseconds}, reason={reason}");
        Publish(snapshot);
    }

    /// <summary>
    /// An invalid-parameter reply suspends the item for good; after MaxAutomaticAttempts other
    /// failures it waits for the next session. Otherwise it is retried after a jittered backoff
    /// chosen by the failure kind.
    /// </summary>
    private Task HandleOutboxFailureAsync(DrawLineSyncOutboxItem item, long generation, CancellationToken cancellationToken, Exception exception)
    {
        TimeSpan? delay = null;
        lock (_gate)
        {
            if (_state == null || generation != _generation)
            {
                return Task.CompletedTask;
            }

            DrawLineSyncOutboxItem? current = _state.Outbox.FirstOrDefault(entry => entry.Sequence == item.Sequence);
            if (current == null)
            {
                return Task.CompletedTask;
            }

            current.AttemptCount++;
            current.LastErrorCategory = GetErrorCategory(exception);
            if (current.LastErrorCategory == PermanentErrorCategory || current.AttemptCount >= MaxAutomaticAttempts)
            {
                current.NextRetryAt = DateTimeOffset.MaxValue;
                LogHelper.Quote.LogError($"[DrawLineSync][OutboxSuspended] sequence={item.Sequence}, line={CreateShortHash(item.LocalId)}, attempt={current.AttemptCount}, error={current.LastErrorCategory}, resume={(IsPermanentlySuspended(current) ? "never" : "next-session")}");
            }
            else
            {
                delay = CalculateRetryDelay(current.AttemptCount, GetRetryProfile(exception), Random.Shared.NextDouble());
                current.NextRetryAt = DateTimeOffset.UtcNow + delay.Value;
                LogHelper.Quote.LogWarn($"[DrawLineSync][OutboxRetry] sequence={item.Sequence}, line={CreateShortHash(item.LocalId)}, attempt={current.AttemptCount}, delayMs={(long)delay.Value.TotalMilliseconds}, error={current.LastErrorCategory}");
            }
            SaveStateLocked();
        }

        if (delay.HasValue)
        {
            _ = SignalAfterDelayAsync(delay.Value, generation);
        }
        return Task.CompletedTask;
    }

    private static bool IsPermanentlySuspended(DrawLineSyncOutboxItem item)
        => item.NextRetryAt == DateTimeOffset.MaxValue
           && string.Equals(item.LastErrorCategory, PermanentErrorCategory, StringComparison.Ordinal);

    private static string GetErrorCategory(Exception exception)
    {
        return exception switch
        {
            DrawLineCloudProtocolException { StatusCode: AuthenticationFailureCode } => "authentication",
            DrawLineCloudProtocolException { StatusCode: InvalidParameterCode } => PermanentErrorCategory,
            DrawLineCloudProtocolException { StatusCode: RemoteLineNotFoundCode } => "remote-not-found",
            DrawLineCloudProtocolException { StatusCode: RemoteLineAlreadyExistsCode } => "remote-already-exists",
            DrawLineCloudProtocolException { StatusCode: LockContentionCode } => "lock-contention",
            DrawLineCloudProtocolException { StatusCode: ThrottledCode } => "throttled",
            DrawLineCloudProtocolException protocol => "status-" + protocol.StatusCode,
            HttpRequestException => "network",
            TimeoutException or TaskCanceledException => "timeout",
            _ => exception.GetType().Name
        };
    }

    private static RetryProfile GetRetryProfile(Exception exception)
    {
        return exception switch
        {
            DrawLineCloudProtocolException { StatusCode: RemoteLineNotFoundCode or RemoteLineAlreadyExistsCode } => RetryProfile.MetadataConvergence,
            DrawLineCloudProtocolException { StatusCode: LockContentionCode } => RetryProfile.LockContention,
            DrawLineCloudProtocolException { StatusCode: ThrottledCode } => RetryProfile.Throttled,
            _ => RetryProfile.Standard
        };
    }

    /// <summary>
    /// Doubles per attempt from the profile's base delay, capped at one minute, and spreads the
    /// result by ±20% with jitter in [0, 1).
    /// </summary>
    private static TimeSpan CalculateRetryDelay(int attempt, RetryProfile profile, double jitter)
    {
        double baseSeconds = profile switch
        {
            RetryProfile.LockContention => 1,
            RetryProfile.MetadataConvergence => 5,
            RetryProfile.Throttled => 10,
            _ => 2
        };
        double seconds = Math.Min(60, baseSeconds * Math.Pow(2, Math.Max(0, attempt - 1)));
        return TimeSpan.FromSeconds(seconds * (0.8 + 0.4 * jitter));
    }

    /// <summary>
    /// Wakes the worker once the delay has passed, unless the session changed or the service is
    /// shutting down.
    /// </summary>
    private async Task SignalAfterDelayAsync(TimeSpan delay, long generation)
    {
        try
        {
            await Task.Delay(delay, _shutdown.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        lock (_gate)
        {
            if (generation != _generation)
            {
                return;
            }
        }
        _signals.Writer.TryWrite(true);
    }
}

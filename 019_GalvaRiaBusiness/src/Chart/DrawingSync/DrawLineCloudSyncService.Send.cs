/*
 * Sends one queued draw-line mutation to the cloud, and lets a caller wait for the upload
 * acknowledgement of one local drawing. SendOutboxItemAsync reads the known cloud id, version and
 * device id under the service lock after a generation check. It then deletes, adds or updates
 * through the client outside the lock and hands the outcome to CompleteOutboxItem.
 * DrawLineCommitObserver subscribes per scope to snapshots and, when offered, local deletions. It
 * buffers events that arrive before WaitAsync names the drawing, and settles one task with the
 * cloud identity, a deletion fault or cancellation.
 */
using System.Diagnostics;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Business.Chart.DrawingSync;

public sealed partial class DrawLineCloudSyncService : IDrawLineCloudSyncService, IDrawLineLocalDeletionSource, IDisposable
{
    private async Task SendOutboxItemAsync(DrawLineSyncOutboxItem item, long generation, CancellationToken cancellationToken)
    {
        long? cloudLineId = item.CloudLineId;
        DrawLineSyncLineState? known;
        string deviceId;
        lock (_gate)
        {
            // The generation check and the reads of shared state happen under one lock; every
            // network call below runs outside it.
            EnsureGenerationLocked(generation);
            _state.Lines.TryGetValue(item.LocalId, out known);
            // The item's own cloud id wins; the stored line state only fills it in when the item
            // has none.
            cloudLineId ??= known?.CloudLineId;
            deviceId = _deviceId;
        }

        string knownVersion = known?.Version ?? string.Empty;
        string lineXml = item.LineXmlData;
        string version = knownVersion;
        long idMilliseconds = 0;
        long requestMilliseconds = 0;

        if (item.Kind == DrawLineCloudMutationKind.Delete)
        {
            // A delete for a line that never got a cloud id sends nothing and still completes the
            // item with the known version.
            if (cloudLineId.HasValue)
            {
                Stopwatch requestWatch = Stopwatch.StartNew();
                bool deleted = await _client.DeleteAsync(item.Scope.Market, item.Scope.Code, deviceId, item.Scope, new[] { cloudLineId.Value }, cancellationToken).ConfigureAwait(false);
                requestWatch.Stop();
                requestMilliseconds = requestWatch.ElapsedMilliseconds;
                // A false reply becomes an exception, so CompleteOutboxItem is not reached for
                // this item.
                if (!deleted)
                    throw new InvalidOperationException("draw-line delete returned false");
            }
        }
        else
        {
            // An Update whose line has no cloud id yet is sent as an Add, with a freshly taken id.
            bool isNew = item.Kind == DrawLineCloudMutationKind.Add || !cloudLineId.HasValue;
            if (!cloudLineId.HasValue)
            {
                Stopwatch idWatch = Stopwatch.StartNew();
                cloudLineId = await TakeIdAsync(generation, cancellationToken).ConfigureAwait(false);
                idWatch.Stop();
                idMilliseconds = idWatch.ElapsedMilliseconds;
                // The new id is also stored on the item, so a later send of this same item reuses
                // it at the top instead of taking another.
                ReserveCloudLineId(item, generation, cloudLineId.Value);
                item.CloudLineId = cloudLineId;
            }

            // The normalized XML, not the queued text, is what gets uploaded and passed to
            // completion.
            lineXml = NormalizeLineXml(lineXml, cloudLineId.Value);
            // New lines send Source 1 and no Version; existing lines send the known version, or
            // "-1" when none is known or it is blank.
            DrawLineCloudClient.UploadLine upload = new()
            {
                LineId = cloudLineId.Value,
                Period = item.Scope.Period,
                Page = item.Scope.Page,
                LineType = item.LineType,
                Source = isNew ? 1 : null,
                Version = isNew ? null : string.IsNullOrWhiteSpace(knownVersion) ? "-1" : knownVersion,
                LineXmlData = lineXml
            };

            Stopwatch requestWatch = Stopwatch.StartNew();
            IReadOnlyDictionary<long, string> versions = isNew
                ? await _client.AddAsync(item.Scope.Market, item.Scope.Code, deviceId, new[] { upload }, cancellationToken).ConfigureAwait(false)
                : await _client.UpdateAsync(item.Scope.Market, item.Scope.Code, deviceId, new[] { upload }, cancellationToken).ConfigureAwait(false);
            requestWatch.Stop();
            requestMilliseconds = requestWatch.ElapsedMilliseconds;
            // The reply is keyed by cloud line id; a reply without this line's id throws instead
            // of completing with a missing version.
            if (!versions.TryGetValue(cloudLineId.Value, out version!))
                throw new InvalidOperationException("draw-line upload response missed line version");
        }

        CompleteOutboxItem(item, generation, cloudLineId, version, lineXml, idMilliseconds, requestMilliseconds, "http-ack");
    }

    /// <summary>
    /// Values are pinned explicitly so their numbers stay stable if members are reordered.
    /// </summary>
    internal enum RetryProfile
    {
        Standard = 0,
        MetadataConvergence = 1,
        LockContention = 2,
        Throttled = 3
    }
}

/// <summary>
/// Tracks a single local drawing until its upload is acknowledged, it is deleted, or the observer
/// is disposed.
/// </summary>
public sealed class DrawLineCommitObserver : IDisposable
{
    /// <summary>
    /// Caps each pre-WaitAsync buffer; once a buffer is full, further ids are dropped.
    /// </summary>
    private const int MaximumEarlyAcknowledgements = 128;
    private readonly Lock _gate = new();
    private readonly Dictionary<string, DrawLineCommitIdentity> _early = new(StringComparer.Ordinal);
    private readonly HashSet<string> _earlyDeleted = new(StringComparer.Ordinal);
    private readonly List<IDisposable> _subscriptions = [];
    /// <summary>
    /// Continuations run asynchronously, so completing the task inside the lock does not run
    /// awaiting code while the lock is held.
    /// </summary>
    private readonly TaskCompletionSource<DrawLineCommitIdentity> _completed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private string? _localId;
    /// <summary>
    /// The id form the drawing takes once it is cloud-backed, so a deletion reported under that id
    /// also matches.
    /// </summary>
    private string? _cloudLocalId;
    private bool _deleted;
    private bool _disposed;

    public DrawLineCommitObserver(IDrawLineCloudSyncService service, IReadOnlyList<DrawLineCloudScope> scopes)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(scopes);
        // If any subscription fails, those already made are disposed before the exception is
        // rethrown.
        try
        {
            foreach (DrawLineCloudScope scope in scopes)
            {
                _subscriptions.Add(service.Subscribe(scope, OnSnapshot));
                if (service is IDrawLineLocalDeletionSource source)
                    _subscriptions.Add(source.SubscribeLocalDeletions(scope, OnLocalDeletion));
            }
        }
        catch
        {
            foreach (IDisposable subscription in _subscriptions)
                subscription.Dispose();
            throw;
        }
    }

    public bool IsDeleted
    {
        get
        {
            lock (_gate)
                return _deleted;
        }
    }

    public Task<DrawLineCommitIdentity> WaitAsync(string localId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localId);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_localId != null)
                throw new InvalidOperationException("A commit observer tracks one local drawing.");
            _localId = localId;
            // A buffered deletion takes precedence over a buffered acknowledgement.
            if (_earlyDeleted.Contains(localId))
            {
                _deleted = true;
                _completed.TrySetException(new DrawLineCommitDeletedException());
            }
            else if (_early.TryGetValue(localId, out DrawLineCommitIdentity? identity))
            {
                _cloudLocalId = DrawLineCloudProtocol.CreateCloudBackedLocalId(identity.CloudId);
                // The drawing may have been deleted under its cloud-backed id before anyone
                // waited.
                if (_earlyDeleted.Contains(_cloudLocalId))
                {
                    _deleted = true;
                    _completed.TrySetException(new DrawLineCommitDeletedException());
                }
                else
                {
                    _completed.TrySetResult(identity);
                }
            }
            // Buffers are only needed until the single id is claimed, so they are emptied here.
            _early.Clear();
            _earlyDeleted.Clear();
        }
        // The token cancels only this wait, not the shared completion.
        return _completed.Task.WaitAsync(cancellationToken);
    }

    private void OnSnapshot(DrawLineCloudSnapshot snapshot)
    {
        if (snapshot.Reason != "upload-ack")
            return;
        lock (_gate)
        {
            if (_disposed)
                return;
            foreach (DrawLineCloudLine line in snapshot.Lines)
            {
                // Lines without a positive cloud id are not treated as acknowledged.
                if (line.CloudLineId <= 0)
                    continue;
                DrawLineCommitIdentity identity = new(line.CloudLineId, snapshot.Scope.Period);
                // Once deleted, a late acknowledgement is ignored; repeated acks have no effect
                // after the first TrySetResult.
                if (_localId == line.LocalId && !_deleted)
                {
                    _cloudLocalId = DrawLineCloudProtocol.CreateCloudBackedLocalId(identity.CloudId);
                    _completed.TrySetResult(identity);
                }
                else if (_localId == null && _early.Count < MaximumEarlyAcknowledgements)
                {
                    // A repeated acknowledgement for the same id overwrites the earlier entry.
                    _early[line.LocalId] = identity;
                }
            }
        }
    }

    private void OnLocalDeletion(string localId)
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            if (_localId == null)
            {
                if (_earlyDeleted.Count < MaximumEarlyAcknowledgements)
                    _earlyDeleted.Add(localId);
            }
            else if (_localId == localId || _cloudLocalId == localId)
            {
                _deleted = true;
                _completed.TrySetException(new DrawLineCommitDeletedException());
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            _early.Clear();
            _earlyDeleted.Clear();
            // If the task has already settled, this cancellation does nothing.
            _completed.TrySetCanceled();
        }
        // Subscriptions are disposed after the lock is released; the _disposed flag makes later
        // callbacks return early.
        foreach (IDisposable subscription in _subscriptions)
            subscription.Dispose();
    }
}

public sealed record DrawLineCommitIdentity(long CloudId, string Period);

/// <summary>
/// Thrown into WaitAsync when the tracked drawing is deleted locally before or instead of being
/// acknowledged.
/// </summary>
public sealed class DrawLineCommitDeletedException() : InvalidOperationException("The drawing was deleted locally.");

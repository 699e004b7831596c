/*
 * Handles subscription teardown, disposal, content hashing and the small private types used for
 * push payloads, refresh coalescing and scope migration in the drawing-line cloud sync service.
 * Subscription handles remove themselves from the owner's per-scope maps under the shared _gate
 * lock, and a scope's entry is dropped once its last subscriber leaves. Dispose marks the service
 * disposed and reads counts for a log line under the same lock. It then tears down the push
 * subscription, ends the session, cancels the shutdown source and completes the signal channel.
 * PendingRefreshSelection folds repeated refresh requests into a single request.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;

namespace GalvaRia.Business.Chart.DrawingSync;

public sealed partial class DrawLineCloudSyncService : IDrawLineCloudSyncService, IDrawLineLocalDeletionSource, IDisposable
{
    private static readonly TimeSpan ChangeIdTimeToLive = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Builds a new instance field by field, so later changes to the copy leave the passed item
    /// untouched.
    /// </summary>
    private static DrawLineSyncDeleteAllScopeItem CloneDeleteAllScopeItem(DrawLineSyncDeleteAllScopeItem item)
    {
        return new DrawLineSyncDeleteAllScopeItem
        {
            Sequence = item.Sequence,
            Scope = item.Scope,
            AttemptCount = item.AttemptCount,
            NextRetryAt = item.NextRetryAt,
            LastErrorCategory = item.LastErrorCategory
        };
    }

    /// <summary>
    /// Hashes the UTF-8 bytes with SHA-256 and returns the full 32-byte digest as 64 uppercase hex
    /// characters.
    /// </summary>
    private static string CreateContentHash(string content)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content)));
    }

    /// <summary>
    /// Keeps only the first 6 of the 32 digest bytes, giving 12 uppercase hex characters; null,
    /// empty or whitespace input returns the "empty" marker without hashing.
    /// </summary>
    private static string CreateShortHash(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return "empty";
        }

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content)).AsSpan(0, 6));
    }
    /// <summary>
    /// An unknown scope is a no-op, so a repeated unsubscribe does nothing; removing the last id
    /// also drops the scope key, so the map keeps no empty sets.
    /// </summary>
    private void Unsubscribe(DrawLineCloudScope scope, Guid id)
    {
        lock (_gate)
        {
            if (!_subscriptions.TryGetValue(scope, out var scopeSubscriptions))
            {
                return;
            }

            scopeSubscriptions.Remove(id);
            if (scopeSubscriptions.Count == 0)
            {
                _subscriptions.Remove(scope);
            }
        }
    }

    /// <summary>
    /// Mirrors Unsubscribe for local-deletion callbacks, under the same lock and with the same
    /// empty-scope cleanup.
    /// </summary>
    private void UnsubscribeLocalDeletion(DrawLineCloudScope scope, Guid id)
    {
        lock (_gate)
        {
            if (!_localDeletionSubscriptions.TryGetValue(scope, out var callbacks))
            {
                return;
            }

            callbacks.Remove(id);
            if (callbacks.Count == 0)
            {
                _localDeletionSubscriptions.Remove(scope);
            }
        }
    }

    private sealed class LocalDeletionSubscription(
        DrawLineCloudSyncService owner,
        DrawLineCloudScope scope,
        Guid id) : IDisposable
    {
        /// <summary>
        /// Nulled on first Dispose; the handle then no longer reaches the service.
        /// </summary>
        private DrawLineCloudSyncService? _owner = owner;

        public void Dispose()
        {
            // Exchange swaps in null atomically, so only the first of several or concurrent
            // Dispose calls reaches the owner.
            Interlocked.Exchange(ref _owner, null)
                ?.UnsubscribeLocalDeletion(scope, id);
        }
    }

    private sealed class Subscription(
        DrawLineCloudSyncService owner,
        DrawLineCloudScope scope,
        Guid id) : IDisposable
    {
        private DrawLineCloudSyncService? _owner = owner;
        private readonly DrawLineCloudScope _scope = scope;
        private readonly Guid _id = id;

        public void Dispose()
        {
            // Same atomic swap as LocalDeletionSubscription: only one call unsubscribes, later
            // calls find null and return.
            Interlocked.Exchange(ref _owner, null)
                ?.Unsubscribe(_scope, _id);
        }
    }
    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
    public void Dispose()
    {
        // A second Dispose returns here, so the teardown below runs once per sequential caller.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        int pendingTokenCount;
        int scopeCount;
        long generation;
        // Counts are read under the lock so the log line matches one consistent view. Only the
        // local-deletion callbacks are cleared here; the scope subscriptions stay in their map.
        lock (_gate)
        {
            pendingTokenCount = _state?.Outbox?.Count ?? 0;
            scopeCount = _subscriptions.Count;
            generation = _generation;
            _localDeletionSubscriptions.Clear();
        }

        LogHelper.Quote.LogInfo(
            $"[DrawLineSync][ServiceDisposed] generation={generation}, pending={pendingTokenCount}, scopes={scopeCount}");
        _drawLinePushSubscription.Dispose();
        EndSessionCore("dispose", true);
        // The shutdown source is cancelled before the signal writer completes, and it is disposed
        // only after both steps.
        _shutdown.Cancel();
        _signals.Writer.TryComplete();
        _shutdown.Dispose();
    }

    private sealed class DrawLinePushPayload
    {
        [JsonPropertyName("market")]
        public string Market { get; init; } = string.Empty;

        [JsonPropertyName("hqCode")]
        public string Code { get; init; } = string.Empty;

        /// <summary>
        /// Has no default, so a payload without "lines" leaves this null.
        /// </summary>
        [JsonPropertyName("lines")]
        public IReadOnlyList<DrawLinePushGroup> Lines { get; init; }

        [JsonPropertyName("option")]
        public int Option { get; init; }

        [JsonPropertyName("from")]
        public string From { get; init; } = string.Empty;

        [JsonPropertyName("oldSync")]
        public bool OldSync { get; init; }

        [JsonPropertyName("changeId")]
        public string ChangeId { get; init; } = string.Empty;
    }

    private sealed class DrawLinePushGroup
    {
        [JsonPropertyName("period")]
        public string Period { get; init; } = string.Empty;

        [JsonPropertyName("page")]
        public string Page { get; init; } = string.Empty;

        [JsonPropertyName("lineIds")]
        public IReadOnlyList<long> LineIds { get; init; } = [];
    }

    private sealed record RemoteDeletePushResult(
        IReadOnlySet<DrawLineCloudScope> TargetScopes,
        IReadOnlyList<DrawLineCloudSnapshot> Snapshots,
        string RoutingReason);

    private sealed class ScopeMigrationState(
        DrawLineCloudScope sourceScope,
        DrawLineCloudScope targetScope,
        long cloudLineId)
    {
        public DrawLineCloudScope SourceScope { get; } = sourceScope;

        public DrawLineCloudScope TargetScope { get; } = targetScope;

        public long CloudLineId { get; } = cloudLineId;

        /// <summary>
        /// These flags start false and are set as the sync sees the line leave its source scope and
        /// appear in its target.
        /// </summary>
        public bool SourceAbsentObserved { get; set; }

        public bool TargetObserved { get; set; }

        public bool StaleSourceLogged { get; set; }

        public bool AwaitingConvergenceLogged { get; set; }
    }

    private sealed class RefreshFlight(
        IReadOnlySet<DrawLineCloudScope>? requestedScopes,
        Func<Task<bool>> taskFactory)
    {
        public IReadOnlySet<DrawLineCloudScope>? RequestedScopes { get; } = requestedScopes;

        /// <summary>
        /// ExecutionAndPublication runs the factory at most once even under concurrent reads of
        /// Value, so every caller shares one task.
        /// </summary>
        public Lazy<Task<bool>> Task { get; } = new(
            taskFactory,
            LazyThreadSafetyMode.ExecutionAndPublication);
    }

    private sealed class PendingRefreshSelection
    {
        private readonly HashSet<DrawLineCloudScope> _requestedScopes = [];
        private bool _refreshAllScopes;
        private string _reason = "coalesced-trailing";

        public void Merge(IReadOnlySet<DrawLineCloudScope>? requestedScopes, string reason)
        {
            // The latest reason always wins. A null scope set means every scope: the specific set
            // is cleared and later specific scopes are ignored. For example, merging {A} then {B}
            // gives {A,B}; a null merge then gives all scopes; a later {C} still leaves all
            // scopes.
            _reason = reason;
            if (requestedScopes is null)
            {
                _refreshAllScopes = true;
                _requestedScopes.Clear();
                return;
            }

            if (_refreshAllScopes)
            {
                return;
            }

            _requestedScopes.UnionWith(requestedScopes);
        }

        public RefreshRequest CreateRequest()
        {
            return new RefreshRequest(
                _refreshAllScopes ? null : _requestedScopes.ToHashSet(),
                _reason);
        }
    }

    private sealed record RefreshRequest(
        IReadOnlySet<DrawLineCloudScope>? RequestedScopes,
        string Reason);

    private sealed record RemoteMetadataMatch(
        DrawLineCloudClient.MetadataGroup Group,
        DrawLineCloudClient.MetadataLine Line);

    private sealed record DeleteAllRemoteCandidate(
        DrawLineCloudScope Scope,
        long CloudLineId);
    /// <summary>
    /// Record struct equality compares Market and Code by value, so it works directly as a
    /// dictionary key.
    /// </summary>
    private readonly record struct SecurityStateKey(string Market, string Code);
}

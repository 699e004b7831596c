/*
 * Holds the helpers and nested types that the draw-line cloud sync service uses. It covers content
 * hashing, subscription tokens that unregister themselves, and shutdown. It also defines the JSON
 * shape of draw-line push messages, per-line scope migration tracking, and coalescing of refresh
 * requests. Subscriptions and outbox state are read and changed under `_gate`. Dispose ends the
 * session and then stops background work through the shutdown token and the signal channel.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;

namespace GalvaRia.Business.Chart.DrawingSync;

public sealed partial class DrawLineCloudSyncService : IDrawLineCloudSyncService
{
    private static readonly TimeSpan ChangeIdTimeToLive = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Builds a new item from the five shown properties, so changing the copy leaves the queued
    /// original untouched.
    /// </summary>
    private static DrawLineSyncDeleteAllScopeItem CloneDeleteAllScopeItem(
        DrawLineSyncDeleteAllScopeItem item) =>
        new()
        {
            Sequence = item.Sequence,
            Scope = item.Scope,
            AttemptCount = item.AttemptCount,
            NextRetryAt = item.NextRetryAt,
            LastErrorCategory = item.LastErrorCategory,
        };

    // Content hash: SHA-256 over the UTF-8 bytes of the untrimmed content.
    private static string CreateContentHash(string content)
    {
        // The result is 64 uppercase hex characters, and any change in whitespace gives a
        // different hash.
        byte[] contentBytes = Encoding.UTF8.GetBytes(content);
        byte[] hash = SHA256.HashData(contentBytes);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Null, empty and whitespace-only content all map to the literal "empty". Any other content
    /// gives the first 6 of the 32 SHA-256 bytes as 12 uppercase hex characters, which makes
    /// collisions far likelier than with CreateContentHash.
    /// </summary>
    private static string CreateShortHash(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return "empty";
        }

        byte[] original = Encoding.UTF8.GetBytes(content);
        byte[] hash = SHA256.HashData(original);
        return Convert.ToHexString(hash.AsSpan(0, 6));
    }

    private void Unsubscribe(DrawLineCloudScope scope, Guid id)
    {
        lock (_gate)
        {
            if (!_subscriptions.TryGetValue(scope, out var table))
            {
                return;
            }

            table.Remove(id);
            // An emptied table is dropped so `_subscriptions.Count` only counts scopes that still
            // have listeners, which is the figure Dispose logs.
            if (table.Count == 0)
            {
                _subscriptions.Remove(scope);
            }
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    public void Dispose()
    {
        // Repeated calls return here, so the session is ended and the token source is disposed
        // once per sequential caller.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        int pendingCount;
        int subscriptionScopeCount;
        long generation;
        // Reads the counts and the generation together under `_gate` so the log line shows one
        // consistent moment.
        lock (_gate)
        {
            pendingCount = _state?.Outbox?.Count ?? 0;
            subscriptionScopeCount = _subscriptions.Count;
            generation = _generation;
        }

        LogHelper.Quote.LogInfo(
            $"[DrawLineSync][ServiceDisposed] generation={generation}, pending={pendingCount}, scopes={subscriptionScopeCount}");
        _drawLinePushSubscription.Dispose();
        EndSessionCore("dispose", true);
        // Cancels before Dispose, because cancelling a disposed CancellationTokenSource throws.
        // TryComplete then lets channel readers drain and stop, and it returns false instead of
        // throwing if the channel is already completed.
        _shutdown.Cancel();
        _signals.Writer.TryComplete();
        _shutdown.Dispose();
    }

    private sealed class Subscription : IDisposable
    {
        private DrawLineCloudSyncService? _owner;
        private readonly DrawLineCloudScope _scope;
        private readonly Guid _id;

        public Subscription(
            DrawLineCloudSyncService owner,
            DrawLineCloudScope scope,
            Guid id)
        {
            _owner = owner;
            _scope = scope;
            _id = id;
        }

        public void Dispose()
        {
            // Exchange clears the owner atomically, so Unsubscribe runs at most once even when
            // Dispose is called twice or concurrently, and the token stops holding the service.
            Interlocked.Exchange(ref _owner, null)?.Unsubscribe(_scope, _id);
        }
    }

    private sealed class DrawLinePushPayload
    {
        [JsonPropertyName("market")]
        public string Market { get; init; } = string.Empty;

        [JsonPropertyName("hqCode")]
        public string Code { get; init; } = string.Empty;

        [JsonPropertyName("from")]
        public string From { get; init; } = string.Empty;

        /// <summary>
        /// `null!` only silences nullability checks, so a payload without "lines" deserializes with
        /// Lines still null.
        /// </summary>
        [JsonPropertyName("lines")]
        public IReadOnlyList<DrawLinePushGroup> Lines { get; init; } = null!;

        [JsonPropertyName("option")]
        public int Option { get; init; }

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
        public IReadOnlyList<long> LineIds { get; init; } = Array.Empty<long>();
    }

    private sealed record RemoteDeletePushResult(
        IReadOnlySet<DrawLineCloudScope> TargetScopes,
        IReadOnlyList<DrawLineCloudSnapshot> Snapshots,
        string RoutingReason);

    /// <summary>
    /// Only the three constructor values are fixed; the four flags are settable and record what has
    /// been observed or logged for one cloud line moving between scopes.
    /// </summary>
    private sealed class ScopeMigrationState
    {
        public ScopeMigrationState(
            DrawLineCloudScope sourceScope,
            DrawLineCloudScope targetScope,
            long cloudLineId)
        {
            SourceScope = sourceScope;
            TargetScope = targetScope;
            CloudLineId = cloudLineId;
        }

        public DrawLineCloudScope SourceScope { get; }
        public DrawLineCloudScope TargetScope { get; }
        public long CloudLineId { get; }
        public bool SourceAbsentObserved { get; set; }
        public bool TargetObserved { get; set; }
        public bool StaleSourceLogged { get; set; }
        public bool AwaitingConvergenceLogged { get; set; }
    }

    private sealed class RefreshFlight
    {
        public RefreshFlight(
            IReadOnlySet<DrawLineCloudScope>? requestedScopes,
            Func<Task<bool>> taskFactory)
        {
            RequestedScopes = requestedScopes;
            // ExecutionAndPublication runs the factory once, so concurrent callers awaiting the
            // same flight share one Task. A null RequestedScopes means all scopes.
            Task = new Lazy<Task<bool>>(taskFactory, LazyThreadSafetyMode.ExecutionAndPublication);
        }

        public IReadOnlySet<DrawLineCloudScope>? RequestedScopes { get; }
        public Lazy<Task<bool>> Task { get; }
    }

    private sealed class PendingRefreshSelection
    {
        private readonly HashSet<DrawLineCloudScope> _requestedScopes = new();
        private bool _refreshAllScopes;
        private string _reason = "coalesced-trailing";

        /// <summary>
        /// The last reason wins. A null set switches to all scopes and then ignores later sets. For
        /// example, merging {A} then {B} gives {A,B}; merging null next gives all scopes, and
        /// merging {C} after that still gives all scopes.
        /// </summary>
        public void Merge(IReadOnlySet<DrawLineCloudScope>? requestedScopes, string reason)
        {
            _reason = reason;
            if (requestedScopes is null)
            {
                _refreshAllScopes = true;
                _requestedScopes.Clear();
                return;
            }

            if (!_refreshAllScopes)
            {
                _requestedScopes.UnionWith(requestedScopes);
            }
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
    /// As a readonly record struct it compares by Market and Code values, so equal pairs match as
    /// dictionary or set keys.
    /// </summary>
    private readonly record struct SecurityStateKey(string Market, string Code);
}

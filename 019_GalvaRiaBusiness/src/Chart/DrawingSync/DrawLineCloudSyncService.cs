/*
 * Keeps a user's chart drawing lines in sync with a cloud service, using a saved outbox of
 * per-line mutations and a queue of delete-all requests. Callers start a session, which resolves
 * the signed-in identity and loads that account's saved state. They then enqueue mutations, which
 * are merged into the outbox under one lock, saved, and announced to a background worker through a
 * channel. The worker, started by the constructor, waits briefly so bursts can merge, then drains
 * delete-all items before outbox items, each handed out with a session generation and cancellation
 * token. Ending a session clears all per-account state and bumps the lifecycle version and, if a
 * session existed, the generation, so a start racing with the end abandons itself.
 */
using GalvaRia.Business.Authentication;
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.Model.Events.Chart;
using GalvaRia.ServiceBase.Events;

namespace GalvaRia.Business.Chart.DrawingSync;
public sealed partial class DrawLineCloudSyncService : IDrawLineCloudSyncService, IDrawLineLocalDeletionSource, IDisposable
{
    /// <summary>
    /// Pause after each wake-up before draining, so mutations enqueued in quick succession can be
    /// merged into one outbox slot per line before any is taken.
    /// </summary>
    private const int UploadMergeDelayMilliseconds = 350;
    /// <summary>
    /// Line XML limit in bytes: 256 * 1024 = 262,144.
    /// </summary>
    private const int MaxLineXmlBytes = 256 * 1024;
    private const int MaxRememberedChangeIds = 1024;
    private const int RemoteDeletePushOption = 2;
    private const long SlowRefreshThresholdMilliseconds = 1000;
    private const int MaxAutomaticAttempts = 3;
    private const int AuthenticationFailureCode = 401;
    private const int InvalidParameterCode = -102;
    private const int RemoteLineNotFoundCode = -902;
    private const int RemoteLineAlreadyExistsCode = -903;
    private const int LockContentionCode = -907;
    private const int ThrottledCode = -1001;
    private readonly IAuthenticationService _authenticationService;
    private readonly IDrawLineCloudClient _client;
    private readonly DrawLineSyncStateStore _stateStore;
    /// <summary>
    /// Wake-up signal for the worker, and the bool carries no meaning. It is unbounded, with
    /// ProcessLoopAsync as its one reader and any thread as a writer, so TryWrite never blocks and
    /// surplus signals only cause extra passes.
    /// </summary>
    private readonly System.Threading.Channels.Channel<bool> _signals = System.Threading.Channels.Channel.CreateUnbounded<bool>(
        new System.Threading.Channels.UnboundedChannelOptions { SingleReader = true, SingleWriter = false });
    /// <summary>
    /// Guards the session fields, subscriptions and outbox state. Observer callbacks and token
    /// cancellation are run after it is released.
    /// </summary>
    private readonly object _gate = new();
    private readonly CancellationTokenSource _shutdown = new();
    private readonly SemaphoreSlim _idFetchGate = new(1, 1);
    private readonly Queue<long> _availableIds = new();
    private readonly Dictionary<DrawLineCloudScope, Dictionary<Guid, Action<DrawLineCloudSnapshot>>> _subscriptions = new();
    private readonly Dictionary<DrawLineCloudScope, Dictionary<Guid, Action<string>>> _localDeletionSubscriptions = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, RefreshFlight> _refreshFlights = new(
        StringComparer.Ordinal);
    private readonly Dictionary<string, PendingRefreshSelection> _pendingRefreshSelections = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> _recentChangeIds = new(StringComparer.Ordinal);
    private readonly HashSet<long> _inFlightSequences = [];
    private readonly HashSet<long> _inFlightDeleteAllScopeSequences = [];
    /// <summary>
    /// Per-security counter, advanced on every accepted enqueue through the
    /// AdvanceLocalStateVersion helpers.
    /// </summary>
    private readonly Dictionary<SecurityStateKey, long> _localStateVersions = [];
    private readonly Dictionary<SecurityStateKey, HashSet<long>> _remoteDeleteTombstones = [];
    private readonly Dictionary<string, ScopeMigrationState> _scopeMigrations = new(StringComparer.Ordinal);
    private readonly System.Threading.Tasks.Task _worker;
    private readonly IDisposable _drawLinePushSubscription;
    private string _account = string.Empty;
    private string _accountFingerprint = string.Empty;
    private string _deviceId = string.Empty;
    /// <summary>
    /// Loaded per account by StartSessionCore. Null means no session, and the enqueue paths then
    /// fall back to retrying after EnsureSessionAsync.
    /// </summary>
    private DrawLineSyncStateDocument? _state;
    private CancellationTokenSource? _sessionCancellation;
    /// <summary>
    /// Incremented when a new account state is loaded and when an existing session ends. It is
    /// handed out with each work item taken by the worker.
    /// </summary>
    private long _generation;
    private long _revision;
    /// <summary>
    /// Bumped by every EndSessionCore. StartSessionCore compares it before and after resolving
    /// identity without the lock, so a start that raced with an end gives up.
    /// </summary>
    private long _sessionLifecycleVersion;
    /// <summary>
    /// Set by EndSessionCore when asked. While it is true, EnsureSessionAsync returns without
    /// starting anything, and only an explicit StartSessionAsync clears it.
    /// </summary>
    private bool _automaticSessionStartSuppressed;
    private bool _disposed;

    public DrawLineCloudSyncService(IAuthenticationService authenticationService)
        : this(authenticationService, new DrawLineCloudClient(), new DrawLineSyncStateStore())
    {
    }

    internal DrawLineCloudSyncService(
        IAuthenticationService authenticationService,
        IDrawLineCloudClient client,
        DrawLineSyncStateStore stateStore)
    {
        _authenticationService = authenticationService ?? throw new ArgumentNullException(nameof(authenticationService));
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
        // Push events from the shared event bus are routed to OnDrawLinePush for as long as this
        // subscription is held.
        _drawLinePushSubscription = GalvaRiaEventBus.Shared.Subscribe<DrawLineSyncPushedEvent>(e => OnDrawLinePush(e.Data));
        // The worker runs until _shutdown is cancelled or an unexpected exception escapes its
        // loop.
        _worker = System.Threading.Tasks.Task.Run(ProcessLoopAsync);
    }

    public System.Threading.Tasks.Task StartSessionAsync(CancellationToken cancellationToken = default)
    {
        return StartSessionCore(cancellationToken, isExplicitRequest: true);
    }

    public System.Threading.Tasks.Task EndSessionAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();
        // An explicit end also suppresses automatic restarts until the next explicit
        // StartSessionAsync.
        EndSessionCore("requested", suppressAutomaticStart: true);
        return System.Threading.Tasks.Task.CompletedTask;
    }

    private System.Threading.Tasks.Task EnsureSessionAsync(CancellationToken cancellationToken)
    {
        return StartSessionCore(cancellationToken, isExplicitRequest: false);
    }

    private System.Threading.Tasks.Task StartSessionCore(CancellationToken cancellationToken, bool isExplicitRequest)
    {
        ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();
        long lifecycleVersion;
        lock (_gate)
        {
            if (!isExplicitRequest && _automaticSessionStartSuppressed)
            {
                return System.Threading.Tasks.Task.CompletedTask;
            }
            if (isExplicitRequest)
            {
                _automaticSessionStartSuppressed = false;
            }
            // Captured so the second lock block can detect an EndSessionCore that ran while
            // identity was being resolved without the lock.
            lifecycleVersion = _sessionLifecycleVersion;
        }
        // Identity is resolved outside the lock. If it is missing, any current session is ended
        // and automatic starts are suppressed, so later enqueues are logged as dropped until an
        // explicit start.
        if (!CurrentUserStorageIdentity.TryResolve(out string account) || string.IsNullOrWhiteSpace(_authenticationService.UserId))
        {
            EndSessionCore("identity-not-ready", suppressAutomaticStart: true);
            LogHelper.Quote.LogWarn("[DrawLineSync][SessionSkipped] reason=identity-not-ready");
            return System.Threading.Tasks.Task.CompletedTask;
        }
        // A short hash of the trimmed user id. Together with the account it selects the saved
        // state, and it appears in logs in place of the id.
        string fingerprint = CreateShortHash(_authenticationService.UserId.Trim());
        DrawLineCloudScope[] scopesToRefresh = [];
        long generation;
        lock (_gate)
        {
            // Give up if a session end happened in the meantime, or if this is an automatic start
            // and suppression is now on.
            if (lifecycleVersion != _sessionLifecycleVersion || !isExplicitRequest && _automaticSessionStartSuppressed)
            {
                return System.Threading.Tasks.Task.CompletedTask;
            }
            // Same account and fingerprint with state already loaded: keep the running session and
            // its generation, and refresh no scopes.
            if (_state != null &&
                string.Equals(_account, account, StringComparison.Ordinal) &&
                string.Equals(_accountFingerprint, fingerprint, StringComparison.Ordinal))
            {
                generation = _generation;
            }
            else
            {
            // On an account switch, work tied to the old session is cancelled before its caches
            // are cleared. The new source is linked to _shutdown, so cancelling _shutdown cancels
            // it too.
            _sessionCancellation?.Cancel();
            _sessionCancellation?.Dispose();
            _sessionCancellation = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
            _availableIds.Clear();
            _recentChangeIds.Clear();
            _pendingRefreshSelections.Clear();
            _inFlightSequences.Clear();
            _inFlightDeleteAllScopeSequences.Clear();
            _localStateVersions.Clear();
            _remoteDeleteTombstones.Clear();
            _scopeMigrations.Clear();
            _account = account;
            _accountFingerprint = fingerprint;
            _deviceId = Guid.NewGuid().ToString("D");
            _state = _stateStore.Load(account, fingerprint);
            // Saved retry back-off is reset so queued work is retried at once in the new session.
            // Outbox items that are permanently suspended keep their state, while every delete-all
            // item is reset.
            foreach (DrawLineSyncOutboxItem item in _state.Outbox.Where(item => !IsPermanentlySuspended(item)))
            {
                item.AttemptCount = 0;
                item.NextRetryAt = DateTimeOffset.MinValue;
                item.LastErrorCategory = string.Empty;
            }
            foreach (DrawLineSyncDeleteAllScopeItem item in _state.DeleteAllScopes)
            {
                item.AttemptCount = 0;
                item.NextRetryAt = DateTimeOffset.MinValue;
                item.LastErrorCategory = string.Empty;
            }
            generation = ++_generation;
            // Scopes that have snapshot subscribers are collected here and refreshed after the
            // lock is released.
            scopesToRefresh = _subscriptions.Keys.Distinct().ToArray();
            LogHelper.Quote.LogInfo(
                $"[DrawLineSync][SessionStarted] generation={generation}, account={fingerprint}, " +
                $"pending={_state.Outbox.Count}, deleteAll={_state.DeleteAllScopes.Count}, idBatch={100}");
            }
        }
        // Wakes the worker even when the session was reused, so pending items get a pass.
        _signals.Writer.TryWrite(true);
        // One refresh is made per market and code pair, since several subscribed scopes can share
        // a security. It passes null instead of a scope set, unlike Subscribe.
        foreach (IGrouping<(string Market, string Code), DrawLineCloudScope> group in scopesToRefresh.GroupBy(
            scope => (scope.Market, scope.Code)))
        {
            RefreshAfterSessionReadyAsync(group.Key.Market, group.Key.Code, "account-switch", 1, null);
        }
        return System.Threading.Tasks.Task.CompletedTask;
    }

    private void EndSessionCore(string reason, bool suppressAutomaticStart)
    {
        CancellationTokenSource? source;
        int pending;
        int scopes;
        long generation;
        long nextGeneration;
        bool hadSession;
        lock (_gate)
        {
            // Overwritten on every end, so an end with suppressAutomaticStart false would lift an
            // earlier suppression.
            _automaticSessionStartSuppressed = suppressAutomaticStart;
            ++_sessionLifecycleVersion;
            // hadSession decides whether the generation is bumped and whether anything is logged.
            // Ending twice in a row therefore advances the generation only once.
            hadSession = _state != null || _sessionCancellation != null;
            pending = _state?.Outbox?.Count ?? 0;
            scopes = _subscriptions.Count;
            generation = _generation;
            source = _sessionCancellation;
            _sessionCancellation = null;
            _state = null;
            _account = string.Empty;
            _accountFingerprint = string.Empty;
            _deviceId = string.Empty;
            _availableIds.Clear();
            _recentChangeIds.Clear();
            _pendingRefreshSelections.Clear();
            _inFlightSequences.Clear();
            _inFlightDeleteAllScopeSequences.Clear();
            _localStateVersions.Clear();
            _remoteDeleteTombstones.Clear();
            _scopeMigrations.Clear();
            // Unlike an account switch, refresh flights in progress are forgotten too.
            _refreshFlights.Clear();
            nextGeneration = hadSession ? ++_generation : _generation;
        }
        // Cancelling after the lock is released keeps token callbacks, which run synchronously
        // inside Cancel, from executing while _gate is held.
        source?.Cancel();
        source?.Dispose();
        if (hadSession)
        {
            LogHelper.Quote.LogInfo(
                $"[DrawLineSync][SessionEnded] generation={generation}, nextGeneration={nextGeneration}, " +
                $"pending={pending}, scopes={scopes}, reason={reason}");
        }
    }

    public IDisposable Subscribe(DrawLineCloudScope scope, Action<DrawLineCloudSnapshot> onSnapshot)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(onSnapshot);
        Guid subscriptionId = Guid.NewGuid();
        lock (_gate)
        {
            if (!_subscriptions.TryGetValue(scope, out Dictionary<Guid, Action<DrawLineCloudSnapshot>>? group))
            {
                group = [];
                _subscriptions[scope] = group;
            }
            group[subscriptionId] = onSnapshot;
        }
        // Requests a refresh restricted to the newly subscribed scope, with reason subscribe.
        RefreshAfterSessionReadyAsync(scope.Market, scope.Code, "subscribe", 1, new HashSet<DrawLineCloudScope> { scope });
        // Disposing the returned object is how the callback is removed; it carries the scope and
        // id needed to find it.
        return new Subscription(this, scope, subscriptionId);
    }

    public IDisposable SubscribeLocalDeletions(DrawLineCloudScope scope, Action<string> onDeleted)
    {
        ArgumentNullException.ThrowIfNull(onDeleted);
        Guid subscriptionId = Guid.NewGuid();
        lock (_gate)
        {
            ThrowIfDisposed();
            if (!_localDeletionSubscriptions.TryGetValue(
                    scope,
                    out Dictionary<Guid, Action<string>>? group))
            {
                _localDeletionSubscriptions[scope] = group = [];
            }
            group[subscriptionId] = onDeleted;
        }
        return new LocalDeletionSubscription(this, scope, subscriptionId);
    }

    public void NotifyLocalDeletion(DrawLineCloudScope scope, string localId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localId);
        Action<string>[] observers;
        lock (_gate)
        {
            // Observers are copied under the lock and invoked outside it, so a callback can
            // subscribe or unsubscribe without deadlocking or altering the collection being
            // iterated.
            observers = _localDeletionSubscriptions.TryGetValue(scope, out var group)
                ? [.. group.Values]
                : [];
        }
        foreach (Action<string> observer in observers)
        {
            // A failing observer is logged by exception type only and does not stop the remaining
            // observers.
            try { observer(localId); }
            catch (Exception exception)
            {
                LogHelper.Quote.LogWarn($"[DrawLineSync][LocalDeletionObserverFailed] {exception.GetType().Name}");
            }
        }
    }

    public void Enqueue(DrawLineCloudMutation mutation)
    {
        ArgumentNullException.ThrowIfNull(mutation);
        // Single mutations take the batch path, so validation and merging are identical for both.
        EnqueueBatch([mutation]);
    }

    public void EnqueueBatch(IReadOnlyList<DrawLineCloudMutation> mutations)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(mutations);
        if (mutations.Count == 0)
        {
            return;
        }
        foreach (DrawLineCloudMutation mutation in mutations)
        {
            // Every mutation is validated before any is merged. An empty LocalId throws, while an
            // oversized XML payload on any non-delete mutation is logged and returns, dropping the
            // whole batch, including mutations already checked.
            if (string.IsNullOrWhiteSpace(mutation.LocalId))
            {
                throw new ArgumentException("LocalId must not be empty.", nameof(mutations));
            }
            if (mutation.Kind != DrawLineCloudMutationKind.Delete && !IsValidLineXmlSize(mutation.LineXmlData))
            {
                LogHelper.Quote.LogWarn(
                    $"[DrawLineSync][MutationRejected] scope={mutation.Scope.DiagnosticKey}, kind={mutation.Kind}, reason=xml-size");
                return;
            }
        }
        // With no session, the batch is retried once in the background after EnsureSessionAsync,
        // and the caller is not told the outcome.
        if (!TryEnqueueBatchCore(mutations))
        {
            _ = EnqueueAfterSessionReadyAsync(mutations);
        }
    }

    public void EnqueueDeleteAllUnlocked(DrawLineCloudDeleteAllScope scope)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(scope);
        // Market, code and period must all be present, and one literal period value is refused.
        if (string.IsNullOrWhiteSpace(scope.Market) ||
            string.IsNullOrWhiteSpace(scope.Code) ||
            string.IsNullOrWhiteSpace(scope.Period) ||
            string.Equals(scope.Period, "69632", StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Delete-all scope must contain a normal period and security identity.",
                nameof(scope));
        }
        if (!TryEnqueueDeleteAllScopeCore(scope))
        {
            _ = EnqueueDeleteAllScopeAfterSessionReadyAsync(scope);
        }
    }

    private bool TryEnqueueDeleteAllScopeCore(DrawLineCloudDeleteAllScope scope)
    {
        lock (_gate)
        {
            if (_state == null)
            {
                return false;
            }
            // Reuse the newest saved request for the same scope that is not in flight. An
            // in-flight request is left untouched, so a new row is added behind it instead.
            DrawLineSyncDeleteAllScopeItem? existing = _state.DeleteAllScopes
                .Where(item => IsSameDeleteAllScope(item.Scope, scope) &&
                               !_inFlightDeleteAllScopeSequences.Contains(item.Sequence))
                .OrderByDescending(item => item.Sequence)
                .FirstOrDefault();
            if (existing is null)
            {
                _state.DeleteAllScopes.Add(new DrawLineSyncDeleteAllScopeItem
                {
                    Sequence = _state.NextSequence++,
                    Scope = scope,
                    NextRetryAt = DateTimeOffset.MinValue
                });
            }
            else
            {
                // Sequence is the durable merge token. A request that arrives during an
                // active DELETE by ENDTIME must survive that response and add another
                // pass; stale CLR_TODAY_LINES responses therefore cannot highest-wins it.
                existing.Sequence = _state.NextSequence++;
                existing.AttemptCount = 0;
                existing.NextRetryAt = DateTimeOffset.MinValue;
                existing.LastErrorCategory = string.Empty;
            }
            // The local version is advanced and state saved under the same lock before the worker
            // is woken.
            AdvanceLocalStateVersionLocked(scope.Market, scope.Code);
            SaveStateLocked();
        }
        _signals.Writer.TryWrite(true);
        return true;
    }

    private async System.Threading.Tasks.Task EnqueueDeleteAllScopeAfterSessionReadyAsync(DrawLineCloudDeleteAllScope scope)
    {
        try
        {
            // Waits for an automatic start. If starts are suppressed or identity is missing, the
            // retry finds no state and the request is logged as dropped.
            await EnsureSessionAsync(_shutdown.Token).ConfigureAwait(false);
            if (!TryEnqueueDeleteAllScopeCore(scope))
            {
                LogHelper.Quote.LogError(
                    $"[DrawLineSync][DeleteAllDropped] security={CreateShortHash(scope.Market + "|" + scope.Code)}, reason=session-not-ready");
            }
        }
        catch (Exception exception)
        {
            // Only a short hash of market and code is logged, never the raw security.
            LogHelper.Quote.LogError(
                $"[DrawLineSync][DeleteAllQueueFailed] security={CreateShortHash(scope.Market + "|" + scope.Code)}, error={exception.GetType().Name}");
        }
    }

    private bool TryEnqueueBatchCore(IReadOnlyList<DrawLineCloudMutation> mutations)
    {
        lock (_gate)
        {
            if (_state == null)
            {
                return false;
            }
            foreach (DrawLineCloudMutation mutation in mutations)
            {
                MergeMutationLocked(mutation);
            }
            // Versions are advanced once for the whole batch after every mutation has merged, and
            // state is saved once.
            AdvanceLocalStateVersionsLocked(mutations);
            SaveStateLocked();
        }
        _signals.Writer.TryWrite(true);
        return true;
    }

    /// <summary>
    /// Returns true only when a never-sent add is cancelled out by a delete; TryEnqueueBatchCore
    /// ignores the result.
    /// </summary>
    private bool MergeMutationLocked(DrawLineCloudMutation mutation)
    {
        List<DrawLineSyncOutboxItem> outbox = _state!.Outbox;
        // Only the newest outbox entry for the line can be replaced by this merge.
        int existingIndex = outbox.FindLastIndex(item => string.Equals(item.LocalId, mutation.LocalId, StringComparison.Ordinal));
        DrawLineSyncOutboxItem? existing = existingIndex >= 0 ? outbox[existingIndex] : null;
        // activeProcessing means the merge target itself is being sent, so it must not be
        // overwritten.
        bool activeProcessing = existing != null && _inFlightSequences.Contains(existing.Sequence);
        // Keep the successor behind every in-flight flight for this line, not only the
        // visible outbox slot. The flight completion deliberately preserves this slot.
        bool hasAnotherFlight = outbox.Any(item => string.Equals(item.LocalId, mutation.LocalId, StringComparison.Ordinal) &&
            _inFlightSequences.Contains(item.Sequence));
        // This applies only if the create was never attempted, has no cloud id and no item for the
        // line is in flight. Then the server has never seen the line and nothing needs sending.
        if (existing?.Kind == DrawLineCloudMutationKind.Add &&
            mutation.Kind == DrawLineCloudMutationKind.Delete &&
            !activeProcessing &&
            !hasAnotherFlight &&
            existing.CloudLineId is null &&
            existing.AttemptCount == 0)
        {
            // Example: an Add is queued with AttemptCount 0 and no cloud id, then a Delete
            // arrives. Both are discarded and the line's state entry removed, so nothing is sent
            // and no sequence is consumed.
            outbox.RemoveAt(existingIndex);
            _state.Lines.Remove(mutation.LocalId);
            return true;
        }
        // A pending Add that is not being sent, followed by another non-delete change, stays an
        // Add carrying the newer data, so the create sends the latest content.
        DrawLineCloudMutationKind effectiveKind = existing?.Kind == DrawLineCloudMutationKind.Add &&
                                                  mutation.Kind != DrawLineCloudMutationKind.Delete &&
                                                  !activeProcessing
            ? DrawLineCloudMutationKind.Add
            : mutation.Kind;
        if (existing?.Kind == DrawLineCloudMutationKind.Delete &&
            mutation.Kind == DrawLineCloudMutationKind.Add &&
            !activeProcessing)
        {
            // A same-local-id re-add after an unconfirmed remote delete is a
            // fresh identity. Never resurrect a cloud ID from older history;
            // doing so would suppress the INSERT and leave the drawing local.
            effectiveKind = DrawLineCloudMutationKind.Add;
        }
        _state.Lines.TryGetValue(mutation.LocalId, out DrawLineSyncLineState? existingLine);
        // Taken from the mutation when it has one, otherwise from the saved line state.
        long? cloudLineId = mutation.CloudLineId ?? existingLine?.CloudLineId;
        if (activeProcessing &&
            existing!.Kind == DrawLineCloudMutationKind.Delete &&
            mutation.Kind == DrawLineCloudMutationKind.Add)
        {
            // Once DELETE starts, CloudLineId no longer addresses an authoritative
            // instance. Force the later create to acquire a fresh cloud identity.
            cloudLineId = null;
        }
        // Every merge consumes a new sequence number, even when it replaces an existing slot.
        var merged = new DrawLineSyncOutboxItem
        {
            Sequence = _state.NextSequence++,
            Kind = effectiveKind,
            LocalId = mutation.LocalId,
            CloudLineId = cloudLineId,
            Scope = mutation.Scope,
            LineType = mutation.LineType,
            LineXmlData = mutation.LineXmlData,
            NextRetryAt = DateTimeOffset.MinValue
        };
        // A non-delete for a line that already has a cloud id and now falls in a different cloud
        // range records a migration from the old scope to the new one, keyed by local id. A later
        // such change overwrites it, and a delete discards it.
        if (mutation.Kind != DrawLineCloudMutationKind.Delete && existingLine?.CloudLineId is { } migratedId)
        {
            if (!IsSameCloudRange(existingLine.Scope, mutation.Scope))
            {
                _scopeMigrations[mutation.LocalId] = new ScopeMigrationState(existingLine.Scope, mutation.Scope, migratedId);
                LogHelper.Quote.LogInfo(
                    $"[DrawLineSync][ScopeMigrationQueued] sequence={merged.Sequence}, line={CreateShortHash(mutation.LocalId)}, from={existingLine.Scope.DiagnosticKey}, to={mutation.Scope.DiagnosticKey}");
            }
        }
        else if (mutation.Kind == DrawLineCloudMutationKind.Delete)
        {
            _scopeMigrations.Remove(mutation.LocalId);
        }
        // Example: if NextSequence is 8 and the Update with sequence 7 is in flight when a Delete
        // arrives, sequence 7 stays and a Delete with sequence 8 is appended; without the flight,
        // sequence 7's slot would be overwritten.
        if (existingIndex >= 0 && !activeProcessing)
        {
            outbox[existingIndex] = merged;
        }
        else
        {
            // A delete (or lifecycle replacement) cannot be merged into a flight
            // the server may already have processed. Preserve the predecessor's
            // terminal outcome and append a distinct successor.
            outbox.Add(merged);
        }
        if (hasAnotherFlight)
        {
            LogHelper.Quote.LogInfo(
                $"[DrawLineSync][MutationDeferredBehindFlight] predecessor={outbox.Where(item => string.Equals(item.LocalId, mutation.LocalId, StringComparison.Ordinal) && _inFlightSequences.Contains(item.Sequence)).Select(item => item.Sequence).FirstOrDefault()}, " +
                $"successor={merged.Sequence}, line={CreateShortHash(mutation.LocalId)}, scope={mutation.Scope.DiagnosticKey}, from={existing?.Kind}, to={merged.Kind}, hasCloudId={cloudLineId.HasValue}");
        }
        // The line state is rewritten with the new scope, type and cloud id, keeping the last
        // known server version and synced hash.
        _state.Lines[mutation.LocalId] = new DrawLineSyncLineState
        {
            LocalId = mutation.LocalId,
            CloudLineId = cloudLineId,
            Version = existingLine?.Version ?? string.Empty,
            Scope = mutation.Scope,
            LineType = mutation.LineType,
            LastSyncedHash = existingLine?.LastSyncedHash ?? string.Empty
        };
        return false;
    }

    private async System.Threading.Tasks.Task EnqueueAfterSessionReadyAsync(IReadOnlyList<DrawLineCloudMutation> mutations)
    {
        try
        {
            await EnsureSessionAsync(_shutdown.Token).ConfigureAwait(false);
            if (!TryEnqueueBatchCore(mutations))
            {
                LogHelper.Quote.LogError($"[DrawLineSync][MutationDropped] count={mutations.Count}, reason=session-not-ready");
            }
        }
        catch (Exception exception)
        {
            LogHelper.Quote.LogError($"[DrawLineSync][MutationQueueFailed] count={mutations.Count}, error={exception.GetType().Name}");
        }
    }

    private async System.Threading.Tasks.Task ProcessLoopAsync()
    {
        try
        {
            // Each signal triggers one full pass over both queues, after the merge delay.
            await foreach (bool _ in _signals.Reader.ReadAllAsync(_shutdown.Token).ConfigureAwait(false))
            {
                await System.Threading.Tasks.Task.Delay(UploadMergeDelayMilliseconds, _shutdown.Token).ConfigureAwait(false);
                // Delete-all requests are drained before single-line items in each pass.
                while (TryGetNextDeleteAllScopeItem(out DrawLineSyncDeleteAllScopeItem? deleteAllItem, out long deleteAllGeneration, out CancellationToken deleteAllToken))
                {
                    DrawLineSyncDeleteAllScopeItem workItem = deleteAllItem!;
                    try
                    {
                        await ProcessDeleteAllScopeAsync(workItem, deleteAllGeneration, deleteAllToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (deleteAllToken.IsCancellationRequested)
                    {
                        break;
                    }
                    catch (Exception exception)
                    {
                        HandleDeleteAllScopeFailure(workItem, deleteAllGeneration, exception);
                    }
                    finally
                    {
                        // Runs on every outcome, including the cancellation break, so the flight
                        // is always completed.
                        CompleteDeleteAllScopeFlight(workItem.Sequence);
                    }
                }
                while (TryGetNextOutboxItem(out DrawLineSyncOutboxItem? item, out long generation, out CancellationToken token))
                {
                    DrawLineSyncOutboxItem workItem = item!;
                    try
                    {
                        await ProcessOutboxItemAsync(workItem, generation, token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        break;
                    }
                    catch (Exception exception)
                    {
                        // The failure handler is awaited with the item's token before the flight
                        // is completed.
                        await HandleOutboxFailureAsync(workItem, generation, token, exception).ConfigureAwait(false);
                    }
                    finally
                    {
                        CompleteOutboxFlight(workItem.Sequence);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            LogHelper.Quote.LogError($"[DrawLineSync][WorkerStopped] error={exception}");
        }
    }
}

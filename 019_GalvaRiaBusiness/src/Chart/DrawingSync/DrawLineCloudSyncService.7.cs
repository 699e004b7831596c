/*
 * Keeps a per-account outbox of draw-line edits and delete-all requests and sends it to a cloud
 * client from one background worker. Public calls validate input, merge work into the loaded state
 * under _gate, persist it through the state store and write a wake-up signal. If no state is
 * loaded, they first try to start a session. The worker answers each signal by draining due
 * delete-all items before ordinary outbox items, marking each one in flight while it runs. Loading
 * a different identity, or ending a session, clears all per-session tracking, moves the generation
 * and cancels the old session token, so each piece of work carries the generation and token it was
 * taken under.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using GalvaRia.Business.Authentication;
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.Model.Events.Chart;
using GalvaRia.ServiceBase.Events;

namespace GalvaRia.Business.Chart.DrawingSync;

public sealed partial class DrawLineCloudSyncService : IDrawLineCloudSyncService, IDisposable
{
    /// <summary>
    /// Each wake-up waits this long before draining, so edits enqueued during the pause merge into
    /// items that are still queued instead of being sent separately.
    /// </summary>
    private const int UploadMergeDelayMilliseconds = 350;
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

    /// <summary>
    /// Guards the session fields and the plain collections below; the code shown reads and changes
    /// them only while holding it.
    /// </summary>
    private readonly object _gate = new();
    private readonly IAuthenticationService _authenticationService;
    private readonly IDrawLineCloudClient _client;
    private readonly DrawLineSyncStateStore _stateStore;
    /// <summary>
    /// Carries wake-up signals only, and the bool has no meaning. Many callers may write, but only
    /// ProcessLoopAsync reads.
    /// </summary>
    private readonly Channel<bool> _signals;
    private readonly CancellationTokenSource _shutdown = new();
    private readonly SemaphoreSlim _idFetchGate = new(1, 1);
    private readonly Queue<long> _availableIds = new();
    private readonly Dictionary<DrawLineCloudScope, Dictionary<Guid, Action<DrawLineCloudSnapshot>>> _subscriptions = new();
    private readonly ConcurrentDictionary<string, RefreshFlight> _refreshFlights = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PendingRefreshSelection> _pendingRefreshSelections = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> _recentChangeIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the sequences of outbox items already handed to the worker; MergeMutationLocked checks
    /// it so a queued edit never overwrites a request that is being sent.
    /// </summary>
    private readonly HashSet<long> _inFlightSequences = new();
    private readonly HashSet<long> _inFlightDeleteAllScopeSequences = new();
    private readonly Dictionary<SecurityStateKey, long> _localStateVersions = new();
    private readonly Dictionary<SecurityStateKey, HashSet<long>> _remoteDeleteTombstones = new();
    private readonly Dictionary<string, ScopeMigrationState> _scopeMigrations = new(StringComparer.Ordinal);
    private readonly Task _worker;
    private readonly IDisposable _drawLinePushSubscription;
    private CancellationTokenSource? _sessionCancellation;
    private DrawLineSyncStateDocument? _state;
    private string _account = string.Empty;
    private string _accountFingerprint = string.Empty;
    private string _deviceId = string.Empty;
    /// <summary>
    /// Incremented whenever a new identity's state is loaded and when an active session ends; the
    /// worker captures it with each item it takes.
    /// </summary>
    private long _generation;
    private long _revision;
    /// <summary>
    /// Incremented by every EndSessionCore call, so StartSessionCore can detect a session end that
    /// happened while it resolved the identity outside the lock.
    /// </summary>
    private long _sessionLifecycleVersion;
    /// <summary>
    /// While set, only StartSessionAsync, as an explicit request, can start a session, and
    /// EnsureSessionAsync returns without effect.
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
        // SingleReader matches the lone worker, and the unbounded channel does not refuse a signal
        // for lack of room.
        _signals = Channel.CreateUnbounded<bool>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });
        _drawLinePushSubscription = GalvaRiaEventBus.Shared.Subscribe<DrawLineSyncPushedEvent>(
            e => OnDrawLinePush(e.Data));
        // The worker starts at construction and waits on the signal channel until shutdown is
        // cancelled.
        _worker = Task.Run(ProcessLoopAsync);
    }

    public Task StartSessionAsync(CancellationToken cancellationToken = default)
        => StartSessionCore(cancellationToken, explicitRequest: true);
    public Task EndSessionAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();
        // Because automatic starts are suppressed, later enqueues do not restart the session; they
        // are logged as dropped until StartSessionAsync is called.
        EndSessionCore("requested", suppressAutomaticStart: true);
        return Task.CompletedTask;
    }

    private Task EnsureSessionAsync(CancellationToken cancellationToken) =>
        StartSessionCore(cancellationToken, explicitRequest: false);

    private Task StartSessionCore(
        CancellationToken cancellationToken,
        bool explicitRequest)
    {
        ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();
        long lifecycleVersionAtResolve;
        // This first lock only checks suppression and records the lifecycle version; the identity
        // is resolved afterwards without holding _gate.
        lock (_gate)
        {
            if (!explicitRequest && _automaticSessionStartSuppressed)
                return Task.CompletedTask;
            if (explicitRequest)
                _automaticSessionStartSuppressed = false;
            lifecycleVersionAtResolve = _sessionLifecycleVersion;
        }

        if (!CurrentUserStorageIdentity.TryResolve(out var account) ||
            string.IsNullOrWhiteSpace(_authenticationService.UserId))
        {
            // A missing identity also suppresses automatic starts, so background enqueues stop
            // trying to start a session until an explicit start.
            EndSessionCore("identity-not-ready", suppressAutomaticStart: true);
            LogHelper.Quote.LogWarn("[DrawLineSync][SessionSkipped] reason=identity-not-ready");
            return Task.CompletedTask;
        }

        // The fingerprint is a short hash of the trimmed user id. Together with the resolved
        // account, it decides whether the loaded state can be reused.
        var fingerprint = CreateShortHash(_authenticationService.UserId.Trim());
        var resubscribeScopes = Array.Empty<DrawLineCloudScope>();
        long generation;
        lock (_gate)
        {
            // If EndSessionCore ran between the two locks, the version has moved and this start is
            // abandoned, so an ended session is not revived.
            if (lifecycleVersionAtResolve != _sessionLifecycleVersion ||
                (!explicitRequest && _automaticSessionStartSuppressed))
                return Task.CompletedTask;
            // With the same account and fingerprint and state already loaded, the session and
            // generation are kept and the worker is only signalled below.
            if (_state is not null &&
                string.Equals(_account, account, StringComparison.Ordinal) &&
                string.Equals(_accountFingerprint, fingerprint, StringComparison.Ordinal))
            {
                generation = _generation;
            }
            else
            {
                // Switching identity cancels the previous session token, so work still running for
                // the old account sees cancellation; the new source is linked to shutdown.
                _sessionCancellation?.Cancel();
                _sessionCancellation?.Dispose();
                _sessionCancellation = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
                _deviceId = Guid.NewGuid().ToString("D");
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
                _state = _stateStore.Load(account, fingerprint);
                foreach (var item in _state.Outbox)
                {
                    // A clock rollback must not hide due work after restart.
                    if (IsPermanentlySuspended(item))
                        continue;
                    item.AttemptCount = 0;
                    item.NextRetryAt = DateTimeOffset.MinValue;
                    item.LastErrorCategory = string.Empty;
                }
                // Delete-all items have no suspension check, so every one of them becomes due at
                // once after loading.
                foreach (var item in _state.DeleteAllScopes)
                {
                    item.AttemptCount = 0;
                    item.NextRetryAt = DateTimeOffset.MinValue;
                    item.LastErrorCategory = string.Empty;
                }

                // Example: a generation of 4 becomes 5 on an account switch, while the
                // same-account branch keeps 4.
                generation = ++_generation;
                resubscribeScopes = _subscriptions.Keys.Distinct().ToArray();
                LogHelper.Quote.LogInfo(
                    $"[DrawLineSync][SessionStarted] generation={generation}, account={fingerprint}, " +
                    $"pending={_state.Outbox.Count}, deleteAll={_state.DeleteAllScopes.Count}, idBatch=100");
            }
        }

        _signals.Writer.TryWrite(true);
        // Subscribed scopes are grouped by market and code, so two periods of one security trigger
        // a single refresh; the refresh task is not awaited.
        foreach (var locationGroup in resubscribeScopes.GroupBy(scope => (scope.Market, scope.Code)))
            RefreshAfterSessionReadyAsync(locationGroup.Key.Market, locationGroup.Key.Code, "account-switch");
        return Task.CompletedTask;
    }

    private void EndSessionCore(string reason, bool suppressAutomaticStart)
    {
        CancellationTokenSource? cancellation;
        int pending;
        int scopeCount;
        long previousGeneration;
        long nextGeneration;
        bool stateWasActive;
        lock (_gate)
        {
            // Every end overwrites the flag, so an end without suppression clears an earlier
            // suppression.
            _automaticSessionStartSuppressed = suppressAutomaticStart;
            _sessionLifecycleVersion++;
            // Log values and the token source to cancel are captured under the lock, and
            // cancellation happens after the lock is released.
            stateWasActive = _state is not null || _sessionCancellation is not null;
            pending = _state?.Outbox?.Count ?? 0;
            scopeCount = _subscriptions.Count;
            previousGeneration = _generation;
            cancellation = _sessionCancellation;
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
            _refreshFlights.Clear();
            // The generation moves only if a session or state existed, so repeated ends on an idle
            // service leave it unchanged.
            nextGeneration = stateWasActive ? ++_generation : _generation;
        }

        cancellation?.Cancel();
        cancellation?.Dispose();
        if (stateWasActive)
        {
            LogHelper.Quote.LogInfo(
                $"[DrawLineSync][SessionEnded] generation={previousGeneration}, nextGeneration={nextGeneration}, " +
                $"pending={pending}, scopes={scopeCount}, reason={reason}");
        }
    }

    public IDisposable Subscribe(DrawLineCloudScope scope, Action<DrawLineCloudSnapshot> onSnapshot)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(onSnapshot);

        // Each call gets a fresh key, so the same delegate subscribed twice is stored twice.
        var subscriptionId = Guid.NewGuid();
        lock (_gate)
        {
            if (!_subscriptions.TryGetValue(scope, out var callbacks))
            {
                callbacks = new Dictionary<Guid, Action<DrawLineCloudSnapshot>>();
                _subscriptions[scope] = callbacks;
            }

            callbacks[subscriptionId] = onSnapshot;
        }
        // Every subscribe triggers a refresh for the security and passes this scope as the
        // explicit selection, even when the security already has subscribers.
        RefreshAfterSessionReadyAsync(scope.Market, scope.Code, "subscribe", explicitSelectionScopes: [scope]);

        return new Subscription(this, scope, subscriptionId);
    }

    public void Enqueue(DrawLineCloudMutation mutation)
    {
        ArgumentNullException.ThrowIfNull(mutation);
        EnqueueBatch([mutation]);
    }

    public void EnqueueBatch(IReadOnlyList<DrawLineCloudMutation> mutations)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(mutations);
        // An empty batch does nothing and does not start a session.
        if (mutations.Count == 0)
            return;

        foreach (var mutation in mutations)
        {
            if (string.IsNullOrWhiteSpace(mutation.LocalId))
                throw new ArgumentException("LocalId must not be empty.", nameof(mutations));
            // One oversized entry rejects the whole batch, so nothing from it is queued, including
            // entries that passed this check before it.
            if (mutation.Kind != DrawLineCloudMutationKind.Delete && !IsValidLineXmlSize(mutation.LineXmlData))
            {
                LogHelper.Quote.LogWarn(
                    $"[DrawLineSync][MutationRejected] scope={mutation.Scope.DiagnosticKey}, kind={mutation.Kind}, reason=xml-size");
                return;
            }
        }

        // With no state loaded, queuing is retried after an automatic session start on a task that
        // is not awaited, so this call returns before the work is persisted.
        if (!TryEnqueueBatchCore(mutations))
            _ = EnqueueAfterSessionReadyAsync(mutations);
    }

    public void EnqueueDeleteAllUnlocked(DrawLineCloudDeleteAllScope scope)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(scope);
        // A blank market, code or period, or the one period value compared here, is rejected
        // before anything is queued.
        if (string.IsNullOrWhiteSpace(scope.Market) || string.IsNullOrWhiteSpace(scope.Code) ||
            string.IsNullOrWhiteSpace(scope.Period) || string.Equals(scope.Period, "69632", StringComparison.Ordinal))
        {
            throw new ArgumentException("Delete-all scope must contain a normal period and security identity.", nameof(scope));
        }
        if (!TryEnqueueDeleteAllScopeCore(scope))
            _ = EnqueueDeleteAllScopeAfterSessionReadyAsync(scope);
    }

    /// <summary>
    /// Returns false without any change when no state is loaded, so the caller can wait for a
    /// session start.
    /// </summary>
    private bool TryEnqueueDeleteAllScopeCore(DrawLineCloudDeleteAllScope scope)
    {
        lock (_gate)
        {
            if (_state is null)
                return false;
            var outbox = _state.DeleteAllScopes;
            // Only an item for the same scope that is not in flight is reused; an item already
            // being sent stays untouched, and a new item is added behind it.
            var existing = outbox
                .Where(item => IsSameDeleteAllScope(item.Scope, scope) && !_inFlightDeleteAllScopeSequences.Contains(item.Sequence))
                .OrderByDescending(item => item.Sequence)
                .FirstOrDefault();
            if (existing is null)
                outbox.Add(new DrawLineSyncDeleteAllScopeItem { Sequence = _state.NextSequence++, Scope = scope, NextRetryAt = DateTimeOffset.MinValue });
            else
            {
                // Reuse gives the item a fresh, highest sequence and resets its retry state.
                // Example: items 3 and 7 are queued and NextSequence is 9; re-requesting the scope
                // of item 3 turns it into 9, which runs after 7.
                existing.Sequence = _state.NextSequence++;
                existing.AttemptCount = 0;
                existing.NextRetryAt = DateTimeOffset.MinValue;
                existing.LastErrorCategory = string.Empty;
            }

            // The version is advanced and the state saved before the lock is released, so the
            // worker cannot take work that is not yet persisted.
            AdvanceLocalStateVersionLocked(scope.Market, scope.Code);
            SaveStateLocked();
        }
        _signals.Writer.TryWrite(true);
        return true;
    }

    private async Task EnqueueDeleteAllScopeAfterSessionReadyAsync(DrawLineCloudDeleteAllScope scope)
    {
        try
        {
            // This uses the shutdown token rather than a session token. If the session still
            // cannot start, the request is logged as dropped and is not retried.
            await EnsureSessionAsync(_shutdown.Token).ConfigureAwait(false);
            if (!TryEnqueueDeleteAllScopeCore(scope))
                LogHelper.Quote.LogError($"[DrawLineSync][DeleteAllDropped] security={CreateShortHash(scope.Market + "|" + scope.Code)}, reason=session-not-ready");
        }
        catch (Exception error)
        {
            LogHelper.Quote.LogError($"[DrawLineSync][DeleteAllQueueFailed] security={CreateShortHash(scope.Market + "|" + scope.Code)}, error={error.GetType().Name}");
        }
    }

    private bool TryEnqueueBatchCore(IReadOnlyList<DrawLineCloudMutation> mutations)
    {
        lock (_gate)
        {
            if (_state is null)
                return false;

            foreach (var mutation in mutations)
                MergeMutationLocked(mutation);
            AdvanceLocalStateVersionsLocked(mutations);
            SaveStateLocked();
        }
        _signals.Writer.TryWrite(true);
        return true;
    }

    /// <summary>
    /// The caller must hold _gate and have state loaded; the method folds one mutation into the
    /// outbox and the line state.
    /// </summary>
    private bool MergeMutationLocked(DrawLineCloudMutation mutation)
    {
        var outbox = _state!.Outbox;
        // The last entry for the line is the merge target, because later entries supersede earlier
        // ones.
        var mergeIndex = outbox.FindLastIndex(item => string.Equals(item.LocalId, mutation.LocalId, StringComparison.Ordinal));
        var existing = mergeIndex >= 0 ? outbox[mergeIndex] : null;
        // A successor of in-flight work can never rewrite a team_line_id that the
        // already-composed predecessor request has not exported. The predecessor
        // remains the work item, so cloud reservation still precedes this edit.
        var existingIsInFlight = existing is not null && _inFlightSequences.Contains(existing.Sequence);
        var hasInFlightWorkForLine = outbox.Any(item =>
            string.Equals(item.LocalId, mutation.LocalId, StringComparison.Ordinal) &&
            _inFlightSequences.Contains(item.Sequence));
        // An upsert that was never attempted, has no cloud id and has nothing in flight for the
        // line is cancelled by a delete. Both disappear and the line state is removed, so the
        // cloud never sees the line.
        if (existing is not null &&
            existing.Kind == DrawLineCloudMutationKind.Upsert &&
            mutation.Kind == DrawLineCloudMutationKind.Delete &&
            !existingIsInFlight &&
            !hasInFlightWorkForLine &&
            existing.CloudLineId is null &&
            existing.AttemptCount == 0)
        {
            outbox.RemoveAt(mergeIndex);
            _state.Lines.Remove(mutation.LocalId);
            return true;
        }

        // A queued upsert that is not in flight absorbs any following non-delete change and stays
        // an upsert; otherwise the new mutation's kind is used.
        var kind = existing is not null &&
            existing.Kind == DrawLineCloudMutationKind.Upsert &&
            mutation.Kind != DrawLineCloudMutationKind.Delete &&
            !existingIsInFlight
            ? DrawLineCloudMutationKind.Upsert
            : mutation.Kind;
        // An upsert that follows a queued delete or resurrect becomes a resurrect. Example: Delete
        // then Upsert for one line leaves a single Resurrect item.
        if ((existing?.Kind == DrawLineCloudMutationKind.Delete ||
                existing?.Kind == DrawLineCloudMutationKind.Resurrect) &&
            mutation.Kind == DrawLineCloudMutationKind.Upsert &&
            !existingIsInFlight)
        {
            kind = DrawLineCloudMutationKind.Resurrect;
        }

        _state.Lines.TryGetValue(mutation.LocalId, out var state);
        long? cloudLineId = mutation.CloudLineId;
        // The cloud id comes from the mutation, or else from the line's persisted state.
        if (cloudLineId is null &&
            state is not null)
        {
            cloudLineId = state.CloudLineId;
        }

        // An upsert queued behind a delete that is already being sent gets no cloud id, rather
        // than the id that the delete targets.
        if (existingIsInFlight &&
            existing!.Kind == DrawLineCloudMutationKind.Delete &&
            mutation.Kind == DrawLineCloudMutationKind.Upsert)
            cloudLineId = null;

        var item = new DrawLineSyncOutboxItem
        {
            Sequence = _state.NextSequence++,
            Kind = kind,
            LocalId = mutation.LocalId,
            CloudLineId = cloudLineId,
            Scope = mutation.Scope,
            LineType = mutation.LineType,
            LineXmlData = mutation.LineXmlData,
            NextRetryAt = DateTimeOffset.MinValue
        };

        // A non-delete change that moves a published line to a different cloud range records a
        // migration from the old scope. A delete drops any pending migration for the line.
        if (mutation.Kind != DrawLineCloudMutationKind.Delete &&
            state?.CloudLineId is { } publishedCloudLineId &&
            !IsSameCloudRange(state.Scope, mutation.Scope))
        {
            // Keep the displaced row keyed by the draw-line identity, but retain its cloud
            // range until the immediately preceding legal transitions (resurrect, merge, etc.)
            // have no queued or in-flight work and a newer authority refresh has arrived.
            _scopeMigrations[mutation.LocalId] = new ScopeMigrationState(
                state.Scope,
                mutation.Scope,
                publishedCloudLineId);
            LogHelper.Quote.LogInfo(
                $"[DrawLineSync][ScopeMigrationQueued] sequence={item.Sequence}, " +
                $"line={CreateShortHash(mutation.LocalId)}, from={state.Scope.DiagnosticKey}, to={mutation.Scope.DiagnosticKey}");
        }
        else if (mutation.Kind == DrawLineCloudMutationKind.Delete)
        {
            _scopeMigrations.Remove(mutation.LocalId);
        }

        // A queued entry is replaced at its list position but takes the new sequence. Behind
        // in-flight work the item is appended instead, so the predecessor request is left as it
        // is.
        if (mergeIndex >= 0 && !existingIsInFlight)
            outbox[mergeIndex] = item;
        else
            outbox.Add(item);
        if (hasInFlightWorkForLine)
        {
            var predecessorSequence = outbox.Where(entry =>
                    string.Equals(entry.LocalId, mutation.LocalId, StringComparison.Ordinal) &&
                    _inFlightSequences.Contains(entry.Sequence))
                .Select(entry => entry.Sequence)
                .FirstOrDefault();
            LogHelper.Quote.LogInfo(
                $"[DrawLineSync][MutationDeferredBehindFlight] predecessor={predecessorSequence}, successor={item.Sequence}, " +
                $"line={CreateShortHash(mutation.LocalId)}, scope={mutation.Scope.DiagnosticKey}, from={existing?.Kind}, to={item.Kind}, " +
                $"hasCloudId={cloudLineId is not null}");
        }
        // Line state is replaced with the new scope, type and cloud id, while Version and
        // LastSyncedHash carry over from the previous state.
        _state.Lines[mutation.LocalId] = new DrawLineSyncLineState
        {
            LocalId = mutation.LocalId,
            CloudLineId = cloudLineId,
            Version = state?.Version ?? string.Empty,
            Scope = mutation.Scope,
            LineType = mutation.LineType,
            LastSyncedHash = state?.LastSyncedHash ?? string.Empty
        };
        // false means an item was written; true is returned only when an upsert and a delete
        // cancelled each other out.
        return false;
    }

    private async Task EnqueueAfterSessionReadyAsync(
        IReadOnlyList<DrawLineCloudMutation> mutations)
    {
        try
        {
            await EnsureSessionAsync(_shutdown.Token).ConfigureAwait(false);
            if (!TryEnqueueBatchCore(mutations))
                LogHelper.Quote.LogError($"[DrawLineSync][MutationDropped] count={mutations.Count}, reason=session-not-ready");
        }
        catch (Exception error)
        {
            LogHelper.Quote.LogError($"[DrawLineSync][MutationQueueFailed] count={mutations.Count}, error={error.GetType().Name}");
        }
    }

    private async Task ProcessLoopAsync()
    {
        try
        {
            // Each signal causes one full drain pass, and signals written during a pass cause
            // another pass afterwards.
            await foreach (var _ in _signals.Reader.ReadAllAsync(_shutdown.Token).ConfigureAwait(false))
            {
                await Task.Delay(UploadMergeDelayMilliseconds, _shutdown.Token).ConfigureAwait(false);
                // Within each pass, delete-all work is drained before ordinary outbox items.
                while (TryGetNextDeleteAllScopeItem(out var deleteScopeWork, out var deleteScopeGeneration, out var deleteScopeToken))
                {
                    var workItem = deleteScopeWork!;
                    try
                    {
                        await ProcessDeleteAllScopeAsync(workItem, deleteScopeGeneration, deleteScopeToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (deleteScopeToken.IsCancellationRequested)
                    {
                        break;
                    }
                    catch (Exception error)
                    {
                        HandleDeleteAllScopeFailure(workItem, deleteScopeGeneration, error);
                    }
                    finally
                    {
                        // The in-flight mark is released in every case, so a failed or cancelled
                        // item can be taken again later.
                        CompleteDeleteAllScopeFlight(workItem.Sequence);
                    }
                }
                while (TryGetNextOutboxItem(out var item, out var generation, out var cancellationToken))
                {
                    var workItem = item;
                    try
                    {
                        await ProcessOutboxItemAsync(workItem, generation, cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }
                    catch (Exception error)
                    {
                        await HandleOutboxFailureAsync(workItem, generation, cancellationToken, error).ConfigureAwait(false);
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
        catch (Exception error)
        {
            LogHelper.Quote.LogError($"[DrawLineSync][WorkerStopped] error={error}");
        }
    }

    private bool TryGetNextDeleteAllScopeItem(
        out DrawLineSyncDeleteAllScopeItem? item,
        out long generation,
        out CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // Picks the lowest-sequence item that is due and not in flight, and NextRetryAt of
            // MinValue makes an item due at once. Example: item 2 retrying in the future and item
            // 4 due gives item 4.
            var next = _state?.DeleteAllScopes?.Where(entry => !_inFlightDeleteAllScopeSequences.Contains(entry.Sequence) && entry.NextRetryAt <= DateTimeOffset.UtcNow).OrderBy(entry => entry.Sequence).FirstOrDefault();
            if (next is not null)
            {
                _inFlightDeleteAllScopeSequences.Add(next.Sequence);
                // The worker gets a clone, so later changes to the stored item do not alter the
                // request being processed.
                item = CloneDeleteAllScopeItem(next);
            }
            else
                item = null;
            // Generation and token are read in the same lock as the item, which ties the work to
            // the session it was taken from; with no session the shutdown token is used.
            generation = _generation;
            cancellationToken = _sessionCancellation?.Token ?? _shutdown.Token;
            return item is not null;
        }
    }

    private void CompleteDeleteAllScopeFlight(long sequence)
    {
        lock (_gate)
        {
            // Called from the worker's finally block for every item it took.
            _inFlightDeleteAllScopeSequences.Remove(sequence);
        }
    }
}

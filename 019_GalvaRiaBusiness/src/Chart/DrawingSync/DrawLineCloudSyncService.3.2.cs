/*
 * Keeps a security's cloud-synced drawing lines in step with the server. It hands out
 * server-issued line IDs from a local queue, coalesces concurrent refresh requests for the same
 * security into one shared flight, and runs the core refresh. The core refresh reads metadata,
 * downloads the listed client lines, merges them into local state and publishes one snapshot per
 * subscribed scope. All shared fields are touched under `_gate`. Each lock taken after an await
 * calls `EnsureGenerationLocked` again with the generation captured at the start, so work begun in
 * an earlier generation is checked again before it touches state.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;

namespace GalvaRia.Business.Chart.DrawingSync;

public sealed partial class DrawLineCloudSyncService : IDrawLineCloudSyncService, IDisposable
{
    /// <summary>
    /// Fills `_availableIds` for the given generation. The first locked check lets callers return
    /// without waiting when the queue already has IDs. It also returns quietly, rather than
    /// failing, when the generation has moved on.
    /// </summary>
    private async Task EnsureIdsAsync(long generation, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            if (generation != _generation || _availableIds.Count > 0)
            {
                return;
            }
        }
        // `_idFetchGate` lets only one caller fetch at a time. Callers that queued behind it check
        // again under the lock and return once the first fetch has filled the queue, so one empty
        // queue does not trigger several batch requests.
        await _idFetchGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (_gate)
            {
                EnsureGenerationLocked(generation);
                if (_availableIds.Count > 0)
                {
                    return;
                }
            }
            var batch = await _client.GetIdsAsync(100, cancellationToken).ConfigureAwait(false);
            // The whole batch is rejected, and nothing is enqueued, if it is empty, holds any ID
            // of zero or less, or repeats an ID. For example, [5, 5, 6] has 2 distinct IDs against
            // a count of 3, so it throws.
            if (batch.Count == 0 || batch.Any(id => id <= 0) || batch.Distinct().Count() != batch.Count)
            {
                throw new InvalidOperationException("draw-line ID service returned an empty or invalid batch");
            }
            lock (_gate)
            {
                // The generation is checked again after the network await, before the IDs go into
                // the shared queue.
                EnsureGenerationLocked(generation);
                foreach (var id in batch)
                {
                    _availableIds.Enqueue(id);
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation passes through unlogged by the filter above. Every other failure is
            // logged with its category only and then rethrown to the caller.
            LogHelper.Quote.LogWarn($"[DrawLineSync][IdBatchFailed] generation={generation}, error={GetErrorCategory(ex)}");
            throw;
        }
        finally
        {
            // Released in `finally`, so a failed or cancelled fetch does not block later fetches.
            _idFetchGate.Release();
        }
    }

    /// <summary>
    /// Entry point that is started without being awaited. It never lets an exception escape:
    /// cancellation ends it quietly and other errors are logged. `refreshAttempt` counts retries
    /// caused by local edits during a refresh. A null `requestedScopes` means every subscribed
    /// scope of the security.
    /// </summary>
    private async Task RefreshAfterSessionReadyAsync(
        string market,
        string code,
        string reason,
        int refreshAttempt = 1,
        IReadOnlySet<DrawLineCloudScope>? requestedScopes = null)
    {
        long generation;
        CancellationToken token;
        IReadOnlySet<DrawLineCloudScope>? scopeSelection;
        try
        {
            // The session wait uses the service-wide shutdown token. The refresh itself then runs
            // on the session token read under the lock, so ending the session cancels it.
            await EnsureSessionAsync(_shutdown.Token).ConfigureAwait(false);
            lock (_gate)
            {
                if (_state == null)
                {
                    return;
                }
                generation = _generation;
                token = _sessionCancellation!.Token;
            }
            var key = CreateSecurityStateKey(market, code);
            // The key includes the generation, so a flight from an older generation is never
            // joined by a newer request. For example, generation 7 gives "7|<market>|<code>".
            var refreshKey = $"{generation}|{key.Market}|{key.Code}";
            scopeSelection = requestedScopes?.ToHashSet();
            var candidate = new RefreshFlight(
                scopeSelection,
                () => RefreshSecurityCoreAsync(market, code, reason, generation, token, scopeSelection));
            // Only one flight is registered per key. A caller whose candidate loses awaits the
            // existing flight's task instead of running its own refresh.
            var flight = _refreshFlights.GetOrAdd(refreshKey, candidate);
            var joinedExistingFlight = !ReferenceEquals(candidate, flight);
            var scheduleAfterCurrentFlight = false;
            // A joiner still needs a follow-up run in two cases: a "gms" request always re-runs
            // after the current flight, tagged "gms-trailing", and so does a request whose scopes
            // the running flight's selection does not cover.
            if (joinedExistingFlight && (string.Equals(reason, "gms", StringComparison.Ordinal)
                || !RefreshSelectionCovers(flight.RequestedScopes, scopeSelection)))
            {
                lock (_gate)
                {
                    // While the flight is still registered, the request is merged into
                    // `_pendingRefreshSelections` so that whoever removes the flight runs it. If
                    // the flight is already gone, nobody will pick the request up, so this caller
                    // schedules it itself after the flight ends.
                    if (_refreshFlights.TryGetValue(refreshKey, out var currentFlight) && ReferenceEquals(currentFlight, flight))
                    {
                        MergePendingRefreshLocked(
                            refreshKey,
                            scopeSelection,
                            string.Equals(reason, "gms", StringComparison.Ordinal) ? "gms-trailing" : reason);
                    }
                    else
                    {
                        scheduleAfterCurrentFlight = true;
                    }
                }
            }

            var flightTask = flight.Task.Value;
            RefreshRequest? pendingRequest = null;
            bool stateChangedDuringRefresh;
            var removed = false;
            try
            {
                stateChangedDuringRefresh = await flightTask.ConfigureAwait(false);
            }
            finally
            {
                lock (_gate)
                {
                    // Removing by key and value succeeds only while the key still maps to this
                    // flight, so only one awaiter gets `removed` true. That awaiter alone takes
                    // the pending request, in the same lock that `MergePendingRefreshLocked` uses.
                    removed = _refreshFlights.TryRemove(new KeyValuePair<string, RefreshFlight>(refreshKey, flight));
                    if (removed && _pendingRefreshSelections.Remove(
                        refreshKey,
                        out var pending))
                    {
                        pendingRequest = pending.CreateRequest();
                    }
                }
            }

            // Only the awaiter that removed the flight retries, so joiners do not multiply
            // retries. Attempts 1 and 2 reschedule, and attempt 3 gives up. The retry passes no
            // scopes, so it covers every subscribed scope, including any a pending request asked
            // for.
            if (stateChangedDuringRefresh && removed)
            {
                if (refreshAttempt >= 3)
                {
                    LogHelper.Quote.LogWarn(
                        $"[DrawLineSync][RefreshRetryLimitReached] security={CreateShortHash(market + "|" + code)}, generation={generation}, attempt={refreshAttempt}, limit=3, reason=local-state-changed");
                    return;
                }

                LogHelper.Quote.LogInfo(
                    $"[DrawLineSync][RefreshRescheduled] security={CreateShortHash(market + "|" + code)}, generation={generation}, attempt={refreshAttempt + 1}, limit=3, reason=local-state-changed");
                // The discarded task cannot fault unobserved, because the called method catches
                // its own exceptions.
                _ = RefreshAfterSessionReadyAsync(market, code, "state-changed", refreshAttempt + 1);
                return;
            }
            if (!stateChangedDuringRefresh && pendingRequest != null)
            {
                // The pending merged request runs as a fresh chain, with the attempt counter back
                // at its default of 1.
                _ = RefreshAfterSessionReadyAsync(
                    market,
                    code,
                    pendingRequest.Reason,
                    requestedScopes: pendingRequest.RequestedScopes);
                return;
            }
            if (!stateChangedDuringRefresh && scheduleAfterCurrentFlight)
            {
                // A request that joined an already-removed flight runs its own refresh now that
                // the earlier flight has finished.
                _ = RefreshAfterSessionReadyAsync(
                    market,
                    code,
                    string.Equals(reason, "gms", StringComparison.Ordinal) ? "gms-trailing" : reason,
                    requestedScopes: scopeSelection);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation from shutdown or from the session ending is an expected way out and is
            // not logged.
            return;
        }
        catch (Exception ex)
        {
            // Only a short hash of the security and the exception type name are logged, not the
            // market, code or message.
            var securityKey = CreateShortHash(market + "|" + code);
            LogHelper.Quote.LogWarn($"[DrawLineSync][RefreshFailed] security={securityKey}, reason={reason}, error={ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Returns true as soon as a scope finds that the local state version changed while remote data
    /// was being fetched. That scope is then not applied, though scopes handled earlier in the loop
    /// have already been published. Returns false when every scope was applied. Throws on storage
    /// lag or on an invalid payload.
    /// </summary>
    private async Task<bool> RefreshSecurityCoreAsync(
        string market,
        string code,
        string reason,
        long generation,
        CancellationToken cancellationToken,
        IReadOnlySet<DrawLineCloudScope>? requestedScopes)
    {
        var refreshStartedTimestamp = Stopwatch.GetTimestamp();
        var securityKey = CreateShortHash(market + "|" + code);
        long capturedStateVersion;
        lock (_gate)
        {
            EnsureGenerationLocked(generation);
            // Baseline version that each scope compares against just before applying remote data.
            capturedStateVersion = GetLocalStateVersionLocked(market, code);
        }
        long metadataElapsedMilliseconds = 0;
        var metadataStopwatch = Stopwatch.StartNew();
        var metadata = await _client.GetMetadataAsync(market, code, cancellationToken).ConfigureAwait(false);
        metadataStopwatch.Stop();
        metadataElapsedMilliseconds += metadataStopwatch.ElapsedMilliseconds;
        var metadataRequestCount = 1;
        DrawLineCloudScope[] scopes;
        HashSet<long> remoteDeleteTombstones;
        lock (_gate)
        {
            EnsureGenerationLocked(generation);
            // Selects this security's subscribed scopes, matched case-insensitively and narrowed
            // to the requested set if there is one. Scopes covered by a pending delete-all, for
            // the same security with a matching target period, are skipped.
            scopes = _subscriptions.Keys
                .Where(scope => string.Equals(scope.Market, market, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(scope.Code, code, StringComparison.OrdinalIgnoreCase)
                    && (requestedScopes == null || requestedScopes.Contains(scope)))
                .Where(scope => !_state!.DeleteAllScopes.Any(deleteAll =>
                    IsSameSecurity(scope, deleteAll.Scope.Market, deleteAll.Scope.Code)
                    && IsDeleteAllTargetPeriod(scope.Period, deleteAll.Scope.Period)))
                .ToArray();
            var securityKeyForTombstones = CreateSecurityStateKey(market, code);
            // The tombstones are copied under the lock so the filtering later, outside the lock,
            // works on a stable set.
            remoteDeleteTombstones = _remoteDeleteTombstones.TryGetValue(securityKeyForTombstones, out var tombstones)
                ? tombstones.ToHashSet()
                : new HashSet<long>();
        }
        foreach (var scope in scopes)
        {
            var groups = FindMetadataGroups(metadata, scope);
            bool hasExpectedPersistedLine;
            lock (_gate)
            {
                EnsureGenerationLocked(generation);
                // If a synced local line, or a migration out of this scope, exists for this range,
                // the metadata should list client lines. Finding none suggests the metadata is
                // lagging rather than that the lines were deleted.
                hasExpectedPersistedLine = _state!.Lines.Values.Any(line =>
                    IsSameCloudRange(line.Scope, scope) && line.CloudLineId.HasValue)
                    || _scopeMigrations.Values.Any(migration => IsSameCloudRange(migration.SourceScope, scope));
            }
            if (hasExpectedPersistedLine && !HasNewClientLines(groups))
            {
                // `metadataRequestCount` is shared across all scopes, so a refresh makes at most 3
                // metadata requests. Starting from 1, it waits 250 ms, fetches, then waits 500 ms
                // and fetches again. Later scopes reuse whatever metadata was fetched last.
                while (metadataRequestCount < 3 && !HasNewClientLines(groups))
                {
                    await Task.Delay(
                        TimeSpan.FromMilliseconds(250L * metadataRequestCount),
                        cancellationToken).ConfigureAwait(false);
                    metadataStopwatch.Restart();
                    metadata = await _client.GetMetadataAsync(market, code, cancellationToken).ConfigureAwait(false);
                    metadataStopwatch.Stop();
                    metadataElapsedMilliseconds += metadataStopwatch.ElapsedMilliseconds;
                    metadataRequestCount++;
                    groups = FindMetadataGroups(metadata, scope);
                }
            }
            // Keeps only client-sourced lines that have no remote-delete tombstone. It
            // deduplicates by LineId, keeping the first, because one line can appear in several
            // groups.
            var metaLines = groups
                .SelectMany(group => group.Lines)
                .Where(line => line.Source == (int)DrawLineCloudSource.Client)
                .Where(line => !remoteDeleteTombstones.Contains(line.LineId))
                .GroupBy(line => line.LineId)
                .Select(group => group.First())
                .ToArray();
            var requestedIds = metaLines.Select(line => line.LineId).ToArray();
            IReadOnlyList<DrawLineCloudClient.DownloadLine> downloaded = [];
            // Up to 3 downloads, waiting 250 ms and then 500 ms between them, with no wait after
            // the last. The loop stops early once every requested ID has come back.
            for (var attempt = 1; attempt <= 3; attempt++)
            {
                downloaded = await _client.DownloadAsync(market, code, requestedIds, cancellationToken).ConfigureAwait(false);
                var observedIds = downloaded.Select(line => line.LineId).ToHashSet();
                if (requestedIds.All(observedIds.Contains))
                {
                    break;
                }
                if (attempt < 3)
                {
                    await Task.Delay(
                        TimeSpan.FromMilliseconds(250L * attempt),
                        cancellationToken).ConfigureAwait(false);
                }
            }
            var downloadedIds = downloaded.Select(line => line.LineId).ToHashSet();
            // If any listed line is still missing, the whole refresh fails. Nothing from this
            // scope is applied, and the caller logs the failure.
            if (!requestedIds.All(downloadedIds.Contains))
            {
                LogHelper.Quote.LogWarn(
                    $"[DrawLineSync][StorageLag] scope={scope.DiagnosticKey}, expected={requestedIds.Length}, received={downloadedIds.Count}");
                throw new InvalidOperationException("draw-line metadata/storage are temporarily inconsistent");
            }
            var versionByLineId = metaLines.ToDictionary(line => line.LineId, line => line.Version);
            var snapshotLines = new List<DrawLineCloudLine>(downloaded.Count);
            var remoteIds = new HashSet<long>();
            foreach (var line in downloaded)
            {
                // A downloaded line that the metadata did not list, or whose XML fails
                // normalization, aborts the refresh instead of being skipped.
                if (!versionByLineId.ContainsKey(line.LineId) || !TryNormalizeDownloadedXml(line, out var payload))
                {
                    LogHelper.Quote.LogWarn($"[DrawLineSync][RemoteLineRejected] scope={scope.DiagnosticKey}, reason=invalid-payload");
                    throw new InvalidOperationException("draw-line remote payload validation failed");
                }
                remoteIds.Add(line.LineId);
                string localId;
                lock (_gate)
                {
                    EnsureGenerationLocked(generation);
                    // A cloud line already known locally keeps its local ID. Otherwise one is made
                    // with invariant formatting, for example 42 becomes "cloud-42".
                    localId = _state!.Lines.Values.FirstOrDefault(stateLine => stateLine.CloudLineId == line.LineId)?.LocalId
                        ?? $"cloud-{line.LineId.ToString(CultureInfo.InvariantCulture)}";
                }
                snapshotLines.Add(new DrawLineCloudLine(
                    localId,
                    line.LineId,
                    string.IsNullOrWhiteSpace(line.Version) ? versionByLineId[line.LineId] : line.Version,
                    payload));
            }
            DrawLineCloudSnapshot snapshot;
            lock (_gate)
            {
                EnsureGenerationLocked(generation);
                var currentStateVersion = GetLocalStateVersionLocked(market, code);
                // A local edit to this security during the fetch makes the downloaded data
                // untrustworthy. Nothing is applied, and true tells the caller to refresh again.
                if (currentStateVersion != capturedStateVersion)
                {
                    LogHelper.Quote.LogInfo(
                        $"[DrawLineSync][RefreshDiscardedStateChanged] security={securityKey}, scope={scope.DiagnosticKey}, generation={generation}, capturedStateVersion={capturedStateVersion}, currentStateVersion={currentStateVersion}, pending={_state!.Outbox.Count}, inFlight={_inFlightSequences.Count}, reason={reason}");
                    return true;
                }
                var stale = _state!.Lines.Values
                    .Where(line => IsSameCloudRange(line.Scope, scope)
                        && line.CloudLineId.HasValue
                        && !remoteIds.Contains(line.CloudLineId.Value))
                    // Never delete an unsent local draw or a line that is
                    // still being moved to another scope.
                    .Where(line => !_state.Outbox.Any(item => string.Equals(item.LocalId, line.LocalId, StringComparison.Ordinal)))
                    .Where(line => !_scopeMigrations.Values.Any(migration =>
                        migration.CloudLineId == line.CloudLineId))
                    .Select(line => line.LocalId)
                    .ToHashSet(StringComparer.Ordinal);
                // Stale lines are dropped from state before the remote lines are written. Their
                // local IDs also go to the snapshot as deletions.
                foreach (var localId in stale)
                {
                    _state.Lines.Remove(localId);
                }
                foreach (var line in snapshotLines)
                {
                    var migration = _scopeMigrations.Values.FirstOrDefault(candidate =>
                        candidate.CloudLineId == line.CloudLineId);
                    // While a line is moving away from this scope, a copy still seen here is
                    // ignored, so it cannot overwrite the moved line's state. `StaleSourceLogged`
                    // limits the log to once per migration.
                    if (migration != null
                        && IsSameCloudRange(migration.SourceScope, scope)
                        && !IsSameCloudRange(migration.TargetScope, scope))
                    {
                        if (!migration.StaleSourceLogged)
                        {
                            migration.StaleSourceLogged = true;
                            LogHelper.Quote.LogInfo(
                                $"[DrawLineSync][ScopeMigrationStaleSnapshotIgnored] line={CreateShortHash(line.LocalId)}, stale={scope.DiagnosticKey}, target={migration.TargetScope.DiagnosticKey}, reason={reason}");
                        }
                        continue;
                    }
                    // `LastSyncedHash` records the payload content as last seen from the cloud.
                    _state.Lines[line.LocalId] = new DrawLineSyncLineState
                    {
                        LocalId = line.LocalId,
                        CloudLineId = line.CloudLineId,
                        Version = line.Version,
                        Scope = scope,
                        LastSyncedHash = CreateContentHash(line.LineXmlData)
                    };
                }
                // Migration tracking, saving state and building the snapshot all happen in one
                // lock, so the snapshot revision matches the saved state. Publishing happens
                // outside the lock.
                ObserveScopeMigrationsLocked(scope, remoteIds, reason);
                SaveStateLocked();
                snapshot = CreateSnapshotLocked(scope, snapshotLines, stale, true, reason);
            }
            Publish(snapshot);
        }
        var elapsed = (long)Stopwatch.GetElapsedTime(refreshStartedTimestamp).TotalMilliseconds;
        // Only slow refreshes are logged, with the metadata request count and time included to
        // tell server lag apart from download time.
        if (elapsed >= SlowRefreshThresholdMilliseconds)
        {
            LogHelper.Quote.LogWarn(
                $"[DrawLineSync][SlowRefresh] security={securityKey}, scopes={scopes.Length}, metadataGroups={metadata.Count}, metadataRequests={metadataRequestCount}, metadataMs={metadataElapsedMilliseconds}, elapsedMs={elapsed}, reason={reason}");
        }
        return false;
    }

    /// <summary>
    /// Must be called under `_gate`. Each call increments `_revision`, so every published snapshot
    /// gets a strictly larger revision. Affected IDs are outbox items for the same security in any
    /// period, plus migrations whose source or target is exactly this range. The migration
    /// dictionary key serves as the local ID.
    /// </summary>
    private DrawLineCloudSnapshot CreateSnapshotLocked(
        DrawLineCloudScope scope,
        IReadOnlyList<DrawLineCloudLine> lines,
        IReadOnlySet<string> deletedLocalIds,
        bool isFullSnapshot,
        string reason)
    {
        var affectedLocalIds = _state!.Outbox
            .Where(item => IsSameSecurity(item.Scope, scope))
            .Select(item => item.LocalId)
            .ToHashSet(StringComparer.Ordinal);
        foreach (var (localId, migration) in _scopeMigrations)
        {
            if (IsSameCloudRange(migration.SourceScope, scope) || IsSameCloudRange(migration.TargetScope, scope))
            {
                affectedLocalIds.Add(localId);
            }
        }
        return new DrawLineCloudSnapshot(
            scope,
            ++_revision,
            lines,
            deletedLocalIds,
            affectedLocalIds,
            isFullSnapshot,
            reason);
    }

    /// <summary>
    /// Must be called under `_gate`. A migration is removed once the line has been seen absent from
    /// its source and present in its target. For example, a source refresh without the line sets
    /// the first flag, and a later target refresh containing it sets the second, so the migration
    /// converges.
    /// </summary>
    private void ObserveScopeMigrationsLocked(
        DrawLineCloudScope scope,
        IReadOnlySet<long> remoteIds,
        string reason)
    {
        // The loop iterates over a copy because converged entries are removed from
        // `_scopeMigrations` inside it.
        foreach (var (localId, migration) in _scopeMigrations.ToArray())
        {
            // Only migrations whose source is this security are considered.
            if (!IsSameSecurity(migration.SourceScope, scope))
            {
                continue;
            }
            var observedSource = IsSameCloudRange(migration.SourceScope, scope);
            var observedTarget = IsSameCloudRange(migration.TargetScope, scope);
            var remoteContainsLine = remoteIds.Contains(migration.CloudLineId);
            if (observedSource)
            {
                // Source absence is recomputed on every source observation, so it can flip back to
                // false if the line reappears there.
                migration.SourceAbsentObserved = !remoteContainsLine;
            }
            // Target visibility, once seen, stays set.
            if (observedTarget && remoteContainsLine)
            {
                migration.TargetObserved = true;
            }
            if (migration.SourceAbsentObserved && migration.TargetObserved)
            {
                _scopeMigrations.Remove(localId);
                LogHelper.Quote.LogInfo(
                    $"[DrawLineSync][ScopeMigrationConverged] line={CreateShortHash(localId)}, from={migration.SourceScope.DiagnosticKey}, to={migration.TargetScope.DiagnosticKey}, reason={reason}");
            }
            else if ((observedSource || observedTarget) && !migration.AwaitingConvergenceLogged)
            {
                migration.AwaitingConvergenceLogged = true;
                LogHelper.Quote.LogInfo(
                    $"[DrawLineSync][ScopeMigrationAwaitingMetadata] line={CreateShortHash(localId)}, sourceAbsent={migration.SourceAbsentObserved}, targetVisible={migration.TargetObserved}, from={migration.SourceScope.DiagnosticKey}, to={migration.TargetScope.DiagnosticKey}, reason={reason}");
            }
        }
    }

    /// <summary>
    /// Compares market and code case-insensitively and ignores the period, so every period of a
    /// security counts as the same.
    /// </summary>
    private static bool IsSameSecurity(DrawLineCloudScope left, DrawLineCloudScope right)
    {
        return string.Equals(left.Market, right.Market, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.Code, right.Code, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Same case-insensitive comparison as the overload above, for a scope against a separate
    /// market and code.
    /// </summary>
    private static bool IsSameSecurity(DrawLineCloudScope scope, string market, string code)
    {
        return string.Equals(scope.Market, market, StringComparison.OrdinalIgnoreCase)
            && string.Equals(scope.Code, code, StringComparison.OrdinalIgnoreCase);
    }
}

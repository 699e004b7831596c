/*
 * Keeps the locally stored cloud draw lines for one security in step with the server, and hands
 * out server-issued line IDs from a local pool. IDs are fetched in batches of 100, and only one
 * fetch runs at a time. Refresh requests are coalesced per generation and security into a shared
 * flight, and requests that need a later run are queued as trailing refreshes. The core refresh
 * reads metadata and downloads payloads without holding `_gate`. It then applies the results to
 * `_state` under `_gate`, but only if the local state version for the security is unchanged, and
 * publishes one snapshot per scope. Every re-entry into `_gate` rechecks the captured generation
 * through `EnsureGenerationLocked`, so work started under an older session generation is not
 * applied.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;

namespace GalvaRia.Business.Chart.DrawingSync;

public sealed partial class DrawLineCloudSyncService : IDrawLineCloudSyncService, IDrawLineLocalDeletionSource, IDisposable
{
    /// <summary>
    /// Refills the pool if it is empty, then dequeues under `_gate`; the generation is rechecked
    /// first because `EnsureIdsAsync` returns early without fetching when the generation has moved
    /// on.
    /// </summary>
    private async Task<long> TakeIdAsync(long generation, CancellationToken cancellationToken)
    {
        await EnsureIdsAsync(generation, cancellationToken).ConfigureAwait(false);
        lock (_gate)
        {
            EnsureGenerationLocked(generation);
            return _availableIds.Count == 0
                ? throw new InvalidOperationException("draw-line ID pool is empty after refill")
                : _availableIds.Dequeue();
        }
    }

    /// <summary>
    /// Double-checked refill: a quick check under `_gate`, then `_idFetchGate` serialises fetches,
    /// then a second check because a caller that held the semaphore first may already have filled
    /// the pool.
    /// </summary>
    private async Task EnsureIdsAsync(long generation, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // Returns without fetching for a stale generation or a non-empty pool; the caller's
            // own generation check handles the stale case.
            if (generation != _generation || _availableIds.Count > 0)
            {
                return;
            }
        }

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

            // The network call runs outside `_gate`, so other users of the lock are not blocked
            // while the batch is fetched.
            var ids = await _client.GetIdsAsync(100, cancellationToken).ConfigureAwait(false);
            // The whole batch is rejected if it is empty, contains any ID of zero or less, or
            // repeats an ID; nothing from a bad batch reaches the pool.
            if (ids.Count == 0 ||
                ids.Any(static id => id <= 0) ||
                ids.Distinct().Count() != ids.Count)
            {
                throw new InvalidOperationException("draw-line ID service returned an empty or invalid batch");
            }

            lock (_gate)
            {
                // Rechecked after the await so that IDs fetched for a session that ended meanwhile
                // are not enqueued into the new generation's pool.
                EnsureGenerationLocked(generation);
                foreach (var id in ids)
                {
                    _availableIds.Enqueue(id);
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded from the filter, so it propagates without a warning; other
            // failures are logged by category and rethrown.
            LogHelper.Quote.LogWarn($"[DrawLineSync][IdBatchFailed] generation={generation}, error={GetErrorCategory(ex)}");
            throw;
        }
        finally
        {
            // Released in `finally`, so a failed or cancelled fetch never leaves later callers
            // blocked on the semaphore.
            _idFetchGate.Release();
        }
    }

    /// <summary>
    /// Runs one refresh for a security once the session is ready, joining any refresh already in
    /// flight. It then decides on a single follow-up: a retry after local changes, a queued
    /// trailing request, or its own deferred request. `refreshAttempt` counts consecutive retries
    /// caused by local-state changes.
    /// </summary>
    private async Task RefreshAfterSessionReadyAsync(
        String market,
        String code,
        string reason,
        int refreshAttempt = 1,
        IReadOnlySet<DrawLineCloudScope>? requestedScopes = null)
    {
        try
        {
            await EnsureSessionAsync(_shutdown.Token).ConfigureAwait(false);
            long generation;
            CancellationToken token;
            lock (_gate)
            {
                // No loaded state means nothing can be refreshed, so the call ends quietly.
                if (_state == null)
                {
                    return;
                }

                generation = _generation;
                // The generation and session token are captured together under the lock so that
                // the refresh and its checks refer to the same session.
                token = _sessionCancellation!.Token;
            }

            var security = CreateSecurityStateKey(market, code);
            // The generation is part of the key, so a refresh from an earlier session never merges
            // with one from the current session.
            var refreshKey = $"{generation}|{security.Market}|{security.Code}";
            // The requested scopes are copied so that later changes by the caller cannot alter the
            // selection the flight was created with.
            IReadOnlySet<DrawLineCloudScope>? scopeSelection = requestedScopes?.ToHashSet();
            var candidate = new RefreshFlight(scopeSelection, () =>
                RefreshSecurityCoreAsync(market, code, reason, generation, token, scopeSelection));

            RefreshFlight flight = _refreshFlights.GetOrAdd(refreshKey, candidate);
            // When this caller's candidate did not win the add, it joins the existing flight and
            // awaits that flight's task instead of starting its own work.
            bool createdFlight = ReferenceEquals(candidate, flight);
            bool scheduleAfterCurrentFlight = false;
            // A joining caller needs a later run when its reason is "gms", which always asks for a
            // trailing refresh, or when the running flight's scopes do not cover the scopes it
            // asked for.
            if (!createdFlight &&
                (string.Equals(reason, "gms", StringComparison.Ordinal) ||
                !RefreshSelectionCovers(flight.RequestedScopes, scopeSelection)))
            {
                lock (_gate)
                {
                    // If the same flight is still registered, the request is merged into the
                    // pending selection for that key. If the flight has already been removed or
                    // replaced, this caller schedules its own run once its await completes.
                    if (_refreshFlights.TryGetValue(refreshKey, out RefreshFlight? currentFlight) &&
                        ReferenceEquals(currentFlight, flight))
                    {
                        MergePendingRefreshLocked(
                            refreshKey,
                            scopeSelection,
                            string.Equals(reason, "gms", StringComparison.Ordinal)
                                ? "gms-trailing"
                                : reason);
                    }
                    else
                    {
                        scheduleAfterCurrentFlight = true;
                    }
                }
            }

            bool changedLocalState = false;
            bool removedFlight = false;
            RefreshRequest? pendingRequest = null;
            try
            {
                changedLocalState = await flight.Task.Value.ConfigureAwait(false);
            }
            finally
            {
                lock (_gate)
                {
                    // `TryRemove` with a key/value pair removes the entry only if it still maps to
                    // this exact flight. For example, when three callers await one flight, only
                    // the first to get here removes it and takes the queued selection; the other
                    // two see `false`.
                    removedFlight = _refreshFlights.TryRemove(
                        new KeyValuePair<string, RefreshFlight>(refreshKey, flight));
                    if (removedFlight && _pendingRefreshSelections.Remove(
                            refreshKey,
                            out PendingRefreshSelection? queuedSelection))
                    {
                        pendingRequest = queuedSelection.CreateRequest();
                    }
                }
            }

            // `true` from the core means the results were discarded because local state changed.
            // Only the caller that removed the flight retries: attempt 1 schedules 2, attempt 2
            // schedules 3, and attempt 3 logs the limit and stops.
            if (changedLocalState && removedFlight)
            {
                if (refreshAttempt >= 3)
                {
                    LogHelper.Quote.LogWarn($"[DrawLineSync][RefreshRetryLimitReached] security={CreateShortHash(market + "|" + code)}, generation={generation}, attempt={refreshAttempt}, limit={3}, reason=local-state-changed");
                    return;
                }

                LogHelper.Quote.LogInfo($"[DrawLineSync][RefreshRescheduled] security={CreateShortHash(market + "|" + code)}, generation={generation}, attempt={refreshAttempt + 1}, limit={3}, reason=local-state-changed");
                // The retry passes no scopes, so it covers every subscribed scope of the security.
                // It is not awaited, and each such call catches and logs its own failures.
                _ = RefreshAfterSessionReadyAsync(market, code, "state-changed", refreshAttempt + 1);
            }
            else if (!changedLocalState && pendingRequest != null)
            {
                _ = RefreshAfterSessionReadyAsync(
                    market,
                    code,
                    pendingRequest.Reason,
                    requestedScopes: pendingRequest.RequestedScopes);
            }
            else if (!changedLocalState && scheduleAfterCurrentFlight)
            {
                _ = RefreshAfterSessionReadyAsync(
                    market,
                    code,
                    string.Equals(reason, "gms", StringComparison.Ordinal)
                        ? "gms-trailing"
                        : reason,
                    requestedScopes: scopeSelection);
            }
        }
        catch (OperationCanceledException)
        {
            // The shutdown or session token supplied cancellation.
        }
        catch (Exception ex)
        {
            // Only a short hash of the security is logged, never the raw market and code.
            var securityKey = CreateShortHash(market + "|" + code);
            LogHelper.Quote.LogWarn($"[DrawLineSync][RefreshFailed] security={securityKey}, reason={reason}, error={ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Refreshes each subscribed scope of one security in turn and publishes each scope as soon as
    /// it is applied. Returns `true` when it stops because the local state version changed after
    /// capture, and `false` when every selected scope was applied.
    /// </summary>
    private async Task<bool> RefreshSecurityCoreAsync(
        String market,
        String code,
        String reason,
        long generation,
        CancellationToken cancellationToken,
        IReadOnlySet<DrawLineCloudScope>? requestedScopes)
    {
        long refreshStartedTimestamp = Stopwatch.GetTimestamp();
        var securityKey = CreateShortHash(market + "|" + code);
        long capturedStateVersion;
        lock (_gate)
        {
            EnsureGenerationLocked(generation);
            // This version is compared again just before applying, so local edits made during the
            // network calls cause the remote data to be discarded.
            capturedStateVersion = GetLocalStateVersionLocked(market, code);
        }

        long metadataElapsedMilliseconds = 0;
        var metadataStopwatch = Stopwatch.StartNew();
        var metadata = await _client.GetMetadataAsync(market, code, cancellationToken).ConfigureAwait(false);
        metadataStopwatch.Stop();
        metadataElapsedMilliseconds += metadataStopwatch.ElapsedMilliseconds;
        // The metadata request count is shared by all scopes of this call. Once an earlier scope
        // has used the retries, later scopes get none.
        int metadataRequestCount = 1;
        DrawLineCloudScope[] scopes;
        HashSet<long> remoteDeleteTombstones;
        lock (_gate)
        {
            EnsureGenerationLocked(generation);
            // Selects the subscribed scopes of this security, matched case-insensitively, limited
            // to the requested scopes when there are any. Scopes covered by a pending delete-all
            // are skipped.
            scopes = _subscriptions.Keys
                .Where(scope => string.Equals(scope.Market, market, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(scope.Code, code, StringComparison.OrdinalIgnoreCase) &&
                    (requestedScopes == null || requestedScopes.Contains(scope)))
                .Where(scope => !_state!.DeleteAllScopes.Any(deleteAll =>
                    IsSameSecurity(scope, deleteAll.Scope.Market, deleteAll.Scope.Code) &&
                    IsDeleteAllTargetPeriod(scope.Period, deleteAll.Scope.Period)))
                .ToArray();
            SecurityStateKey security = CreateSecurityStateKey(market, code);
            // The tombstones are copied so that they can be read outside the lock.
            remoteDeleteTombstones = _remoteDeleteTombstones.TryGetValue(security, out HashSet<long>? tombstones)
                ? tombstones.ToHashSet()
                : [];
        }

        foreach (DrawLineCloudScope scope in scopes)
        {
            var groups = FindMetadataGroups(metadata, scope);
            bool hadKnownOrMigratingLines;
            lock (_gate)
            {
                EnsureGenerationLocked(generation);
                hadKnownOrMigratingLines = _state!.Lines.Values.Any(line =>
                    IsSameCloudRange(line.Scope, scope) && line.CloudLineId.HasValue) ||
                    _scopeMigrations.Values.Any(migration => IsSameCloudRange(migration.SourceScope, scope));
            }

            // When the scope already had synced lines or lines being migrated but the metadata
            // shows no new client lines, the metadata is read again. There are at most 3 requests
            // in total, with waits of 250 ms and then 500 ms between them.
            if (hadKnownOrMigratingLines && !HasNewClientLines(groups))
            {
                while (metadataRequestCount < 3 && !HasNewClientLines(groups))
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(250L * metadataRequestCount), cancellationToken).ConfigureAwait(false);
                    metadataStopwatch.Restart();
                    // A fresher metadata result replaces the shared variable, so later scopes also
                    // use it.
                    metadata = await _client.GetMetadataAsync(market, code, cancellationToken).ConfigureAwait(false);
                    metadataStopwatch.Stop();
                    metadataElapsedMilliseconds += metadataStopwatch.ElapsedMilliseconds;
                    metadataRequestCount++;
                    groups = FindMetadataGroups(metadata, scope);
                }
            }

            // Keeps lines from source 1 only, drops tombstoned IDs, and keeps the first entry for
            // each line ID.
            DrawLineCloudClient.MetadataLine[] metaLines = groups
                .SelectMany(static group => group.Lines)
                .Where(static line => line.Source == 1)
                .Where(line => !remoteDeleteTombstones.Contains(line.LineId))
                .GroupBy(static line => line.LineId)
                .Select(static group => group.First())
                .ToArray();
            long[] requestedIds = metaLines.Select(static line => line.LineId).ToArray();
            IReadOnlyList<DrawLineCloudClient.DownloadLine> downloaded = [];
            // Downloads up to 3 times, waiting 250 ms and then 500 ms, until every requested ID
            // comes back. With no requested IDs the check passes on the first attempt.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                downloaded = await _client.DownloadAsync(market, code, requestedIds, cancellationToken).ConfigureAwait(false);
                HashSet<long> returnedInAttempt = downloaded.Select(static line => line.LineId).ToHashSet();
                if (requestedIds.All(returnedInAttempt.Contains))
                {
                    break;
                }

                if (attempt < 3)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(250L * attempt), cancellationToken).ConfigureAwait(false);
                }
            }

            HashSet<long> returned = downloaded.Select(static line => line.LineId).ToHashSet();
            // If any ID is still missing, the whole refresh fails. The exception is logged by the
            // caller, and scopes published earlier in this call stay applied.
            if (!requestedIds.All(returned.Contains))
            {
                LogHelper.Quote.LogWarn($"[DrawLineSync][StorageLag] scope={scope.DiagnosticKey}, expected={requestedIds.Length}, received={returned.Count}");
                throw new InvalidOperationException("draw-line metadata/storage are temporarily inconsistent");
            }

            Dictionary<long, string> versions = metaLines.ToDictionary(static line => line.LineId, static line => line.Version);
            var lines = new List<DrawLineCloudLine>(downloaded.Count);
            var remoteIds = new HashSet<long>();
            foreach (var line in downloaded)
            {
                // A downloaded line that does not appear in the metadata, or whose XML does not
                // normalise, rejects the whole scope.
                if (!versions.ContainsKey(line.LineId) || !TryNormalizeDownloadedXml(line, out var normalizedXml))
                {
                    LogHelper.Quote.LogWarn($"[DrawLineSync][RemoteLineRejected] scope={scope.DiagnosticKey}, reason=invalid-payload");
                    throw new InvalidOperationException("draw-line remote payload validation failed");
                }

                remoteIds.Add(line.LineId);
                string localId;
                lock (_gate)
                {
                    EnsureGenerationLocked(generation);
                    // A cloud ID that is already bound keeps its local ID. An unknown one gets
                    // "cloud-" plus the ID in invariant digits, for example "cloud-42".
                    localId = _state!.Lines.Values.FirstOrDefault(stateLine => stateLine.CloudLineId == line.LineId)?.LocalId
                        ?? "cloud-" + line.LineId.ToString(CultureInfo.InvariantCulture);
                }
                lines.Add(new DrawLineCloudLine(
                    localId,
                    line.LineId,
                    string.IsNullOrWhiteSpace(line.Version) ? versions[line.LineId] : line.Version,
                    normalizedXml));
            }

            DrawLineCloudSnapshot snapshot;
            lock (_gate)
            {
                EnsureGenerationLocked(generation);
                long stateVersionBeforeApply = GetLocalStateVersionLocked(market, code);
                // A changed version ends the whole refresh, not just this scope; the caller sees
                // `true` and may retry.
                if (stateVersionBeforeApply != capturedStateVersion)
                {
                    LogHelper.Quote.LogInfo($"[DrawLineSync][RefreshDiscardedStateChanged] security={securityKey}, scope={scope.DiagnosticKey}, generation={generation}, capturedStateVersion={capturedStateVersion}, currentStateVersion={stateVersionBeforeApply}, pending={_state!.Outbox.Count}, inFlight={_inFlightSequences.Count}, reason={reason}");
                    return true;
                }

                // A local line counts as deleted remotely only when it is in this range, has a
                // cloud ID the server no longer returned, has no pending outbox item, and is not
                // being migrated.
                var removedStateIds = _state!.Lines.Values
                    .Where(line => IsSameCloudRange(line.Scope, scope) &&
                        line.CloudLineId.HasValue &&
                        !remoteIds.Contains(line.CloudLineId.Value))
                    .Where(line => !_state.Outbox.Any(item => string.Equals(item.LocalId, line.LocalId, StringComparison.Ordinal)))
                    .Where(line => !_scopeMigrations.Values.Any(migration => migration.CloudLineId == line.CloudLineId!.Value))
                    .Select(static line => line.LocalId)
                    .ToHashSet(StringComparer.Ordinal);
                foreach (string removedLocalId in removedStateIds)
                {
                    _state.Lines.Remove(removedLocalId);
                }

                foreach (var line in lines)
                {
                    ScopeMigrationState? launchLine = _scopeMigrations.Values
                        .FirstOrDefault(candidate => candidate.CloudLineId == line.CloudLineId);
                    // A line migrating out of this scope is not written back here, even if the
                    // server still returns it.
                    if (launchLine != null &&
                        IsSameCloudRange(launchLine.SourceScope, scope) &&
                        !IsSameCloudRange(launchLine.TargetScope, scope))
                    {
                        // A source refresh may return a stale payload while the line is still
                        // migrating. Never resurrect it in the source scope.
                        if (!launchLine.StaleSourceLogged)
                        {
                            launchLine.StaleSourceLogged = true;
                            LogHelper.Quote.LogInfo($"[DrawLineSync][ScopeMigrationStaleSnapshotIgnored] line={CreateShortHash(line.LocalId)}, stale={scope.DiagnosticKey}, target={launchLine.TargetScope.DiagnosticKey}, reason={reason}");
                        }

                        continue;
                    }

                    // Each line is stored with the hash of the downloaded XML as its last synced
                    // hash.
                    _state.Lines[line.LocalId] = new DrawLineSyncLineState
                    {
                        LocalId = line.LocalId,
                        CloudLineId = line.CloudLineId,
                        Version = line.Version,
                        Scope = scope,
                        LastSyncedHash = CreateContentHash(line.LineXmlData),
                    };
                }

                // Migrations are observed before the snapshot is built, so a migration that
                // converges here no longer marks its line as pending.
                ObserveScopeMigrationsLocked(scope, remoteIds, reason);
                SaveStateLocked();
                snapshot = CreateSnapshotLocked(scope, lines, removedStateIds, true, reason);
            }

            // Publishing happens outside `_gate`.
            Publish(snapshot);
        }

        long elapsedMilliseconds = (long)Stopwatch.GetElapsedTime(refreshStartedTimestamp).TotalMilliseconds;
        // Only refreshes at or above the threshold are logged; the log line carries the scope
        // count and the metadata timings.
        if (elapsedMilliseconds >= SlowRefreshThresholdMilliseconds)
        {
            LogHelper.Quote.LogWarn($"[DrawLineSync][SlowRefresh] security={securityKey}, scopes={scopes.Length}, metadataGroups={metadata.Count}, metadataRequests={metadataRequestCount}, metadataMs={metadataElapsedMilliseconds}, elapsedMs={elapsedMilliseconds}, reason={reason}");
        }

        return false;
    }

    /// <summary>
    /// Builds a snapshot for one scope. Its pending set holds the local IDs with an outbox item for
    /// the same security in any period, plus the local IDs of migrations whose source or target is
    /// this scope's range.
    /// </summary>
    private DrawLineCloudSnapshot CreateSnapshotLocked(
        DrawLineCloudScope scope,
        IReadOnlyList<DrawLineCloudLine> lines,
        IReadOnlySet<string> deletedLocalIds,
        bool isFullSnapshot,
        string reason)
    {
        HashSet<string> pendingLocalIds = _state!.Outbox
            .Where(item => IsSameSecurity(item.Scope, scope))
            .Select(static item => item.LocalId)
            .ToHashSet(StringComparer.Ordinal);
        foreach (KeyValuePair<string, ScopeMigrationState> migration in _scopeMigrations)
        {
            (string localId, ScopeMigrationState state) = (migration.Key, migration.Value);
            if (IsSameCloudRange(state.SourceScope, scope) || IsSameCloudRange(state.TargetScope, scope))
            {
                pendingLocalIds.Add(localId);
            }
        }

        // `_revision` is incremented under `_gate`, so each snapshot gets a higher revision than
        // the one before it.
        return new DrawLineCloudSnapshot(
            scope,
            ++_revision,
            lines,
            deletedLocalIds,
            pendingLocalIds,
            isFullSnapshot,
            reason);
    }

    /// <summary>
    /// Updates migrations of this security from the IDs the server returned for one scope, and
    /// removes each migration once it has converged.
    /// </summary>
    private void ObserveScopeMigrationsLocked(DrawLineCloudScope scope, IReadOnlySet<long> remoteIds, string reason)
    {
        // The dictionary is iterated over a copy because converged entries are removed inside the
        // loop.
        foreach (KeyValuePair<string, ScopeMigrationState> pair in _scopeMigrations.ToArray())
        {
            (string localId, ScopeMigrationState state) = (pair.Key, pair.Value);
            if (!IsSameSecurity(state.SourceScope, scope))
            {
                continue;
            }

            bool observedSource = IsSameCloudRange(state.SourceScope, scope);
            bool observedTarget = IsSameCloudRange(state.TargetScope, scope);
            bool containsCloudLine = remoteIds.Contains(state.CloudLineId);
            if (observedSource)
            {
                // The source-absent flag is overwritten on every source observation, so a later
                // refresh that still sees the line in the source clears it again; the target flag,
                // once set, stays set.
                state.SourceAbsentObserved = !containsCloudLine;
            }

            if (observedTarget && containsCloudLine)
            {
                state.TargetObserved = true;
            }

            // A migration converges only after the line has been seen missing from the source and
            // present in the target, in either order and possibly across separate refreshes.
            if (state.SourceAbsentObserved && state.TargetObserved)
            {
                _scopeMigrations.Remove(localId);
                LogHelper.Quote.LogInfo($"[DrawLineSync][ScopeMigrationConverged] line={CreateShortHash(localId)}, from={state.SourceScope.DiagnosticKey}, to={state.TargetScope.DiagnosticKey}, reason={reason}");
            }
            else if ((observedSource || observedTarget) && !state.AwaitingConvergenceLogged)
            {
                state.AwaitingConvergenceLogged = true;
                LogHelper.Quote.LogInfo($"[DrawLineSync][ScopeMigrationAwaitingMetadata] line={CreateShortHash(localId)}, sourceAbsent={state.SourceAbsentObserved}, targetVisible={state.TargetObserved}, from={state.SourceScope.DiagnosticKey}, to={state.TargetScope.DiagnosticKey}, reason={reason}");
            }
        }
    }

    /// <summary>
    /// Compares only market and code, ignoring case; the period is not considered.
    /// </summary>
    private static bool IsSameSecurity(DrawLineCloudScope left, DrawLineCloudScope right) =>
        string.Equals(left.Market, right.Market, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(left.Code, right.Code, StringComparison.OrdinalIgnoreCase);

    private static bool IsSameSecurity(DrawLineCloudScope scope, String market, String code) =>
        string.Equals(scope.Market, market, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(scope.Code, code, StringComparison.OrdinalIgnoreCase);
}

/*
 * Carries out a queued delete-all request for one security and period against the cloud store,
 * then brings local sync state into line with it. TryGetNextDeleteAllScopeItem picks a due item
 * under _gate and marks it in flight. ProcessDeleteAllScopeAsync first drops older pending
 * mutations that the request supersedes. It then reads remote metadata and line bodies with short
 * retries, deletes only remote lines whose XML is unlocked, and commits the matching local
 * removals, tombstones and subscriber snapshots. A failure bumps the attempt count and schedules a
 * jittered retry. Each step that touches _state re-enters _gate and rechecks the captured
 * generation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.Business.Chart.DrawingSync;

public sealed partial class DrawLineCloudSyncService : IDrawLineCloudSyncService, IDrawLineLocalDeletionSource, IDisposable {
    /// <summary>
    /// Chooses the due item with the smallest Sequence, meaning NextRetryAt is at or before now and
    /// it is not already in flight. Its sequence is added to the in-flight set so a concurrent call
    /// skips it, and it stays there until CompleteDeleteAllScopeFlight removes it. The caller gets
    /// the copy from CloneDeleteAllScopeItem, and later steps look the stored item up again by
    /// Sequence. Generation and token are read in the same lock so they describe the same session.
    /// </summary>
    private bool TryGetNextDeleteAllScopeItem(out DrawLineSyncDeleteAllScopeItem? item, out long generation, out CancellationToken cancellationToken) {
        lock (_gate) {
            item = _state?.DeleteAllScopes?
                .Where(entry => !_inFlightDeleteAllScopeSequences.Contains(entry.Sequence) && entry.NextRetryAt <= DateTimeOffset.UtcNow)
                .OrderBy(entry => entry.Sequence)
                .FirstOrDefault();
            if (item != null) {
                _inFlightDeleteAllScopeSequences.Add(item.Sequence);
                item = CloneDeleteAllScopeItem(item);
            }
            generation = _generation;
            // Without a session cancellation source the shutdown token is used, so work still
            // stops on shutdown.
            cancellationToken = _sessionCancellation?.Token ?? _shutdown.Token;
            return item != null;
        }
    }

    /// <summary>
    /// Releases the in-flight mark; if the item is still in DeleteAllScopes, for example after a
    /// failure, it can be picked again once NextRetryAt passes.
    /// </summary>
    private void CompleteDeleteAllScopeFlight(long sequence) {
        lock (_gate) {
            _inFlightDeleteAllScopeSequences.Remove(sequence);
        }
    }

    /// <summary>
    /// Runs in three phases: locked preparation, unlocked network calls, and a locked commit that
    /// applies results only if the generation still matches and the stored item still exists.
    /// </summary>
    private async Task ProcessDeleteAllScopeAsync(DrawLineSyncDeleteAllScopeItem item, long generation, CancellationToken cancellationToken) {
        string deviceId;
        lock (_gate) {
            EnsureGenerationLocked(generation);
            deviceId = _deviceId;
            // Older pending uploads and deletes in this scope are cancelled and persisted before
            // any network call, so they are not sent after the delete-all.
            CancelSupersededUnlockedMutationsLocked(item);
            SaveStateLocked();
        }

        IReadOnlyList<DrawLineCloudClient.MetadataGroup> metadata = await LoadDeleteAllMetadataAsync(item.Scope, generation, cancellationToken).ConfigureAwait(false);
        // Candidates are remote lines with Source 1 and a positive LineId in a target period, each
        // tied to its own group's period and page. A cloud id seen twice keeps its first
        // occurrence: id 42 listed on pages 1 and 2 becomes one candidate for page 1.
        var candidates = metadata
            .Where(group => IsDeleteAllTargetPeriod(group.Period, item.Scope.Period))
            .SelectMany(group => group.Lines
                .Where(line => line.Source == 1 && line.LineId > 0)
                .Select(line => new DeleteAllRemoteCandidate(new DrawLineCloudScope(item.Scope.Market, item.Scope.Code, group.Period, group.Page), line.LineId)))
            .GroupBy(candidate => candidate.CloudLineId)
            .Select(group => group.First())
            .ToArray();
        HashSet<long> unlockedIds = await LoadUnlockedDeleteAllIdsAsync(item.Scope, candidates, cancellationToken).ConfigureAwait(false);
        lock (_gate) {
            EnsureGenerationLocked(generation);
            // A pending local write that marks a line locked removes its cloud id from the set. A
            // line locked locally but not yet uploaded is therefore spared even when its remote
            // copy reads unlocked.
            foreach (DrawLineSyncOutboxItem outbox in _state!.Outbox.Where(entry =>
                entry.CloudLineId is long cloudLineId &&
                IsSameSecurity(entry.Scope, item.Scope.Market, item.Scope.Code) &&
                IsDeleteAllTargetPeriod(entry.Scope.Period, item.Scope.Period) &&
                entry.Kind != DrawLineCloudMutationKind.Delete &&
                TryReadLineLocked(entry.LineXmlData, out bool isLocked) &&
                isLocked)) {
                unlockedIds.Remove(outbox.CloudLineId!.Value);
            }
        }
        DeleteAllRemoteCandidate[] unlockedCandidates = candidates.Where(candidate => unlockedIds.Contains(candidate.CloudLineId)).ToArray();
        // Issues one delete call per exact scope (period and page) with that scope's ids. A false
        // result is turned into an exception, which leaves the scope item queued.
        foreach (IGrouping<DrawLineCloudScope, DeleteAllRemoteCandidate> byScope in unlockedCandidates.GroupBy(candidate => candidate.Scope)) {
            if (!await _client.DeleteAsync(
                item.Scope.Market,
                item.Scope.Code,
                deviceId,
                byScope.Key,
                byScope.Select(candidate => candidate.CloudLineId).ToArray(),
                cancellationToken).ConfigureAwait(false)) {
                throw new InvalidOperationException("draw-line delete-all returned false");
            }
        }

        DrawLineCloudSnapshot[] snapshots;
        lock (_gate) {
            EnsureGenerationLocked(generation);
            DrawLineSyncDeleteAllScopeItem? current = _state!.DeleteAllScopes.FirstOrDefault(entry => entry.Sequence == item.Sequence);
            // The item was removed while the network calls ran, so nothing is committed and no
            // snapshot or signal is sent.
            if (current == null) {
                return;
            }

            HashSet<long> remotelyDeletedCloudIds = unlockedCandidates.Select(candidate => candidate.CloudLineId).ToHashSet();
            HashSet<long> currentRemoteTargetIds = candidates.Select(candidate => candidate.CloudLineId).ToHashSet();
            // Orphans are local cloud-backed lines in the target scope whose cloud id no longer
            // appears among remote candidates and that have no outbox entry by local id or cloud
            // id. They are dropped as if deleted remotely.
            DrawLineSyncLineState[] orphanedCloudBacked = _state.Lines.Values
                .Where(line =>
                    line.CloudLineId is long cloudLineId &&
                    IsSameSecurity(line.Scope, item.Scope.Market, item.Scope.Code) &&
                    IsDeleteAllTargetPeriod(line.Scope.Period, item.Scope.Period) &&
                    !currentRemoteTargetIds.Contains(cloudLineId) &&
                    !_state.Outbox.Any(entry => string.Equals(entry.LocalId, line.LocalId, StringComparison.Ordinal) || entry.CloudLineId == line.CloudLineId))
                .ToArray();
            HashSet<long> deletedCloudIds = remotelyDeletedCloudIds
                .Concat(orphanedCloudBacked.Select(line => line.CloudLineId!.Value))
                .ToHashSet();
            // When several local lines share a cloud id, the first one's LocalId is used.
            Dictionary<long, string> knownLocalIds = _state.Lines.Values
                .Where(line => line.CloudLineId.HasValue && deletedCloudIds.Contains(line.CloudLineId.Value))
                .GroupBy(line => line.CloudLineId!.Value)
                .ToDictionary(group => group.Key, group => group.First().LocalId);
            // A deleted cloud id with no local line maps to the protocol's cloud-backed local id,
            // so subscribers can still remove a line they hold under that id.
            HashSet<string> deletedLocalIds = deletedCloudIds
                .Select(cloudId => knownLocalIds.GetValueOrDefault(cloudId, DrawLineCloudProtocol.CreateCloudBackedLocalId(cloudId)))
                .ToHashSet(StringComparer.Ordinal);
            foreach (string localId in deletedLocalIds) {
                _state.Lines.Remove(localId);
                _scopeMigrations.Remove(localId);
            }
            // Only outbox entries for remotely deleted ids are cleared; orphans had no outbox
            // entry by construction.
            _state.Outbox.RemoveAll(entry => entry.CloudLineId is long cloudLineId && remotelyDeletedCloudIds.Contains(cloudLineId));
            _state.DeleteAllScopes.Remove(current);
            // Deleted cloud ids are merged into the per-security tombstone set, which is created
            // on first use.
            if (deletedCloudIds.Count > 0) {
                SecurityStateKey key = CreateSecurityStateKey(item.Scope.Market, item.Scope.Code);
                if (!_remoteDeleteTombstones.TryGetValue(key, out HashSet<long>? values)) {
                    values = [];
                    _remoteDeleteTombstones[key] = values;
                }
                values.UnionWith(deletedCloudIds);
            }
            AdvanceLocalStateVersionLocked(item.Scope.Market, item.Scope.Code);
            SaveStateLocked();
            // Remotely deleted and orphaned lines together form the acknowledged set that decides
            // which subscriptions receive a snapshot.
            DeleteAllRemoteCandidate[] acknowledgedCandidates = unlockedCandidates.Concat(orphanedCloudBacked.Select(line =>
                new DeleteAllRemoteCandidate(line.Scope, line.CloudLineId!.Value))).ToArray();
            snapshots = CreateDeleteAllSnapshotsLocked(item.Scope, acknowledgedCandidates, deletedLocalIds);
        }

        // Snapshots are published outside the lock, and the signal wakes the worker to look for
        // more queued work.
        foreach (DrawLineCloudSnapshot snapshot in snapshots) {
            Publish(snapshot);
        }
        _signals.Writer.TryWrite(true);
    }

    /// <summary>
    /// Fetches metadata up to three times, returning early once any deletable line exists in a
    /// target period. The waits are 250 ms and then 500 ms. The third result is returned even if
    /// empty, and the generation is checked after each fetch.
    /// </summary>
    private async Task<IReadOnlyList<DrawLineCloudClient.MetadataGroup>> LoadDeleteAllMetadataAsync(DrawLineCloudDeleteAllScope scope, long generation, CancellationToken cancellationToken) {
        IReadOnlyList<DrawLineCloudClient.MetadataGroup> metadata = [];
        for (int attempt = 1; attempt <= 3; attempt++) {
            metadata = await _client.GetMetadataAsync(scope.Market, scope.Code, cancellationToken).ConfigureAwait(false);
            lock (_gate) {
                EnsureGenerationLocked(generation);
            }
            bool hasCandidate = metadata
                .Where(group => IsDeleteAllTargetPeriod(group.Period, scope.Period))
                .SelectMany(group => group.Lines)
                .Any(line => line.Source == 1 && line.LineId > 0);
            if (hasCandidate || attempt == 3) {
                return metadata;
            }
            await Task.Delay(TimeSpan.FromMilliseconds(250 * attempt), cancellationToken).ConfigureAwait(false);
        }
        return metadata;
    }

    /// <summary>
    /// An empty candidate list returns an empty set without a network call. Otherwise the bodies
    /// are downloaded up to three times until every requested id is returned, and an exception is
    /// thrown if any is still missing. Lines with unreadable XML are logged and skipped, so they
    /// are never deleted.
    /// </summary>
    private async Task<HashSet<long>> LoadUnlockedDeleteAllIdsAsync(DrawLineCloudDeleteAllScope scope, IReadOnlyList<DeleteAllRemoteCandidate> candidates, CancellationToken cancellationToken) {
        if (candidates.Count == 0) {
            return [];
        }

        long[] requestedIds = candidates.Select(candidate => candidate.CloudLineId).Distinct().ToArray();
        IReadOnlyList<DrawLineCloudClient.DownloadLine> downloaded = [];
        for (int attempt = 1; attempt <= 3; attempt++) {
            downloaded = await _client.DownloadAsync(scope.Market, scope.Code, requestedIds, cancellationToken).ConfigureAwait(false);
            HashSet<long> downloadedIds = downloaded.Select(line => line.LineId).ToHashSet();
            if (requestedIds.All(downloadedIds.Contains)) {
                break;
            }
            if (attempt < 3) {
                await Task.Delay(TimeSpan.FromMilliseconds(250 * attempt), cancellationToken).ConfigureAwait(false);
            }
        }
        HashSet<long> snapshotIds = downloaded.Select(line => line.LineId).ToHashSet();
        if (!requestedIds.All(snapshotIds.Contains)) {
            throw new InvalidOperationException("draw-line delete-all metadata/storage are temporarily inconsistent");
        }
        HashSet<long> unlockedIds = [];
        foreach (DrawLineCloudClient.DownloadLine line in downloaded) {
            if (!TryReadLineLocked(line.LineXmlData, out bool isLocked)) {
                LogHelper.Quote.LogWarn("[DrawLineSync][DeleteAllLineSkipped] line=" + CreateShortHash(line.LineId.ToString(CultureInfo.InvariantCulture)) + ", reason=invalid-xml");
                continue;
            }
            if (!isLocked) {
                unlockedIds.Add(line.LineId);
            }
        }
        return unlockedIds;
    }

    /// <summary>
    /// Caller holds _gate and saves state. The method removes outbox entries sequenced before the
    /// delete-all for the same security and target periods, either deletes or writes whose XML
    /// parses as unlocked. Locked writes and unparseable entries remain. Entries with no cloud id
    /// were never uploaded, so their local line and scope migration are dropped too.
    /// </summary>
    private void CancelSupersededUnlockedMutationsLocked(DrawLineSyncDeleteAllScopeItem deleteAllItem) {
        DrawLineCloudDeleteAllScope scope = deleteAllItem.Scope;
        DrawLineSyncOutboxItem[] removable = _state!.Outbox.Where(entry =>
            entry.Sequence < deleteAllItem.Sequence &&
            IsSameSecurity(entry.Scope, scope.Market, scope.Code) &&
            IsDeleteAllTargetPeriod(entry.Scope.Period, scope.Period) &&
            (entry.Kind == DrawLineCloudMutationKind.Delete ||
             (TryReadLineLocked(entry.LineXmlData, out bool isLocked) && !isLocked))).ToArray();
        if (removable.Length == 0) {
            return;
        }
        HashSet<long> sequences = removable.Select(entry => entry.Sequence).ToHashSet();
        _state.Outbox.RemoveAll(entry => sequences.Contains(entry.Sequence));
        foreach (DrawLineSyncOutboxItem entry in removable.Where(entry => !entry.CloudLineId.HasValue)) {
            _state.Lines.Remove(entry.LocalId);
            _scopeMigrations.Remove(entry.LocalId);
        }
        AdvanceLocalStateVersionLocked(scope.Market, scope.Code);
    }

    /// <summary>
    /// Returns nothing if either set is empty. Otherwise it builds one snapshot per subscription
    /// for this security in a target period whose range matches an acknowledged candidate's scope.
    /// Each snapshot carries no lines and lists the deleted local ids.
    /// </summary>
    private DrawLineCloudSnapshot[] CreateDeleteAllSnapshotsLocked(DrawLineCloudDeleteAllScope scope, IReadOnlyList<DeleteAllRemoteCandidate> deletedCandidates, IReadOnlySet<string> deletedLocalIds) {
        if (deletedCandidates.Count == 0 || deletedLocalIds.Count == 0) {
            return [];
        }
        return _subscriptions.Keys
            .Where(subscription =>
                IsSameSecurity(subscription, scope.Market, scope.Code) &&
                IsDeleteAllTargetPeriod(subscription.Period, scope.Period) &&
                deletedCandidates.Any(candidate => IsSameCloudRange(candidate.Scope, subscription)))
            .Select(subscription => CreateSnapshotLocked(subscription, Array.Empty<DrawLineCloudLine>(), deletedLocalIds, false, "delete-all-scope"))
            .ToArray();
    }

    /// <summary>
    /// Ignores a stale generation or an item already removed. The third failure sets NextRetryAt to
    /// MaxValue, so TryGetNextDeleteAllScopeItem never selects it again. Earlier failures get a
    /// jittered delay, persist it, and start a delayed signal without awaiting it.
    /// </summary>
    private void HandleDeleteAllScopeFailure(DrawLineSyncDeleteAllScopeItem item, long generation, Exception exception) {
        TimeSpan? delay = null;
        lock (_gate) {
            if (_state == null || generation != _generation) {
                return;
            }
            DrawLineSyncDeleteAllScopeItem? current = _state.DeleteAllScopes.FirstOrDefault(entry => entry.Sequence == item.Sequence);
            if (current == null) {
                return;
            }
            current.AttemptCount++;
            current.LastErrorCategory = GetErrorCategory(exception);
            if (current.AttemptCount >= 3) {
                current.NextRetryAt = DateTimeOffset.MaxValue;
                LogHelper.Quote.LogError($"[DrawLineSync][DeleteAllRetryLimitReached] sequence={item.Sequence}, security={CreateShortHash(item.Scope.Market + "|" + item.Scope.Code)}, attempt={current.AttemptCount}, error={current.LastErrorCategory}, resume=next-session");
            } else {
                delay = CalculateRetryDelay(current.AttemptCount, RetryProfile.Standard, Random.Shared.NextDouble());
                current.NextRetryAt = DateTimeOffset.UtcNow + delay.Value;
                LogHelper.Quote.LogWarn($"[DrawLineSync][DeleteAllRetry] sequence={item.Sequence}, security={CreateShortHash(item.Scope.Market + "|" + item.Scope.Code)}, attempt={current.AttemptCount}, delayMs={(long)delay.Value.TotalMilliseconds}, error={current.LastErrorCategory}");
            }
            SaveStateLocked();
        }
        if (delay.HasValue) {
            _ = SignalAfterDelayAsync(delay.Value, generation);
        }
    }

    /// <summary>
    /// Returns false if the size check fails, the root is not DrawLine, or parsing throws. isLocked
    /// is true only for a trimmed IsLocked of "1" or case-insensitive "true". A missing attribute
    /// parses as unlocked. The method is static and does not take _gate.
    /// </summary>
    private static bool TryReadLineLocked(string? xml, out bool isLocked) {
        isLocked = false;
        if (!IsValidLineXmlSize(xml)) {
            return false;
        }
        try {
            XElement element = XmlFileHelper.ParseElement(xml!, LoadOptions.None);
            if (!string.Equals(element.Name.LocalName, "DrawLine", StringComparison.Ordinal)) {
                return false;
            }
            string state = element.Attribute("IsLocked")?.Value?.Trim() ?? string.Empty;
            isLocked = state == "1" || string.Equals(state, "true", StringComparison.OrdinalIgnoreCase);
            return true;
        } catch {
            return false;
        }
    }
    /// <summary>
    /// Matches the requested period exactly (two nulls match), and a candidate period of "69632"
    /// also counts as a target for any requested period.
    /// </summary>
    private static bool IsDeleteAllTargetPeriod(string? candidatePeriod, string? normalPeriod) =>
        string.Equals(candidatePeriod, normalPeriod, StringComparison.Ordinal) ||
        string.Equals(candidatePeriod, "69632", StringComparison.Ordinal);
    /// <summary>
    /// Market and code compare case-insensitively, while period compares ordinally.
    /// </summary>
    private static bool IsSameDeleteAllScope(DrawLineCloudDeleteAllScope left, DrawLineCloudDeleteAllScope right) =>
        string.Equals(left.Market, right.Market, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(left.Code, right.Code, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(left.Period, right.Period, StringComparison.Ordinal);
}

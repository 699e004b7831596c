/*
 * Carries out one queued delete-all request for a security's drawn lines: older pending local
 * mutations it overrides are dropped, cloud metadata is read, candidate lines are downloaded to
 * learn which are unlocked, those are deleted in the cloud, and local state, tombstones and
 * subscriber snapshots are then updated. Shared state is only touched under _gate, and because
 * network awaits happen between locked sections, each section re-runs EnsureGenerationLocked
 * first. When an item fails, HandleDeleteAllScopeFailure counts the attempt, parks the item after
 * three attempts, or schedules a jittered retry signal.
 */
namespace GalvaRia.Business.Chart.DrawingSync;

using System.Buffers.Binary;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.Util;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Channels;
using System.Xml.Linq;
using System.Runtime.InteropServices;

public sealed partial class DrawLineCloudSyncService : IDrawLineCloudSyncService, IDisposable
{
    /// <summary>
    /// Runs in three locked phases split by network calls. It prepares the outbox, then loads
    /// remote data and deletes, then commits local removals and collects snapshots that are
    /// published after the lock is released.
    /// </summary>
    private async Task ProcessDeleteAllScopeAsync(DrawLineSyncDeleteAllScopeItem item, long generation, CancellationToken cancellationToken)
    {
        string deviceId;
        lock (_gate)
        {
            EnsureGenerationLocked(generation);
            deviceId = _deviceId!;
            // Pending mutations older than this request are dropped and the state is saved before
            // any remote work, so an earlier unlocked edit cannot re-upload a line this request
            // removes.
            CancelSupersededUnlockedMutationsLocked(item);
            SaveStateLocked();
        }

        IReadOnlyList<DrawLineCloudClient.MetadataGroup> metadata = await LoadDeleteAllMetadataAsync(
            item.Scope,
            generation,
            cancellationToken).ConfigureAwait(false);
        // Keeps cloud lines with Source 1 and a positive id in the target periods, then dedupes by
        // cloud id and keeps the first scope. If id 42 appears on pages 0 and 1, one candidate
        // remains, with page 0's scope.
        DeleteAllRemoteCandidate[] candidates = metadata
            .Where(group => IsDeleteAllTargetPeriod(group.Period, item.Scope.Period))
            .SelectMany(group => group.Lines
                .Where(line => line.Source == 1 && line.LineId > 0)
                .Select(line => new DeleteAllRemoteCandidate(
                    new DrawLineCloudScope(item.Scope.Market, item.Scope.Code, group.Period, group.Page),
                    line.LineId)))
            .GroupBy(candidate => candidate.CloudLineId)
            .Select(group => group.First())
            .ToArray();
        // The result holds only ids whose downloaded XML parses and is not locked, so a line
        // locked in the cloud survives the delete-all.
        HashSet<long> unlockedIds = await LoadUnlockedDeleteAllIdsAsync(
            item.Scope,
            candidates,
            cancellationToken).ConfigureAwait(false);

        lock (_gate)
        {
            EnsureGenerationLocked(generation);
            // A pending non-delete outbox entry whose XML marks the line locked takes priority
            // over the cloud copy, so that id is spared even if the cloud version is unlocked.
            foreach (DrawLineSyncOutboxItem entry in _state!.Outbox.Where(entry =>
                entry.CloudLineId.HasValue
                && IsSameSecurity(entry.Scope, item.Scope.Market, item.Scope.Code)
                && IsDeleteAllTargetPeriod(entry.Scope.Period, item.Scope.Period)
                && entry.Kind != DrawLineCloudMutationKind.Delete
                && TryReadLineLocked(entry.LineXmlData, out bool isLocked)
                && isLocked))
            {
                unlockedIds.Remove(entry.CloudLineId!.Value);
            }
        }

        DeleteAllRemoteCandidate[] unlockedCandidates = candidates
            .Where(candidate => unlockedIds.Contains(candidate.CloudLineId))
            .ToArray();
        // Sends one DeleteAsync call per distinct cloud scope (market, code, period, page),
        // carrying all ids for that scope.
        foreach (var group in unlockedCandidates.GroupBy(candidate => candidate.Scope))
        {
            bool deleted = await _client.DeleteAsync(
                item.Scope.Market,
                item.Scope.Code,
                deviceId,
                group.Key,
                group.Select(candidate => candidate.CloudLineId).ToArray(),
                cancellationToken).ConfigureAwait(false);
            // A false result aborts the whole run. Groups deleted before it stay deleted remotely,
            // and local state is left untouched for the retry.
            if (!deleted)
            {
                throw new InvalidOperationException("draw-line delete-all returned false");
            }
        }

        DrawLineCloudSnapshot[] snapshots;
        lock (_gate)
        {
            EnsureGenerationLocked(generation);
            // The item may have been removed while the remote calls were running. In that case no
            // local cleanup or publishing happens.
            DrawLineSyncDeleteAllScopeItem? current = _state!.DeleteAllScopes.FirstOrDefault(entry =>
                entry.Sequence == item.Sequence);
            if (current is null)
                return;

            HashSet<long> remotelyDeletedCloudIds = unlockedCandidates
                .Select(candidate => candidate.CloudLineId)
                .ToHashSet();
            HashSet<long> currentRemoteTargetIds = candidates
                .Select(candidate => candidate.CloudLineId)
                .ToHashSet();
            // Cloud-backed local lines in the target scope that the cloud no longer lists and that
            // have no pending outbox entry are treated as already gone remotely, and are removed
            // with the rest.
            DrawLineSyncLineState[] orphanedCloudLines = _state.Lines.Values
                .Where(line => line.CloudLineId.HasValue
                    && IsSameSecurity(line.Scope, item.Scope.Market, item.Scope.Code)
                    && IsDeleteAllTargetPeriod(line.Scope.Period, item.Scope.Period)
                    && !currentRemoteTargetIds.Contains(line.CloudLineId.Value)
                    && !_state.Outbox.Any(entry => string.Equals(entry.LocalId, line.LocalId, StringComparison.Ordinal)
                        || entry.CloudLineId == line.CloudLineId))
                .ToArray();
            HashSet<long> deletedCloudIds = remotelyDeletedCloudIds
                .Concat(orphanedCloudLines.Select(line => line.CloudLineId!.Value))
                .ToHashSet();
            // Maps each deleted cloud id to its local id. If several local lines share a cloud id,
            // only the first one's LocalId is kept here.
            Dictionary<long, string> knownLocalIds = _state.Lines.Values
                .Where(line => line.CloudLineId.HasValue && deletedCloudIds.Contains(line.CloudLineId.Value))
                .GroupBy(line => line.CloudLineId!.Value)
                .ToDictionary(group => group.Key, group => group.First().LocalId);
            // Cloud ids with no tracked local line fall back to the id form that
            // CreateCloudBackedLocalId builds, so subscriber snapshots can still name them.
            HashSet<string> localIds = deletedCloudIds
                .Select(cloudId => knownLocalIds.GetValueOrDefault(
                    cloudId,
                    DrawLineCloudProtocol.CreateCloudBackedLocalId(cloudId)))
                .ToHashSet(StringComparer.Ordinal);
            foreach (string localId in localIds)
            {
                _state.Lines.Remove(localId);
                _scopeMigrations.Remove(localId);
            }
            // Only outbox entries for lines this run actually deleted remotely are dropped.
            // Orphaned lines cannot have entries, because the filter above excluded them.
            _state.Outbox.RemoveAll(entry => entry.CloudLineId.HasValue
                && remotelyDeletedCloudIds.Contains(entry.CloudLineId.Value));
            _state.DeleteAllScopes.Remove(current);
            // Tombstones are kept per security and only grow here. The union adds both remotely
            // deleted and orphaned ids.
            if (deletedCloudIds.Count > 0)
            {
                SecurityStateKey deleteKey = CreateSecurityStateKey(item.Scope.Market, item.Scope.Code);
                if (!_remoteDeleteTombstones.TryGetValue(deleteKey, out HashSet<long>? tombstones))
                {
                    tombstones = [];
                    _remoteDeleteTombstones[deleteKey] = tombstones;
                }
                tombstones.UnionWith(deletedCloudIds);
            }
            AdvanceLocalStateVersionLocked(item.Scope.Market, item.Scope.Code);
            SaveStateLocked();
            DeleteAllRemoteCandidate[] deletedCandidates = unlockedCandidates
                .Concat(orphanedCloudLines.Select(line => new DeleteAllRemoteCandidate(line.Scope, line.CloudLineId!.Value)))
                .ToArray();
            // Snapshots are built while the lock still holds consistent state. They are published
            // below, outside the lock.
            snapshots = CreateDeleteAllSnapshotsLocked(item.Scope, deletedCandidates, localIds);
        }

        foreach (DrawLineCloudSnapshot snapshot in snapshots)
            Publish(snapshot);
        // The TryWrite result is ignored, so a signal that cannot be written is dropped silently.
        _signals.Writer.TryWrite(true);
    }

    /// <summary>
    /// Fetches the metadata up to three times while no matching Source 1 line with a positive id
    /// appears, waiting 250 ms and then 500 ms between tries. The third result is returned even if
    /// it has no matching lines.
    /// </summary>
    private async Task<IReadOnlyList<DrawLineCloudClient.MetadataGroup>> LoadDeleteAllMetadataAsync(
        DrawLineCloudDeleteAllScope scope,
        long generation,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<DrawLineCloudClient.MetadataGroup> metadata = Array.Empty<DrawLineCloudClient.MetadataGroup>();
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            metadata = await _client.GetMetadataAsync(scope.Market, scope.Code, cancellationToken).ConfigureAwait(false);
            // The generation is rechecked after each fetch so that a superseded session stops
            // before it retries or returns data.
            lock (_gate)
                EnsureGenerationLocked(generation);
            bool hasLine = metadata
                .Where(group => IsDeleteAllTargetPeriod(group.Period, scope.Period))
                .SelectMany(group => group.Lines)
                .Any(line => line.Source == 1 && line.LineId > 0);
            if (hasLine || attempt == 3)
                return metadata;
            await Task.Delay(TimeSpan.FromMilliseconds(250 * attempt), cancellationToken).ConfigureAwait(false);
        }
        return metadata;
    }

    /// <summary>
    /// Downloads every candidate id and retries up to three times, with 250 ms and 500 ms gaps,
    /// until the response contains all requested ids. Ids still missing afterwards raise an
    /// exception instead of being guessed as unlocked.
    /// </summary>
    private async Task<HashSet<long>> LoadUnlockedDeleteAllIdsAsync(
        DrawLineCloudDeleteAllScope scope,
        IReadOnlyList<DeleteAllRemoteCandidate> candidates,
        CancellationToken cancellationToken)
    {
        // No candidates means no download request is made.
        if (candidates.Count == 0)
            return [];

        long[] requestedIds = candidates
            .Select(candidate => candidate.CloudLineId)
            .Distinct()
            .ToArray();
        IReadOnlyList<DrawLineCloudClient.DownloadLine> downloaded = Array.Empty<DrawLineCloudClient.DownloadLine>();
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            downloaded = await _client.DownloadAsync(scope.Market, scope.Code, requestedIds, cancellationToken)
                .ConfigureAwait(false);
            HashSet<long> downloadedIds = downloaded
                .Select(line => line.LineId)
                .ToHashSet();
            if (requestedIds.All(downloadedIds.Contains))
                break;
            if (attempt < 3)
                await Task.Delay(TimeSpan.FromMilliseconds(250 * attempt), cancellationToken).ConfigureAwait(false);
        }
        HashSet<long> existingIds = downloaded.Select(line => line.LineId).ToHashSet();
        if (!requestedIds.All(existingIds.Contains))
            throw new InvalidOperationException("draw-line delete-all metadata/storage are temporarily inconsistent");

        HashSet<long> result = [];
        // Lines with unreadable XML are logged under a short hash and left out, so they are not
        // deleted.
        foreach (DrawLineCloudClient.DownloadLine line in downloaded)
        {
            if (!TryReadLineLocked(line.LineXmlData, out bool isLocked))
            {
                LogHelper.Quote.LogWarn($"[DrawLineSync][DeleteAllLineSkipped] line={CreateShortHash(line.LineId.ToString(CultureInfo.InvariantCulture))}, reason=invalid-xml");
                continue;
            }
            if (!isLocked)
                result.Add(line.LineId);
        }
        return result;
    }

    /// <summary>
    /// Requires _gate to be held. It removes outbox entries sequenced before the delete-all for the
    /// same security and target periods, when they are deletes or carry unlocked line XML. Locked
    /// or unparseable entries are kept.
    /// </summary>
    private void CancelSupersededUnlockedMutationsLocked(DrawLineSyncDeleteAllScopeItem deleteAllItem)
    {
        DrawLineCloudDeleteAllScope scope = deleteAllItem.Scope;
        DrawLineSyncOutboxItem[] superseded = _state!.Outbox
            .Where(entry => entry.Sequence < deleteAllItem.Sequence
                && IsSameSecurity(entry.Scope, scope.Market, scope.Code)
                && IsDeleteAllTargetPeriod(entry.Scope.Period, scope.Period)
                && (entry.Kind == DrawLineCloudMutationKind.Delete
                    || (TryReadLineLocked(entry.LineXmlData, out bool isLocked) && !isLocked)))
            .ToArray();
        if (superseded.Length == 0)
            return;

        HashSet<long> sequences = superseded.Select(entry => entry.Sequence).ToHashSet();
        _state.Outbox.RemoveAll(entry => sequences.Contains(entry.Sequence));
        // Entries without a cloud id also drop their local line, since the delete-all leaves
        // nothing for them to attach to.
        foreach (DrawLineSyncOutboxItem entry in superseded.Where(entry => !entry.CloudLineId.HasValue))
        {
            _state.Lines.Remove(entry.LocalId);
            _scopeMigrations.Remove(entry.LocalId);
        }
        AdvanceLocalStateVersionLocked(scope.Market, scope.Code);
    }

    private DrawLineCloudSnapshot[] CreateDeleteAllSnapshotsLocked(
        DrawLineCloudDeleteAllScope scope,
        IReadOnlyList<DeleteAllRemoteCandidate> deletedCandidates,
        IReadOnlySet<string> deletedLocalIds)
    {
        // When nothing was deleted, no subscriber receives an invalidation.
        if (deletedCandidates.Count == 0 || deletedLocalIds.Count == 0)
            return [];

        // Builds one snapshot per subscription of this security in a target period whose cloud
        // range matches some deleted candidate. Each snapshot has no lines and lists the deleted
        // local ids.
        return _subscriptions.Keys
            .Where(subscription => IsSameSecurity(subscription, scope.Market, scope.Code)
                && IsDeleteAllTargetPeriod(subscription.Period, scope.Period)
                && deletedCandidates.Any(candidate => IsSameCloudRange(candidate.Scope, subscription)))
            .Select(subscription => CreateSnapshotLocked(
                subscription,
                Array.Empty<DrawLineCloudLine>(),
                deletedLocalIds,
                hasMoreLines: false,
                invalidationReason: "delete-all-scope"))
            .ToArray();
    }

    /// <summary>
    /// Records one failed attempt on the stored item and persists it. After three attempts
    /// NextRetryAt is set to MaxValue, which parks the item. Otherwise a jittered delay from the
    /// Standard profile is stored and a signal is scheduled after that delay.
    /// </summary>
    private void HandleDeleteAllScopeFailure(
        DrawLineSyncDeleteAllScopeItem item,
        long generation,
        Exception exception)
    {
        TimeSpan? retryDelay = null;
        lock (_gate)
        {
            // A missing state or a changed generation means the failure belongs to an earlier
            // session, so nothing is recorded.
            if (_state is null || generation != _generation)
                return;
            DrawLineSyncDeleteAllScopeItem? current = _state.DeleteAllScopes.FirstOrDefault(entry =>
                entry.Sequence == item.Sequence);
            if (current is null)
                return;

            current.AttemptCount++;
            current.LastErrorCategory = GetErrorCategory(exception);
            if (current.AttemptCount >= 3)
            {
                current.NextRetryAt = DateTimeOffset.MaxValue;
                LogHelper.Quote.LogError($"[DrawLineSync][DeleteAllRetryLimitReached] sequence={item.Sequence}, security={CreateShortHash(item.Scope.Market + "|" + item.Scope.Code)}, attempt={current.AttemptCount}, error={current.LastErrorCategory}, resume=next-session");
            }
            else
            {
                retryDelay = CalculateRetryDelay(
                    current.AttemptCount,
                    DrawLineCloudSyncService.RetryProfile.Standard,
                    Random.Shared.NextDouble());
                current.NextRetryAt = DateTimeOffset.UtcNow + retryDelay.Value;
                LogHelper.Quote.LogWarn($"[DrawLineSync][DeleteAllRetry] sequence={item.Sequence}, security={CreateShortHash(item.Scope.Market + "|" + item.Scope.Code)}, attempt={current.AttemptCount}, delayMs={(long)retryDelay.Value.TotalMilliseconds}, error={current.LastErrorCategory}");
            }
            SaveStateLocked();
        }
        // The delayed signal is started outside the lock and not awaited.
        if (retryDelay.HasValue)
            _ = SignalAfterDelayAsync(retryDelay.Value, generation);
    }

    /// <summary>
    /// Returns false when the size check fails, the root element is not DrawLine, or parsing
    /// throws. A missing IsLocked attribute still returns true with isLocked false. Only a trimmed
    /// "1" or a case-insensitive "true" counts as locked.
    /// </summary>
    private static bool TryReadLineLocked(string xml, out bool isLocked)
    {
        isLocked = false;
        if (!IsValidLineXmlSize(xml))
            return false;
        try
        {
            XElement root = XmlFileHelper.ParseElement(xml, LoadOptions.None);
            if (!string.Equals(root.Name.LocalName, "DrawLine", StringComparison.Ordinal))
                return false;
            string raw = root.Attribute("IsLocked")?.Value?.Trim() ?? string.Empty;
            isLocked = raw == "1" || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// A period matches when it equals the requested one or is exactly the string "69632". Lines
    /// stored under that period are therefore included in every delete-all.
    /// </summary>
    private static bool IsDeleteAllTargetPeriod(string candidatePeriod, string normalPeriod)
        => string.Equals(candidatePeriod, normalPeriod, StringComparison.Ordinal)
           || string.Equals(candidatePeriod, "69632", StringComparison.Ordinal);

    /// <summary>
    /// Market and code are compared ignoring case, while period must match exactly.
    /// </summary>
    private static bool IsSameDeleteAllScope(
        DrawLineCloudDeleteAllScope left,
        DrawLineCloudDeleteAllScope right)
        => string.Equals(left.Market, right.Market, StringComparison.OrdinalIgnoreCase)
           && string.Equals(left.Code, right.Code, StringComparison.OrdinalIgnoreCase)
           && string.Equals(left.Period, right.Period, StringComparison.Ordinal);
}

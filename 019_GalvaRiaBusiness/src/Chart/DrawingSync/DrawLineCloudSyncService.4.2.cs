/*
 * Handles cloud push messages for drawn chart lines and the local bookkeeping around them. A push
 * is size-checked, parsed, then filtered under _gate: it is dropped if the session is not ready,
 * if it is old, if it came from this device, or if its change id was seen recently. What is left
 * is routed to subscribed scopes of the same market and code. A delete push (Option 2) is applied
 * at once: it removes local lines, records tombstones and builds delete snapshots. Any other push
 * clears tombstones for its line ids. Snapshots are published to callbacks after the lock is
 * released, then a refresh is requested when routing left no reason to stop. Per-security version
 * counters go up whenever local state for that security changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Util;

namespace GalvaRia.Business.Chart.DrawingSync;

public sealed partial class DrawLineCloudSyncService : IDrawLineCloudSyncService, IDisposable
{
    /// <summary>
    /// Only period (compared exactly) and page equivalence decide a match here; market and code of
    /// the groups are not compared.
    /// </summary>
    private static IReadOnlyList<DrawLineCloudClient.MetadataGroup> FindMetadataGroups(
        IReadOnlyList<DrawLineCloudClient.MetadataGroup> metadata,
        DrawLineCloudScope scope)
    {
        return metadata
            .Where(item =>
                string.Equals(item.Period, scope.Period, StringComparison.Ordinal) &&
                DrawLineCloudProtocol.ArePagesEquivalent(scope.Period, item.Page, scope.Page))
            .ToArray();
    }

    /// <summary>
    /// True when any line in any group has Source equal to 1; an empty group list gives false.
    /// </summary>
    private static bool HasNewClientLines(IReadOnlyList<DrawLineCloudClient.MetadataGroup> groups)
    {
        return groups.Any(group => group.Lines.Any(line => line.Source == 1));
    }

    private static bool IsSameCloudRange(DrawLineCloudScope left, DrawLineCloudScope right)
    {
        // Market and code ignore case, while period must match exactly; page equivalence is judged
        // with the left period, which by then equals the right one.
        return string.Equals(left.Market, right.Market, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(left.Code, right.Code, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(left.Period, right.Period, StringComparison.Ordinal) &&
            DrawLineCloudProtocol.ArePagesEquivalent(left.Period, left.Page, right.Page);
    }

    private static bool RefreshSelectionCovers(
        IReadOnlySet<DrawLineCloudScope>? activeSelection,
        IReadOnlySet<DrawLineCloudScope>? requestedSelection)
    {
        // A null active selection covers every request, including a null one.
        if (activeSelection == null)
        {
            return true;
        }

        // With a partial active selection, a null request is never covered, while an empty request
        // is, because All over no items is true; e.g. active {A,B} covers {A} but not {A,C}.
        return requestedSelection != null && requestedSelection.All(activeSelection.Contains);
    }

    private void MergePendingRefreshLocked(
        string refreshKey,
        IReadOnlySet<DrawLineCloudScope>? requestedScopes,
        string reason)
    {
        // The entry is created on first use, so repeated refresh requests for one key build up in
        // a single PendingRefreshSelection until it is taken.
        if (!_pendingRefreshSelections.TryGetValue(refreshKey, out var selection))
        {
            selection = new PendingRefreshSelection();
            _pendingRefreshSelections[refreshKey] = selection;
        }

        selection.Merge(requestedScopes, reason);
    }

    private void Publish(DrawLineCloudSnapshot snapshot)
    {
        if (snapshot == null)
        {
            return;
        }

        Action<DrawLineCloudSnapshot>[] callbacks;
        // Callbacks are copied under the lock and invoked outside it, so a callback can subscribe
        // or unsubscribe without changing the collection being looped over and without holding
        // _gate.
        lock (_gate)
        {
            callbacks = _subscriptions.TryGetValue(snapshot.Scope, out var scopeCallbacks)
                ? scopeCallbacks.Values.ToArray()
                : Array.Empty<Action<DrawLineCloudSnapshot>>();
        }

        foreach (var callback in callbacks)
        {
            try
            {
                // A throwing callback is logged by exception type only, and the remaining
                // callbacks still run.
                callback(snapshot);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogWarn(
                    $"[DrawLineSync][SnapshotCallbackFailed] scope={snapshot.Scope.DiagnosticKey}, error={ex.GetType().Name}");
            }
        }
    }

    private void OnDrawLinePush(string data)
    {
        try
        {
            // Keeps any parse or apply failure from leaving the push handler; only the exception
            // type name is logged.
            HandleDrawLinePush(data);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[DrawLineSync][PushApplyFailed] error={ex.GetType().Name}");
        }
    }

    private void HandleDrawLinePush(string data)
    {
        // The limit counts UTF-16 characters, not bytes.
        if (string.IsNullOrWhiteSpace(data) || data.Length > 131072)
        {
            LogHelper.Quote.LogWarn("[DrawLineSync][PushRejected] reason=payload-size");
            return;
        }
        var payload = JsonHelper.DeserializeObjectByString<DrawLinePushPayload>(data);
        // Market and code are required because subscriptions and per-security state are both
        // looked up by them.
        if (payload == null || string.IsNullOrWhiteSpace(payload.Market) || string.IsNullOrWhiteSpace(payload.Code))
        {
            LogHelper.Quote.LogWarn("[DrawLineSync][PushRejected] reason=invalid-json");
            return;
        }

        // Decisions are made under the lock and carried out afterwards, so Publish and the refresh
        // never run while _gate is held.
        string? ignoredReason = null;
        string? routingReason = null;
        IReadOnlySet<DrawLineCloudScope> routedScopes = new HashSet<DrawLineCloudScope>();
        IReadOnlyList<DrawLineCloudSnapshot> localSnapshots = [];
        lock (_gate)
        {
            if (_state == null)
            {
                ignoredReason = "session-not-ready";
            }
            else if (payload.OldSync)
            {
                ignoredReason = "old-source";
            }
            else if (string.Equals(payload.From, _deviceId, StringComparison.Ordinal))
            {
                ignoredReason = "same-device";
            }
            else
            {
                var now = DateTimeOffset.UtcNow;
                // Entries older than ChangeIdTimeToLive are dropped before the duplicate check, so
                // an id that returns after that time is processed again.
                foreach (var key in _recentChangeIds
                    .Where(pair => now - pair.Value > ChangeIdTimeToLive)
                    .Select(pair => pair.Key)
                    .ToArray())
                {
                    _recentChangeIds.Remove(key);
                }
                // A push without a ChangeId is never treated as a duplicate and is never
                // remembered.
                if (!string.IsNullOrWhiteSpace(payload.ChangeId) && _recentChangeIds.ContainsKey(payload.ChangeId))
                {
                    ignoredReason = "duplicate-change";
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(payload.ChangeId))
                    {
                        // At capacity, the entry with the oldest timestamp is evicted before the
                        // new id is stored.
                        if (_recentChangeIds.Count >= MaxRememberedChangeIds)
                        {
                            _recentChangeIds.Remove(_recentChangeIds.OrderBy(pair => pair.Value).First().Key);
                        }
                        _recentChangeIds[payload.ChangeId] = now;
                    }
                }

                if (ignoredReason == null)
                {
                    // A non-delete push that names a tombstoned line id lifts that tombstone; the
                    // version only goes up when a tombstone was actually removed.
                    if (payload.Option != 2 && ClearRemoteDeleteTombstonesLocked(payload))
                    {
                        AdvanceLocalStateVersionLocked(payload.Market, payload.Code);
                    }
                    routedScopes = ResolvePushTargetScopesLocked(payload, out routingReason);
                    if (payload.Option == 2)
                    {
                        // The delete result replaces the routed scopes and the reason. A removal
                        // can add target scopes that no push group named, and any target clears
                        // the routing reason.
                        var remote = ApplyRemoteDeletePushLocked(payload, routedScopes, routingReason);
                        routedScopes = remote.TargetScopes;
                        localSnapshots = remote.Snapshots;
                        routingReason = remote.RoutingReason;
                    }
                }
            }
        }
        if (ignoredReason != null)
        {
            // Ignored pushes publish nothing and start no refresh.
            return;
        }
        // Delete snapshots are published even when a routing reason later stops the refresh.
        foreach (var snapshot in localSnapshots)
        {
            Publish(snapshot);
        }
        // Any routing reason, such as no-subscriber or no-matching-scope, skips the refresh.
        if (routingReason != null)
        {
            return;
        }
        RefreshAfterSessionReadyAsync(payload.Market, payload.Code, "gms", 1, routedScopes);
    }

    private RemoteDeletePushResult ApplyRemoteDeletePushLocked(
        DrawLinePushPayload payload,
        IReadOnlySet<DrawLineCloudScope> routedScopes,
        string? routingReason)
    {
        // Non-positive ids are already excluded, so a delete push naming none of them leaves local
        // state unchanged.
        var remoteLineIds = GetPositivePushLineIds(payload);
        if (remoteLineIds.Count == 0)
        {
            return new RemoteDeletePushResult(routedScopes, Array.Empty<DrawLineCloudSnapshot>(), routingReason);
        }

        // Candidate lines: those of this security whose cloud id is named in the push.
        var securitySnapshots = _state!.Lines.Values
            .Where(line =>
                IsSameSecurity(line.Scope, payload.Market, payload.Code) &&
                line.CloudLineId.HasValue &&
                remoteLineIds.Contains(line.CloudLineId.Value))
            .ToArray();
        // Lines with outbox work pending are protected from remote deletion; these sets cover the
        // whole outbox, not just this security.
        var pendingLocalIds = _state.Outbox.Select(item => item.LocalId).ToHashSet(StringComparer.Ordinal);
        var pendingCloudIds = _state.Outbox
            .Where(item => item.CloudLineId.HasValue)
            .Select(item => item.CloudLineId!.Value)
            .ToHashSet();
        // Lines being migrated out of a scope of this security are protected the same way.
        foreach (var migration in _scopeMigrations)
        {
            var (localId, migrationState) = migration;
            if (IsSameSecurity(migrationState.SourceScope, payload.Market, payload.Code))
            {
                pendingLocalIds.Add(localId);
                pendingCloudIds.Add(migrationState.CloudLineId);
            }
        }
        // A pending local id also protects the line's current cloud id, even when its outbox item
        // carries none.
        foreach (var snapshot in securitySnapshots)
        {
            if (pendingLocalIds.Contains(snapshot.LocalId) && snapshot.CloudLineId.HasValue)
            {
                pendingCloudIds.Add(snapshot.CloudLineId.Value);
            }
        }
        // E.g. push ids {5,7} with cloud id 7 in the outbox leave {5}: the line with cloud id 5 is
        // removed, and the one with 7 is kept.
        var acceptedRemoteLineIds = remoteLineIds
            .Where(lineId => !pendingCloudIds.Contains(lineId))
            .ToHashSet();
        var removable = securitySnapshots
            .Where(snapshot =>
                snapshot.CloudLineId.HasValue &&
                acceptedRemoteLineIds.Contains(snapshot.CloudLineId.Value))
            .ToArray();
        foreach (var snapshot in removable)
        {
            _state.Lines.Remove(snapshot.LocalId);
        }
        // Tombstones take every accepted id, even ids with no local line, and the security's
        // version is advanced.
        if (acceptedRemoteLineIds.Count > 0)
        {
            var key = CreateSecurityStateKey(payload.Market, payload.Code);
            if (!_remoteDeleteTombstones.TryGetValue(key, out var tombstones))
            {
                tombstones = [];
                _remoteDeleteTombstones[key] = tombstones;
            }
            tombstones.UnionWith(acceptedRemoteLineIds);
            AdvanceLocalStateVersionLocked(payload.Market, payload.Code);
        }
        // State is written only when lines were actually removed.
        if (removable.Length > 0)
        {
            SaveStateLocked();
        }

        var targets = routedScopes.ToHashSet();
        var groups = payload.Lines?.OfType<DrawLinePushGroup>()
            .Where(group => !string.IsNullOrWhiteSpace(group.Period) && !string.IsNullOrWhiteSpace(group.Page))
            .ToArray() ?? Array.Empty<DrawLinePushGroup>();
        // A subscribed scope of this security becomes a target when a removed line matches its
        // period and page, even if no push group routed there.
        foreach (var scope in _subscriptions.Keys
                     .Where(scope => string.Equals(scope.Market, payload.Market, StringComparison.OrdinalIgnoreCase) &&
                                     string.Equals(scope.Code, payload.Code, StringComparison.OrdinalIgnoreCase)))
        {
            if (removable.Any(snapshot =>
                    snapshot.Scope.Period == scope.Period &&
                    DrawLineCloudProtocol.ArePagesEquivalent(scope.Period, snapshot.Scope.Page, scope.Page)))
            {
                targets.Add(scope);
            }
        }

        var remoteSnapshots = new List<DrawLineCloudSnapshot>(targets.Count);
        // Every entry in securitySnapshots has a cloud id, so grouping by it keeps the first line
        // for each id.
        var knownLinesByCloudId = securitySnapshots
            .GroupBy(line => line.CloudLineId!.Value)
            .ToDictionary(group => group.Key, group => group.First());
        foreach (var scope in targets)
        {
            // With no valid groups, every accepted id applies to each target; otherwise only ids
            // from groups matching that scope.
            var affectedLines = groups.Length == 0
                ? acceptedRemoteLineIds.ToHashSet()
                : groups
                    .Where(group => group.Matches(scope))
                    .SelectMany(group => group.LineIds)
                    .Where(acceptedRemoteLineIds.Contains)
                    .ToHashSet();
            // This adds removed lines by period alone, without a page comparison.
            foreach (var snapshot in removable.Where(line => line.Scope.Period == scope.Period))
            {
                affectedLines.Add(snapshot.CloudLineId!.Value);
            }
            // Cloud ids without a known local line map to nothing; a scope whose set ends up empty
            // gets no snapshot.
            var deletedIds = affectedLines
                .Where(knownLinesByCloudId.ContainsKey)
                .Select(id => knownLinesByCloudId[id].LocalId)
                .Where(localId => !string.IsNullOrWhiteSpace(localId))
                .ToHashSet(StringComparer.Ordinal);
            if (deletedIds.Count > 0)
            {
                remoteSnapshots.Add(CreateSnapshotLocked(
                    scope,
                    [],
                    deletedIds,
                    false,
                    "gms-delete"));
            }
        }
        // The incoming reason survives only when there are no targets, so any target lets the
        // caller go on to refresh.
        var remoteReason = targets.Count == 0 ? routingReason : null;
        return new RemoteDeletePushResult(targets, remoteSnapshots, remoteReason);
    }

    private static HashSet<long> GetPositivePushLineIds(DrawLinePushPayload payload)
    {
        // A null Lines list or null LineIds give an empty set; ids of zero or less are dropped.
        return payload.Lines?.OfType<DrawLinePushGroup>()
            .SelectMany(group => group.LineIds ?? Array.Empty<long>())
            .Where(lineId => lineId > 0)
            .ToHashSet() ?? [];
    }

    private bool ClearRemoteDeleteTombstonesLocked(DrawLinePushPayload payload)
    {
        var key = CreateSecurityStateKey(payload.Market, payload.Code);
        if (!_remoteDeleteTombstones.TryGetValue(key, out var tombstones))
        {
            return false;
        }

        var changed = false;
        foreach (var lineId in GetPositivePushLineIds(payload))
        {
            // Returns true only when at least one tombstone was removed.
            changed |= tombstones.Remove(lineId);
        }
        // Empty tombstone sets are removed so the dictionary holds only securities that still have
        // tombstones.
        if (tombstones.Count == 0)
        {
            _remoteDeleteTombstones.Remove(key);
        }

        return changed;
    }

    private IReadOnlySet<DrawLineCloudScope> ResolvePushTargetScopesLocked(
        DrawLinePushPayload payload,
        out string? ignoredReason)
    {
        // With no subscribed scope for this market and code, the result is an empty set with
        // reason no-subscriber.
        var bucketScopes = _subscriptions.Keys
            .Where(scope =>
                string.Equals(scope.Market, payload.Market, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(scope.Code, payload.Code, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (bucketScopes.Length == 0)
        {
            ignoredReason = "no-subscriber";
            return new HashSet<DrawLineCloudScope>();
        }

        var validGroups = payload.Lines?.OfType<DrawLinePushGroup>()
            .Where(group => !string.IsNullOrWhiteSpace(group.Period) && !string.IsNullOrWhiteSpace(group.Page))
            .ToArray() ?? [];
        // A push with no valid period and page groups targets every subscribed scope of the
        // security.
        if (validGroups.Length == 0)
        {
            ignoredReason = null;
            return bucketScopes.ToHashSet();
        }

        var targets = bucketScopes
            .Where(scope => validGroups.Any(group =>
                string.Equals(scope.Period, group.Period, StringComparison.Ordinal) &&
                DrawLineCloudProtocol.ArePagesEquivalent(scope.Period, scope.Page, group.Page)))
            .ToHashSet();
        // Groups that name no subscribed scope yield no-matching-scope.
        ignoredReason = targets.Count == 0 ? "no-matching-scope" : null;
        return targets;
    }

    private static bool TryNormalizeDownloadedXml(DrawLineCloudClient.DownloadLine line, out string normalizedXml)
    {
        normalizedXml = string.Empty;
        // Non-positive ids and oversized or blank XML are rejected before parsing; any parse or
        // root error also yields false with an empty string.
        if (line.LineId <= 0 || !IsValidLineXmlSize(line.LineXmlData))
        {
            return false;
        }
        try
        {
            normalizedXml = NormalizeLineXml(line.LineXmlData, line.LineId);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string NormalizeLineXml(string xml, long cloudLineId)
    {
        var element = XmlFileHelper.ParseElement(xml);
        if (!string.Equals(element.Name.LocalName, "DrawLine", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("draw-line XML root must be DrawLine");
        }
        // The ID attribute is overwritten with the cloud line id, so the stored XML carries the
        // cloud identity; output is unindented.
        element.SetAttributeValue("ID", cloudLineId.ToString(CultureInfo.InvariantCulture));
        return element.ToString(SaveOptions.DisableFormatting);
    }

    private static bool IsValidLineXmlSize(string xml)
    {
        // The limit is measured in UTF-8 bytes, so multibyte text reaches it with fewer
        // characters.
        return !string.IsNullOrWhiteSpace(xml) && Encoding.UTF8.GetByteCount(xml) <= MaxLineXmlBytes;
    }

    private long AdvanceLocalStateVersionsLocked(IReadOnlyList<DrawLineCloudMutation> mutations)
    {
        // Each distinct security goes up once, even if several mutations touch it.
        foreach (var key in mutations
                     .Select(mutation => CreateSecurityStateKey(mutation.Scope.Market, mutation.Scope.Code))
                     .Distinct())
        {
            _localStateVersions[key] = GetLocalStateVersionLocked(key) + 1;
        }

        // Expects at least one mutation; returns the new version of the first mutation's security.
        return GetLocalStateVersionLocked(mutations[0].Scope.Market, mutations[0].Scope.Code);
    }

    private long AdvanceLocalStateVersionLocked(DrawLineCloudScope scope)
    {
        return AdvanceLocalStateVersionLocked(scope.Market, scope.Code);
    }

    private long AdvanceLocalStateVersionLocked(string market, string code)
    {
        var key = CreateSecurityStateKey(market, code);
        // A missing key reads as 0, so the first advance yields 1.
        var next = GetLocalStateVersionLocked(key) + 1;
        _localStateVersions[key] = next;
        return next;
    }

    private long GetLocalStateVersionLocked(string market, string code)
    {
        return GetLocalStateVersionLocked(CreateSecurityStateKey(market, code));
    }

    private long GetLocalStateVersionLocked(SecurityStateKey key)
    {
        return _localStateVersions.GetValueOrDefault(key);
    }

    private static SecurityStateKey CreateSecurityStateKey(string market, string code)
    {
        // Keys are trimmed and upper-cased, so " sh " and "SH" give the same key.
        return new SecurityStateKey(market.Trim().ToUpperInvariant(), code.Trim().ToUpperInvariant());
    }

    private void SaveStateLocked()
    {
        // Assumes session state exists; callers hold _gate.
        _stateStore.Save(_account, _state!);
    }

    private void EnsureGenerationLocked(long generation)
    {
        // Cancels when the generation moved, when state was cleared, or when the session token is
        // null or cancelled; the != false test is true for both null and true.
        if (generation != _generation || _state == null || _sessionCancellation?.IsCancellationRequested != false)
        {
            throw new OperationCanceledException("draw-line account generation changed");
        }
    }

    private static DrawLineSyncOutboxItem CloneOutboxItem(DrawLineSyncOutboxItem item)
    {
        // Builds a new item from the source's ten properties, so changing a property such as
        // AttemptCount on the clone leaves the original item unchanged.
        return new DrawLineSyncOutboxItem
        {
            Sequence = item.Sequence,
            Kind = item.Kind,
            LocalId = item.LocalId,
            CloudLineId = item.CloudLineId,
            Scope = item.Scope,
            LineType = item.LineType,
            LineXmlData = item.LineXmlData,
            AttemptCount = item.AttemptCount,
            NextRetryAt = item.NextRetryAt,
            LastErrorCategory = item.LastErrorCategory
        };
    }
}

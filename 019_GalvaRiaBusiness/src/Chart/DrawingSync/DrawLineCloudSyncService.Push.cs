/*
 * Receives draw-line push messages from the cloud and applies them to the shared sync state, along
 * with helpers for XML lines and per-security versions. A push string is checked for size and
 * required fields, then filtered under _gate by session readiness, the OldSync flag, the sending
 * device and recently seen change ids, and routed to subscribed scopes of the same market and
 * code. Delete pushes (Option 2) remove matching local lines unless they are still pending upload
 * or migration, record tombstones, and build partial snapshots that are published after the lock
 * is released. Other accepted pushes clear tombstones for their line ids and end in a refresh of
 * the target scopes. Methods ending in Locked read and change shared fields such as _state,
 * _subscriptions and version counters, and the push path calls them only while holding _gate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text;
using System.Xml.Linq;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.Business.Chart.DrawingSync;

public sealed partial class DrawLineCloudSyncService : IDrawLineCloudSyncService, IDrawLineLocalDeletionSource, IDisposable
{
    /// <summary>
    /// Keeps groups whose period matches exactly (ordinal) and whose page is equivalent under
    /// ArePagesEquivalent, copied to an array.
    /// </summary>
    static IReadOnlyList<DrawLineCloudClient.MetadataGroup> FindMetadataGroups(IReadOnlyList<DrawLineCloudClient.MetadataGroup> metadata, DrawLineCloudScope scope)
        => metadata.Where(item => string.Equals(item.Period, scope.Period, StringComparison.Ordinal) &&
            DrawLineCloudProtocol.ArePagesEquivalent(scope.Period, item.Page, scope.Page)).ToArray();

    /// <summary>
    /// True when any line in any group has Source equal to 1.
    /// </summary>
    static bool HasNewClientLines(IReadOnlyList<DrawLineCloudClient.MetadataGroup> groups)
        => groups.Any(group => group.Lines.Any(line => line.Source == 1));

    /// <summary>
    /// Market and code compare case-insensitively, period ordinally, and pages through
    /// ArePagesEquivalent using the left scope's period.
    /// </summary>
    static bool IsSameCloudRange(DrawLineCloudScope left, DrawLineCloudScope right)
        => string.Equals(left.Market, right.Market, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(left.Code, right.Code, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(left.Period, right.Period, StringComparison.Ordinal) &&
            DrawLineCloudProtocol.ArePagesEquivalent(left.Period, left.Page, right.Page);

    /// <summary>
    /// A null active selection counts as covering any request; otherwise every requested scope must
    /// be in it, so active {A,B} covers {A} but not {A,C} and never a null request.
    /// </summary>
    static bool RefreshSelectionCovers(IReadOnlySet<DrawLineCloudScope>? activeSelection, IReadOnlySet<DrawLineCloudScope>? requestedSelection)
    {
        if (activeSelection == null)
        {
            return true;
        }

        return requestedSelection != null && requestedSelection.All(activeSelection.Contains);
    }

    /// <summary>
    /// Creates the pending entry for a key on first use, so repeated requests for the same key
    /// accumulate into one PendingRefreshSelection.
    /// </summary>
    void MergePendingRefreshLocked(string refreshKey, IReadOnlySet<DrawLineCloudScope>? requestedScopes, string reason)
    {
        if (!_pendingRefreshSelections.TryGetValue(refreshKey, out var pending))
        {
            pending = new PendingRefreshSelection();
            _pendingRefreshSelections[refreshKey] = pending;
        }

        pending.Merge(requestedScopes, reason);
    }

    void Publish(DrawLineCloudSnapshot? snapshot)
    {
        if (snapshot == null)
        {
            return;
        }

        Action<DrawLineCloudSnapshot>[] callbacks;
        // Subscribers are copied under the lock and invoked after it is released, so callbacks run
        // without holding _gate and subscription changes during a callback do not affect this
        // loop.
        lock (_gate)
        {
            callbacks = _subscriptions.TryGetValue(snapshot.Scope, out var subscribers)
                ? [.. subscribers.Values]
                : [];
        }
        foreach (var callback in callbacks)
        {
            // Each callback is isolated: a failure logs only the exception type and the remaining
            // callbacks still run.
            try { callback(snapshot); }
            catch (Exception exception) { LogHelper.Quote.LogWarn("[DrawLineSync][SnapshotCallbackFailed] scope=" + snapshot.Scope.DiagnosticKey + ", error=" + exception.GetType().Name); }
        }
    }

    void OnDrawLinePush(string data)
    {
        // Every exception from handling is logged and swallowed, so a bad push never escapes to
        // the push source.
        try { HandleDrawLinePush(data); }
        catch (Exception e) { LogHelper.Quote.LogWarn("[DrawLineSync][PushApplyFailed] error=" + e.GetType().Name); }
    }

    void HandleDrawLinePush(string data)
    {
        // The limit counts characters, 128 * 1024 = 131072, and is checked before any JSON
        // parsing.
        if (string.IsNullOrWhiteSpace(data) || data.Length > 128 * 1024)
        {
            LogHelper.Quote.LogWarn("[DrawLineSync][PushRejected] reason=payload-size");
            return;
        }

        var payload = JsonHelper.DeserializeObjectByString<DrawLinePushPayload>(data);
        if (payload == null || string.IsNullOrWhiteSpace(payload.Market) || string.IsNullOrWhiteSpace(payload.Code))
        {
            LogHelper.Quote.LogWarn("[DrawLineSync][PushRejected] reason=invalid-json");
            return;
        }

        string? rejectionReason;
        string? routingReason = null;
        // Defaults let the code after the lock run unchanged when the push is rejected or routes
        // nowhere.
        var targetScopes = (IReadOnlySet<DrawLineCloudScope>)new HashSet<DrawLineCloudScope>();
        IReadOnlyList<DrawLineCloudSnapshot> remoteDeleteSnapshots = Array.Empty<DrawLineCloudSnapshot>();
        lock (_gate)
        {
            // Checks run in order: no session state, then an old-sync payload, then a push sent by
            // this device.
            rejectionReason = _state == null ? "session-not-ready"
                : payload.OldSync ? "old-source"
                : string.Equals(payload.From, _deviceId, StringComparison.Ordinal) ? "same-device"
                : null;
            if (rejectionReason == null)
            {
                var now = DateTimeOffset.UtcNow;
                // Expired change ids are pruned on every otherwise accepted push; ToArray
                // snapshots the keys so the dictionary can be changed in the loop.
                foreach (var expiredId in _recentChangeIds.Where(pair => now - pair.Value > ChangeIdTimeToLive).Select(pair => pair.Key).ToArray())
                {
                    _recentChangeIds.Remove(expiredId);
                }
                // Blank change ids are never remembered, so they are never treated as duplicates.
                if (!string.IsNullOrWhiteSpace(payload.ChangeId) && _recentChangeIds.ContainsKey(payload.ChangeId))
                {
                    rejectionReason = "duplicate-change";
                }
                else if (!string.IsNullOrWhiteSpace(payload.ChangeId))
                {
                    // At capacity the entry with the oldest timestamp is evicted, keeping the map
                    // at MaxRememberedChangeIds entries.
                    if (_recentChangeIds.Count >= MaxRememberedChangeIds)
                    {
                        _recentChangeIds.Remove(_recentChangeIds.OrderBy(pair => pair.Value).First().Key);
                    }
                    _recentChangeIds[payload.ChangeId] = now;
                }
            }

            if (rejectionReason == null)
            {
                // A non-delete push that names a tombstoned line id lifts that tombstone; the
                // security version advances only when something was actually removed.
                if (payload.Option != 2 && ClearRemoteDeleteTombstonesLocked(payload))
                {
                    AdvanceLocalStateVersionLocked(payload.Market, payload.Code);
                }
                // A non-null routingReason here means no subscribed scope matched the push.
                targetScopes = ResolvePushTargetScopesLocked(payload, out routingReason);

                if (payload.Option == 2)
                {
                    // The delete step may add scopes and clear the routing reason, so its results
                    // replace the routed values.
                    var deleteResult = ApplyRemoteDeletePushLocked(payload, targetScopes, routingReason);
                    targetScopes = deleteResult.TargetScopes;
                    remoteDeleteSnapshots = deleteResult.Snapshots;
                    routingReason = deleteResult.RoutingReason;
                }
            }
        }

        // Rejections decided under the lock return without logging and without publishing
        // anything.
        if (rejectionReason != null)
        {
            return;
        }

        // Publish takes _gate itself, which is why delete snapshots are sent only after the lock
        // above is released.
        foreach (var snapshot in remoteDeleteSnapshots)
        {
            Publish(snapshot);
        }
        // With no scope to update there is nothing to refresh.
        if (routingReason != null)
        {
            return;
        }

        RefreshAfterSessionReadyAsync(
            payload.Market,
            payload.Code,
            "gms",
            1,
            targetScopes);
    }

    /// <summary>
    /// Removes local lines named by a delete push, remembers the ids as tombstones and returns the
    /// scopes to refresh, the partial snapshots to publish and the routing reason left after the
    /// delete.
    /// </summary>
    RemoteDeletePushResult ApplyRemoteDeletePushLocked(
        DrawLinePushPayload payload,
        IReadOnlySet<DrawLineCloudScope> routedScopes,
        string? routingReason)
    {
        // With no positive ids the routed scopes and reason pass through unchanged.
        var remoteLineIds = GetPositivePushLineIds(payload);
        if (remoteLineIds.Count == 0)
        {
            return new RemoteDeletePushResult(routedScopes, [], routingReason);
        }

        var sameSecurityLines = _state!.Lines.Values
            .Where(line => string.Equals(line.Market, payload.Market, StringComparison.OrdinalIgnoreCase)
                && string.Equals(line.Code, payload.Code, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Cloud ids with unsent outbox work are protected, so a remote delete cannot remove a line
        // whose local change is still pending.
        var pendingLocalIds = _state.Outbox.Select(item => item.LocalId).ToHashSet(StringComparer.Ordinal);
        var pendingCloudIds = _state.Outbox.Where(item => item.CloudLineId.HasValue).Select(item => item.CloudLineId!.Value).ToHashSet();

        // Lines being migrated from a scope of this security are protected the same way, by
        // migration key and cloud id.
        foreach (var (migrationKey, migration) in _scopeMigrations)
        {
            if (IsSameSecurity(migration.SourceScope, payload.Market, payload.Code))
            {
                pendingLocalIds.Add(migrationKey);
                pendingCloudIds.Add(migration.CloudLineId);
            }
        }
        // A line whose local id is pending also protects its current cloud id, even when the
        // outbox item carries none.
        foreach (var line in sameSecurityLines)
        {
            if (pendingLocalIds.Contains(line.LocalId) && line.CloudLineId.HasValue)
            {
                pendingCloudIds.Add(line.CloudLineId.Value);
            }
        }

        // Example: remote ids {5,7} with cloud id 7 pending give accepted {5}, and only the local
        // line with cloud id 5 is removed.
        var acceptedRemoteLineIds = remoteLineIds.Where(lineId => !pendingCloudIds.Contains(lineId)).ToHashSet();
        var locallyDeletedLines = sameSecurityLines.Where(line => line.CloudLineId.HasValue && acceptedRemoteLineIds.Contains(line.CloudLineId.Value)).ToArray();
        foreach (var line in locallyDeletedLines)
        {
            _state.Lines.Remove(line.LocalId);
        }
        // Tombstones are recorded for every accepted id, including ids no local line had, and the
        // security version advances.
        if (acceptedRemoteLineIds.Count > 0)
        {
            var securityKey = CreateSecurityStateKey(payload.Market, payload.Code);
            if (!_remoteDeleteTombstones.TryGetValue(securityKey, out var tombstones))
            {
                tombstones = [];
                _remoteDeleteTombstones[securityKey] = tombstones;
            }
            tombstones.UnionWith(acceptedRemoteLineIds);
            AdvanceLocalStateVersionLocked(payload.Market, payload.Code);
        }

        // State is saved only when a local line was really removed.
        if (locallyDeletedLines.Length > 0)
        {
            SaveStateLocked();
        }

        // Subscribed scopes of this security that held a removed line are added even if routing
        // did not select them.
        var resultScopes = routedScopes.ToHashSet();
        foreach (var subscriptionScope in _subscriptions.Keys.Where(scope => string.Equals(scope.Market, payload.Market, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(scope.Code, payload.Code, StringComparison.OrdinalIgnoreCase)))
        {
            if (locallyDeletedLines.Any(line => string.Equals(line.Period, subscriptionScope.Period, StringComparison.Ordinal) &&
                DrawLineCloudProtocol.ArePagesEquivalent(subscriptionScope.Period, line.Page, subscriptionScope.Page)))
            {
                resultScopes.Add(subscriptionScope);
            }
        }
        var groups = payload.Lines?.Where(group => group.LineIds != null).ToArray() ?? [];
        // Built from the lines before removal; lines without a cloud id fall under key 0, which
        // accepted positive ids never match, and the first line wins for a repeated cloud id.
        var knownLinesByCloudId = sameSecurityLines
            .GroupBy(line => line.CloudLineId ?? 0L)
            .ToDictionary(group => group.Key, group => group.First());
        var snapshots = new List<DrawLineCloudSnapshot>(resultScopes.Count);
        foreach (var scope in resultScopes)
        {
            // Without line groups every accepted id applies to each scope; otherwise only ids from
            // groups whose page is equivalent to the scope's page, judged with the group's period,
            // count.
            var affectedCloudLineIds = groups.Length == 0
                ? acceptedRemoteLineIds.ToHashSet()
                : groups
                    .Where(group => DrawLineCloudProtocol.ArePagesEquivalent(group.Period!, scope.Page, group.Page!))
                    .SelectMany(group => group.LineIds ?? [])
                    .Where(acceptedRemoteLineIds.Contains)
                    .ToHashSet();
            // Cloud ids of removed lines lying in this scope's period and page are always
            // included.
            foreach (var localLine in locallyDeletedLines.Where(line => line.Period == scope.Period &&
                DrawLineCloudProtocol.ArePagesEquivalent(line.Period, line.Page, scope.Page) &&
                line.CloudLineId.HasValue))
            {
                affectedCloudLineIds.Add(localLine.CloudLineId!.Value);
            }
            // Affected cloud ids map back to local ids of known lines, leaving out any local id
            // still pending.
            var staleLocalIds = affectedCloudLineIds
                .Where(knownLinesByCloudId.ContainsKey)
                .Select(lineId => knownLinesByCloudId[lineId].LocalId)
                .Where(localId => !pendingLocalIds.Contains(localId))
                .ToHashSet(StringComparer.Ordinal);
            if (staleLocalIds.Count > 0)
            {
                // A partial snapshot with no added lines that tells subscribers which local ids to
                // drop.
                snapshots.Add(CreateSnapshotLocked(scope, [], staleLocalIds, isFullSnapshot: false, reason: "gms-delete"));
            }
        }

        // Any resulting scope clears the routing reason so the caller goes on to refresh.
        routingReason = resultScopes.Count == 0 ? routingReason : null;
        return new RemoteDeletePushResult(resultScopes, snapshots, routingReason);
    }

    /// <summary>
    /// Collects ids above zero from all groups; null Lines or null LineIds give an empty set.
    /// </summary>
    static HashSet<long> GetPositivePushLineIds(DrawLinePushPayload payload)
        => payload.Lines?.SelectMany(group => group.LineIds ?? []).Where(lineId => lineId > 0).ToHashSet() ?? [];

    /// <summary>
    /// Returns true when at least one tombstone was removed, and drops the security's entry once
    /// its set is empty.
    /// </summary>
    bool ClearRemoteDeleteTombstonesLocked(DrawLinePushPayload payload)
    {
        var securityKey = CreateSecurityStateKey(payload.Market, payload.Code);
        if (!_remoteDeleteTombstones.TryGetValue(securityKey, out var tombstones))
        {
            return false;
        }

        var removed = false;
        foreach (var lineId in GetPositivePushLineIds(payload))
        {
            removed |= tombstones.Remove(lineId);
        }
        if (tombstones.Count == 0)
        {
            _remoteDeleteTombstones.Remove(securityKey);
        }
        return removed;
    }

    /// <summary>
    /// No subscribed scope of the security gives "no-subscriber"; groups missing a period or page
    /// are ignored; with no valid group every subscribed scope is a target, otherwise only scopes
    /// matching a group, and none gives "no-matching-scope".
    /// </summary>
    IReadOnlySet<DrawLineCloudScope> ResolvePushTargetScopesLocked(DrawLinePushPayload payload, out string? ignoredReason)
    {
        var sameSecurityScopes = _subscriptions.Keys
            .Where(scope => string.Equals(scope.Market, payload.Market, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(scope.Code, payload.Code, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (sameSecurityScopes.Length == 0)
        {
            ignoredReason = "no-subscriber";
            return new HashSet<DrawLineCloudScope>();
        }

        var validGroups = payload.Lines?
            .Where(group => !string.IsNullOrWhiteSpace(group.Period) && !string.IsNullOrWhiteSpace(group.Page))
            .ToArray() ?? [];
        if (validGroups.Length == 0)
        {
            ignoredReason = null;
            return sameSecurityScopes.ToHashSet();
        }

        var targetScopes = sameSecurityScopes
            .Where(scope => validGroups.Any(group =>
                string.Equals(scope.Period, group.Period, StringComparison.Ordinal) &&
                DrawLineCloudProtocol.ArePagesEquivalent(scope.Period, scope.Page, group.Page!)))
            .ToHashSet();
        ignoredReason = targetScopes.Count == 0 ? "no-matching-scope" : null;
        return targetScopes;
    }

    /// <summary>
    /// Fails with an empty result for a non-positive id, blank or oversize XML, or XML that cannot
    /// be normalized.
    /// </summary>
    static bool TryNormalizeDownloadedXml(DrawLineCloudClient.DownloadLine line, out string normalizedXml)
    {
        normalizedXml = string.Empty;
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
            // One broken line must not make an otherwise current snapshot stale.
            return false;
        }
    }

    /// <summary>
    /// The root's local name must be DrawLine; its ID attribute is overwritten with the cloud id in
    /// invariant culture, so id 42 gives ID="42", and output is unformatted.
    /// </summary>
    static string NormalizeLineXml(string xml, long cloudLineId)
    {
        var root = XmlFileHelper.ParseElement(xml);
        if (!string.Equals(root.Name.LocalName, "DrawLine", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("draw-line XML root must be DrawLine");
        }
        root.SetAttributeValue("ID", cloudLineId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return root.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Size is measured in UTF-8 bytes, not characters, against MaxLineXmlBytes.
    /// </summary>
    static bool IsValidLineXmlSize(string? xml)
        => !string.IsNullOrWhiteSpace(xml) &&
            Encoding.UTF8.GetByteCount(xml) <= MaxLineXmlBytes;

    /// <summary>
    /// Each distinct security advances once however many mutations it has; at least one mutation is
    /// required because the first one's security version is returned.
    /// </summary>
    long AdvanceLocalStateVersionsLocked(IReadOnlyList<DrawLineCloudMutation> mutations)
    {
        foreach (var key in mutations.Select(mutation => CreateSecurityStateKey(mutation.Scope.Market, mutation.Scope.Code)).Distinct())
        {
            _localStateVersions[key] = GetLocalStateVersionLocked(key) + 1L;
        }
        return GetLocalStateVersionLocked(mutations[0].Scope.Market, mutations[0].Scope.Code);
    }

    long AdvanceLocalStateVersionLocked(DrawLineCloudScope scope)
        => AdvanceLocalStateVersionLocked(scope.Market, scope.Code);

    /// <summary>
    /// Missing versions read as 0, so the first advance for a security yields 1.
    /// </summary>
    long AdvanceLocalStateVersionLocked(string market, string code)
    {
        var key = CreateSecurityStateKey(market, code);
        var next = GetLocalStateVersionLocked(key) + 1L;
        _localStateVersions[key] = next;
        return next;
    }

    long GetLocalStateVersionLocked(string market, string code)
        => GetLocalStateVersionLocked(CreateSecurityStateKey(market, code));

    long GetLocalStateVersionLocked(SecurityStateKey key)
        => _localStateVersions.GetValueOrDefault(key);

    /// <summary>
    /// Trimming and invariant upper-casing make " ab " and "AB" the same key.
    /// </summary>
    static SecurityStateKey CreateSecurityStateKey(string market, string code)
        => new(market.Trim().ToUpperInvariant(), code.Trim().ToUpperInvariant());

    /// <summary>
    /// Requires both the account and the state to be set.
    /// </summary>
    void SaveStateLocked() => _stateStore.Save(_account!, _state!);

    void EnsureGenerationLocked(long generation)
    {
        // Also throws when no cancellation source exists, since a null IsCancellationRequested
        // compares unequal to false.
        if (generation != _generation || _state == null || _sessionCancellation?.IsCancellationRequested != false)
        {
            throw new OperationCanceledException("draw-line account generation changed");
        }
    }

    /// <summary>
    /// Copies each listed field into a new item, so assigning fields on the copy leaves the
    /// original item unchanged.
    /// </summary>
    static DrawLineSyncOutboxItem CloneOutboxItem(DrawLineSyncOutboxItem item) => new()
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

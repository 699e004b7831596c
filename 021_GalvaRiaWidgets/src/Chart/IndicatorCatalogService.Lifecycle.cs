// GalvaRia.Widgets.Chart.IndicatorCatalogService
using System.IO.Compression;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.Http;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.Model.Events.Chart;
using GalvaRia.Model.Indicator;
using GalvaRia.ServiceBase.Events;
using GalvaRia.Util;
using System.Collections.Immutable;

namespace GalvaRia.Widgets.Chart;

public sealed partial class IndicatorCatalogService : IIndicatorCatalogService, IDisposable
{
    private static readonly string[] SupportedCatalogSourceLanguages = ["MYLANGUAGE", "PYTHON"];
    private static readonly TimeSpan IndicatorLibraryOpenRefreshCooldown = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Builds the set of cloud-managed items known from every source, keyed by indicator id with
    /// ordinal comparison. Later sources win: snapshot items are overwritten by the remote map, and
    /// then by additionalItems. Filesystem copies only fill ids that are still absent. Every source
    /// passes through IsManagedAvailableCloudItem, so drafts, local-only items and independent
    /// built-ins never appear in the result.
    /// </summary>
    private IReadOnlyList<IndicatorCatalogItem> GetKnownCloudItemsSnapshot(
        IReadOnlyList<IndicatorCatalogItem>? additionalItems)
    {
        var itemsById = new Dictionary<string, IndicatorCatalogItem>(StringComparer.Ordinal);
        foreach (var item in GetSnapshot().Items)
            if (IsManagedAvailableCloudItem(item))
                itemsById[item.IndicatorId] = item;

        // _remoteItemsById is shared with refresh and removal paths, so it is read only while
        // holding _gate.
        lock (_gate)
        {
            foreach (var item in _remoteItemsById.Values)
                if (IsManagedAvailableCloudItem(item))
                    itemsById[item.IndicatorId] = item;
        }

        // With no resolvable storage identity there are no per-user directories, and only the
        // in-memory sources are used.
        if (CurrentUserStorageIdentity.TryResolve(out var userName))
        {
            // Disk items are gathered in their own dictionary from the cloud, WPF cloud and
            // runtime cache directories. They are then merged with TryAdd, so a file on disk never
            // replaces an item already known from the snapshot or the remote map.
            var filesystemItemsById = new Dictionary<string, IndicatorCatalogItem>(StringComparer.Ordinal);
            AddUserIndicators(
                filesystemItemsById,
                AppPaths.GetCloudIndicatorDir(userName),
                IndicatorCatalogSource.Square,
                isCloudSynced: true,
                isEditable: false,
                isDraft: false);
            AddUserIndicators(
                filesystemItemsById,
                AppPaths.GetWpfCloudIndicatorDir(userName),
                IndicatorCatalogSource.Square,
                isCloudSynced: true,
                isEditable: false,
                isDraft: false);
            AddUserIndicators(
                filesystemItemsById,
                AppPaths.GetIndicatorRuntimeCacheDir(userName),
                IndicatorCatalogSource.Square,
                isCloudSynced: true,
                isEditable: false,
                isDraft: false);

            foreach (var item in filesystemItemsById.Values)
                if (IsManagedAvailableCloudItem(item))
                    itemsById.TryAdd(item.IndicatorId, item);
        }

        // additionalItems go last and overwrite, so the caller's previous remote list takes
        // precedence over everything read above.
        if (additionalItems is not null)
            foreach (var item in additionalItems)
                if (IsManagedAvailableCloudItem(item))
                    itemsById[item.IndicatorId] = item;

        return itemsById.Values.ToArray();
    }

    private bool IsLocalPythonCompatibilityMapping(IndicatorCatalogItem item)
    {
        return _pythonIndicatorMappings.ContainsCloudId(item.IndicatorId);
    }

    /// <summary>
    /// An item counts as a managed cloud item only if all of these hold: it is not an independent
    /// built-in, it is cloud-synced, it is not a draft, and its source is Custom, System or Square.
    /// Only such items are ever considered for removal by the reconcile path.
    /// </summary>
    private static bool IsManagedAvailableCloudItem(IndicatorCatalogItem item)
    {
        return !IndicatorAvailabilityPolicy.IsIndependentBuiltIn(item.IndicatorId) &&
               item.IsCloudSynced
            && !item.IsDraft
            && item.Source is IndicatorCatalogSource.Custom or IndicatorCatalogSource.System
                or IndicatorCatalogSource.Square;
    }

    /// <summary>
    /// Compares the server's available list with every known cloud item and deletes local copies of
    /// ids that vanished. It also records missing built-in models. Removal candidates are marked
    /// missing and dropped from memory under _gate before RemoveRemoteIndicatorCopiesAsync runs.
    /// Its onlyIfStillMissingFromAvailable filter then keeps only ids that are still absent from
    /// the remote map and still marked missing.
    /// </summary>
    internal async Task ReconcileRemoteItemsWithAvailableAsync(
        IReadOnlyList<IndicatorCatalogItem> availableItems,
        bool publishSnapshot = true,
        IReadOnlyList<IndicatorCatalogItem>? previousRemoteItems = null,
        long? expectedAccountVersion = null)
    {
        ArgumentNullException.ThrowIfNull(availableItems);

        // The account version is captured once and checked at each stage. If the user switches
        // account mid-way, EnsureCurrentAccount throws OperationCanceledException instead of
        // touching the new account's state.
        var accountVersion = expectedAccountVersion ?? SynchronizeAccount();
        EnsureCurrentAccount(accountVersion);
        // Ids are trimmed and blank ids dropped, so " A" in the available list matches a known
        // item "A".
        var availableIds = availableItems
            .Select(item => item.IndicatorId.Trim())
            .Where(indicatorId => !string.IsNullOrWhiteSpace(indicatorId))
            .ToHashSet(StringComparer.Ordinal);
        var localCustomIds = GetSnapshot().Items
            .Where(ShouldPreferLocalCustomItem)
            .Select(item => item.IndicatorId)
            .ToHashSet(StringComparer.Ordinal);
        // Example: known cloud ids {A, B, C}, available {A}, and C preferred as a local custom
        // item. Only B becomes a removal candidate.
        var removedItems = GetKnownCloudItemsSnapshot(previousRemoteItems)
            .Where(item => !availableIds.Contains(item.IndicatorId.Trim()) &&
                           !localCustomIds.Contains(item.IndicatorId.Trim()))
            .ToArray();
        lock (_gate)
        {
            // The account is checked again inside the lock, because the snapshot and disk reads
            // above ran without it.
            EnsureCurrentAccount(accountVersion);
            // Ids that reappeared in the available list lose their missing mark, so a later
            // cleanup no longer targets them.
            _remoteIndicatorIdsMissingFromAvailable.RemoveWhere(availableIds.Contains);
            // Built-in models that are not independent and are absent from the available list are
            // only marked missing here. They are not in removedItems, so no files are deleted for
            // them in this call.
            foreach (var model in IndicatorConfig.GetBuiltInIndicatorCache())
                if (!IndicatorAvailabilityPolicy.IsIndependentBuiltIn(model.IndicatorId) &&
                    !availableIds.Contains(model.IndicatorId))
                {
                    _remoteIndicatorIdsMissingFromAvailable.Add(model.IndicatorId);
                }

            // Ids converted to local indicators are excluded, so their local copies survive the
            // cleanup.
            removedItems = removedItems
                .Where(item => !_cloudIndicatorIdsConvertedToLocal.Contains(item.IndicatorId))
                .ToArray();
            foreach (var item in removedItems)
            {
                // 记录刷新快照和落盘清理之间的状态。离线刷新无法证明缺席时，
                // 下一次在线 available 仍会重新发现并遵循该缺席证据清理本地副本。
                _remoteIndicatorIdsMissingFromAvailable.Add(item.IndicatorId);
                _remoteItemsById.Remove(item.IndicatorId);
                _modelStatesById.Remove(item.IndicatorId);
            }
        }

        // With no candidates there is nothing to delete or publish, and the method returns without
        // an event.
        if (removedItems.Length == 0)
            return;

        await RemoveRemoteIndicatorCopiesAsync(
            removedItems,
            "available 列表已移除",
            publishSnapshot,
            onlyIfStillMissingFromAvailable: true,
            accountVersion).ConfigureAwait(false);
    }

    /// <summary>
    /// Handles the removed-indicator statuses without treating transient failures as deletions.
    /// Any other failure preserves the local cache.
    /// </summary>
    internal Task HandleUnavailableCloudIndicatorsAsync(
        IReadOnlyList<IndicatorCatalogItem> items,
        int statusCode,
        long? expectedAccountVersion = null)
    {
        ArgumentNullException.ThrowIfNull(items);

        // Any status code outside the unavailable set returns a completed task, leaving local
        // files, models and the remote map untouched.
        if (!IsUnavailableCloudIndicatorStatusCode(statusCode))
            return Task.CompletedTask;

        // The account version is resolved synchronously here, before any awaited work, so the
        // removal is bound to the account current at the call.
        return RemoveUnavailableRemoteIndicatorsAsync(
            items,
            statusCode,
            expectedAccountVersion ?? SynchronizeAccount());
    }

    private async Task RemoveUnavailableRemoteIndicatorsAsync(
        IReadOnlyList<IndicatorCatalogItem> items,
        int statusCode,
        long accountVersion)
    {
        // The reason text only feeds the log line. Forbidden is reported as a permission loss, and
        // every other unavailable code as deleted or missing.
        var reason = statusCode == CloudIndicatorForbiddenStatusCode ? "当前用户无权限" : "云端已删除或不存在";
        await RemoveRemoteIndicatorCopiesAsync(
            items,
            reason,
            publishSnapshot: true,
            onlyIfStillMissingFromAvailable: false,
            accountVersion,
            statusCode).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes every local trace of the given cloud indicators in a fixed order. First come disk
    /// JSON copies and the runtime cache, then the cloud and user models in IndicatorConfig. Next
    /// the in-memory remote map and the missing marks are updated, then toolbar shortcuts are
    /// removed. Events are published last. An account check before each step aborts the rest with
    /// OperationCanceledException once the account changes.
    /// </summary>
    private async Task RemoveRemoteIndicatorCopiesAsync(
        IReadOnlyList<IndicatorCatalogItem> items,
        string reason,
        bool publishSnapshot,
        bool onlyIfStillMissingFromAvailable,
        long accountVersion,
        int? statusCode = null)
    {
        EnsureCurrentAccount(accountVersion);

        // Items are deduplicated by trimmed id and the first item wins. For example, " X" and "X"
        // collapse into one entry, and blank ids are skipped entirely.
        var removedItemsById = new Dictionary<string, IndicatorCatalogItem>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            var indicatorId = item.IndicatorId.Trim();
            if (indicatorId.Length > 0)
                removedItemsById.TryAdd(indicatorId, item);
        }

        if (removedItemsById.Count == 0)
            return;

        // Independent built-ins are never removed, whatever the caller passed.
        var normalizedItems = removedItemsById.Values
            .Where(item => !IndicatorAvailabilityPolicy.IsIndependentBuiltIn(item.IndicatorId))
            .ToArray();
        // Re-checked under the lock: an item that a concurrent refresh restored to
        // _remoteItemsById, or whose missing mark was cleared, is left alone.
        if (onlyIfStillMissingFromAvailable)
        {
            lock (_gate)
            {
                normalizedItems = normalizedItems
                    .Where(item => !_remoteItemsById.ContainsKey(item.IndicatorId) &&
                                   _remoteIndicatorIdsMissingFromAvailable.Contains(item.IndicatorId))
                    .ToArray();
            }
        }

        if (normalizedItems.Length == 0)
            return;

        var localFilesDeleted = false;
        var runtimeCacheDeleted = false;
        // Without a storage identity, disk files and shortcuts are skipped, but models, memory
        // state and events are still handled.
        var hasAccount = CurrentUserStorageIdentity.TryResolve(out var accountOrUserName);
        if (hasAccount)
        {
            // File deletion runs on the thread pool. Python compatibility mappings keep their JSON
            // files in the cloud directories because a local mapping still relies on that id.
            localFilesDeleted = await Task.Run(() =>
            {
                var deleted = false;
                foreach (var item in normalizedItems)
                {
                    EnsureCurrentAccount(accountVersion);
                    if (IsLocalPythonCompatibilityMapping(item))
                        continue;
                    deleted |= DeleteIndicatorJsonFiles(
                        item.IndicatorId.Trim(),
                        AppPaths.GetCloudIndicatorDir(accountOrUserName),
                        AppPaths.GetWpfCloudIndicatorDir(accountOrUserName));
                }
                return deleted;
            }, CancellationToken.None).ConfigureAwait(false);
            // The runtime cache is cleared for every item, including Python compatibility
            // mappings, which were skipped above.
            runtimeCacheDeleted = await Task.Run(() =>
            {
                var deleted = false;
                foreach (var item in normalizedItems)
                {
                    EnsureCurrentAccount(accountVersion);
                    deleted |= DeleteIndicatorJsonFiles(
                        item.IndicatorId.Trim(),
                        AppPaths.GetIndicatorRuntimeCacheDir(accountOrUserName));
                }
                return deleted;
            }, CancellationToken.None).ConfigureAwait(false);
        }

        foreach (var item in normalizedItems)
        {
            EnsureCurrentAccount(accountVersion);
            var indicatorId = item.IndicatorId.Trim();
            if (IsLocalPythonCompatibilityMapping(item))
                continue;
            // A case-insensitive match on the indicator type decides whether the user-model copy
            // is removed as well as the cloud model.
            var wasCustom = string.Equals(
                item.IndicatorType,
                CustomIndicatorType,
                StringComparison.OrdinalIgnoreCase);
            IndicatorConfig.RemoveCloudModel(indicatorId);
            if (wasCustom)
                IndicatorConfig.RemoveUserModel(indicatorId);
        }

        // The missing mark is set for every item, so a later reconcile still treats it as absent.
        // removedRemote is true only if at least one id was actually present in the remote map.
        bool removedRemote;
        lock (_gate)
        {
            EnsureCurrentAccount(accountVersion);
            removedRemote = false;
            foreach (var item in normalizedItems)
            {
                var indicatorId = item.IndicatorId.Trim();
                _remoteIndicatorIdsMissingFromAvailable.Add(indicatorId);
                removedRemote |= _remoteItemsById.Remove(indicatorId);
                _modelStatesById.Remove(indicatorId);
            }
        }

        var removedShortcuts = false;
        if (hasAccount)
        {
            foreach (var item in normalizedItems)
            {
                // Leaving a now-unavailable shortcut entry behind would keep the indicator visible in the toolbar
                // after the local copy is removed.
                EnsureCurrentAccount(accountVersion);
                if (IsLocalPythonCompatibilityMapping(item))
                    continue;
                removedShortcuts |= await _shortcutListStore
                    .RemoveAsync(item.IndicatorId.Trim(), CancellationToken.None)
                    .ConfigureAwait(false);
            }
        }

        // Any successful deletion from disk, memory or shortcuts counts as a change worth
        // publishing.
        var changed = localFilesDeleted || runtimeCacheDeleted || removedRemote || removedShortcuts;
        if (onlyIfStillMissingFromAvailable)
        {
            // Even a repeated discovery of an already-cleaned copy must make the subscribed UI refresh so it
            // can prove the item is unavailable before it clears its selection.
            changed = true;
        }

        // When publishSnapshot is false, the caller publishes the snapshot itself, and no events
        // are raised here.
        if (changed && publishSnapshot)
        {
            EnsureCurrentAccount(accountVersion);
            // The snapshot reason tag tells subscribers whether the removal came from the
            // available list or from a detail request's status code.
            PublishLocalSnapshot(
                onlyIfStillMissingFromAvailable ? "indicator-available-missing" : "indicator-detail-unavailable",
                accountVersion);
            foreach (var item in normalizedItems)
            {
                EnsureCurrentAccount(accountVersion);
                PublishAvailableRemoval(item);
            }

            // One additional AvailableCatalogChanged event is raised for the first Custom item
            // only, not one per custom item.
            var cloudItem = normalizedItems.FirstOrDefault(item => item.Source == IndicatorCatalogSource.Custom);
            if (cloudItem is not null)
            {
                EnsureCurrentAccount(accountVersion);
                GalvaRiaEventBus.Shared.Publish(new IndicatorCloudSyncChangedEvent
                {
                    IndicatorId = cloudItem.IndicatorId,
                    ChangeKind = IndicatorCloudSyncChangeKind.AvailableCatalogChanged
                });
            }
        }

        // Logging runs even when nothing changed or publishing was disabled, so every cleaned id
        // is recorded.
        var ids = string.Join(",", normalizedItems.Select(item => item.IndicatorId));
        LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 不可用云端指标 ID: ids={ids}");
        LogHelper.Quote.LogWarn(statusCode is not null
            ? $"[IndicatorCatalogService] 云端指标返回不可用状态，已清理本地副本: count={normalizedItems.Length}, statusCode={statusCode.Value}, reason={reason}"
            : $"[IndicatorCatalogService] available 未返回云端指标，已清理本地副本: count={normalizedItems.Length}, reason={reason}");
    }

    /// <summary>
    /// Maps the item's source to the event kind subscribers expect: System gives SystemUnavailable,
    /// Square gives SquareUninstalled, and anything else gives AvailableCatalogChanged.
    /// </summary>
    private static void PublishAvailableRemoval(IndicatorCatalogItem item)
    {
        var changeKind = item.Source switch
        {
            IndicatorCatalogSource.System => IndicatorCloudSyncChangeKind.SystemUnavailable,
            IndicatorCatalogSource.Square => IndicatorCloudSyncChangeKind.SquareUninstalled,
            _ => IndicatorCloudSyncChangeKind.AvailableCatalogChanged
        };

        GalvaRiaEventBus.Shared.Publish(new IndicatorCloudSyncChangedEvent
        {
            IndicatorId = item.IndicatorId.Trim(),
            ChangeKind = changeKind
        });
    }

    /// <summary>
    /// The refresh is started without awaiting. RefreshAfterAuthUpdateAsync catches its own
    /// exceptions, so the discarded task never carries an unobserved failure.
    /// </summary>
    private void OnAuthUpdatePush(string _data)
    {
        // auth.update 是登录态摘要变更推送；快捷列表归属和现有权限可能在不重启的情况下改变，
        // 主动刷新 catalog 快照可在切换账号和角色时让检查、菜单与运行时共用同一来源。
        _ = RefreshAfterAuthUpdateAsync();
    }

    private async Task RefreshAfterAuthUpdateAsync()
    {
        try
        {
            // SynchronizeAccount runs first, so a switched account resets all cached state before
            // RefreshAsync loads data for the new user.
            SynchronizeAccount();
            await RefreshAsync(AuthUpdatePushReason).ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            // 应用关闭时连接可能与当前推送竞争。
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn("[IndicatorCatalogService] 权限刷新失败: " + ex.Message);
        }
    }

    private static string? ResolveCurrentAccount()
    {
        return CurrentUserStorageIdentity.TryResolve(out var accountOrUserName) ? accountOrUserName : null;
    }

    /// <summary>
    /// Returns a version number that changes whenever the resolved account changes, compared
    /// case-insensitively, with null meaning no account. On a change it clears every per-account
    /// cache and model, and resets the Square sync bookkeeping and the open-refresh timestamp. It
    /// also drops the snapshot so it is rebuilt. Operations holding the old version then fail their
    /// EnsureCurrentAccount checks.
    /// </summary>
    internal long SynchronizeAccount()
    {
        lock (_gate)
        {
            EnsureNotDisposed();
            var currentAccount = ResolveCurrentAccount();
            if (string.Equals(_modelAccount, currentAccount, StringComparison.OrdinalIgnoreCase))
                return _accountVersion;

            _modelAccount = currentAccount;
            _accountVersion++;
            IndicatorConfig.ClearCloudModels();
            IndicatorConfig.ClearUserModels();
            _runtimeCacheAccount = null;
            _remoteItemsById.Clear();
            _modelStatesById.Clear();
            _cloudIndicatorIdsConvertedToLocal.Clear();
            _remoteIndicatorIdsMissingFromAvailable.Clear();
            _loggedRuntimeDiagnosticKeys.Clear();
            _rejectedPythonMappingIds.Clear();
            _pendingSquareChanges.Clear();
            _squareSynchronizationTask = null;
            _squareChangeVersion++;
            _lastSquareSynchronizedVersion = -1;
            _lastIndicatorLibraryOpenRefreshUtc = DateTimeOffset.MinValue;
            _snapshot = null;
            return _accountVersion;
        }
    }

    /// <summary>
    /// All three conditions are required: the service is not disposed, the version was not bumped,
    /// and the identity resolved right now still equals the stored account. This last check catches
    /// a switch that SynchronizeAccount has not yet observed.
    /// </summary>
    internal bool IsCurrentAccount(long version)
    {
        lock (_gate)
            return !_disposed
                   && version == _accountVersion
                   && string.Equals(_modelAccount, ResolveCurrentAccount(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An account switch surfaces as OperationCanceledException, so callers treat it like
    /// cancellation rather than an error.
    /// </summary>
    private void EnsureCurrentAccount(long version)
    {
        if (!IsCurrentAccount(version))
            throw new OperationCanceledException("指标目录所属账号已变更。");
    }

    /// <summary>
    /// One ParametersChanged event is published for each id the parameter sync reports as
    /// refreshed, and none when the list is empty.
    /// </summary>
    private async Task RefreshIndicatorCloudParametersAsync()
    {
        var refreshedIds = await IndicatorCloudParameterSyncService.Shared.RefreshAllAsync()
            .ConfigureAwait(false);
        foreach (var indicatorId in refreshedIds)
            GalvaRiaEventBus.Shared.Publish(new IndicatorCloudSyncChangedEvent
            {
                IndicatorId = indicatorId,
                ChangeKind = IndicatorCloudSyncChangeKind.ParametersChanged
            });
    }

    /// <summary>
    /// Counts an active refresh and returns a token that fires on either the caller's cancellation
    /// or service shutdown. The disposal check and the increment share the lock, so no refresh can
    /// start after disposal. Each call must be paired with EndRefresh.
    /// </summary>
    private CancellationTokenSource BeginRefresh(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            EnsureNotDisposed();
            _activeRefreshCount++;
            return CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                _lifetimeCancellation.Token);
        }
    }

    /// <summary>
    /// The shared refresh gates and the lifetime token source are disposed only by the last refresh
    /// to finish. This happens after disposal and after lifecycle cancellation has completed. The
    /// flag makes it happen once, and the disposal runs outside the lock.
    /// </summary>
    private void EndRefresh()
    {
        var disposeResources = false;
        lock (_gate)
        {
            _activeRefreshCount--;
            if (_disposed && _lifecycleCancellationCompleted && _activeRefreshCount == 0 &&
                !_refreshResourcesDisposed)
            {
                _refreshResourcesDisposed = true;
                disposeResources = true;
            }
        }

        if (disposeResources)
            DisposeRefreshResources();
    }

    private void DisposeRefreshResources()
    {
        _refreshGate.Dispose();
        _cloudDetailGate.Dispose();
        _lifetimeCancellation.Dispose();
    }

    /// <summary>
    /// Mirrors BeginRefresh for custom-group operations, linking to the custom-group token so
    /// shutdown cancels them. Each call must be paired with EndCustomGroupOperation.
    /// </summary>
    private CancellationTokenSource BeginCustomGroupOperation(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            EnsureNotDisposed();
            _activeCustomGroupOperationCount++;
            return CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                _customGroupCancellation.Token);
        }
    }

    /// <summary>
    /// The snapshot is built lazily and cached under the lock. Cancellation is checked both before
    /// and after acquiring the lock, so a cancelled operation does not trigger a build.
    /// </summary>
    private IndicatorCatalogSnapshot GetSnapshotForCustomGroupOperation(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return _snapshot ?? (_snapshot = BuildSnapshot());
        }
    }

    /// <summary>
    /// Custom-group resources, including the layout store, are disposed once by the last operation
    /// to finish after shutdown, following the same rule as EndRefresh.
    /// </summary>
    private void EndCustomGroupOperation()
    {
        var disposeResources = false;
        lock (_gate)
        {
            _activeCustomGroupOperationCount--;
            if (_disposed && _lifecycleCancellationCompleted &&
                _activeCustomGroupOperationCount == 0 &&
                !_customGroupResourcesDisposed)
            {
                _customGroupResourcesDisposed = true;
                disposeResources = true;
            }
        }

        if (disposeResources)
            DisposeCustomGroupResources();
    }

    private void DisposeCustomGroupResources()
    {
        _customGroupLayoutStore.Dispose();
        _customGroupOperationGate.Dispose();
        _customGroupCancellation.Dispose();
    }

    /// <summary>
    /// Cancel can throw from registered callbacks or after disposal. The exception is logged and
    /// not rethrown, so the caller's shutdown sequence is not interrupted.
    /// </summary>
    private static void CancelLifecycleToken(CancellationTokenSource source, string operationName)
    {
        try
        {
            source.Cancel();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn(
                "[IndicatorCatalogService] 取消" + operationName + "任务时出现异常: error=" + ex.Message);
        }
    }

    private void EnsureNotDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    /// <summary>
    /// MinValue means no open refresh has happened for this account, since SynchronizeAccount
    /// resets it. For example, with the last refresh at 10:00:00, opening at 10:00:59 returns false
    /// and opening at 10:01:00 returns true. This method only checks the time and does not record
    /// it.
    /// </summary>
    private bool ShouldRefreshIndicatorLibraryOnOpen()
    {
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            return _lastIndicatorLibraryOpenRefreshUtc == DateTimeOffset.MinValue
                   || now - _lastIndicatorLibraryOpenRefreshUtc >= IndicatorLibraryOpenRefreshCooldown;
        }
    }

    private readonly record struct SquareSubscriptionChange(bool Installed, int MinimumVersion, bool HydrateModels);

    private readonly partial record struct CloudIndicatorCatalogQueryResult(
        int StatusCode,
        IReadOnlyList<IndicatorCatalogItem> Items);
}

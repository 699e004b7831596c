/*
 * Keeps the indicator catalog snapshot in step with cloud deletions, indicator-square uninstalls
 * and local edits, and builds that snapshot by merging system, user, remote and cached runtime
 * indicator data. Remote calls first obtain a cookie, then send a request and read the parsed
 * status_code as the success signal, rethrowing cancellation and turning other exceptions into a
 * logged false. The shared remote-item and model-state maps change under _gate, and the publish
 * methods build or patch the snapshot inside that lock, bump _version and store it in _snapshot,
 * then raise Changed after the lock is released. Dispose sets _disposed first, so later publish
 * calls return without raising events.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalvaRia.Business.Paths;
using GalvaRia.Http;
using GalvaRia.Interface.Chart;
using GalvaRia.Model.Events.Chart;
using GalvaRia.Model.Indicator;
using GalvaRia.Trade.Abstractions;
using GalvaRia.ServiceBase.Events;
using GalvaRia.Util;
using System.Runtime.InteropServices;
using AC = GalvaRia.Business.Authentication.CookieManager;
using AEP = GalvaRia.Business.Authentication.CurrentUserStorageIdentity;
using ALH = GalvaRia.Logging.LogHelper;
using ICG = GalvaRia.Model.Indicator.IndicatorCustomGroupLayout;

namespace GalvaRia.Widgets.Chart;

public sealed partial class IndicatorCatalogService : IIndicatorCatalogService, IDisposable
{
    /// <summary>
    /// Wraps the cloud delete so a caller can gate converting a cloud custom indicator to local on
    /// a confirmed true. An unconfirmed delete is logged and reported as false, which leaves the
    /// cloud state as it is.
    /// </summary>
    private async static Task<bool> ConfirmCloudCustomDeletedBeforeLocalConversionAsync(
        string indicatorId,
        CancellationToken cancellationToken
    ) {
        bool deleted = await DeleteCloudCustomIndicatorAsync(indicatorId, cancellationToken).ConfigureAwait(false);
        if (!deleted) ALH.Quote.LogWarn($"[IndicatorCatalogService] 云端自编指标删除未确认，保留云端状态: indicator={indicatorId}");
        return deleted;
    }

    /// <summary>
    /// Returns true only when the server replies with status_code 0 and a data value that parses as
    /// the boolean true. A missing cookie, any other status, or unparsable JSON all yield false
    /// rather than an exception.
    /// </summary>
    private async static Task<bool> DeleteCloudCustomIndicatorAsync(
        string indicatorId,
        CancellationToken cancellationToken
    ) {
        // Without a cookie the request cannot be authenticated, so the method stops before
        // building any request body.
        string cookie = await AC.ForceGetCookie().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(cookie)) return false;

        // Cancellation is checked before the request and again after the response arrives, because
        // the HTTP call itself is given the default token.
        cancellationToken.ThrowIfCancellationRequested();
        string requestBody = JsonHelper.SerializeObjectByModel(
            new IndicatorCloudDeleteRequest {
                IndicatorId = indicatorId,
                BusinessType = "FUTURES",
                ClientId = IndicatorCloudClientIdentity.CurrentId
            }
        );
        try {
            // The indicator ID, the business type and the current client identity travel in a JSON
            // body sent with the DELETE request, not in the URL.
            string responseText = await HttpHelper.DeleteStringAsync(
                HttpEndpoints.Resolve(UrlType.IndicatorSelfDeleteUrl),
                requestBody,
                "application/json",
                RemoteRequestTimeoutMs,
                null,
                cookie,
                BuildRemoteHeaders(),
                default
            ).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();

            var root = JsonHelper.ParseObject(responseText);
            // A null parse result and any non-zero status code both mean the deletion is
            // unconfirmed.
            if (root is null || ReadInt(root, "status_code") != 0) return false;
            // data is read through ToString and bool.TryParse, so a JSON true or a "true" string
            // confirms the delete. Any other value, such as 1 or "yes", yields false.
            return root["data"] is JsonNode data
                && bool.TryParse(data.ToString(), out bool deleted)
                && deleted;
        } catch (OperationCanceledException) {
            // Cancellation is rethrown so callers can tell it apart from a failed delete, which
            // the next handler logs and maps to false.
            throw;
        } catch (Exception ex) {
            ALH.Quote.LogWarn($"[IndicatorCatalogService] 删除云端自编指标失败: indicator={indicatorId}, error={ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Uninstalls an indicator-square indicator on the server, then deletes its local cloud files
    /// and runtime cache and drops it from the in-memory catalog. Returns true once the server
    /// accepts the request, even if no local file or catalog entry existed.
    /// </summary>
    public async Task<bool> UninstallSquareAsync(
        string indicatorId,
        CancellationToken cancellationToken = default
    ) {
        try {
            EnsureNotDisposed();
            // A blank ID or an account that cannot be resolved ends the call early with false, and
            // no request is sent.
            if (string.IsNullOrWhiteSpace(indicatorId)
                || !AEP.TryResolve(out string accountOrUserName)) return false;

            string cookie = await AC.ForceGetCookie().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(cookie)) return false;

            cancellationToken.ThrowIfCancellationRequested();
            // The trimmed ID is used for the URL, the file deletion, the config removal and the
            // map lookups, so " abc " and "abc" refer to the same indicator.
            string normalizedIndicatorId = indicatorId.Trim();
            string responseText = await HttpHelper.GetStringAsync(
                HttpEndpoints.Resolve(
                    UrlType.IndicatorSquareUninstall,
                    Uri.EscapeDataString(normalizedIndicatorId)
                ),
                "application/x-www-form-urlencoded",
                RemoteRequestTimeoutMs,
                null,
                cookie,
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["Business-Type"] = "FUTURES" },
                default
            ).ConfigureAwait(false);
            var root = JsonHelper.ParseObject(responseText);
            // An unparsable response becomes -1, so it fails the status check below like any other
            // unexpected code.
            int statusCode = root is null ? -1 : ReadInt(root, "status_code");
            // Status codes 0 and 10101 are both accepted as success. For example, a reply of 10101
            // still goes on to local cleanup, while 500 returns false and leaves local files
            // untouched.
            if (statusCode != 0 && statusCode != 10_101) return false;

            cancellationToken.ThrowIfCancellationRequested();
            // File deletion runs on the thread pool so disk work does not block the caller. It
            // covers the cloud indicator directory, its WPF counterpart and the runtime cache
            // directory for this account.
            bool localFilesDeleted = await Task
                .Run(() => DeleteIndicatorJsonFiles(
                    normalizedIndicatorId,
                    new List<string> {
                        AppPaths.GetCloudIndicatorDir(accountOrUserName),
                        AppPaths.GetWpfCloudIndicatorDir(accountOrUserName),
                        AppPaths.GetIndicatorRuntimeCacheDir(accountOrUserName)
                    }
                ), cancellationToken)
                .ConfigureAwait(false);
            IndicatorConfig.RemoveCloudModel(normalizedIndicatorId);
            bool remoteCatalogChanged = false;
            // The remote item and its model state are removed together under _gate so
            // BuildSnapshot never sees one without the other.
            lock (_gate) {
                if (_remoteItemsById.TryGetValue(normalizedIndicatorId, out _)) {
                    _remoteItemsById.Remove(normalizedIndicatorId);
                    _modelStatesById.Remove(normalizedIndicatorId);
                    remoteCatalogChanged = true;
                }
            }
            // A new snapshot is published only if something visible actually changed, but the
            // SquareUninstalled event below is published on every accepted uninstall.
            if (localFilesDeleted || remoteCatalogChanged) {
                PublishLocalSnapshot("indicator-square-uninstall");
            }
            GalvaRiaEventBus.Shared.Publish(
                new IndicatorCloudSyncChangedEvent {
                    IndicatorId = normalizedIndicatorId,
                    ChangeKind = IndicatorCloudSyncChangeKind.SquareUninstalled
                }
            );
            return true;
        } catch (OperationCanceledException) {
            throw;
        } catch (Exception ex) {
            ALH.Quote.LogWarn($"[IndicatorCatalogService] 卸载指标广场指标失败: indicator={indicatorId}, error={ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Teardown runs in three phases. First, under _gate, state is cleared and _disposed is set.
    /// Next, outside the lock, subscriptions are disposed and cancellation tokens are cancelled.
    /// Last, again under _gate, refresh and custom-group resources are released only if no such
    /// operation is counted as active.
    /// </summary>
    public void Dispose() {
        bool disposeRefreshResources = false;
        bool disposeCustomGroupResources = false;
        lock (_gate) {
            // A second Dispose call returns here, so the subscriptions and tokens below are
            // released only by the first call.
            if (_disposed) return;
            _disposed = true;
            _remoteItemsById.Clear();
            _modelStatesById.Clear();
            _cloudIndicatorIdsConvertedToLocal.Clear();
            _remoteIndicatorIdsMissingFromAvailable.Clear();
            _pendingSquareChanges.Clear();
            _squareSynchronizationTask = null;
            // Clearing Changed detaches every subscriber, so no handler receives events after
            // disposal begins.
            Changed = null;
        }
        _customIndicatorPushSubscription.Dispose();
        _indicatorExtrasPushSubscription.Dispose();
        _squareIndicatorInstallSubscription.Dispose();
        _authUpdatePushSubscription.Dispose();
        CancelLifecycleToken(_lifetimeCancellation, "目录刷新");
        CancelLifecycleToken(_customGroupCancellation, "自编分组");
        // Each resource set is claimed by flipping its flag inside the lock, so this path disposes
        // it at most once. When an operation is still active, the set is left untouched here.
        lock (_gate) {
            _lifecycleCancellationCompleted = true;
            if (_activeRefreshCount == 0 && !_refreshResourcesDisposed) {
                _refreshResourcesDisposed = true;
                disposeRefreshResources = true;
            }
            if (_activeCustomGroupOperationCount == 0 && !_customGroupResourcesDisposed) {
                _customGroupResourcesDisposed = true;
                disposeCustomGroupResources = true;
            }
        }
        _shortcutListStore.Dispose();
        if (disposeCustomGroupResources) DisposeCustomGroupResources();
        if (disposeRefreshResources) DisposeRefreshResources();
    }

    /// <summary>
    /// Rebuilds the whole catalog under _gate and stores it as the current snapshot. When
    /// expectedAccountVersion is given and no longer matches the current account, nothing is
    /// published, which drops results that belonged to a previous login.
    /// </summary>
    private void PublishLocalSnapshot(string reason, long? expectedAccountVersion = null) {
        IndicatorCatalogSnapshot snapshot;
        lock (_gate) {
            if (_disposed || expectedAccountVersion is long capturedVersion && !IsCurrentAccount(capturedVersion)) {
                return;
            }
            snapshot = BuildSnapshot();
            _snapshot = snapshot;
        }

        // Handlers run after the lock is released, so a handler that calls back into the service
        // does not do so while _gate is held.
        Changed?.Invoke(this, new IndicatorCatalogChangedEventArgs(snapshot, reason));
    }

    /// <summary>非 null 的页内编辑保存完成后，用最终模型发布单项云端更新。</summary>
    private void PublishCompletedEditorSave(
        IndicatorModel model,
        string reason,
        string previousIndicatorId = null
    ) {
        // The catalog snapshot goes out before the cloud-sync event, so listeners of that event
        // see a catalog that already contains the saved model.
        PublishLocalSnapshot(reason);
        GalvaRiaEventBus.Shared.Publish(
            new IndicatorCloudSyncChangedEvent {
                IndicatorId = model.IndicatorId,
                PreviousIndicatorId = string.Equals(previousIndicatorId, model.IndicatorId, StringComparison.Ordinal)
                    ? string.Empty
                    : previousIndicatorId ?? string.Empty,
                ChangeKind = IndicatorCloudSyncChangeKind.CustomUpdated,
                Version = model.Version
            }
        );
    }

    /// <summary>
    /// Lighter than a full rebuild: when a snapshot exists, only each item's IsFavorite flag is
    /// recomputed from the shortcut list, and the custom groups are carried over unchanged.
    /// </summary>
    private void PublishShortcutSnapshot(string reason) {
        IndicatorCatalogSnapshot snapshot;
        lock (_gate) {
            if (_disposed) return;
            IReadOnlyList<string> ids = _shortcutListStore.GetIds();
            // With no previous snapshot there are no items to patch, so a full build is done
            // instead.
            if (_snapshot is null) {
                snapshot = BuildSnapshot();
            } else {
                var shortcutIndicatorIdSet = ids.ToHashSet(StringComparer.Ordinal);
                var items = _snapshot.Items.Select(item => item with {
                    IsFavorite = shortcutIndicatorIdSet.Contains(item.IndicatorId)
                }).ToList();
                // The version still increments, so listeners can order this snapshot against full
                // rebuilds.
                snapshot = new IndicatorCatalogSnapshot(
                    ++_version,
                    new ReadOnlyCollection<IndicatorCatalogItem>(items),
                    DateTimeOffset.UtcNow
                ) {
                    ShortcutIndicatorIds = ids,
                    CustomIndicatorGroups = _snapshot.CustomIndicatorGroups
                };
            }
            _snapshot = snapshot;
        }
        Changed?.Invoke(this, new IndicatorCatalogChangedEventArgs(snapshot, reason));
    }

    /// <summary>
    /// Builds the catalog in stages. System indicators come first, then the resolved account's user
    /// sources, then remote items merged over them. After that, unavailable remote IDs are removed,
    /// cloud-synced or built-in-definition items missing from the remote map are pruned, Python
    /// items are filtered out, and the rest are sorted and grouped. It must run under _gate because
    /// it reads shared maps and increments _version.
    /// </summary>
    private IndicatorCatalogSnapshot BuildSnapshot() {
        var itemsById = new Dictionary<string, IndicatorCatalogItem>(StringComparer.Ordinal);
        var layout = _customGroupLayoutStore.GetLayout();
        AddSystemIndicators(itemsById);
        if (AEP.TryResolve(out string accountOrUserName))
            AddUserIndicatorSources(itemsById, accountOrUserName);

        // Only cloud-synced, runtime-ready custom models with a non-blank ID are kept. When two
        // cached models share an ID, the last one in cache order wins.
        var cachedLocalRuntimeModelsById = IndicatorConfig.GetAllIndicatorCache()
            .Where(model => model.IsCloudSync == 1
                && model.IsRuntimeReady
                && string.Equals(model.IndicatorType, CustomIndicatorType, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(model.IndicatorId))
            .GroupBy(model => model.IndicatorId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.Ordinal);

        foreach (var remoteItem in _remoteItemsById.Values) {
            // Independent built-ins and cloud IDs already converted to local are never overlaid by
            // remote data.
            if (IndicatorAvailabilityPolicy.IsIndependentBuiltIn(remoteItem.IndicatorId)) continue;
            if (_cloudIndicatorIdsConvertedToLocal.Contains(remoteItem.IndicatorId)) continue;

            // An editable local custom item that is not cloud-synced takes precedence, so the
            // remote copy is skipped entirely.
            if (itemsById.TryGetValue(remoteItem.IndicatorId, out var existingLocalItem)
                && ShouldPreferLocalCustomItem(existingLocalItem)) {
                continue;
            }

            cachedLocalRuntimeModelsById.TryGetValue(
                remoteItem.IndicatorId,
                out IndicatorModel cachedLocalRuntimeModel
            );
            IndicatorCatalogItem effectiveRemoteItem = ApplyWpfCachedCustomModel(
                remoteItem,
                cachedLocalRuntimeModel
            );
            IndicatorCatalogItem mappedLocalItem = effectiveRemoteItem;
            // A Python mapping is tried only if it has not been rejected for this ID. On success
            // the mapped item, not the raw remote one, is merged into the catalog.
            if (!IsPythonMappingRejected(remoteItem.IndicatorId)
                && _pythonIndicatorMappings.TryMapCatalogItem(effectiveRemoteItem, out mappedLocalItem)) {
                itemsById[remoteItem.IndicatorId] = MergeRemoteCatalogItem(
                    itemsById.GetValueOrDefault(remoteItem.IndicatorId),
                    mappedLocalItem
                );
                continue;
            }

            if (IndicatorSourceCodeLanguages.IsPython(remoteItem.SourceCodeLanguage)) {
                itemsById[remoteItem.IndicatorId] = MergeRemoteCatalogItem(
                    itemsById.GetValueOrDefault(remoteItem.IndicatorId),
                    effectiveRemoteItem
                );
                continue;
            }

            itemsById[remoteItem.IndicatorId] = MergeRemoteCatalogItem(
                itemsById.GetValueOrDefault(remoteItem.IndicatorId),
                effectiveRemoteItem
            );
        }

        // IDs the server reported as unavailable are removed, except drafts, local-preferred
        // custom items and IDs converted to local.
        foreach (string indicatorId in _remoteIndicatorIdsMissingFromAvailable) {
            if (_cloudIndicatorIdsConvertedToLocal.Contains(indicatorId)) continue;
            if (itemsById.TryGetValue(indicatorId, out var current)
                && !current.IsDraft
                && !ShouldPreferLocalCustomItem(current)) {
                itemsById.Remove(indicatorId);
            }
        }

        // Iterates over a copy so entries can be removed while looping. Drafts, independent
        // built-ins and local-preferred items are exempt from pruning.
        foreach (var (indicatorId, currentItem) in itemsById.ToArray()) {
            if (currentItem.IsDraft
                || IndicatorAvailabilityPolicy.IsIndependentBuiltIn(indicatorId)
                || ShouldPreferLocalCustomItem(currentItem)) {
                continue;
            }
            // A cloud-synced item, or a system item that uses a built-in definition, is dropped
            // when the remote map has no entry for its ID.
            if ((currentItem.IsCloudSynced
                    || currentItem.Source == IndicatorCatalogSource.System
                        && IndicatorConfig.UsesBuiltInDefinition(indicatorId))
                && !_remoteItemsById.ContainsKey(indicatorId)) {
                itemsById.Remove(indicatorId);
            }
        }

        IReadOnlyList<string> shortcutIds = _shortcutListStore.GetIds();
        var shortcutIndicatorIdSet = shortcutIds.ToHashSet(StringComparer.Ordinal);
        // Python-language items are removed before projection. Each remaining item gets its
        // favorite flag, its upload flag (preferring the config model over the item's own value)
        // and, for cloud-synced items, a model state resolved from shared state. Sorting is by
        // source order, then category, then name, then ID.
        var items = FilterUnsupportedPythonIndicators(itemsById.Values)
            .Select(item => item with {
                IsFavorite = shortcutIndicatorIdSet.Contains(item.IndicatorId),
                IsUploadedToSquare = IndicatorConfig.GetIndicatorById(item.IndicatorId)?.IsUploadedToSquare
                    ?? item.IsUploadedToSquare,
                ModelState = item.IsCloudSynced ? ResolveModelStateUnsafe(item) : item.ModelState
            })
            .OrderBy(item => GetSourceOrder(item.Source))
            .ThenBy(item => item.Category, StringComparer.CurrentCulture)
            .ThenBy(item => item.Name, StringComparer.CurrentCulture)
            .ThenBy(item => item.IndicatorId, StringComparer.Ordinal)
            .ToList();
        // Groups are built from the final sorted list, so they reference only items that survived
        // filtering.
        ICG normalizedCustomGroups = BuildCustomIndicatorGroupLayout(items, layout);

        return new IndicatorCatalogSnapshot(
            ++_version,
            new ReadOnlyCollection<IndicatorCatalogItem>(items),
            DateTimeOffset.UtcNow
        ) {
            ShortcutIndicatorIds = shortcutIds,
            CustomIndicatorGroups = normalizedCustomGroups
        };
    }

    /// <summary>
    /// Overlays a cached runtime model onto a remote custom item. Non-custom items, a null cache,
    /// and caches that are not cloud-synced or not runtime-ready return the remote item unchanged.
    /// </summary>
    internal static IndicatorCatalogItem ApplyWpfCachedCustomModel(
        IndicatorCatalogItem remoteItem,
        IndicatorModel cachedModel
    ) {
        ArgumentNullException.ThrowIfNull(remoteItem);
        if (remoteItem.Source != IndicatorCatalogSource.Custom
            || cachedModel is null
            || cachedModel.IsCloudSync != 1
            || !cachedModel.IsRuntimeReady) {
            return remoteItem;
        }

        // 版本校验只控制“展示名称/代码”是否走服务端优先；权限字段必须与服务端运行态对象同来源同版本发布，
        // 否则保存时可能用过期模型执行强制更新，从而覆写敏捷模式等其他入口看到的锁定态。
        remoteItem = remoteItem with { IsLocked = cachedModel.IsReadonly };
        // IsLocked is already taken from the cache above. For a cache at version 3 against a
        // remote at version 5, only IsLocked changes and the remote name and code fields stand.
        if (cachedModel.Version < remoteItem.Version) return remoteItem;

        // When the cached version is equal to or newer than the remote, for example both at 5, the
        // cached fields win. Blank cached name, type or language fall back to the remote values,
        // and the category comes from the cache only for drafts.
        return remoteItem with {
            Name = string.IsNullOrWhiteSpace(cachedModel.Name)
                ? remoteItem.Name
                : cachedModel.Name.Trim(),
            Category = cachedModel.IsDraft
                ? cachedModel.Category
                : remoteItem.Category,
            IsMain = cachedModel.IsMain,
            IsDraft = cachedModel.IsDraft,
            Description = cachedModel.Description ?? string.Empty,
            ModelState = ResolveRuntimeModelState(cachedModel),
            IndicatorType = string.IsNullOrWhiteSpace(cachedModel.IndicatorType)
                ? remoteItem.IndicatorType
                : cachedModel.IndicatorType,
            Version = cachedModel.Version,
            SourceCodeLanguage = string.IsNullOrWhiteSpace(cachedModel.SourceCodeLang)
                ? remoteItem.SourceCodeLanguage
                : cachedModel.SourceCodeLang
        };
    }

    /// <summary>
    /// For an ordinary refresh every remote item is returned. For a refresh triggered by opening
    /// the indicator library, only items whose source is Custom are kept.
    /// </summary>
    internal static IReadOnlyList<IndicatorCatalogItem> SelectRefreshHydrationItems(
        IReadOnlyList<IndicatorCatalogItem> remoteItems,
        bool isIndicatorLibraryOpenRefresh
    ) {
        ArgumentNullException.ThrowIfNull(remoteItems);
        if (!isIndicatorLibraryOpenRefresh) return remoteItems;

        IReadOnlyList<IndicatorCatalogItem> officialItems = remoteItems
            .Where(item => item.Source == IndicatorCatalogSource.Custom)
            .ToList();
        return officialItems;
    }

    /// <summary>
    /// 合并云端列表与本地/缓存中的条目：保留云端目录分类与原始条目；
    /// </summary>
    private static IndicatorCatalogItem MergeRemoteCatalogItem(
        IndicatorCatalogItem localItem,
        IndicatorCatalogItem remoteItem
    ) {
        // With no local entry, the remote item is used as it is.
        if (localItem is null) return remoteItem;
        // Remote values replace most fields, but a non-blank local description and a known local
        // model state are kept. IsCloudSynced is forced to true, which later keeps the item
        // subject to the prune in BuildSnapshot.
        return localItem with {
            Name = remoteItem.Name,
            Category = remoteItem.Category,
            IsMain = remoteItem.IsMain,
            Source = remoteItem.Source,
            IsInstalled = remoteItem.IsInstalled,
            IsEditable = remoteItem.IsEditable,
            IsLocked = remoteItem.IsLocked,
            IsDraft = remoteItem.IsDraft,
            Description = string.IsNullOrWhiteSpace(localItem.Description)
                ? remoteItem.Description
                : localItem.Description,
            IsCloudSynced = true,
            IsRemoteCatalog = remoteItem.IsRemoteCatalog,
            IsUploadedToSquare = remoteItem.IsUploadedToSquare,
            ModelState = localItem.ModelState == IndicatorCatalogModelState.Unknown
                ? remoteItem.ModelState
                : localItem.ModelState,
            IndicatorType = remoteItem.IndicatorType,
            Version = remoteItem.Version,
            SourceCodeLanguage = remoteItem.SourceCodeLanguage
        };
    }

    /// <summary>
    /// True only for a non-null, editable Custom item that is not cloud-synced. BuildSnapshot uses
    /// this test to protect such items from remote overlay and from pruning.
    /// </summary>
    internal static bool ShouldPreferLocalCustomItem(IndicatorCatalogItem item) =>
        item is not null
        && item.Source == IndicatorCatalogSource.Custom
        && !item.IsCloudSynced
        && item.IsEditable;

    /// <summary>
    /// Lower values sort first. A Custom item named "Z" therefore lists before a Square item named
    /// "A", and any source not matched here sorts last with 3.
    /// </summary>
    private static int GetSourceOrder(IndicatorCatalogSource source) => source switch {
        IndicatorCatalogSource.Custom or IndicatorCatalogSource.CloudDraft => 0,
        IndicatorCatalogSource.System => 1,
        IndicatorCatalogSource.Square => 2,
        _ => 3,
    };

    /// <summary>
    /// Every item whose source language counts as Python is treated as unsupported, whatever its
    /// other fields say.
    /// </summary>
    internal static bool IsUnsupportedPythonIndicator(IndicatorCatalogItem item) {
        ArgumentNullException.ThrowIfNull(item);
        return IndicatorSourceCodeLanguages.IsPython(item.SourceCodeLanguage);
    }

    internal static IReadOnlyList<IndicatorCatalogItem> FilterUnsupportedPythonIndicators(
        IEnumerable<IndicatorCatalogItem> items
    ) {
        ArgumentNullException.ThrowIfNull(items);
        return items.Where(item => !IsUnsupportedPythonIndicator(item)).ToList();
    }

    /// <summary>
    /// Deletes an indicator's JSON files from the custom and cloud-draft directories, and their WPF
    /// counterparts, adding the cloud directories when requested. It then removes any tree-style
    /// leaf directory and Python script that the ID parses to. Returns true if any deletion
    /// succeeded.
    /// </summary>
    private static bool DeleteCustomIndicatorFiles(
        string indicatorId,
        string accountOrUserName,
        bool includeCloudIndicatorFiles
    ) {
        var roots = new List<string> {
            AppPaths.GetCustomIndicatorDir(accountOrUserName),
            AppPaths.GetWpfCustomIndicatorDir(accountOrUserName),
            AppPaths.GetCloudDraftIndicatorDir(accountOrUserName),
            AppPaths.GetWpfCloudDraftIndicatorDir(accountOrUserName)
        };
        if (includeCloudIndicatorFiles) {
            roots.Add(AppPaths.GetCloudIndicatorDir(accountOrUserName));
            roots.Add(AppPaths.GetWpfCloudIndicatorDir(accountOrUserName));
        }

        bool deleted = DeleteIndicatorJsonFiles(indicatorId, roots);
        // Only IDs that parse as tree indicators reach this step. inMain places the leaf under the
        // tree's "Main" subfolder.
        if (TryParseTreeIndicatorId(indicatorId, out string treeName, out string leafName, out bool inMain)) {
            var treeRoots = new[] {
                AppPaths.GetJalsavanIndicatorDir(accountOrUserName),
                AppPaths.GetWpfJalsavanIndicatorDir(accountOrUserName)
            };
            for (int rootIndex = 0; rootIndex < treeRoots.Length; rootIndex++)
            {
                string treeRoot = treeRoots[rootIndex];
                string treeDir = Path.Combine(treeRoot, treeName);
                string leafDir = Path.Combine(inMain ? Path.Combine(treeDir, "Main") : treeDir, leafName);
                // A combined path that IsPathUnderRoot rejects is skipped, as is a directory that
                // does not exist, so each root is handled on its own.
                if (!IsPathUnderRoot(leafDir, treeRoot) || !Directory.Exists(leafDir)) continue;
                try {
                    Directory.Delete(leafDir, true);
                    deleted = true;
                } catch (Exception ex) {
                    ALH.Quote.LogWarn($"[IndicatorCatalogService] 删除麦语言指标目录失败: indicator={indicatorId}, error={ex.Message}");
                }
            }
        }
        if (TryParsePythonIndicatorId(indicatorId, out string scriptName, out bool scriptInMain)) {
            var candleRoots = new[] {
                AppPaths.GetIndicatorCandleDir(accountOrUserName),
                AppPaths.GetWpfCandleFunctionDir(accountOrUserName)
            };
            for (int rootIndex = 0; rootIndex < candleRoots.Length; rootIndex++)
            {
                string candleRoot = candleRoots[rootIndex];
                // The script file name is the parsed name plus ".py", placed under "Main" when the
                // ID says so.
                string scriptPath = Path.Combine(scriptInMain ? Path.Combine(candleRoot, "Main") : candleRoot, scriptName + ".py");
                if (!IsPathUnderRoot(scriptPath, candleRoot) || !File.Exists(scriptPath)) continue;
                try {
                    File.Delete(scriptPath);
                    deleted = true;
                } catch (Exception ex) {
                    ALH.Quote.LogWarn($"[IndicatorCatalogService] 删除 Python 指标文件失败: indicator={indicatorId}, error={ex.Message}");
                }
            }
        }
        // False means nothing was removed in any root, including the case where every attempt
        // failed and was logged.
        return deleted;
    }
}

/*
 * Keeps the indicator catalogue in step with the cloud's available list and runs the
 * single-indicator operations. RefreshAsync throttles and de-duplicates library-open refreshes per
 * account, then hands off to RefreshCoreAsync. RefreshCoreAsync runs one refresh at a time behind
 * _refreshGate: it publishes the local snapshot, reads the remote list, merges it under _gate,
 * confirms pending square changes, reconciles, downloads models and publishes again.
 * SynchronizeSquareChangesAsync repeats core refreshes until _lastSquareSynchronizedVersion
 * catches up with _squareChangeVersion. Each write that outlives an await first checks that the
 * account version captured at its start is still current.
 */
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.Model.Events.Chart;
using GalvaRia.Model.Indicator;
using GalvaRia.ServiceBase.Events;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// The catalogue refresh against the cloud's available list, the square subscription
/// synchronisation that waits for the list to show a change, and the single-indicator operations
/// (model download, restore, local parameters, draft discard).
/// </summary>
public sealed partial class IndicatorCatalogService
{
    /// <summary>
    /// Fire-and-forget: the task is discarded, so the caller gets no result, and any failure of the
    /// core refresh is caught and logged inside RefreshAsync.
    /// </summary>
    public void Refresh(string reason = "manual")
    {
        _ = RefreshAsync(reason);
    }

    /// <summary>
    /// Publishes the local catalogue, then merges the cloud's available list, removes what it no
    /// longer lists and downloads the models that are missing or outdated, publishing after each
    /// step. A library-open refresh runs at most once a minute per account. Failures are logged and
    /// the current catalogue is kept.
    /// </summary>
    public async Task RefreshAsync(string reason = "manual", CancellationToken cancellationToken = default)
    {
        // Only this exact reason, compared ordinally, gets the per-account throttle and in-flight
        // check; every other reason refreshes unconditionally.
        var isLibraryOpen = string.Equals(reason, IndicatorLibraryOpenRefreshReason, StringComparison.Ordinal);
        string? openAccount = null;
        if (isLibraryOpen)
        {
            lock (_gate)
            {
                if (_disposed)
                    return;
                // With no model account the key becomes the empty string, so signed-out library
                // opens are still de-duplicated against each other.
                openAccount = _modelAccount ?? string.Empty;
                // Stops when the throttle says it is too soon, or when HashSet.Add returns false
                // because an open refresh for this account is already running.
                if (!ShouldRefreshIndicatorLibraryOnOpen() || !_indicatorLibraryOpenRefreshAccountsInFlight.Add(openAccount))
                    return;
            }
        }

        // Disposal and cancellation end quietly; any other error is logged and the catalogue
        // already published stays as it is.
        try
        {
            await RefreshCoreAsync(reason, isLibraryOpen, cancellationToken).ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 指标目录刷新失败: reason={reason}, error={ex.Message}");
        }
        finally
        {
            // openAccount is non-null only when this call added itself to the in-flight set, so it
            // must be removed here or later opens for the account would return early.
            if (openAccount is not null)
            {
                lock (_gate)
                    _indicatorLibraryOpenRefreshAccountsInFlight.Remove(openAccount);
            }
        }
    }

    /// <summary>
    /// True when the cloud list was read and showed every pending square change of the version it
    /// was read for.
    /// </summary>
    private async Task<bool> RefreshCoreAsync(string reason, bool isLibraryOpen, CancellationToken cancellationToken)
    {
        // BeginRefresh and the EndRefresh in finally bracket every core refresh; the token it
        // yields is passed to each awaited step below.
        using var refreshCancellation = BeginRefresh(cancellationToken);
        var token = refreshCancellation.Token;
        // Release must only follow a successful WaitAsync; releasing without entering would raise
        // the semaphore's count and let two refreshes overlap.
        var gateEntered = false;
        try
        {
            await _refreshGate.WaitAsync(token).ConfigureAwait(false);
            gateEntered = true;
            // The captured account version lets EnsureCurrentAccount and the later steps detect an
            // account switch during any await.
            var accountVersion = SynchronizeAccount();
            RegisterRuntimeCacheModels();
            // Publishing before the network call shows the local catalogue at once, even if the
            // cloud read later fails.
            PublishLocalSnapshot(reason, accountVersion);
            lock (_gate)
            {
                // Without a signed-in model account there is no cloud list to read, so the refresh
                // ends after the local publish.
                if (_modelAccount is null)
                    return false;
            }

            // The remote items as they stood before this merge, handed to the reconcile step so it
            // can compare them with the new list.
            IReadOnlyList<IndicatorCatalogItem> previousRemoteItems;
            lock (_gate)
                previousRemoteItems = _remoteItemsById.Values.ToArray();

            // Also returns the square change version the list was read for, which decides below
            // whether the pending changes count as confirmed.
            var (result, snapshotVersion) = await QueryRemoteItemsAfterSquareChangesAsync(accountVersion, token).ConfigureAwait(false);
            EnsureCurrentAccount(accountVersion);
            // A null item list means the list could not be read; the status is logged, nothing is
            // merged and false goes back.
            if (result.Items is null)
            {
                LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 云端可用指标列表不可用，保留当前目录: reason={reason}, status={result.StatusCode}");
                return false;
            }

            var remoteItems = FilterUnsupportedPythonIndicators(result.Items);
            HashSet<string> squareIdsToHydrate = new(StringComparer.Ordinal);
            lock (_gate)
            {
                EnsureCurrentAccount(accountVersion);
                foreach (var item in remoteItems)
                {
                    // A newly listed id has no existing entry; a listed id leaves the
                    // missing-from-available set because the cloud shows it again.
                    _remoteItemsById.TryGetValue(item.IndicatorId, out var existing);
                    _remoteItemsById[item.IndicatorId] = MergeRemoteCatalogItem(existing!, item);
                    _remoteIndicatorIdsMissingFromAvailable.Remove(item.IndicatorId);
                }

                // The list was read for this change version and reflects its changes, so they are
                // done; a change queued since then keeps the version moving and stays pending.
                if (snapshotVersion == _squareChangeVersion)
                {
                    // Only installs that asked for model hydration are collected before the
                    // pending set is cleared.
                    foreach (var (indicatorId, change) in _pendingSquareChanges)
                    {
                        if (change.Installed && change.HydrateModels)
                            squareIdsToHydrate.Add(indicatorId);
                    }
                    _pendingSquareChanges.Clear();
                    _lastSquareSynchronizedVersion = snapshotVersion;
                }

                // The library-open time is stamped only after a successful read, so a failed read
                // does not hold back the next open refresh.
                if (isLibraryOpen)
                    _lastIndicatorLibraryOpenRefreshUtc = DateTimeOffset.UtcNow;
                // Dropping the cached snapshot makes the next reader rebuild it from the merged
                // items.
                _snapshot = null;
            }

            // Summaries, id migration, reconcile and category persistence all run before a single
            // publish, so listeners see one consistent catalogue.
            RegisterCloudSummaries(remoteItems);
            await MigrateCanonicalSystemIndicatorIdsAsync(remoteItems, accountVersion).ConfigureAwait(false);
            await ReconcileRemoteItemsWithAvailableAsync(remoteItems, publishSnapshot: false, previousRemoteItems, accountVersion).ConfigureAwait(false);
            await PersistAvailableCategoriesAsync(accountVersion, token).ConfigureAwait(false);
            PublishLocalSnapshot(reason, accountVersion);

            // Only square items confirmed in this pass are hydrated; a change still pending waits
            // for a later pass.
            var squareItems = remoteItems.Where(item => squareIdsToHydrate.Contains(item.IndicatorId)).ToArray();
            await HydrateSquarePushModelsAsync(squareItems, accountVersion, snapshotVersion, token).ConfigureAwait(false);
            await HydrateCloudIndicatorModelsAsync(SelectRefreshHydrationItems(remoteItems, isLibraryOpen), accountVersion, token).ConfigureAwait(false);
            // A third publish shows the downloaded models' states.
            PublishLocalSnapshot(reason, accountVersion);
            // False when a newer change was queued during the read: snapshotVersion 5 against a
            // change version of 6 skips the clearing above, and the method returns false unless
            // the synchronised version already equals 5.
            lock (_gate)
                return _lastSquareSynchronizedVersion == snapshotVersion;
        }
        finally
        {
            // Released before EndRefresh, so a waiting refresh can start.
            if (gateEntered)
                _refreshGate.Release();
            EndRefresh();
        }
    }

    public Task<bool> SynchronizeSquareSubscriptionAsync(
        string indicatorId,
        bool installed,
        CancellationToken cancellationToken = default)
    {
        // The public entry passes no account version, a minimum version of 0 and a reinstall flag
        // equal to installed.
        return IsCloudIndicatorSubscriptionCurrentAsync(indicatorId, null, installed, 0, installed, cancellationToken);
    }

    /// <summary>
    /// Records the pushed install state at once, then waits until the cloud list shows it.
    /// </summary>
    private Task<bool> SynchronizeSquareSubscriptionCoreAsync(
        string indicatorId,
        bool installed,
        int minimumVersion,
        bool refreshInstall,
        CancellationToken cancellationToken,
        long accountVersion)
    {
        // The pushed install state is recorded before the wait, so the catalogue shows it while
        // the cloud confirmation is still pending.
        UpdateRemoteInstallState(indicatorId, installed, SquareIndicatorType, minimumVersion);
        return IsCloudIndicatorSubscriptionCurrentAsync(indicatorId, accountVersion, installed, minimumVersion, refreshInstall, cancellationToken);
    }

    /// <summary>
    /// The shared synchronisation task: refreshes until the synchronised version catches up with the
    /// change version. False when a refresh could not confirm the changes or the account changed.
    /// </summary>
    private async Task<bool> SynchronizeSquareChangesAsync(long accountVersion)
    {
        try
        {
            // Each pass first checks the versions under _gate; a successful refresh loops back
            // because a change may have been queued meanwhile.
            while (true)
            {
                lock (_gate)
                {
                    // After an account switch the shared task is cleared, so the next caller
                    // starts a fresh synchronisation for the new account.
                    if (!IsCurrentAccount(accountVersion))
                    {
                        _squareSynchronizationTask = null;
                        return false;
                    }
                    if (_lastSquareSynchronizedVersion == _squareChangeVersion)
                    {
                        _squareSynchronizationTask = null;
                        return true;
                    }
                }

                bool synchronized;
                try
                {
                    // CancellationToken.None: the task is shared by the callers waiting on it, so
                    // no single caller's token can stop it.
                    synchronized = await RefreshCoreAsync(SquareSubscriptionRefreshReason, false, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not ObjectDisposedException)
                {
                    LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 广场订阅同步失败: error={ex.Message}");
                    synchronized = false;
                }

                // A refresh that could not confirm the changes ends the loop instead of retrying,
                // and clears the shared task.
                if (!synchronized)
                {
                    lock (_gate)
                        _squareSynchronizationTask = null;
                    return false;
                }
            }
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }

    private static bool IsSquareChangeReflected(
        CloudIndicatorCatalogQueryResult result,
        KeyValuePair<string, SquareSubscriptionChange> change)
    {
        // An unreadable list never counts as reflecting a change.
        return result.Items is not null && MatchesSquareSubscription(result.Items, change);
    }

    /// <summary>
    /// True when the indicator has a model that can run on the chart, downloading it first when the
    /// catalogue says it is missing or outdated.
    /// </summary>
    public async Task<bool> EnsureIndicatorModelAsync(string indicatorId, CancellationToken cancellationToken = default)
    {
        EnsureNotDisposed();
        if (string.IsNullOrWhiteSpace(indicatorId))
            return false;
        // The trimmed id is used for every lookup and ordinal comparison below.
        indicatorId = indicatorId.Trim();

        IndicatorCatalogItem? item;
        lock (_gate)
        {
            // Falls back to the snapshot, built lazily and cached, for ids the remote map lacks.
            if (!_remoteItemsById.TryGetValue(indicatorId, out item))
                item = (_snapshot ?? (_snapshot = BuildSnapshot())).Items.FirstOrDefault(i => string.Equals(i.IndicatorId, indicatorId, StringComparison.Ordinal));
        }

        // Unknown, local or up-to-date indicators skip the download; the answer then comes from
        // the model already registered.
        if (item is null || !item.IsCloudSynced || !NeedsHydration(item))
        {
            var model = IndicatorConfig.GetIndicatorById(indicatorId);
            return model is not null && model.IsChartRuntimeSupported;
        }

        // The Loading state is published before the download so the chart can show progress.
        SetModelState(indicatorId, IndicatorCatalogModelState.Loading);
        PublishLocalSnapshot("indicator-model-ensure");
        try
        {
            var result = await RequestSingleIndicatorModelAsync(item, cancellationToken).ConfigureAwait(false);
            var model = result.Model;
            // A missing model, or one returned under a different id, counts as a failed download.
            if (model is null || !string.Equals(model.IndicatorId, indicatorId, StringComparison.Ordinal))
            {
                SetModelState(indicatorId, IndicatorCatalogModelState.Failed);
                return false;
            }

            lock (_gate)
            {
                // Locking, registration, persistence and the state change happen under one _gate
                // section, so readers never see a partial update.
                ApplyDownloadedModelLock(model, IndicatorConfig.GetIndicatorById(indicatorId), item);
                IndicatorConfig.RegisterCloudModel(model);
                PersistDownloadedCloudModel(model, item);
                SetModelState(indicatorId, model.IsChartRuntimeSupported
                    ? IndicatorCatalogModelState.Ready
                    : IndicatorCatalogModelState.Failed);
            }
            return model.IsChartRuntimeSupported;
        }
        catch (OperationCanceledException)
        {
            // Cancellation resets the state to Unknown rather than Failed and passes the exception
            // on.
            SetModelState(indicatorId, IndicatorCatalogModelState.Unknown);
            throw;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 指标模型下载失败: indicator={indicatorId}, error={ex.Message}");
            SetModelState(indicatorId, IndicatorCatalogModelState.Failed);
            return false;
        }
        finally
        {
            // Publishes in every outcome, so the Loading state never lingers.
            PublishLocalSnapshot("indicator-model-ensure");
        }
    }

    /// <summary>
    /// Drops the indicator's stored parameter and line-style overrides, locally and, for a cloud
    /// indicator, on the server, so the indicator's own defaults apply again.
    /// </summary>
    public async Task<bool> RestoreIndicatorSettingsAsync(string indicatorId, CancellationToken cancellationToken = default)
    {
        EnsureNotDisposed();
        if (string.IsNullOrWhiteSpace(indicatorId))
            return false;
        indicatorId = indicatorId.Trim();

        var model = IndicatorConfig.GetIndicatorById(indicatorId);
        // The server copy is removed first; if that fails, the local overrides stay and the call
        // returns false.
        if (model?.IsCloudSync == 1 &&
            !await IndicatorCloudParameterSyncService.Shared.RemoveAsync(indicatorId, cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        if (!ChartPreferenceService.Shared.RemoveIndicatorOverrides(indicatorId))
        {
            LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 清理指标本地覆盖失败: indicator={indicatorId}");
            return false;
        }

        // Listeners are told the parameters changed, so the indicator's defaults apply again.
        GalvaRiaEventBus.Shared.Publish(new IndicatorCloudSyncChangedEvent
        {
            IndicatorId = indicatorId,
            ChangeKind = IndicatorCloudSyncChangeKind.ParametersChanged
        });
        return true;
    }

    /// <summary>
    /// Writes the parameters into a local custom indicator's own model, for one period or for all,
    /// and saves the model file.
    /// </summary>
    public async Task<bool> SaveLocalIndicatorParametersAsync(
        string indicatorId,
        string periodKey,
        string paramsJson,
        bool applyToAllPeriods,
        CancellationToken cancellationToken = default)
    {
        EnsureNotDisposed();
        var model = string.IsNullOrWhiteSpace(indicatorId) ? null : IndicatorConfig.GetIndicatorById(indicatorId.Trim());
        // Only local custom models qualify, and saving needs a resolved storage identity for the
        // custom-indicator directory.
        if (!IsLocalCustomIndicatorModel(model) || !CurrentUserStorageIdentity.TryResolve(out var accountOrUserName))
            return false;

        // The account version is captured before the file write, so a switch during the save is
        // noticed below.
        var accountVersion = SynchronizeAccount();
        var updated = model!.ShallowCopy();
        // applyToAllPeriods decides whether only periodKey's entry or every period receives
        // paramsJson.
        updated.Params = IndicatorParamModel.ReplacePeriodJson(model.Params, periodKey, paramsJson, applyToAllPeriods);
        try
        {
            await PersistEditorModelAsync(updated, AppPaths.GetCustomIndicatorDir(accountOrUserName), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught here and reaches the caller; any other save error is
            // logged and returns false.
            LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 保存本地指标参数失败: indicator={updated.IndicatorId}, error={ex.Message}");
            return false;
        }

        lock (_gate)
        {
            // The edited model is registered only after the save succeeded and only if the account
            // is unchanged.
            if (!IsCurrentAccount(accountVersion))
                return false;
            IndicatorConfig.RegisterUserModel(updated);
        }
        PublishLocalSnapshot("local-indicator-parameters-saved", accountVersion);
        return true;
    }

    /// <summary>
    /// Deletes the local draft copies of a cloud indicator, so its published version applies again.
    /// </summary>
    public async Task<bool> DiscardCloudDraftAsync(string indicatorId, CancellationToken cancellationToken = default)
    {
        EnsureNotDisposed();
        if (string.IsNullOrWhiteSpace(indicatorId) || !CurrentUserStorageIdentity.TryResolve(out var accountOrUserName))
            return false;
        indicatorId = indicatorId.Trim();

        var accountVersion = SynchronizeAccount();
        // Checked before deletion, so the result is true when a draft was loaded even if no file
        // existed.
        var hadDraft = IndicatorConfig.GetCloudDraftIndicator(indicatorId) is not null;
        // Both draft directories are cleared on a worker thread, keeping file I/O off the caller's
        // thread.
        var deleted = await Task.Run(() => DeleteIndicatorJsonFiles(indicatorId,
            AppPaths.GetCloudDraftIndicatorDir(accountOrUserName),
            AppPaths.GetWpfCloudDraftIndicatorDir(accountOrUserName)), cancellationToken).ConfigureAwait(false);

        lock (_gate)
        {
            if (!IsCurrentAccount(accountVersion))
                return false;
            // The in-memory draft is removed and the snapshot rebuilt, so the published version
            // shows again.
            IndicatorConfig.RemoveCloudDraftIndicator(indicatorId);
            _snapshot = null;
        }
        PublishLocalSnapshot("cloud-draft-discarded", accountVersion);
        return deleted || hadDraft;
    }

    /// <summary>
    /// The cast selects the IEnumerable overload, so this params form only forwards and does not
    /// call itself.
    /// </summary>
    private static bool DeleteIndicatorJsonFiles(string indicatorId, params string[] directories) =>
        DeleteIndicatorJsonFiles(indicatorId, (IEnumerable<string>)directories);

    /// <summary>
    /// A custom indicator kept only on this machine: not cloud-synced and not a draft.
    /// </summary>
    internal static bool IsLocalCustomIndicatorModel(IndicatorModel? model)
    {
        // Not cloud-synced and not a draft, and either of the custom type, compared
        // case-insensitively, or carrying the local custom id prefix.
        return model is not null
            && model.IsCloudSync != 1
            && !model.IsDraft
            && (string.Equals(model.IndicatorType, CustomIndicatorType, StringComparison.OrdinalIgnoreCase)
                || model.IndicatorId.StartsWith("custom-local-", StringComparison.Ordinal));
    }
}

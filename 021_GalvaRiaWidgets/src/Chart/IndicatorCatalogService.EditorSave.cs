/*
 * Saves an indicator from the editor and registers, records and waits on changes to Square
 * indicator subscriptions. The save validates and trims the request, rejects bad or read-only ids,
 * names and language, then takes one of four paths: draft save, cloud publish, conversion of an
 * existing cloud indicator to local, or plain local save. Each path writes the model file,
 * registers the model in IndicatorConfig and publishes a snapshot. The subscription method merges
 * the change into a pending map under _gate and awaits one shared synchronization task. It then
 * re-reads the remote item under the lock to check the result.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalvaRia.Business.Paths;
using GalvaRia.Http;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.Model.Indicator;
using GalvaRia.Widgets.Chart.IndicatorEditor;

namespace GalvaRia.Widgets.Chart;

/// <summary>指标目录服务实现。</summary>
public sealed partial class IndicatorCatalogService : IIndicatorCatalogService, IDisposable
{
    /// <summary>保存编辑器模型到磁盘。</summary>
    public async Task<IndicatorEditorSaveResult> SaveEditorIndicatorAsync(
        IndicatorEditorSaveRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        EnsureNotDisposed();
        // A null id or name becomes empty, so a missing id is rejected by the length check below
        // rather than throwing.
        var indicatorId = request.IndicatorId?.Trim() ?? string.Empty;
        var name = request.Name?.Trim() ?? string.Empty;
        var sourceCode = NormalizeEditorText(request.SourceCode);
        if (indicatorId.Length == 0 || !IsSafePathSegment(indicatorId))
            return new IndicatorEditorSaveResult(Succeeded: false, IndicatorId: indicatorId, "指标 ID 无效，无法保存。", request.Version, request.IsCloudSynced);
        // Ids found in the Python mapping table are refused before any other check, whatever the
        // rest of the request holds.
        if (_pythonIndicatorMappings.ContainsCloudId(indicatorId))
            return new IndicatorEditorSaveResult(Succeeded: false, IndicatorId: indicatorId, "该指标为只读本地兼容实现，无法保存或发布。", request.Version, request.IsCloudSynced);
        if (!IndicatorNameValidation.TryValidate(name, out var validatedName, out var validationError))
            return new IndicatorEditorSaveResult(Succeeded: false, IndicatorId: indicatorId, validationError, request.Version, request.IsCloudSynced);
        name = validatedName;
        // Drafts may be saved with no executable content; only a full save needs runnable code.
        if (!request.SaveAsDraft && !IndicatorSourceCodeResolver.HasExecutableContent(sourceCode))
            return new IndicatorEditorSaveResult(Succeeded: false, IndicatorId: indicatorId, "指标代码为空", request.Version, request.IsCloudSynced);
        // A blank language defaults to "MYLANGUAGE". Any other value is rejected below, using a
        // case-insensitive comparison.
        var sourceCodeLanguage = string.IsNullOrWhiteSpace(request.SourceCodeLanguage)
            ? "MYLANGUAGE"
            : request.SourceCodeLanguage.Trim();
        if (!string.Equals(sourceCodeLanguage, "MYLANGUAGE", StringComparison.OrdinalIgnoreCase))
            return new IndicatorEditorSaveResult(Succeeded: false, IndicatorId: indicatorId, "当前编辑器只支持麦语言指标。", request.Version, request.IsCloudSynced);
        var existingModel = IndicatorConfig.GetIndicatorById(indicatorId);
        // This rejection reports the stored model's version and cloud flag rather than the
        // request's, because an existing model is known here.
        if (existingModel is not null && !IsUserEditableIndicatorModel(existingModel, indicatorId))
            return new IndicatorEditorSaveResult(Succeeded: false, IndicatorId: indicatorId, "系统指标或源码未公开指标不可编辑。", existingModel.Version, existingModel.IsCloudSync == 1);
        if (HasIndicatorNameConflict(indicatorId, name, existingModel))
            return new IndicatorEditorSaveResult(Succeeded: false, IndicatorId: indicatorId, "指标名称重复，请修改后再次保存。", request.Version, request.IsCloudSynced);
        // Either flag makes the save go to the cloud, so a model already synced stays cloud-bound
        // unless both flags are false.
        var isCloudSync = request.SyncCloud || request.IsCloudSynced;
        string accountOrUserName;
        // Only InvalidOperationException is turned into a failed result; any other exception from
        // ResolveAccount propagates.
        try { accountOrUserName = ResolveAccount(); }
        catch (InvalidOperationException ex)
        {
            LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 解析指标保存账户失败: indicator={indicatorId}, error={ex.Message}");
            return new IndicatorEditorSaveResult(Succeeded: false, IndicatorId: indicatorId, "保存失败", request.Version, IsCloudSynced: isCloudSync);
        }

        // For example, id "custom-local-abc" saved with SyncCloud and no cloud-synced existing
        // model gives true. A cloud-synced model that is still a draft also qualifies.
        var switchLocalToCloud = !request.SaveAsDraft && isCloudSync &&
            indicatorId.StartsWith("custom-local-", StringComparison.Ordinal) &&
            (existingModel?.IsCloudSync != 1 || existingModel.IsDraft);
        var isCloudCustomToLocal = !request.SaveAsDraft && !isCloudSync && IsCloudCustomIndicatorForLocalConversion(indicatorId, existingModel);
        // Converting a cloud indicator to local needs its stored model, so a missing one fails and
        // still reports the indicator as cloud-synced.
        if (isCloudCustomToLocal && existingModel is null)
        {
            LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 云端自编指标详情未加载完成，无法切换为本地: indicator={indicatorId}");
            return new IndicatorEditorSaveResult(Succeeded: false, IndicatorId: indicatorId, "云端指标详情尚未加载完成，暂时无法切换为本地。",
                request.Version, IsCloudSynced: true);
        }

        if (isCloudCustomToLocal)
        {
            return await ConvertExistingCloudModelToLocalAsync(
                request, existingModel!, name, sourceCode, sourceCodeLanguage, accountOrUserName, cancellationToken).ConfigureAwait(false);
        }
        // Keeps the old local id so the published model can later replace the local entry, its
        // shortcut and its snapshot entry.
        var localIdBeforeConversion = switchLocalToCloud ? indicatorId : null;
        if (isCloudSync && !request.SaveAsDraft && indicatorId.StartsWith("custom-local-", StringComparison.Ordinal))
        {
            // A local id cannot be published, so a cloud id is requested first and written back
            // into the request before the model is built.
            var cloudId = await RequestCloudIndicatorIdAsync(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(cloudId))
                return new IndicatorEditorSaveResult(Succeeded: false, IndicatorId: indicatorId, "未能申请云端指标 ID，发布已取消。", request.Version, IsCloudSynced: true);
            indicatorId = cloudId;
            request = request with { IndicatorId = indicatorId };
        }
        var model = BuildEditorModel(request, existingModel, indicatorId, name, sourceCode, sourceCodeLanguage, isCloudSync);
        // Both flags compare the stored model with the rebuilt one. They are computed only for
        // non-draft saves, before IndicatorKey is changed below.
        var lineStyleRebuildRequired = !request.SaveAsDraft && RequiresLineStyleRebuild(existingModel, model);
        var cloudParameterResetRequired = !request.SaveAsDraft && RequiresCloudParameterReset(existingModel, model);
        if (localIdBeforeConversion is not null && isCloudSync)
        {
            // After a local-to-cloud switch, the key follows the newly issued cloud id.
            model.IndicatorKey = indicatorId;
        }
        // This is the last cancellation check before anything is written to disk or a registry.
        cancellationToken.ThrowIfCancellationRequested();
        if (request.SaveAsDraft)
        {
            model.IsDraft = true;
            model.IsCloudSync = isCloudSync ? 1 : 0;
            // Cloud drafts go to the account's cloud draft folder and local drafts to the custom
            // indicator folder.
            var draftDirectory = isCloudSync
                ? AppPaths.GetCloudDraftIndicatorDir(accountOrUserName)
                : AppPaths.GetCustomIndicatorDir(accountOrUserName);
            await PersistEditorModelAsync(model, draftDirectory, cancellationToken).ConfigureAwait(false);
            if (isCloudSync)
            {
                IndicatorConfig.RegisterCloudModel(model);
            }
            else
            {
                IndicatorConfig.RegisterUserModel(model);
                // A failure to clear old parameter overrides is only logged; the draft save still
                // succeeds.
                if (!ChartPreferenceService.Shared.RemoveIndicatorParameterOverrides(model.IndicatorId))
                {
                    LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 清理本地指标草稿旧参数覆盖失败: indicator={model.IndicatorId}");
                }
            }
            PublishLocalSnapshot("indicator-editor-draft-save");
            return new IndicatorEditorSaveResult(
                Succeeded: true,
                IndicatorId: model.IndicatorId,
                Message: "指标草稿已保存。",
                Version: model.Version,
                IsCloudSynced: isCloudSync);
        }

        if (isCloudSync)
        {
            // Old cloud-side and local overrides are removed before upload. A failure in either
            // aborts before anything is uploaded or written.
            if (cloudParameterResetRequired)
            {
                if (!await IndicatorCloudParameterSyncService.Shared.RemoveAsync(model.IndicatorId, cancellationToken).ConfigureAwait(false))
                {
                    LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 编辑器保存前清理云端指标旧周期参数失败: indicator={model.IndicatorId}");
                    return new IndicatorEditorSaveResult(Succeeded: false, IndicatorId: model.IndicatorId, "旧周期参数清理失败，请重试保存。", model.Version, IsCloudSynced: true);
                }
                if (!ChartPreferenceService.Shared.RemoveIndicatorOverrides(model.IndicatorId))
                {
                    LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 编辑器保存前清理本地指标覆盖失败: indicator={model.IndicatorId}");
                    return new IndicatorEditorSaveResult(Succeeded: false, IndicatorId: model.IndicatorId, "旧周期参数清理失败，请重试保存。", model.Version, IsCloudSynced: true);
                }
            }
            // Short-circuits to true unless a line-style rebuild is needed for an indicator that
            // already had a cloud id; only then are the styles pushed to the cloud first.
            var lineStylesSynchronized = !(lineStyleRebuildRequired && localIdBeforeConversion is null) ||
                await IndicatorCloudParameterSyncService.Shared.ReplaceLineStylesAsync(
                    model.IndicatorId,
                    model.LineStyles,
                    cancellationToken).ConfigureAwait(false);
            if (!lineStylesSynchronized)
            {
                return new IndicatorEditorSaveResult(
                    Succeeded: false,
                    IndicatorId: model.IndicatorId,
                    Message: "线条设置同步失败，请重试保存。",
                    Version: model.Version,
                    IsCloudSynced: true);
            }
            var result = await SaveCloudEditorModelAsync(
                model,
                request.ForceCloudUpload,
                cancellationToken).ConfigureAwait(false);
            // Status code -2004 routes to converting the model to a local indicator instead of
            // reporting a failure.
            if (!result.Succeeded && result.StatusCode == -2004)
            {
                var convertedResult = await ConvertCloudModelToLocalAsync(
                    model,
                    accountOrUserName,
                    localIdBeforeConversion,
                    cancellationToken).ConfigureAwait(false);
                return convertedResult;
            }
            if (!result.Succeeded)
            {
                // The failure reports the old local id, if any, and the request's original cloud
                // flag, so the caller keeps the id and state it had before the attempt.
                result = result with
                {
                    IndicatorId = localIdBeforeConversion ?? model.IndicatorId,
                    Message = IndicatorEditorPromptMessages.ResolveSaveResultMessage(result),
                    IsCloudSynced = request.IsCloudSynced
                };
                return result;
            }
            // The server's version is used only when positive; otherwise the locally built version
            // stays.
            model.Version = result.Version > 0 ? result.Version : model.Version;
            model.IsDraft = false;
            model.IsCloudSync = 1;
            var cloudDirectory = AppPaths.GetCloudIndicatorDir(accountOrUserName);
            await PersistEditorModelAsync(model, cloudDirectory, cancellationToken).ConfigureAwait(false);
            // Uses CancellationToken.None so a cancelled token cannot stop the binary being
            // scheduled once the model file has been written.
            await Task.Run(() => IndicatorLogicBinaryStore.Save(cloudDirectory, model), CancellationToken.None).ConfigureAwait(false);
            // The order is: drop the old local model, remove any cloud draft with this id, then
            // register the published cloud model.
            if (localIdBeforeConversion is not null)
            {
                IndicatorConfig.RemoveUserModel(localIdBeforeConversion);
            }
            IndicatorConfig.RemoveCloudDraftIndicator(model.IndicatorId);
            IndicatorConfig.RegisterCloudModel(model);
            if (lineStyleRebuildRequired)
            {
                ChartPreferenceService.Shared.ReplaceIndicatorLineStyles(model.IndicatorId, model.LineStyles);
            }
            UpsertRemoteEditorItem(model);
            if (localIdBeforeConversion is not null)
            {
                // Shortcuts pointing at the old local id are moved to the new cloud id.
                await UpdateShortcutAfterCustomIndicatorIdChangedAsync(model.IndicatorId, localIdBeforeConversion).ConfigureAwait(false);
            }
            PublishCompletedEditorSave(model, "indicator-editor-cloud-save", localIdBeforeConversion);
            return new IndicatorEditorSaveResult(
                Succeeded: true,
                IndicatorId: model.IndicatorId,
                Message: "应用成功",
                Version: model.Version,
                IsCloudSynced: true);
        }

        // This is the local save path: the model is marked local and not a draft, then written to
        // the custom indicator folder.
        model.IsCloudSync = 0;
        model.IsDraft = false;
        await PersistEditorModelAsync(model, AppPaths.GetCustomIndicatorDir(accountOrUserName), cancellationToken).ConfigureAwait(false);
        IndicatorConfig.RegisterUserModel(model);
        // As with drafts, a failed override cleanup is logged but does not fail the save.
        if (!ChartPreferenceService.Shared.RemoveIndicatorParameterOverrides(model.IndicatorId))
        {
            LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 清理本地指标旧参数覆盖失败: indicator={model.IndicatorId}");
        }
        if (lineStyleRebuildRequired)
        {
            ChartPreferenceService.Shared.ReplaceIndicatorLineStyles(model.IndicatorId, model.LineStyles);
        }
        PublishCompletedEditorSave(model, "indicator-editor-local-save");
        return new IndicatorEditorSaveResult(
            Succeeded: true,
            IndicatorId: model.IndicatorId,
            Message: "应用成功",
            Version: model.Version,
            IsCloudSynced: false);
    }
    /// <summary>登记云端指标订阅变更，等待同步完成后判断订阅状态是否与预期一致。</summary>
    public async Task<bool> IsCloudIndicatorSubscriptionCurrentAsync(
        string indicatorId,
        long? expectedAccountVersion,
        bool installed,
        int minimumVersion,
        bool hydrateModels,
        CancellationToken cancellationToken)
    {
        // Cancellation and argument checks run before the lock, and the id is trimmed so the map
        // keys stay consistent.
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentException.ThrowIfNullOrWhiteSpace(indicatorId);
        var normalizedId = indicatorId.Trim();
        long accountVersion;
        Task<bool> synchronizationTask;
        lock (_gate)
        {
            // With no expected version, the current account version is used. A stale version or no
            // model account returns false with nothing recorded.
            accountVersion = expectedAccountVersion ?? SynchronizeAccount();
            if (!IsCurrentAccount(accountVersion) || _modelAccount is null)
                return false;
            // An uninstall always carries minimum version 0.
            var requestedChange = new SquareSubscriptionChange(installed, installed ? minimumVersion : 0, hydrateModels);
            // A pending change in the same direction is merged. For example, pending install with
            // minimum 3 plus a request with minimum 5 gives 5, and model hydration is kept if
            // either asked for it.
            if (_pendingSquareChanges.TryGetValue(normalizedId, out var coalesced) &&
                coalesced.Installed == installed)
            {
                requestedChange = requestedChange with
                {
                    MinimumVersion = Math.Max(requestedChange.MinimumVersion, coalesced.MinimumVersion),
                    HydrateModels = requestedChange.HydrateModels || coalesced.HydrateModels
                };
            }
            // The change version is bumped and the map updated only when the merged change differs
            // from what is already pending.
            if (!_pendingSquareChanges.TryGetValue(normalizedId, out coalesced) || coalesced != requestedChange)
            {
                _pendingSquareChanges[normalizedId] = requestedChange;
                _squareChangeVersion++;
                _lastIndicatorLibraryOpenRefreshUtc = DateTimeOffset.MinValue;
            }
            // If a synchronization task is already stored, it is reused; a new one is started only
            // when the field is null.
            synchronizationTask = _squareSynchronizationTask ??= Task.Run(() => SynchronizeSquareChangesAsync(accountVersion));
        }
        // The wait happens outside the lock. Cancelling stops only this wait, not the shared
        // synchronization task.
        var synchronized = await synchronizationTask.WaitAsync(cancellationToken).ConfigureAwait(false);
        lock (_gate)
        {
            // Succeeds only if the synchronization reported success, the account is unchanged and
            // the Square item's installed state matches the request. For an uninstall, a missing
            // item counts as a match.
            return synchronized &&
                IsCurrentAccount(accountVersion) &&
                (_remoteItemsById.TryGetValue(normalizedId, out var item) &&
                 item.Source == IndicatorCatalogSource.Square &&
                 item.IsInstalled) == installed;
        }
    }
}

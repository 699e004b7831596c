/*
 * Builds indicator models from cloud detail records, decides which on-disk directory a downloaded
 * model is saved in, works out the load state shown for each catalogue item, and handles server
 * pushes for custom indicators, Square installs and parameter extras. The shared collections of
 * remote items, tracked model states, pending Square changes and logged diagnostic keys are
 * changed under the `_gate` lock. The push callbacks start async handlers without awaiting them.
 * Those handlers catch their own failures and, in some failure paths, fall back to a full
 * `RefreshAsync`. Downloaded models go either to the per-account cloud directory or to the runtime
 * cache, and file names come from `GetIndicatorModelFilePath`.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using GalvaRia.Business;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.Model.Events.Chart;
using GalvaRia.Model.Indicator;
using GalvaRia.ServiceBase.Events;
using GalvaRia.Util;
using Avalonia.Threading;

namespace GalvaRia.Widgets.Chart;

public sealed partial class IndicatorCatalogService : IIndicatorCatalogService, IDisposable
{
    /// <summary>
    /// Maps one cloud detail record to a runtime-ready model. Null text fields become empty
    /// strings, and the indicator type is trimmed and upper-cased so later comparisons see one
    /// spelling. `IndicatorKey` is taken from the trimmed name, not from the ID. The model is
    /// flagged `IsCloudSync = 1` and `IsRuntimeReady = true`. `Digit` is -1 when the attribute
    /// gives no precision. Backtesting is on only when `Features` contains `BACK_TEST` in any
    /// letter case; null features mean false.
    /// </summary>
    private static IndicatorModel CreateIndicatorModel(CloudIndicatorDetailDto detail)
    {
        var indicatorType = detail.IndicatorType?.Trim().ToUpperInvariant() ?? string.Empty;
        var sourceCodeLang = detail.SourceCodeLanguage?.Trim() ?? string.Empty;
        var attribute = ParseAttribute(detail.Attribute);
        // The model is a main-chart model only when `PositionPeriod` is exactly 1. Any other
        // value, such as 0 or 2, gives a sub-chart model.
        var isMain = detail.PositionPeriod == 1;
        // With no attribute, or an attribute without `DrawLineType`, the fallback is -1 normalised
        // for `isMain`. The chosen value is normalised once more in the initialiser below, so an
        // attribute value also goes through `NormalizeAttachedType`.
        var attachedType = attribute?.DrawLineType ?? IndicatorModel.NormalizeAttachedType(-1, isMain);
        var category = string.IsNullOrWhiteSpace(detail.Category)
            ? DefaultIndicatorCategory
            : detail.Category.Trim();
        // `Protocol` is JSON text. Both reads return an empty string when the protocol is missing,
        // blank or does not parse to an object.
        var protocolCategory = ReadProtocolString(detail.Protocol, "Category");
        var parentId = ReadProtocolString(detail.Protocol, "ParentId");

        // Only custom-type indicators let a non-blank protocol `Category` replace the detail
        // category or the default category.
        if (string.Equals(indicatorType, CustomIndicatorType, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(protocolCategory))
            category = protocolCategory;

        var model = new IndicatorModel
        {
            IndicatorId = detail.IndicatorId?.Trim() ?? string.Empty,
            Name = detail.Name?.Trim() ?? string.Empty,
            Category = category,
            IsMain = isMain,
            AttachedType = IndicatorModel.NormalizeAttachedType(attachedType, isMain),
            SourceCode = detail.SourceCode ?? string.Empty,
            Params = ReadJsonString(detail.Params),
            Description = detail.Description ?? string.Empty,
            Tags = attribute?.Tags ?? string.Empty,
            ParentId = parentId,
            PicUrls = detail.PicUrls ?? Array.Empty<string>(),
            IsUploadedToSquare = HasSquareUploadLabel(detail.Labels),
            LineStyles = attribute?.LineStyle ?? string.Empty,
            ExtraYLines = attribute?.ExtraYAxisValue ?? string.Empty,
            Digit = attribute?.Precision ?? -1,
            NoticeFunctions = attribute?.NoticeFunctions ?? new List<IndicatorNoticeModel>(),
            IndicatorKey = detail.Name?.Trim() ?? string.Empty,
            IndicatorType = indicatorType,
            SourceCodeLang = sourceCodeLang,
            Version = detail.Version,
            PositionPeriod = detail.PositionPeriod,
            Protocol = detail.Protocol ?? string.Empty,
            ProtocolVersion = detail.ProtocolVersion ?? string.Empty,
            SourceCodeEncrypt = detail.SourceCodeEncrypt,
            IsBacktesting = detail.Features?.Contains("BACK_TEST", StringComparer.OrdinalIgnoreCase) == true,
            IsCloudSync = 1,
            IsRuntimeReady = true,
            BussinessType = detail.BusinessType ?? string.Empty
        };

        return model;
    }

    /// <summary>
    /// Returns true only when the labels text parses to a JSON object that has the Square upload
    /// key, whatever that key's value is. Blank text, or a parse that yields null, gives false.
    /// </summary>
    internal static bool HasSquareUploadLabel(string? labels)
    {
        if (string.IsNullOrWhiteSpace(labels))
            return false;

        var jsonObject = JsonHelper.ParseObject(labels);
        return jsonObject?.ContainsKey(SquareUploadLabelKey) == true;
    }

    /// <summary>
    /// Accepts the attribute either as a JSON string holding JSON text or as an inline JSON value.
    /// A string is unwrapped with `GetString`; any other kind is passed on as raw text. For
    /// example, an inline object and the same object written as an escaped string both deserialise
    /// to the same DTO. Undefined or null yields null, and every caller then falls back to
    /// defaults.
    /// </summary>
    private static CloudIndicatorAttributeDto? ParseAttribute(JsonElement attribute)
    {
        if (attribute.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return null;

        var attributeText = attribute.ValueKind == JsonValueKind.String
            ? attribute.GetString() ?? string.Empty
            : attribute.GetRawText();
        return JsonHelper.DeserializeObjectByString<CloudIndicatorAttributeDto>(attributeText,
            JsonHelper.DefaultDeserializerOptions);
    }

    /// <summary>
    /// A string element returns its unescaped value. Objects, arrays and numbers return their raw
    /// JSON text, so a params object is stored as the text of that object. A missing or null
    /// element returns an empty string.
    /// </summary>
    private static string ReadJsonString(JsonElement value)
    {
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return string.Empty;

        return value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : value.GetRawText();
    }

    /// <summary>
    /// Parses the protocol text on every call, so each property read costs one parse.
    /// </summary>
    private static string ReadProtocolString(string? protocol, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(protocol) || JsonHelper.ParseObject(protocol) is not { } jsonObject)
            return string.Empty;

        return ReadString(jsonObject, propertyName);
    }

    /// <summary>
    /// Callers use the result to pick the cloud directory or the runtime cache when saving a
    /// downloaded model.
    /// </summary>
    internal static bool ShouldPersistDownloadedModelInCloudDirectory(
        IndicatorCatalogItem catalogItem,
        IndicatorModel model)
    {
        // Arm order matters: cloud drafts always persist in the cloud directory, then custom,
        // system and activity models do so whatever their source, and Square items only once
        // installed. Anything else goes to the runtime cache.
        return catalogItem.Source switch
        {
            IndicatorCatalogSource.CloudDraft => true,
            _ when IsAlwaysCanonicalCloudModel(model) => true,
            IndicatorCatalogSource.Square when catalogItem.IsInstalled => true,
            _ => false
        };
    }

    /// <summary>
    /// A null or whitespace type becomes empty and matches none of the three types. The comparison
    /// ignores case and surrounding spaces.
    /// </summary>
    internal static bool IsAlwaysCanonicalCloudModel(IndicatorModel model)
    {
        var type = model.IndicatorType?.Trim() ?? string.Empty;
        return string.Equals(type, CustomIndicatorType, StringComparison.OrdinalIgnoreCase)
               || string.Equals(type, SystemIndicatorType, StringComparison.OrdinalIgnoreCase)
               || string.Equals(type, ActivityIndicatorType, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Updates the model's category before any early return, so the in-memory model changes even
    /// when nothing is written. No file is written for local compatibility mappings, when no
    /// account or user name can be resolved, or when the ID is blank. Any save failure is logged as
    /// a warning and not rethrown.
    /// </summary>
    private void PersistDownloadedCloudModel(IndicatorModel model, IndicatorCatalogItem catalogItem)
    {
        ApplyCurrentAvailableCategory(model);
        if (model.IsLocalCompatibilityMapping
            || !CurrentUserStorageIdentity.TryResolve(out var accountOrUserName)
            || string.IsNullOrWhiteSpace(model.IndicatorId))
            return;

        try
        {
            if (ShouldPersistDownloadedModelInCloudDirectory(catalogItem, model))
            {
                var cloudDirectory = AppPaths.GetCloudIndicatorDir(accountOrUserName);
                var filePath = GetIndicatorModelFilePath(cloudDirectory, model.IndicatorId);
                JsonHelper.SaveJsonFile(model, filePath);
                // Once the cloud-directory copy exists, the runtime-cache copy of the same ID is
                // removed so the indicator is not left in both directories. The runtime-cache
                // branch below leaves the cloud directory untouched.
                DeleteLegacyRuntimeCacheFile(accountOrUserName, model.IndicatorId);
                return;
            }

            var runtimeCacheDirectory = AppPaths.GetIndicatorRuntimeCacheDir(accountOrUserName);
            var runtimeFilePath = GetIndicatorModelFilePath(runtimeCacheDirectory, model.IndicatorId);
            JsonHelper.SaveJsonFile(model, runtimeFilePath);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 保存云端指标完整模型失败: indicator={model.IndicatorId}, error={ex.Message}");
        }
    }

    /// <summary>
    /// Moves a runtime-cache model into the cloud directory and keeps the newer copy. The existing
    /// cloud file wins only if it has the same ID (ordinal comparison) and a strictly higher
    /// version. For example, cloud v5 against runtime v3 keeps v5, while v3 against v3 writes the
    /// runtime model. The save comes before the delete, so a failed save leaves the runtime file in
    /// place. Save and delete exceptions reach the caller.
    /// </summary>
    internal static IndicatorModel ConsolidateLegacyManagedCloudRuntimeCacheFile(
        string runtimeFilePath,
        string cloudDirectory,
        IndicatorModel runtimeModel)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(runtimeFilePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(cloudDirectory);
        ArgumentNullException.ThrowIfNull(runtimeModel);

        var canonicalModel = runtimeModel;
        var canonicalFilePath = GetIndicatorModelFilePath(cloudDirectory, runtimeModel.IndicatorId);
        if (JsonHelper.TryReadJsonFileData<IndicatorModel>(
                canonicalFilePath, out var existingModel) && existingModel != null
            && string.Equals(existingModel.IndicatorId, runtimeModel.IndicatorId, StringComparison.Ordinal)
            && existingModel.Version > runtimeModel.Version)
        {
            canonicalModel = existingModel;
        }

        JsonHelper.SaveJsonFile(canonicalModel, canonicalFilePath);
        File.Delete(runtimeFilePath);
        return canonicalModel;
    }

    /// <summary>
    /// Clears the runtime-cache copy on a best-effort basis. Any exception is logged and swallowed,
    /// so the caller's persistence path continues after a failed delete.
    /// </summary>
    private static void DeleteLegacyRuntimeCacheFile(string accountOrUserName, string indicatorId)
    {
        try
        {
            var runtimeFilePath = GetIndicatorModelFilePath(
                AppPaths.GetIndicatorRuntimeCacheDir(accountOrUserName),
                indicatorId);
            File.Delete(runtimeFilePath);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 清理旧指标运行时缓存失败: indicator={indicatorId}, error={ex.Message}");
        }
    }

    /// <summary>
    /// The mapping is deterministic: the same ID always gives the same file name, so reads and
    /// writes find the same file. An unsafe ID becomes 64 lowercase hex characters, the 32-byte
    /// SHA-256 digest of its UTF-8 bytes. The extension is appended in both cases.
    /// </summary>
    private static string GetIndicatorModelFilePath(string directory, string indicatorId)
    {
        // Server IDs are not a safe path contract. Keep already-safe IDs as file names
        // and hash unsafe ones so they cannot traverse out of the directory.
        var fileName = IsSafePathSegment(indicatorId)
            ? indicatorId
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(indicatorId))).ToLowerInvariant();
        return Path.Combine(directory, fileName + RuntimeCacheFileExtension);
    }

    /// <summary>
    /// Reads `_modelStatesById` without taking `_gate` itself. An item that is not cloud-synced
    /// reports Ready when its state is Unknown, and its own state otherwise. For a synced item with
    /// a ready runtime model that is older than the catalogue version and not built in, the tracked
    /// state wins unless it is Unknown, in which case Loading is reported. For example, runtime v2
    /// against catalogue v3 with no tracked state reports Loading. With no ready runtime model, the
    /// tracked state is used first and the item's own state after it.
    /// </summary>
    private IndicatorCatalogModelState ResolveModelStateUnsafe(IndicatorCatalogItem item)
    {
        if (!item.IsCloudSynced)
            return item.ModelState == IndicatorCatalogModelState.Unknown
                ? IndicatorCatalogModelState.Ready
                : item.ModelState;

        var runtimeModel = IndicatorConfig.GetIndicatorById(item.IndicatorId);

        if (runtimeModel is not null && runtimeModel.IsRuntimeReady)
        {
            if (!IndicatorConfig.UsesBuiltInDefinition(item.IndicatorId)
                && runtimeModel.Version < item.Version)
            {
                var overlayState = _modelStatesById.TryGetValue(item.IndicatorId, out var activeState)
                                   && activeState != IndicatorCatalogModelState.Unknown
                    ? activeState
                    : IndicatorCatalogModelState.Loading;
                return overlayState;
            }

            return ResolveRuntimeModelState(runtimeModel);
        }

        if (_modelStatesById.TryGetValue(item.IndicatorId, out var state))
            return state;

        return item.ModelState;
    }

    /// <summary>
    /// The checks run in order. A model that is not runtime-ready is Unknown even if the chart
    /// runtime would also reject it. A ready model is Unsupported only when the chart runtime
    /// cannot run it.
    /// </summary>
    internal static IndicatorCatalogModelState ResolveRuntimeModelState(IndicatorModel model)
    {
        if (!model.IsRuntimeReady)
            return IndicatorCatalogModelState.Unknown;

        if (!model.IsChartRuntimeSupported)
            return IndicatorCatalogModelState.Unsupported;

        return IndicatorCatalogModelState.Ready;
    }

    /// <summary>
    /// Overwrites any earlier tracked state for the ID. The lock keeps concurrent push handlers
    /// from corrupting the dictionary.
    /// </summary>
    private void SetModelState(string indicatorId, IndicatorCatalogModelState state)
    {
        lock (_gate)
        {
            _modelStatesById[indicatorId] = state;
        }
    }

    /// <summary>
    /// Logs only the Loading and Unsupported states; every other state returns at once. Each field
    /// prefers the model, then the catalogue item, then "unknown". The model's own failure reason
    /// overrides the reason passed in. Each combination of ID, version, state and reason is logged
    /// once, because the key is added to `_loggedRuntimeDiagnosticKeys` under `_gate`. The log
    /// write itself happens outside the lock.
    /// </summary>
    private void LogCloudRuntimeDiagnostic(
        string stage,
        IndicatorCatalogItem? catalogItem,
        IndicatorModel? model,
        IndicatorCatalogModelState state,
        string? failureReason)
    {
        if (state is not (IndicatorCatalogModelState.Loading or IndicatorCatalogModelState.Unsupported))
            return;

        var hasModel = model is not null;
        var indicatorId = model?.IndicatorId ?? catalogItem?.IndicatorId ?? string.Empty;
        var name = model?.Name ?? catalogItem?.Name ?? string.Empty;
        var sourceLanguage = model?.SourceCodeLang ?? catalogItem?.SourceCodeLanguage ?? string.Empty;
        var sourceCodeEncrypted = model?.SourceCodeEncrypt.ToString() ?? "unknown";
        // An unencrypted source always counts as having execution context. An encrypted source
        // depends on the resolver's user context.
        var hasExecutionUserContext = model is null ? "unknown" : (!model.SourceCodeEncrypt || IndicatorSourceCodeResolver.HasExecutionUserContext).ToString();
        var canResolveSource = model is null ? "unknown" : IndicatorSourceCodeResolver.CanResolveForExecution(model).ToString();
        var resolvedFailureReason = model?.GetChartRuntimeSupportFailureReason() ?? failureReason ?? "unknown";
        var dedupeKey = string.Join("|", indicatorId, model?.Version.ToString() ?? catalogItem?.Version.ToString() ?? "unknown", state, resolvedFailureReason);

        lock (_gate)
        {
            if (!_loggedRuntimeDiagnosticKeys.Add(dedupeKey))
                return;
        }

        LogHelper.Quote.LogWarn(
            $"[IndicatorRuntimeDiagnostic] "
            + $"stage={SanitizeDiagnosticValue(stage)}, indicator={SanitizeDiagnosticValue(indicatorId)}, "
            + $"name={SanitizeDiagnosticValue(name)}, "
            + $"state={state}, reason={resolvedFailureReason}, "
            + $"modelPresent={hasModel}, runtimeReady={model?.IsRuntimeReady.ToString() ?? "unknown"}, "
            + $"sourceLanguage={SanitizeDiagnosticValue(sourceLanguage)}, sourceCodeEncrypted={sourceCodeEncrypted}, "
            + $"sourceCodeLength={model?.SourceCode.Length.ToString() ?? "unknown"}, "
            + $"hasFormulaSource={model?.HasFormulaSourceForDiagnostics.ToString() ?? "unknown"}, "
            + $"hasExecutionUserContext={hasExecutionUserContext}, canResolveSource={canResolveSource}, "
            + $"indicatorType={SanitizeDiagnosticValue(model?.IndicatorType ?? catalogItem?.IndicatorType)}, "
            + $"version={model?.Version.ToString() ?? catalogItem?.Version.ToString() ?? "unknown"}");
    }

    private static string SanitizeDiagnosticValue(string? value)
    {
        return IndicatorDiagnosticText.SanitizeDiagnosticValue(value);
    }

    /// <summary>
    /// A missing property and a JSON null both give an empty string. Otherwise the node's text is
    /// trimmed, so a string value comes back without surrounding spaces.
    /// </summary>
    private static string ReadString(JsonObject jsonObject, string propertyName)
    {
        return jsonObject.TryGetPropertyValue(propertyName, out var node)
            ? node?.ToString()?.Trim() ?? string.Empty
            : string.Empty;
    }

    /// <summary>
    /// Goes through `ReadString`, so surrounding spaces are trimmed before parsing: " 12 " gives
    /// 12. Missing or non-integer text such as "1.5" gives 0.
    /// </summary>
    private static int ReadInt(JsonObject jsonObject, string propertyName)
    {
        return int.TryParse(ReadString(jsonObject, propertyName), out var value) ? value : 0;
    }

    /// <summary>
    /// The returned task is discarded, so the handler must catch all of its own exceptions, and it
    /// does.
    /// </summary>
    private void OnCustomIndicatorPush(string payload) => _ = HandleCustomIndicatorPushAsync(payload);

    /// <summary>
    /// Operator precedence pairs the first two conditions, so three cases are ignored: a push
    /// carrying this client's own ID, a push with a non-empty sub-type other than Futures, and a
    /// push when no account or user name resolves. A payload that cannot be parsed starts a full
    /// refresh that is not awaited.
    /// </summary>
    private async Task HandleCustomIndicatorPushAsync(string payload)
    {
        try
        {
            if (!IndicatorCloudPushPayloadParser.TryParseCustom(payload, out var push))
            {
                _ = RefreshAsync(CustomPushReason, CancellationToken.None);
                return;
            }

            if (!string.IsNullOrWhiteSpace(push.ClientId)
                && string.Equals(push.ClientId, IndicatorCloudClientIdentity.CurrentId, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(push.SubType)
                    && !string.Equals(push.SubType, "Futures", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(push.SubType, "FUTURES", StringComparison.OrdinalIgnoreCase))
                || !CurrentUserStorageIdentity.TryResolve(out var accountOrUserName))
            {
                return;
            }
            var indicatorId = push.MetaId.Trim();
            var requiresCatalogRefresh = false;

            // Version -1 means removal. The JSON files are deleted from the cloud, WPF cloud and
            // runtime-cache directories on the thread pool. Then the model is unregistered, the
            // remote item and its tracked state are dropped, the shortcut is removed, and a
            // snapshot and an uninstall event are published.
            if (push.Version == -1)
            {
                await Task.Run(() => DeleteIndicatorJsonFiles(
                    indicatorId,
                    [AppPaths.GetCloudIndicatorDir(accountOrUserName), AppPaths.GetWpfCloudIndicatorDir(accountOrUserName), AppPaths.GetIndicatorRuntimeCacheDir(accountOrUserName)]),
                    _lifetimeCancellation.Token).ConfigureAwait(false);
                IndicatorConfig.RemoveCloudModel(indicatorId);
                RemoveRemoteItem(indicatorId);
                await _shortcutListStore.RemoveAsync(indicatorId, _lifetimeCancellation.Token).ConfigureAwait(false);
                PublishLocalSnapshot(CustomPushReason);
                GalvaRiaEventBus.Shared.Publish(new IndicatorCloudSyncChangedEvent
                {
                    IndicatorId = indicatorId,
                    ChangeKind = IndicatorCloudSyncChangeKind.CustomUninstalled,
                    Version = push.Version
                });
                return;
            }

            var item = GetOrCreateRemoteItem(indicatorId, CustomIndicatorType, 0, IndicatorCatalogSource.Square);
            // Whatever the existing item holds, the request is sent with the custom type and
            // version 0.
            item = item with { IndicatorType = CustomIndicatorType, Version = 0 };
            var result = await RequestSingleIndicatorModelAsync(item, _lifetimeCancellation.Token).ConfigureAwait(false);

            if (result.Model is { } model)
            {
                model.IsCloudSync = 1;
                // The lock is applied against the model that is still registered, before
                // `RegisterCloudModel` replaces it. The model is then saved to the cloud directory
                // and its runtime-cache copy is cleared.
                ApplyDownloadedModelLock(model, IndicatorConfig.GetIndicatorById(model.IndicatorId), item);
                IndicatorConfig.RegisterCloudModel(model);
                await PersistEditorModelAsync(model, AppPaths.GetCloudIndicatorDir(accountOrUserName), _lifetimeCancellation.Token).ConfigureAwait(false);
                DeleteLegacyRuntimeCacheFile(accountOrUserName, model.IndicatorId);
                UpsertRemoteEditorItem(model);
                PublishLocalSnapshot(CustomPushReason);
                GalvaRiaEventBus.Shared.Publish(new IndicatorCloudSyncChangedEvent
                {
                    IndicatorId = indicatorId,
                    ChangeKind = IndicatorCloudSyncChangeKind.CustomUpdated,
                    Version = model.Version
                });
            }
            else if (!result.IsUnavailable)
            {
                // No model was returned, but the indicator is not reported unavailable;
                // refresh the catalogue instead.
                requiresCatalogRefresh = true;
            }

            if (requiresCatalogRefresh)
                await RefreshAsync(CustomPushReason, _lifetimeCancellation.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 处理自定义指标推送失败: error={ex.Message}");
            _ = RefreshAsync(CustomPushReason, CancellationToken.None);
        }
    }

    private void OnSquareIndicatorInstallPush(string payload) => _ = HandleSquareIndicatorInstallPushAsync(payload);

    /// <summary>
    /// Status 1 installs and -1 uninstalls. Other statuses, or a payload that cannot be parsed,
    /// trigger an awaited refresh. The account version is captured first so a later check can
    /// detect an account switch during the await. `wasInstalled` is read before synchronising, so
    /// the event can tell a first install from an update. A negative push version is clamped to 0.
    /// </summary>
    internal async Task HandleSquareIndicatorInstallPushAsync(string payload)
    {
        try
        {
            if (!IndicatorCloudPushPayloadParser.TryParseSquare(payload, out var push)
                || push.Status is not (-1 or 1))
            {
                await RefreshAsync(SquareInstallPushReason).ConfigureAwait(false);
                return;
            }

            var accountVersion = SynchronizeAccount();
            var indicatorId = push.IndicatorId.Trim();
            bool wasInstalled;
            lock (_gate)
            {
                wasInstalled = _remoteItemsById.TryGetValue(indicatorId, out var current) && current.IsInstalled;
            }

            // Nothing is published when synchronisation reports failure, or for an uninstall push.
            if (!await SynchronizeSquareSubscriptionCoreAsync(
                    indicatorId,
                    push.Status == 1,
                    Math.Max(0, push.Version),
                    refreshInstall: push.Status == 1,
                    CancellationToken.None,
                    accountVersion).ConfigureAwait(false) || push.Status != 1)
                return;

            // Publish only while the item is still installed for the current account.
            IndicatorCloudSyncChangedEvent? syncEvent;
            lock (_gate)
            {
                if (!IsCurrentAccount(accountVersion)
                    || !_remoteItemsById.TryGetValue(indicatorId, out var current)
                    || !current.IsInstalled)
                    return;

                // A pending uninstall supersedes this push.
                if (_pendingSquareChanges.TryGetValue(indicatorId, out var change)
                    && !change.Installed)
                    return;

                // An item that still needs hydration publishes no event yet.
                if (NeedsHydration(current))
                    return;

                // Example: an item that was not installed before and is now installed at v4 gives
                // SquareInstalled with version 4. An item that was already installed gives
                // SquareUpdated.
                syncEvent = new IndicatorCloudSyncChangedEvent
                {
                    IndicatorId = indicatorId,
                    ChangeKind = wasInstalled
                        ? IndicatorCloudSyncChangeKind.SquareUpdated
                        : IndicatorCloudSyncChangeKind.SquareInstalled,
                    Version = current.Version
                };
            }

            // The event is built under the lock but published after it is released, so subscribers
            // never run while `_gate` is held.
            GalvaRiaEventBus.Shared.Publish(syncEvent);
        }
        catch (ObjectDisposedException)
        {
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 处理指标广场推送失败: error={ex.Message}");
        }
    }

    private void OnIndicatorExtrasPush(string payload) => _ = HandleIndicatorExtrasPushAsync(payload);

    /// <summary>
    /// Parsing and applying the payload is left to the parameter sync service. One
    /// ParametersChanged event, with no version, is published for each ID it returns.
    /// </summary>
    private async Task HandleIndicatorExtrasPushAsync(string payload)
    {
        try
        {
            var changedIds = await IndicatorCloudParameterSyncService.Shared
                .HandlePushAsync(payload, _lifetimeCancellation.Token).ConfigureAwait(false);
            foreach (var indicatorId in changedIds)
            {
                GalvaRiaEventBus.Shared.Publish(new IndicatorCloudSyncChangedEvent
                {
                    IndicatorId = indicatorId,
                    ChangeKind = IndicatorCloudSyncChangeKind.ParametersChanged
                });
            }
        }
        catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 处理指标扩展参数推送失败: error={ex.Message}");
        }
    }

    /// <summary>
    /// Clears the ID from the missing-from-available set. Neither a new item nor an updated copy is
    /// stored in `_remoteItemsById`. An existing item is returned unchanged when the requested
    /// version is 0 or less or equals its own. Otherwise a copy with that version and `IsInstalled`
    /// set is returned. A new item uses the ID as both of its first two values and language
    /// "MYLANGUAGE".
    /// </summary>
    private IndicatorCatalogItem GetOrCreateRemoteItem(
        string indicatorId,
        string indicatorType,
        int version,
        IndicatorCatalogSource source)
    {
        lock (_gate)
        {
            _remoteIndicatorIdsMissingFromAvailable.Remove(indicatorId);
            if (_remoteItemsById.TryGetValue(indicatorId, out var existing))
            {
                return version <= 0 || version == existing.Version
                    ? existing
                    : existing with { Version = version, IsInstalled = true };
            }

            return new IndicatorCatalogItem(
                indicatorId,
                indicatorId,
                DefaultIndicatorCategory,
                false,
                source,
                IndicatorCatalogKind.Indicator,
                false,
                source != IndicatorCatalogSource.Square,
                false,
                false,
                false,
                string.Empty,
                true,
                IndicatorCatalogModelState.Unknown,
                indicatorType,
                version,
                "MYLANGUAGE",
                true,
                false);
        }
    }

    /// <summary>
    /// Unlike `GetOrCreateRemoteItem`, this stores its result. An existing item keeps its version
    /// when the given version is 0 or less. An unknown ID that is not installed leaves the
    /// dictionary unchanged. An unknown ID that is installed adds a Square-source item.
    /// </summary>
    private void UpdateRemoteInstallState(
        string indicatorId,
        bool installed,
        string indicatorType,
        int version)
    {
        lock (_gate)
        {
            _remoteIndicatorIdsMissingFromAvailable.Remove(indicatorId);
            if (_remoteItemsById.TryGetValue(indicatorId, out var existing))
            {
                _remoteItemsById[indicatorId] = existing with
                {
                    IsInstalled = installed,
                    Version = version > 0 ? version : existing.Version
                };
                return;
            }

            if (installed)
            {
                _remoteItemsById[indicatorId] = new IndicatorCatalogItem(
                    indicatorId,
                    indicatorId,
                    DefaultIndicatorCategory,
                    false,
                    string.Equals(indicatorType, SquareIndicatorType, StringComparison.OrdinalIgnoreCase)
                        ? IndicatorCatalogSource.Square
                        : IndicatorCatalogSource.Square,
                    IndicatorCatalogKind.Indicator,
                    false,
                    true,
                    false,
                    false,
                    false,
                    string.Empty,
                    true,
                    IndicatorCatalogModelState.Unknown,
                    indicatorType,
                    version,
                    "MYLANGUAGE",
                    true,
                    false);
            }
        }
    }

    /// <summary>
    /// The item and its tracked state are removed together, so a later re-add does not inherit a
    /// stale state and falls back to the item's own state.
    /// </summary>
    private void RemoveRemoteItem(string indicatorId)
    {
        lock (_gate)
        {
            _remoteItemsById.Remove(indicatorId);
            _modelStatesById.Remove(indicatorId);
        }
    }

    /// <summary>
    /// Forwards to the overload with a null argument.
    /// </summary>
    private IReadOnlyList<IndicatorCatalogItem> GetKnownCloudItemsSnapshot()
    {
        return GetKnownCloudItemsSnapshot(null);
    }
}

/*
 * Saves, converts and deletes user-written custom indicators. SaveIndicatorReadonlyStateAsync
 * writes only the lock flag to the indicator's JSON file. The two cloud-to-local paths first
 * confirm the cloud copy is deleted. They then give the model a fresh "custom-local-" id, write it
 * to the custom directory and delete the old cloud files. Next they move the model between the
 * IndicatorConfig registries, clear the old id from the in-memory catalog maps and rewrite the
 * shortcut list. DeleteCustomAsync follows the same order, cloud first and local cleanup after.
 * Every read or write of _remoteItemsById, _modelStatesById and the two id sets happens under
 * _gate.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Buffers;
using System.Buffers.Text;
using System.ComponentModel;
using System.Diagnostics.Tracing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Threading;
using SkiaSharp;
using Avalonia.Layout;

using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.CompositeControl;
using GalvaRia.Http;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.Model.Events.Chart;
using GalvaRia.Model.Indicator;
using GalvaRia.ServiceBase.Events;
using GalvaRia.Util;
using GalvaRia.Widgets.Chart.IndicatorEditor;

namespace GalvaRia.Widgets.Chart;

public sealed partial class IndicatorCatalogService : IIndicatorCatalogService, IDisposable
{
    #region 公开方法

    /// <summary>
    /// 仅持久化指标的锁定状态，不触发编辑器保存流程
    /// </summary>
    public async Task<bool> SaveIndicatorReadonlyStateAsync(string indicatorId, bool isReadonly, CancellationToken cancellationToken = default)
    {
        // Disposal is checked before any lookup, so a disposed service throws rather than
        // returning false.
        EnsureNotDisposed();
        // A null or whitespace-only id trims to an empty string and is rejected below.
        string normalizedIndicatorId = indicatorId?.Trim() ?? string.Empty;
        if (normalizedIndicatorId.Length == 0)
        {
            return false;
        }

        IndicatorModel? existingModel = IndicatorConfig.GetIndicatorById(normalizedIndicatorId);
        // Unknown ids and models that IsUserEditableIndicatorModel rejects return false without
        // touching disk.
        if (existingModel == null || !IsUserEditableIndicatorModel(existingModel, normalizedIndicatorId))
        {
            return false;
        }

        // If the flag already matches, this counts as success, and nothing is written or
        // published.
        if (existingModel.IsReadonly == isReadonly)
        {
            return true;
        }

        string account;
        try
        {
            // ResolveAccount throws InvalidOperationException when no storage identity resolves.
            // Here that becomes a logged false instead of propagating.
            account = ResolveAccount();
        }
        catch (InvalidOperationException ex)
        {
            LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 解析指标锁定状态账户失败: indicator={normalizedIndicatorId}, error={ex.Message}");
            return false;
        }

        // The copy returned by ShallowCopy gets the new flag. It is registered only after the file
        // write succeeds, so a failed write leaves the registry's model as it was.
        IndicatorModel persistedModel = existingModel.ShallowCopy();
        persistedModel.IsReadonly = isReadonly;
        // Cloud drafts go to the cloud draft directory and other cloud models to the cloud
        // directory. Everything with IsCloudSync other than 1 goes to the custom directory.
        // Example: IsCloudSync=1 and IsDraft=false gives GetCloudIndicatorDir(account).
        string saveDir = persistedModel.IsCloudSync == 1
            ? persistedModel.IsDraft
                ? AppPaths.GetCloudDraftIndicatorDir(account)
                : AppPaths.GetCloudIndicatorDir(account)
            : AppPaths.GetCustomIndicatorDir(account);

        try
        {
            await PersistEditorModelAsync(persistedModel, saveDir, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so callers can tell it apart from a write failure, which
            // returns false.
            throw;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 保存指标锁定状态失败: indicator={normalizedIndicatorId}, error={ex.Message}");
            return false;
        }

        // Cloud models go back into the cloud registry. Only non-draft cloud models also refresh
        // their catalog entry, so the listed item shows the new lock state.
        if (persistedModel.IsCloudSync == 1)
        {
            IndicatorConfig.RegisterCloudModel(persistedModel);
            if (!persistedModel.IsDraft)
            {
                UpsertRemoteEditorItem(persistedModel);
            }
        }
        else
        {
            IndicatorConfig.RegisterUserModel(persistedModel);
        }

        // The published snapshot lets listeners pick up the changed lock state.
        PublishLocalSnapshot("indicator-editor-lock-state");
        return true;
    }

    #endregion 公开方法

    #region 转本地

    // 云指标增加数量超过限制后，转成普通本地指标
    private async Task<IndicatorEditorSaveResult> ConvertCloudModelToLocalAsync(
        IndicatorModel model,
        string accountOrUserName,
        string previousLocalIndicatorId,
        CancellationToken cancellationToken)
    {
        // The cloud id is kept because model.IndicatorId is overwritten below. It is still needed
        // for file deletion, registry removal, catalog cleanup and the shortcut rewrite.
        string oldIndicatorId = model.IndicatorId;
        // Nothing local changes unless the cloud copy is confirmed gone. On failure the model
        // keeps its cloud id, and the result carries the old id and version.
        if (!await ConfirmCloudCustomDeletedBeforeLocalConversionAsync(oldIndicatorId, cancellationToken).ConfigureAwait(false))
        {
            return new IndicatorEditorSaveResult(false, oldIndicatorId, "云端指标删除失败，未切换为本地。", model.Version, true, 0);
        }

        // The "N" format gives 32 hex digits with no hyphens. The "custom-local-" prefix is what
        // IsUserEditableIndicatorModel accepts as custom when no catalog entry exists.
        string localIndicatorId = $"custom-local-{Guid.NewGuid():N}";
        model.IndicatorId = localIndicatorId;
        model.IsCloudSync = 0;
        model.IsDraft = false;

        // Once the cloud copy is deleted, every later step passes CancellationToken.None. A
        // caller's cancellation therefore cannot stop the conversion partway. Old-id files are
        // removed from the cloud, cloud draft, their Wpf counterparts and the runtime cache
        // directories.
        await Task.Run(() => DeleteIndicatorJsonFiles(
            oldIndicatorId,
            AppPaths.GetCloudIndicatorDir(accountOrUserName),
            AppPaths.GetWpfCloudIndicatorDir(accountOrUserName),
            AppPaths.GetCloudDraftIndicatorDir(accountOrUserName),
            AppPaths.GetWpfCloudDraftIndicatorDir(accountOrUserName),
            AppPaths.GetIndicatorRuntimeCacheDir(accountOrUserName)), CancellationToken.None).ConfigureAwait(false);

        // The model is written under its new local id in the custom directory.
        await PersistEditorModelAsync(
            model,
            AppPaths.GetCustomIndicatorDir(accountOrUserName),
            CancellationToken.None).ConfigureAwait(false);

        // A separate earlier local copy is removed from disk and from the user registry. Example:
        // previous "custom-local-a" and old id "X" differ, so the files for "custom-local-a" are
        // deleted. If previous equals the old id, this step is skipped.
        if (!string.IsNullOrWhiteSpace(previousLocalIndicatorId)
            && !string.Equals(previousLocalIndicatorId, oldIndicatorId, StringComparison.Ordinal))
        {
            await Task.Run(() => DeleteIndicatorJsonFiles(
                previousLocalIndicatorId,
                AppPaths.GetCustomIndicatorDir(accountOrUserName),
                AppPaths.GetWpfCustomIndicatorDir(accountOrUserName)), CancellationToken.None).ConfigureAwait(false);
            IndicatorConfig.RemoveUserModel(previousLocalIndicatorId);
        }

        // The cloud registration is swapped for a user registration under the new id.
        IndicatorConfig.RemoveCloudModel(oldIndicatorId);
        IndicatorConfig.RegisterUserModel(model);

        // The old id is marked as converted to local and dropped from the missing set, the catalog
        // items and the model states. After this the catalog no longer lists the cloud entry.
        lock (_gate)
        {
            _cloudIndicatorIdsConvertedToLocal.Add(oldIndicatorId);
            _remoteIndicatorIdsMissingFromAvailable.Remove(oldIndicatorId);
            _remoteItemsById.Remove(oldIndicatorId);
            _modelStatesById.Remove(oldIndicatorId);
        }

        // Shortcut entries are renamed from the earlier local id when one was given, otherwise
        // from the cloud id.
        await UpdateShortcutAfterCustomIndicatorIdChangedAsync(localIndicatorId, previousLocalIndicatorId ?? oldIndicatorId).ConfigureAwait(false);
        PublishCompletedEditorSave(model, "indicator-editor-cloud-limit-local-fallback", previousLocalIndicatorId ?? oldIndicatorId);

        // Success carries status -2004. The plain cloud-to-local path below reports 0.
        return new IndicatorEditorSaveResult(true, localIndicatorId,
            "云指标增加数量超过限制，已自动将当前指标转为本地指标。",
            model.Version, false, -2004);
    }

    private async Task<IndicatorEditorSaveResult> ConvertExistingCloudModelToLocalAsync(
        IndicatorEditorSaveRequest request,
        IndicatorModel existingModel,
        string name,
        string sourceCode,
        string sourceLanguage,
        string accountOrUserName,
        CancellationToken cancellationToken)
    {
        // Same confirmation as above: local work starts only once the cloud copy is reported
        // deleted.
        string oldIndicatorId = existingModel.IndicatorId;
        if (!await ConfirmCloudCustomDeletedBeforeLocalConversionAsync(oldIndicatorId, cancellationToken).ConfigureAwait(false))
        {
            return new IndicatorEditorSaveResult(false, oldIndicatorId, "云端指标删除失败，未切换为本地。", existingModel.Version, true, 0);
        }

        string localIndicatorId = $"custom-local-{Guid.NewGuid():N}";
        // The request is copied with the new id, and syncCloud is false. Params, line styles and
        // protocol are therefore stored as given, without cloud normalization.
        IndicatorModel model = BuildEditorModel(
            request with { IndicatorId = localIndicatorId },
            existingModel,
            localIndicatorId,
            name,
            sourceCode,
            sourceLanguage,
            false);
        // BuildEditorModel keeps a non-empty key from the existing cloud model, so the key is
        // overwritten with the local id here.
        model.IndicatorKey = localIndicatorId;
        model.IsCloudSync = 0;
        // BuildEditorModel never sets IsDraft, so the flag copied from the cloud model is cleared
        // explicitly.
        model.IsDraft = false;

        // Unlike the path above, this write honours the caller's token and runs before the cloud
        // files are deleted. A cancellation here leaves the old files in place.
        await PersistEditorModelAsync(
            model,
            AppPaths.GetCustomIndicatorDir(accountOrUserName),
            cancellationToken).ConfigureAwait(false);

        // Once the new file exists, the cloud files are removed without cancellation.
        await Task.Run(() => DeleteIndicatorJsonFiles(
            oldIndicatorId,
            AppPaths.GetCloudIndicatorDir(accountOrUserName),
            AppPaths.GetWpfCloudIndicatorDir(accountOrUserName),
            AppPaths.GetCloudDraftIndicatorDir(accountOrUserName),
            AppPaths.GetWpfCloudDraftIndicatorDir(accountOrUserName),
            AppPaths.GetIndicatorRuntimeCacheDir(accountOrUserName)), CancellationToken.None).ConfigureAwait(false);

        IndicatorConfig.RemoveCloudModel(oldIndicatorId);
        IndicatorConfig.RegisterUserModel(model);

        lock (_gate)
        {
            _cloudIndicatorIdsConvertedToLocal.Add(oldIndicatorId);
            _remoteIndicatorIdsMissingFromAvailable.Remove(oldIndicatorId);
            _remoteItemsById.Remove(oldIndicatorId);
            _modelStatesById.Remove(oldIndicatorId);
        }

        // Shortcuts move from the cloud id to the new local id.
        await UpdateShortcutAfterCustomIndicatorIdChangedAsync(localIndicatorId, oldIndicatorId).ConfigureAwait(false);
        PublishCompletedEditorSave(model, "indicator-editor-cloud-to-local", oldIndicatorId);
        return new IndicatorEditorSaveResult(true, localIndicatorId, "应用成功", model.Version, false, 0);
    }
    internal static bool RequiresLineStyleRebuild(IndicatorModel? existingModel, IndicatorModel model)
    {
        // A null existing model returns false. Otherwise the result is true for a draft, or when
        // the source code differs by ordinal comparison. Example: a non-draft with identical
        // source returns false.
        return existingModel != null
            && (existingModel.IsDraft
                || !string.Equals(existingModel.SourceCode, model.SourceCode, StringComparison.Ordinal));
    }

    internal static bool RequiresCloudParameterReset(IndicatorModel? existingModel, IndicatorModel model)
    {
        // A null existing model or IsCloudSync other than 1 returns false. Params are compared
        // after NormalizeParamsForCloud, so {"ALL":[1]} and [1] count as equal. Any ordinal
        // difference in source code or ExtraYLines also returns true.
        return existingModel?.IsCloudSync == 1
            && (!string.Equals(NormalizeParamsForCloud(existingModel.Params), NormalizeParamsForCloud(model.Params), StringComparison.Ordinal)
                || !string.Equals(existingModel.SourceCode, model.SourceCode, StringComparison.Ordinal)
                || !string.Equals(existingModel.ExtraYLines, model.ExtraYLines, StringComparison.Ordinal));
    }

    private static IndicatorModel BuildEditorModel(
        IndicatorEditorSaveRequest request,
        IndicatorModel? existingModel,
        string indicatorId,
        string name,
        string sourceCode,
        string sourceLanguage,
        bool syncCloud)
    {
        // Starting from a copy of the existing model carries over fields not assigned here, such
        // as IsDraft, Tags, ParentId, IndicatorKey and BussinessType. A new model starts from
        // defaults.
        IndicatorModel model = existingModel?.ShallowCopy() ?? new IndicatorModel();
        model.IndicatorId = indicatorId;
        model.Name = name;
        // A blank category falls back to DefaultIndicatorCategory. Other categories are trimmed.
        model.Category = string.IsNullOrWhiteSpace(request.Category) ? DefaultIndicatorCategory : request.Category.Trim();
        model.AttachedType = IndicatorModel.NormalizeAttachedType(request.AttachedType, request.IsMain);
        // Attached types 0 and 1 (or below) count as main, which gets PositionPeriod 1. Example:
        // AttachedType 2 gives IsMain false and PositionPeriod 0.
        model.IsMain = model.AttachedType <= 1;
        model.PositionPeriod = model.IsMain ? 1 : 0;
        model.SourceCode = sourceCode;
        model.SourceCodeLang = sourceLanguage;
        model.Description = NormalizeEditorText(request.Description);
        model.Params = request.Params ?? string.Empty;
        model.LineStyles = request.LineStyles ?? string.Empty;
        model.ExtraYLines = request.ExtraYLines ?? string.Empty;
        model.Digit = request.Digit;
        // A null request list keeps the existing notice functions. A new model without any ends
        // with an empty list, never null.
        model.NoticeFunctions = request.NoticeFunctions?.ToList() ?? model.NoticeFunctions;
        model.NoticeFunctions ??= [];
        model.IsBacktesting = request.IsBacktesting;
        model.Protocol = request.Protocol ?? string.Empty;
        model.ProtocolVersion = request.ProtocolVersion ?? string.Empty;
        // Only cloud saves normalize params and line styles. They also write Category and ParentId
        // into the protocol JSON.
        if (syncCloud)
        {
            model.Params = NormalizeParamsForCloud(model.Params);
            model.LineStyles = IndicatorLineStyle.NormalizeJsonForCloud(model.LineStyles, sourceLanguage);
            (model.Protocol, model.ProtocolVersion) = NormalizeProtocolForCloud(model);
        }

        model.Version = request.Version;
        // The lock flag is replaced only when the request carries a value; otherwise the copied or
        // default flag stays.
        if (request.IsReadonly.HasValue)
        {
            model.IsReadonly = request.IsReadonly.Value;
        }
        model.IsCloudSync = syncCloud ? 1 : 0;
        model.IsRuntimeReady = true;
        model.IndicatorType = CustomIndicatorType;
        // An existing key is kept; a blank key takes the indicator id. A blank business type
        // becomes "Futures".
        model.IndicatorKey = string.IsNullOrWhiteSpace(model.IndicatorKey) ? indicatorId : model.IndicatorKey;
        model.BussinessType = string.IsNullOrWhiteSpace(model.BussinessType) ? "Futures" : model.BussinessType;
        return model;
    }
    private static List<string> BuildIndicatorFeatures(IndicatorModel model)
    {
        List<string> features = [];
        // A null list compares as null > 0, which is false, so no ALERT is added. With both
        // conditions true the result is ["ALERT", "BACK_TEST"].
        if (model.NoticeFunctions?.Count > 0)
        {
            features.Add("ALERT");
        }

        if (model.IsBacktesting)
        {
            features.Add("BACK_TEST");
        }

        return features;
    }

    private async Task<IndicatorEditorSaveResult> SaveCloudEditorModelAsync(
        IndicatorModel model,
        bool forceUpload,
        CancellationToken cancellationToken)
    {
        // Models that fail the editable check, local compatibility mappings, and ids registered as
        // Python mapping cloud ids are refused before any network call.
        if (!IsUserEditableIndicatorModel(model, model.IndicatorId)
            || model.IsLocalCompatibilityMapping
            || _pythonIndicatorMappings.ContainsCloudId(model.IndicatorId))
        {
            return new IndicatorEditorSaveResult(false, model.IndicatorId, "该指标为只读本地兼容实现，无法保存或发布。", model.Version, model.IsCloudSync == 1, 0);
        }

        // An empty cookie is treated as not logged in, and no request is sent.
        string cookie = await CookieManager.ForceGetCookie().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(cookie))
        {
            return new IndicatorEditorSaveResult(false, model.IndicatorId, "当前未登录，无法同步云端。", model.Version, true, 0);
        }

        // This is the last cancellation check. The POST below receives no token.
        cancellationToken.ThrowIfCancellationRequested();
        // Source and description use LF line endings. Params and line styles are cloud-normalized
        // again, and a blank language defaults to MYLANGUAGE. The attribute object is serialized
        // separately and embedded in the payload.
        IndicatorCloudSaveRequest cloudRequest = new()
        {
            BusinessType = "FUTURES",
            IndicatorId = model.IndicatorId,
            Version = model.Version,
            IndicatorName = model.Name,
            SourceCode = NormalizeEditorText(model.SourceCode),
            SourceCodeLanguage = string.IsNullOrWhiteSpace(model.SourceCodeLang) ? "MYLANGUAGE" : model.SourceCodeLang,
            PositionPeriod = model.PositionPeriod,
            Description = NormalizeEditorText(model.Description),
            Channel = "0",
            Protocol = model.Protocol,
            ProtocolVersion = model.ProtocolVersion,
            SdkVersion = "1.9.0",
            Params = NormalizeParamsForCloud(model.Params),
            ClientId = IndicatorCloudClientIdentity.CurrentId,
            ForcedOverlay = forceUpload,
            Attribute = JsonHelper.SerializeObjectByModel(new IndicatorCloudAttribute
            {
                LineStyle = IndicatorLineStyle.NormalizeJsonForCloud(model.LineStyles, model.SourceCodeLang),
                ExtraYAxisValue = model.ExtraYLines,
                Precision = model.Digit,
                DrawLineType = model.EffectiveAttachedType,
                Tags = model.Tags,
                NoticeFunctions = model.NoticeFunctions,
            }),
            Features = BuildIndicatorFeatures(model),
        };
        string payload = JsonHelper.SerializeObjectByModel(cloudRequest);
        try
        {
            string response = await HttpHelper.PostStringAsync(
                HttpEndpoints.Resolve(UrlType.IndicatorSelfSaveUrl),
                payload,
                "application/json",
                RemoteRequestTimeoutMs,
                null,
                cookie,
                BuildRemoteHeaders()).ConfigureAwait(false);
            JsonObject? root = JsonHelper.ParseObject(response);
            // An unparseable response maps to status -1. Any nonzero status returns failure with a
            // message chosen by status code, and the code is reported back.
            int statusCode = root == null ? -1 : ReadInt(root, "status_code");
            string statusMessage = root == null ? "云端返回无效" : ReadString(root, "status_msg");
            if (statusCode != 0)
            {
                LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 云端保存返回失败: indicator={model.IndicatorId}, statusCode={statusCode}, statusMessage={statusMessage}");
                return new IndicatorEditorSaveResult(
                    false,
                    model.IndicatorId,
                    IndicatorEditorPromptMessages.ResolveCloudSaveFailureMessage(statusCode),
                    model.Version,
                    true,
                    statusCode);
            }

            // The server's data.version replaces the local version only when a data object is
            // present.
            int version = model.Version;
            if (root?["data"] is JsonObject data)
            {
                version = ReadInt(data, "version");
            }

            return new IndicatorEditorSaveResult(true, model.IndicatorId, "应用成功", version, true, 0);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 保存云端自编指标失败: indicator={model.IndicatorId}, error={ex.Message}");
            return new IndicatorEditorSaveResult(false, model.IndicatorId, "保存失败", model.Version, true, 0);
        }
    }

    private static async Task PersistEditorModelAsync(
        IndicatorModel model,
        string directory,
        CancellationToken cancellationToken)
    {
        // The file name is the indicator id plus RuntimeCacheFileExtension, so a later save with
        // the same id replaces the file.
        string filePath = Path.Combine(directory, model.IndicatorId + RuntimeCacheFileExtension);
        // The token only keeps the write from starting. A write already running on the thread pool
        // is not interrupted.
        await Task.Run(() => JsonHelper.SaveJsonFile(
            model,
            filePath), cancellationToken).ConfigureAwait(false);
    }

    private async Task UpdateShortcutAfterCustomIndicatorIdChangedAsync(string indicatorId, string previousIndicatorId)
    {
        // The store works out the renamed list first. If that fails, the problem is logged and
        // nothing is persisted.
        if (!_shortcutListStore.TryUpdateAfterCustomIndicatorIdChanged(
                indicatorId,
                previousIndicatorId,
                out bool changed,
                out IndicatorShortcutListStore.IndicatorShortcutListSaveRequest saveRequest))
        {
            LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 自编指标收藏列表更新失败: indicator={indicatorId}");
            return;
        }

        // The list is written only when the rename changed something. Persisting ignores
        // cancellation, and a failed write is logged, not thrown.
        if (changed
            && !await _shortcutListStore.PersistAsync(saveRequest, CancellationToken.None).ConfigureAwait(false))
        {
            LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 自编指标收藏列表保存失败: indicator={indicatorId}");
        }
    }

    private static string NormalizeEditorText(string? value)
    {
        // CRLF is replaced before lone CR. Reversing the order would turn each CRLF into two LFs.
        // Example: "a\r\nb\rc" becomes "a\nb\nc"; null becomes "".
        return (value ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
    }

    private static string NormalizeParamsForCloud(string? value)
    {
        // Blank input becomes "". An array is re-serialized compactly. An object's "ALL" array is
        // taken out, e.g. {"ALL":[{"n":1}]} gives [{"n":1}]. Anything else is returned unchanged.
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        JsonArray? array = JsonHelper.ParseArray(value);
        if (array != null)
            return array.ToJsonString();

        JsonObject? obj = JsonHelper.ParseObject(value);
        if (obj?["ALL"] is JsonArray allArray)
            return allArray.ToJsonString();

        return value;
    }

    private static (string Protocol, string ProtocolVersion) NormalizeProtocolForCloud(IndicatorModel model)
    {
        // An unparseable or empty protocol starts as an empty object. Existing keys are kept, and
        // Category and ParentId are overwritten, with null becoming "".
        JsonObject protocol = JsonHelper.ParseObject(model.Protocol) ?? [];
        protocol["Category"] = model.Category ?? string.Empty;
        protocol["ParentId"] = model.ParentId ?? string.Empty;

        // A blank protocol version defaults to "1.0"; other versions are trimmed.
        string protocolVersion = string.IsNullOrWhiteSpace(model.ProtocolVersion) ? "1.0" : model.ProtocolVersion.Trim();
        return (protocol.ToJsonString(), protocolVersion);
    }

    private static string ResolveAccount()
    {
        // Callers such as SaveIndicatorReadonlyStateAsync catch this exception and report failure.
        if (!CurrentUserStorageIdentity.TryResolve(out string accountOrUserName))
        {
            throw new InvalidOperationException("当前用户身份无效，无法保存指标。");
        }

        return accountOrUserName;
    }

    private bool IsUserEditableIndicatorModel(IndicatorModel model, string indicatorId)
    {
        // Encrypted, hidden, compatibility-mapped, not runtime-ready and non-MYLANGUAGE models are
        // rejected outright. An empty language is allowed.
        if (model == null
            || model.SourceCodeEncrypt
            || model.IsSourceCodeHidden
            || model.IsLocalCompatibilityMapping
            || (!string.IsNullOrWhiteSpace(model.SourceCodeLang)
                && !string.Equals(model.SourceCodeLang, "MYLANGUAGE", StringComparison.OrdinalIgnoreCase))
            || !model.IsRuntimeReady)
        {
            return false;
        }

        // When the catalog lists the id, its source and editable flag decide, overriding the type
        // and prefix checks below.
        lock (_gate)
        {
            if (_remoteItemsById.TryGetValue(indicatorId, out IndicatorCatalogItem item))
            {
                return item.Source == IndicatorCatalogSource.Custom && item.IsEditable;
            }
        }

        // Without a catalog entry, either the custom indicator type or the "custom-local-" id
        // prefix makes the model editable.
        return string.Equals(model.IndicatorType, CustomIndicatorType, StringComparison.OrdinalIgnoreCase)
            || indicatorId.StartsWith("custom-local-", StringComparison.Ordinal);
    }

    private bool HasIndicatorNameConflict(string indicatorId, string name, IndicatorModel? existingModel)
    {
        // Keeping the current name, ignoring case and surrounding spaces, never conflicts.
        if (existingModel != null
            && string.Equals(existingModel.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        IndicatorCatalogSnapshot snapshot = GetSnapshot();
        // Another indicator whose trimmed name equals the new name, ignoring case, is a conflict.
        // The same indicator id is skipped.
        if (snapshot.Items.Any(item => item.Kind == IndicatorCatalogKind.Indicator
            && !string.Equals(item.IndicatorId, indicatorId, StringComparison.Ordinal)
            && string.Equals(item.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // The name also may not equal any item's category or any custom group name. Example:
        // naming an indicator "Trend" when a category "trend " exists is a conflict.
        return snapshot.Items.Any(item => !string.IsNullOrWhiteSpace(item.Category)
            && string.Equals(item.Category.Trim(), name, StringComparison.OrdinalIgnoreCase))
            || snapshot.CustomIndicatorGroups.GroupNames.Any(groupName =>
                string.Equals(groupName?.Trim(), name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns null when there is no cookie, on a nonzero status, for an id that fails
    /// IsSafePathSegment, or on any exception. The safety check matters because ids become file
    /// names in PersistEditorModelAsync.
    /// </summary>
    private static async Task<string?> RequestCloudIndicatorIdAsync(CancellationToken cancellationToken)
    {
        string cookie = await CookieManager.ForceGetCookie().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(cookie)) return null;

        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            string response = await HttpHelper.GetStringAsync(
                HttpEndpoints.Resolve(UrlType.IndicatorApplyUuidUrl),
                "application/x-www-form-urlencoded",
                RemoteRequestTimeoutMs,
                null,
                cookie,
                BuildRemoteHeaders()).ConfigureAwait(false);
            JsonObject? root = JsonHelper.ParseObject(response);
            if (root == null || ReadInt(root, "status_code") != 0) return null;

            string indicatorId = ReadString(root, "data");
            return IsSafePathSegment(indicatorId) ? indicatorId : null;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 申请云端指标 ID 失败: error={ex.Message}");
            return null;
        }
    }

    private void UpsertRemoteEditorItem(IndicatorModel model)
    {
        // The runtime state is resolved before taking _gate, so that call does not run under the
        // lock.
        IndicatorCatalogModelState runtimeModelState = ResolveRuntimeModelState(model);
        lock (_gate)
        {
            // The entry is replaced outright, and the id is no longer treated as missing from the
            // available list. The item and the model state map get the same state object.
            _remoteIndicatorIdsMissingFromAvailable.Remove(model.IndicatorId);
            _remoteItemsById[model.IndicatorId] = new IndicatorCatalogItem(
                model.IndicatorId,
                model.Name,
                string.IsNullOrWhiteSpace(model.Category) ? DefaultIndicatorCategory : model.Category,
                model.IsMain,
                IndicatorCatalogSource.Custom,
                IndicatorCatalogKind.Indicator,
                false,
                true,
                true,
                model.IsReadonly,
                false,
                model.Description,
                true,
                runtimeModelState,
                CustomIndicatorType,
                model.Version,
                model.SourceCodeLang,
                true,
                model.IsUploadedToSquare);
            _modelStatesById[model.IndicatorId] = runtimeModelState;
        }
    }

    #endregion 转本地

    #region 删除自编指标

    public async Task<bool> DeleteCustomAsync(string indicatorId, CancellationToken cancellationToken = default)
    {
        try
        {
            EnsureNotDisposed();
            // A blank id or an unresolved storage identity returns false before anything is
            // deleted.
            if (string.IsNullOrWhiteSpace(indicatorId)
                || !CurrentUserStorageIdentity.TryResolve(out string accountOrUserName))
            {
                return false;
            }

            string normalizedIndicatorId = indicatorId.Trim();
            bool isCloudCustom = IsCloudCustomIndicator(normalizedIndicatorId);
            bool cloudDeleted = false;
            cancellationToken.ThrowIfCancellationRequested();
            // Cloud custom indicators are deleted on the server first. If that fails, nothing
            // local is touched and the result is false.
            if (isCloudCustom)
            {
                cloudDeleted = await DeleteCloudCustomIndicatorAsync(normalizedIndicatorId, cancellationToken).ConfigureAwait(false);
                if (!cloudDeleted)
                {
                    return false;
                }
            }
            // After a server deletion, local cleanup ignores cancellation so local files match the
            // server. Local-only deletes still honour the caller's token.
            CancellationToken cleanupCancellation = isCloudCustom ? CancellationToken.None : cancellationToken;

            // Indicator files and runtime cache files are removed on the thread pool. Each step
            // reports whether it deleted anything.
            bool deleted = await Task.Run(() => DeleteCustomIndicatorFiles(normalizedIndicatorId, accountOrUserName, isCloudCustom), cleanupCancellation).ConfigureAwait(false);
            bool runtimeCacheDeleted = await Task.Run(() => DeleteIndicatorJsonFiles(
                normalizedIndicatorId,
                AppPaths.GetIndicatorRuntimeCacheDir(accountOrUserName)), cleanupCancellation).ConfigureAwait(false);
            // Both registries are cleared whatever kind the indicator was.
            IndicatorConfig.RemoveCloudModel(normalizedIndicatorId);
            IndicatorConfig.RemoveUserModel(normalizedIndicatorId);

            bool removedRemote;
            lock (_gate)
            {
                removedRemote = _remoteItemsById.Remove(normalizedIndicatorId);
                _modelStatesById.Remove(normalizedIndicatorId);
            }

            bool removedShortcut = await _shortcutListStore.RemoveAsync(normalizedIndicatorId, cleanupCancellation).ConfigureAwait(false);

            // One successful step is enough. Example: a local indicator present only in the
            // shortcut list still returns true, and both the snapshot and the CustomUninstalled
            // event are published.
            bool result = cloudDeleted || deleted || runtimeCacheDeleted || removedRemote || removedShortcut;
            if (result)
            {
                PublishLocalSnapshot("indicator-custom-delete");
                GalvaRiaEventBus.Shared.Publish(new IndicatorCloudSyncChangedEvent
                {
                    IndicatorId = normalizedIndicatorId,
                    ChangeKind = IndicatorCloudSyncChangeKind.CustomUninstalled
                });
            }

            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates; every other failure is logged and returns false.
            throw;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 删除自编指标失败: indicator={indicatorId}, error={ex.Message}");
            return false;
        }
    }

    private bool IsCloudCustomIndicator(string indicatorId)
    {
        lock (_gate)
        {
            // A catalog entry decides alone: it must be cloud-synced, custom, editable and not a
            // draft. Drafts therefore never trigger a server delete.
            if (_remoteItemsById.TryGetValue(indicatorId, out IndicatorCatalogItem? remoteItem))
            {
                return remoteItem.IsCloudSynced
                    && remoteItem.Source == IndicatorCatalogSource.Custom
                    && remoteItem.IsEditable
                    && !remoteItem.IsDraft;
            }
        }

        // Without a catalog entry, the registered model decides through IsCloudCustomModel.
        IndicatorModel? localModel = IndicatorConfig.GetIndicatorById(indicatorId);
        return IsCloudCustomModel(localModel);
    }

    internal static bool IsCloudCustomModel(IndicatorModel? model)
    {
        // Null, local, draft or non-custom-type models all return false.
        return model != null
            && model.IsCloudSync == 1
            && !model.IsDraft
            && string.Equals(model.IndicatorType, CustomIndicatorType, StringComparison.OrdinalIgnoreCase);
    }

    private bool IsCloudCustomIndicatorForLocalConversion(string indicatorId, IndicatorModel? model)
    {
        bool remoteCatalogSaysCloudCustom;
        lock (_gate)
        {
            // The catalog check is read under _gate and then combined with the model outside the
            // lock.
            remoteCatalogSaysCloudCustom = _remoteItemsById.TryGetValue(indicatorId, out IndicatorCatalogItem? remoteItem)
                && remoteItem.IsCloudSynced
                && remoteItem.Source == IndicatorCatalogSource.Custom
                && remoteItem.IsEditable
                && !remoteItem.IsDraft;
        }

        return IsCloudCustomModelForLocalConversion(model, remoteCatalogSaysCloudCustom);
    }

    internal static bool IsCloudCustomModelForLocalConversion(IndicatorModel? model, bool remoteCatalogSaysCloudCustom)
    {
        // With no model, the catalog entry alone decides.
        if (model == null)
        {
            return remoteCatalogSaysCloudCustom;
        }

        // Unlike IsCloudCustomIndicator, the model's own flags always apply. Example: the catalog
        // says cloud custom but the model is a draft, so the result is false. A catalog match can
        // stand in for the custom type check.
        return model.IsCloudSync == 1
            && !model.IsDraft
            && (remoteCatalogSaysCloudCustom
                || string.Equals(model.IndicatorType, CustomIndicatorType, StringComparison.OrdinalIgnoreCase));
    }
    #endregion 删除自编指标
}

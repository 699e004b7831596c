/*
 * Implements the save, publish and new-indicator part of the indicator editor window, along with
 * its document tab strip. Saving builds a model from the editor controls, validates it through
 * IndicatorEditorValidationService and checks it for sensitive words. It then runs a preview and
 * persists the model through the catalog service in SaveModelAsync, with the save plan deciding
 * whether the local save comes before or after the preview. Publishing follows the same build,
 * validate and word-check path but always saves with cloud sync before handing the indicator id to
 * the publish callback. Validation and saving both set _isOperationRunning and refresh the toolbar
 * around their work, and a successful save writes the returned id, version and cloud flag back
 * into the model, its document tab and the window's current state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Business.Authentication;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.Model.Indicator;
using GalvaRia.Model;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Widgets.Chart.IndicatorEditor;

/// <summary>
/// 承载图表指标脚本编辑、参数配置与保存草稿的弹窗，不负责策略或云端指标服务编排。
/// </summary>
internal sealed partial class IndicatorEditorWindow : GalvaRiaWindow
{
    // MARK: - 保存
    private async Task<IndicatorEditorValidationResult?> ValidateModelAsync(IndicatorModel model, string operationName)
    {
        // Any pending syntax validation is cancelled first. The editor instance and its text are
        // captured before the await so that a result arriving after the user edits can be
        // recognised and dropped.
        CancelSourceSyntaxValidation();
        var sourceEditor = _sourceEditor;
        var sourceText = sourceEditor?.Text;
        // The operation flag is raised before the await and cleared in finally, so the toolbar
        // state is restored even if the validation service throws.
        _isOperationRunning = true;
        UpdateToolbarState();
        try
        {
            var result = await IndicatorEditorValidationService.ValidateAsync(model).ConfigureAwait(true);
            // The result is stale if the window closed, the editor was replaced, or its text
            // changed during validation. In that case null is returned without touching the model
            // or the status bar; RunValidationAsync treats null as failure, and SaveDocumentAsync
            // then saves as a draft.
            if (_isClosed || !ReferenceEquals(sourceEditor, _sourceEditor) || sourceText != _sourceEditor?.Text)
            {
                return null;
            }

            // The trade-function state from the result is applied before notice functions are
            // copied. A missing notice list becomes an empty list, so the model never carries null
            // NoticeFunctions after validation.
            ApplyValidatedTradeFunctionState(model, result);
            model.NoticeFunctions = result.NoticeFunctions?.ToList() ?? new List<IndicatorNoticeModel>();

            RefreshWarningProperties(model);
            // The status text is the operation name plus a pass or fail word and the service
            // message. For example, a passing save shows "保存通过：" followed by the message in the
            // success brush.
            ShowStatus(result.Succeeded ? operationName + "通过：" + result.Message : operationName + "失败：" + result.Message,
                result.Succeeded ? "Brush.StatusSuccess100" : "Brush.StatusError100");
            return result;
        }
        finally
        {
            _isOperationRunning = false;
            UpdateToolbarState();
        }
    }

    private async Task<bool> RunValidationAsync(IndicatorModel model, string operationName)
    {
        // Both a stale (null) result and a failed result produce false.
        return (await ValidateModelAsync(model, operationName).ConfigureAwait(true))?.Succeeded == true;
    }

    private async Task<bool> PassSensitiveWordCheckAsync(IndicatorModel model)
    {
        // Only parameter names are checked, not their values. They are joined with commas, so
        // parameters named N and M are sent as "N,M".
        var paramJson = string.Join(",", IndicatorParamModel.ParseFromJson(model.Params).Select(parameter => parameter.ParamName));
        var containsSensitiveWords = await IndicatorSensitiveWordCheckService.FindSensitiveFieldsAsync(
            model.Name,
            paramJson,
            model.SourceCode,
            model.Description).ConfigureAwait(true);

        // An empty list of flagged fields means the content passed.
        if (containsSensitiveWords.Count == 0)
        {
            return true;
        }

        // The warning names every flagged field joined with "、" and closes by itself after three
        // seconds; the caller stops because false is returned.
        GalvaRiaGlobalPromptService.ShowWarning(
            "内容校验",
            $"您输入的{string.Join("、", containsSensitiveWords)}包含敏感词汇，请调整后再试。",
            anchorWindow: PromptAnchorWindow,
            autoCloseAfter: TimeSpan.FromSeconds(3));
        return false;
    }

    /// <summary>
    /// Being async void, this handler catches every exception itself and reports it as a failed
    /// save. Any exception escaping here would be raised on the UI synchronization context.
    /// </summary>
    private async void OnSave()
    {
        try
        {
            // Without a catalog service nothing can be persisted, so the flow stops before
            // building the model.
            if (_catalogService is null)
            {
                ShowStatus("指标目录服务不可用，暂时无法保存。", "Brush.StatusWarning100");
                return;
            }
            if (!TryBuildSaveModel(out var model))
            {
                return;
            }

            // Each gate returns early and leaves its own status message in place. Order matters:
            // validation runs before the sensitive-word check, and both run before any save or
            // preview.
            if (!await RunValidationAsync(model!, "保存").ConfigureAwait(true))
            {
                return;
            }

            if (!await PassSensitiveWordCheckAsync(model!).ConfigureAwait(true))
            {
                return;
            }

            // The plan depends on the cloud flag, which TryBuildEditorModel takes from the
            // save-location selector. When SaveBeforePreview is set, a local-only save (syncCloud
            // false) runs first and keeps the model's current draft state.
            var savePlan = GetSaveExecutionPlan(model!.IsCloudSync == 1);
            if (savePlan.SaveBeforePreview)
            {
                var preSaveResult = await SaveModelAsync(model!, false, saveAsDraft: model!.IsDraft).ConfigureAwait(true);
                // 本地保存前置分支只关心落库能否继续。
                if (!preSaveResult.Succeeded)
                {
                    return;
                }
            }

            // The preview runs on the already validated model. A cancelled preview ends the save
            // silently, with no status message.
            var previewRunResult = await RunIndicatorPreviewAsync(model!).ConfigureAwait(true);
            if (previewRunResult.Canceled)
            {
                return;
            }

            if (!previewRunResult.Succeeded)
            {
                ShowStatus("保存失败：" + previewRunResult.ErrorMessage, "Brush.StatusWarning100");
                return;
            }

            // The preview's line styles replace the model's only when they are not blank. This
            // matters because ApplyEditorSource clears LineStyles whenever the source text
            // changed.
            if (!string.IsNullOrWhiteSpace(previewRunResult.LineStyles))
            {
                model!.LineStyles = previewRunResult.LineStyles!;
            }

            IndicatorEditorSaveResult? finalSaveResult = null;
            if (savePlan.SaveAfterPreview)
            {
                // The final save uses the default saveAsDraft of false, so a model that passes the
                // preview is stored as a non-draft. It syncs to the cloud only when the cloud flag
                // is set.
                finalSaveResult = await SaveModelAsync(model!, model!.IsCloudSync == 1).ConfigureAwait(true);
                if (!finalSaveResult.Succeeded)
                {
                    return;
                }
            }

            // The preview is hidden on both plan branches. The saved prompt appears only when the
            // final save ran and succeeded, so a plan with only the pre-preview save shows no
            // prompt.
            HideIndicatorPreview();
            if (finalSaveResult?.Succeeded == true)
            {
                ShowIndicatorSavedPrompt(finalSaveResult.IndicatorId);
            }
        }
        catch (Exception exception)
        {
            // The log records the window's current indicator id, not the id of the model being
            // saved.
            LogHelper.Quote.LogWarn($"[IndicatorEditorWindow] 保存指标失败: indicator={_currentIndicatorId}, error={exception.Message}");
            ShowStatus("保存失败", "Brush.StatusWarning100");
        }
    }

    /// <summary>
    /// Publishing is refused, each time with its own status, for a guest user, a missing catalog
    /// service, a missing publish callback, a non-editable current model, a model that fails to
    /// build, or Python source.
    /// </summary>
    private async void OnPublish()
    {
        try
        {
            if (CurrentUser.isGuest)
            {
                ShowStatus("游客账户暂不支持，请先登录账户。", "Brush.StatusWarning100");
                return;
            }

            if (_catalogService is null)
            {
                ShowStatus("指标目录服务不可用，请稍后重试。", "Brush.StatusWarning100");
                return;
            }

            if (_publishAction is null)
            {
                ShowStatus("发布功能暂不可用，请稍后重试。", "Brush.StatusWarning100");
                return;
            }

            if (!CanEditCurrentModel())
            {
                ShowStatus("当前指标类型不允许发布至广场。", "Brush.StatusWarning100");
                return;
            }

            if (!TryBuildSaveModel(out var model))
            {
                return;
            }

            // The language comparison ignores case, so "python" is rejected as well, with the same
            // message as the non-editable case.
            if (string.Equals(model!.SourceCodeLang, "PYTHON", StringComparison.OrdinalIgnoreCase))
            {
                ShowStatus("当前指标类型不允许发布至广场。", "Brush.StatusWarning100");
                return;
            }

            if (!await RunValidationAsync(model, "发布").ConfigureAwait(true))
            {
                return;
            }

            if (!await PassSensitiveWordCheckAsync(model).ConfigureAwait(true))
            {
                return;
            }

            // The square-upload state is read before saving so the publish callback receives the
            // state the indicator had when publishing started.
            var wasUploadedToSquare = model.IsUploadedToSquare;
            // ShouldShowLocalPublishPrompt decides from the cloud flag and the previous upload
            // state whether to ask first. Any dialog result other than Confirmed cancels the
            // publish.
            if (ShouldShowLocalPublishPrompt(model.IsCloudSync == 1, wasUploadedToSquare))
            {
                var choice = await GalvaRiaDialogService.ShowConfirmAsync(
                    this,
                    "本地指标发布至广场",
                    "本地指标无法发布至广场，是否将指标先同步到云端，再发布至广场？",
                    GalvaRiaOverlayTone.Neutral,
                    true).ConfigureAwait(true);
                if (choice != GalvaRiaDialogResult.Confirmed)
                {
                    return;
                }
            }

            // Publishing always saves with syncCloud true, whatever the save-location selector
            // says.
            var saveResult = await SaveModelAsync(model, true).ConfigureAwait(true);
            if (!saveResult.Succeeded)
            {
                return;
            }

            // A save can succeed without reaching the cloud, as in the -2004 branch of
            // SaveModelAsync. Publishing then stops, because the callback is only given
            // cloud-synced ids.
            if (!saveResult.IsCloudSynced)
            {
                return;
            }

            _publishAction(saveResult.IndicatorId, wasUploadedToSquare);
        }
        catch (Exception exception)
        {
            LogHelper.Quote.LogWarn($"[IndicatorEditorWindow] 指标发布准备失败: indicator={_currentIndicatorId}, error={exception.Message}");
            ShowStatus("发布失败，请稍后重试。", "Brush.StatusWarning100");
        }
    }

    /// <summary>
    /// SaveModelAsync sends the model to the catalog service and, on success, writes the result
    /// into the model, the target document (default: the current one) and the window state.
    /// forceCloudUpload is used only by the retry below.
    /// </summary>
    private async Task<IndicatorEditorSaveResult> SaveModelAsync(
        IndicatorModel model,
        bool syncCloud,
        bool forceCloudUpload = false,
        IndicatorDocumentTab? targetDocument = null,
        bool saveAsDraft = false)
    {
        _isOperationRunning = true;
        UpdateToolbarState();
        try
        {
            var protocolVersion = model.ProtocolVersion;
            // A blank source language is sent as "MYLANGUAGE". The model's existing cloud flag and
            // the requested syncCloud are passed as separate values.
            var saveRequest = new IndicatorEditorSaveRequest(
                model.IndicatorId,
                model.Name,
                model.Category,
                model.IsMain,
                model.SourceCode,
                model.Description,
                model.Params,
                model.LineStyles,
                model.ExtraYLines,
                model.Digit,
                model.IsDraft,
                string.IsNullOrWhiteSpace(model.SourceCodeLang) ? "MYLANGUAGE" : model.SourceCodeLang,
                model.Protocol,
                protocolVersion,
                model.Version,
                model.IsCloudSync == 1,
                syncCloud,
                forceCloudUpload,
                model.EffectiveAttachedType,
                model.NoticeFunctions,
                model.IsBacktesting,
                saveAsDraft,
                model.IsReadonly);
            var result = await _catalogService!.SaveEditorIndicatorAsync(saveRequest).ConfigureAwait(true);
            // When a cloud save fails with status -2001 and no force upload was requested, the
            // user is asked whether to force re-upload. The retry passes force true, so this
            // prompt can appear at most once per save. If the user declines, the original failed
            // result is reported below.
            if (!result.Succeeded && result.StatusCode == -2001 && !forceCloudUpload && syncCloud)
            {
                var confirmResult = await GalvaRiaDialogService.ShowConfirmAsync(
                    this,
                    "保存失败",
                    "云指标保存失败，本地版本落后云端版本，是否强制重新上传？",
                    tone: GalvaRiaOverlayTone.Error).ConfigureAwait(true);
                if (confirmResult == GalvaRiaDialogResult.Confirmed)
                {
                    // The retry passes the draft flag and the document target through.
                    return await SaveModelAsync(
                        model,
                        syncCloud,
                        true,
                        targetDocument,
                        saveAsDraft).ConfigureAwait(true);
                }
            }

            // requiresCloudRetry marks a result that succeeded but carries status -2004 and is not
            // cloud-synced. It gets the warning brush and an extra global warning, even though
            // Succeeded is true.
            var message = IndicatorEditorPromptMessages.ResolveSaveResultMessage(result);
            var requiresCloudRetry = result.Succeeded && result.StatusCode == -2004 && !result.IsCloudSynced;
            ShowStatus(message, result.Succeeded && !requiresCloudRetry ? "Brush.StatusSuccess100" : "Brush.StatusWarning100");
            if (requiresCloudRetry)
            {
                GalvaRiaGlobalPromptService.ShowWarning(
                    "保存失败",
                    message,
                    anchorWindow: PromptAnchorWindow,
                    autoCloseAfter: TimeSpan.FromSeconds(3));
            }
            // On success, the returned id and version replace the model's, and IsCloudSync and
            // IsDraft are set from the result and from saveAsDraft. Because these changes land on
            // the caller's model, callers such as OnPublish read the updated values.
            if (result.Succeeded)
            {
                model.IndicatorId = result.IndicatorId;
                model.Version = result.Version;
                model.IsCloudSync = result.IsCloudSynced ? 1 : 0;
                model.IsDraft = saveAsDraft;

                // The document gets its own shallow copy, and its draft and dirty state are
                // cleared. Its title falls back to the id when the name is blank, and the window's
                // lock state is copied only when the target is the current document.
                var document = targetDocument ?? _currentDocument;
                var isCurrentDocument = document is not null && ReferenceEquals(document, _currentDocument);
                if (document is not null)
                {
                    document.IndicatorId = result.IndicatorId;
                    document.Title = string.IsNullOrWhiteSpace(model.Name) ? result.IndicatorId : model.Name.Trim();
                    document.Model = model.ShallowCopy();
                    document.DraftModel = null;
                    document.IsDirty = false;
                    document.IsLocked = isCurrentDocument ? _isLocked : document.IsLocked;
                }

                // Window-level current model, id and dirty flag change only for the current
                // document. The tab bar is always refreshed, but the indicator selector is
                // refreshed only for the current document.
                if (isCurrentDocument)
                {
                    _currentModel = model.ShallowCopy();
                    _currentIndicatorId = result.IndicatorId;
                    _isDirty = false;
                }
                RefreshDocumentTabBar();
                if (isCurrentDocument)
                {
                    RefreshIndicatorSelector(result.IndicatorId);
                }
            }
            return result;
        }
        finally
        {
            _isOperationRunning = false;
            UpdateToolbarState();
        }
    }

    /// <summary>
    /// The current tab is saved from the live editor controls. Any other tab is saved from its
    /// draft, or else its stored model, after edit permission and name checks.
    /// </summary>
    private async Task<bool> SaveDocumentAsync(IndicatorDocumentTab document)
    {
        if (_catalogService is null)
        {
            ShowStatus("指标目录服务不可用，暂时无法保存。", "Brush.StatusWarning100");
            return false;
        }

        IndicatorModel? model;
        if (ReferenceEquals(document, _currentDocument))
        {
            if (!TryBuildSaveModel(out model) || model is null)
            {
                return false;
            }
        }
        else
        {
            if (!CanEditDocument(document))
            {
                ShowStatus("当前指标不可编辑，无法保存。", "Brush.StatusWarning100");
                return false;
            }

            // A draft is preferred over the stored model, and a copy is used so the tab's own
            // instances change only when SaveModelAsync replaces them.
            model = document.DraftModel?.ShallowCopy()
                ?? document.Model?.ShallowCopy();
            if (model is null)
            {
                ShowStatus("当前指标源码尚未加载完成，无法保存。", "Brush.StatusWarning100");
                return false;
            }

            // The tab's stored name is validated and its normalized form written back, matching
            // what TryBuildEditorModel does for the editor text.
            if (!IndicatorNameValidation.TryValidate(model.Name, out var normalizedName, out var nameMessage))
            {
                ShowStatus(nameMessage!, "Brush.StatusWarning100");
                return false;
            }

            model.Name = normalizedName!;
        }

        // Unlike OnSave, a failed validation does not block this save, and no preview runs. Only
        // the sensitive-word check can stop it.
        var validation = await ValidateModelAsync(model, "保存").ConfigureAwait(true);
        if (!await PassSensitiveWordCheckAsync(model).ConfigureAwait(true))
        {
            return false;
        }
        // A stale (null) or failed validation stores the model as a draft. For example, a tab with
        // a syntax error is still saved, but with IsDraft true.
        var saveAsDraft = validation?.Succeeded != true;
        var result = await SaveModelAsync(model, model.IsCloudSync == 1, targetDocument: document, saveAsDraft: saveAsDraft)
            .ConfigureAwait(true);
        return result.Succeeded;
    }

    /// <summary>
    /// A document is editable only when a model is loaded, its source is not encrypted, it is
    /// runtime-ready, and the catalog-level check allows it.
    /// </summary>
    private bool CanEditDocument(IndicatorDocumentTab document)
    {
        var model = document.DraftModel ?? document.Model;
        if (model is null || model.SourceCodeEncrypt || !model.IsRuntimeReady)
        {
            return false;
        }

        var item = FindCatalogItem(document.IndicatorId);
        return CanEditIndicatorModel(model, document.IndicatorId, item);
    }

    /// <summary>
    /// With no current model this falls through to TryBuildEditorModel, which reports that no
    /// indicator is open.
    /// </summary>
    private bool TryBuildSaveModel(out IndicatorModel? model)
    {
        if (_currentModel is not null && !CanEditCurrentModel())
        {
            model = null;
            ShowStatus("当前指标不可保存。", "Brush.StatusWarning100");
            return false;
        }

        return TryBuildEditorModel(out model);
    }

    /// <summary>
    /// Analysis builds the same model but skips the edit-permission check that saving applies.
    /// </summary>
    private bool TryBuildAnalysisModel(out IndicatorModel? model)
    {
        return TryBuildEditorModel(out model);
    }

    /// <summary>
    /// TryBuildEditorModel starts from a shallow copy of the current model and overlays every
    /// editor control onto it. Each failed step shows a status message and returns false, so
    /// callers must rely on the return value.
    /// </summary>
    private bool TryBuildEditorModel(out IndicatorModel? model)
    {
        model = null;
        if (_currentModel is null)
        {
            ShowStatus("当前没有打开指标。", "Brush.StatusWarning100");
            return false;
        }

        if (!IndicatorNameValidation.TryValidate(_nameEditor?.Text, out var normalizedName, out var nameMessage))
        {
            ShowStatus(nameMessage!, "Brush.StatusWarning100");
            return false;
        }

        model = _currentModel.ShallowCopy();
        model.Name = normalizedName!;
        model.Description = _descriptionEditor?.Text ?? string.Empty;
        model.IsBacktesting = _sourceHasTradeFunction;
        model.AttachedType = ResolveAttachedType(_typeEditor?.SelectedItem as string);
        // An attached type of 0 or 1 makes the indicator main, with PositionPeriod 1. The type 2
        // given to new indicators yields IsMain false and PositionPeriod 0.
        model.IsMain = model.AttachedType <= 1;
        model.PositionPeriod = model.IsMain ? 1 : 0;
        // 保存位置是本次保存操作的云端覆盖目标，不再绑定指标是否已有云端资产。
        model.IsCloudSync = string.Equals(_saveLocationEditor?.SelectedItem as string, CloudSaveLocation, StringComparison.Ordinal) ? 1 : 0;
        // An empty category selection keeps the model's existing category before normalization.
        model.Digit = ResolveDigit(_digitEditor?.SelectedItem as string);
        model.Category = NormalizeIndicatorCategory(_categoryEditor?.SelectedItem as string ?? model.Category);
        // On an invalid extra Y-axis entry, the offending input receives focus so the user lands
        // on the value to fix. Parameters below are handled the same way.
        if (!TryBuildExtraYAxisValueText(out var builtExtraYAxisValueText, out var extraYAxisValidationMessage, out var invalidExtraYAxisInput))
        {
            ShowStatus(extraYAxisValidationMessage!, "Brush.StatusWarning100");
            invalidExtraYAxisInput?.Focus();
            return false;
        }

        model.ExtraYLines = builtExtraYAxisValueText!;
        if (!TryBuildParameterJson(out var builtParameterJson, out var parameterValidationMessage, out var invalidParameterInput))
        {
            ShowStatus(parameterValidationMessage!, "Brush.StatusWarning100");
            invalidParameterInput?.Focus();
            return false;
        }

        model.Params = builtParameterJson!;
        // ApplyEditorSource may mark the model as a draft and clear its line styles. RuntimeReady
        // is only ever raised here, never lowered, and only for visible source that
        // HasFormulaSource accepts.
        var editorSource = NormalizeEditorSourceText(_sourceEditor?.Text);
        ApplyEditorSource(model, editorSource);
        if (!model.SourceCodeEncrypt && !model.IsSourceCodeHidden && HasFormulaSource(model.SourceCode))
        {
            model.IsRuntimeReady = true;
        }
        model.SourceCodeLang = string.IsNullOrWhiteSpace(model.SourceCodeLang) ? "MYLANGUAGE" : model.SourceCodeLang;
        return true;
    }

    /// <summary>
    /// The draft check runs before the source is overwritten, because it compares the editor text
    /// with the model's current display text. Encrypted or hidden source is never replaced by
    /// editor text.
    /// </summary>
    internal static void ApplyEditorSource(IndicatorModel model, string? editorSource)
    {
        if (ShouldMarkDraftForEditorSource(model, editorSource))
        {
            model.IsDraft = true;
            model.LineStyles = string.Empty;
        }

        if (!model.SourceCodeEncrypt && !model.IsSourceCodeHidden)
        {
            model.SourceCode = editorSource!;
        }
    }

    /// <summary>
    /// Any ordinal difference from the normalized display text counts as an edit, including a null
    /// editor text against a non-null display text. Encrypted or hidden models never count as
    /// edited.
    /// </summary>
    internal static bool ShouldMarkDraftForEditorSource(IndicatorModel currentModel, string? editorSource)
    {
        ArgumentNullException.ThrowIfNull(currentModel);
        return !currentModel.SourceCodeEncrypt
            && !currentModel.IsSourceCodeHidden
            && !string.Equals(editorSource, NormalizeEditorSourceText(IndicatorSourceCodeResolver.DisplayText(currentModel)), StringComparison.Ordinal);
    }
    #region 新建
    /// <summary>
    /// The add-document button uses this overload, which opens an empty source with no parameters.
    /// </summary>
    private void CreateNewIndicator()
    {
        CreateNewIndicator(null, null);
    }

    /// <summary>
    /// 创建一个新的本地指标草稿，并用给定的源码和参数初始化编辑器。
    /// </summary>
    /// <param name="initialSourceCode">初始指标源码文本。</param>
    /// <param name="initialParamsJson">初始参数 JSON 文本。</param>
    private void CreateNewIndicator(string? initialSourceCode, string? initialParamsJson)
    {
        // The "N" format yields 32 hex digits without hyphens, and the same value serves as both
        // id and key. The new draft has parameters "[]" when none are given, is not main, and is
        // marked for cloud sync.
        var indicatorId = "custom-local-" + Guid.NewGuid().ToString("N");
        var model = new IndicatorModel
        {
            IndicatorId = indicatorId,
            Name = GetNextNewIndicatorName(),
            Category = DefaultCategory,
            IsMain = false,
            AttachedType = 2,
            SourceCode = NormalizeEditorSourceText(initialSourceCode ?? string.Empty),
            Params = string.IsNullOrWhiteSpace(initialParamsJson) ? "[]" : initialParamsJson!,
            SourceCodeLang = "MYLANGUAGE",
            IndicatorType = "CUSTOM",
            IndicatorKey = indicatorId,
            IsDraft = true,
            IsReadonly = false,
            IsRuntimeReady = true,
            IsCloudSync = 1,
            BussinessType="Futures"
        };
        ShowIndicatorModel(model);
        ShowStatus("已创建指标草稿，补充源码后点击保存。", "Brush.TextSecondary");
        ScheduleSourceSyntaxValidation();

    }
    /// <summary>
    /// The current indicator is read from a snapshot of the live editor. Any other indicator comes
    /// from the first open tab with that id, preferring its draft. The method returns null for a
    /// blank id, an unknown id, or a model that cannot be resolved for execution.
    /// </summary>
    internal IndicatorBacktestNativeData? GetBacktestNativeData(string indicatorId)
    {
        if (string.IsNullOrWhiteSpace(indicatorId))
        {
            return null;
        }

        IndicatorModel? model = null;
        if (string.Equals(_currentIndicatorId, indicatorId, StringComparison.Ordinal))
        {
            model = BuildCurrentEditorModelSnapshot();
        }
        else
        {
            var document = _documentTabs.FirstOrDefault(item => string.Equals(item.IndicatorId, indicatorId, StringComparison.Ordinal));
            model = document?.DraftModel?.ShallowCopy()
                ?? document?.Model?.ShallowCopy();
        }

        if (model is null || !IndicatorSourceCodeResolver.TryResolveForExecution(model, out var executableModel, out _))
        {
            return null;
        }

        // Cloud parameter overrides are applied for the daily period id, formatted with the
        // invariant culture so the key does not depend on locale.
        var resolvedModel = IndicatorCloudParameterSyncService.Shared.ApplyToModel(
            executableModel!,
            Periods.day.Id().ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Parameters are parsed and serialized again rather than passed through as text.
        var paramsJson = JsonHelper.SerializeObjectByModel(IndicatorParamModel.ParseFromJson(resolvedModel.Params));
        // "\r\n" is replaced before a lone "\r", so "a\r\nb\rc" becomes "a\nb\nc" without doubling
        // any line break.
        var sourceCodeText = resolvedModel.SourceCode.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        return new IndicatorBacktestNativeData(
            sourceCodeText,
            paramsJson,
            indicatorId,
            "mlang");
    }

    #endregion

    /// <summary>
    /// The name counter looks at catalog items, the indicator cache and open tab titles. It returns
    /// the prefix plus one more than the highest number found: with prefix+3 and prefix+7 present,
    /// it returns prefix+8. The counter only grows, so a number is not reused while the window
    /// lives.
    /// </summary>
    private string GetNextNewIndicatorName()
    {
        if (_catalogService is not null)
        {
            foreach (var item in _catalogService.GetSnapshot().Items)
            {
                UpdateLastNewIndicatorIndex(item.Name);
            }
        }

        foreach (var item in IndicatorConfig.GetAllIndicatorCache())
        {
            UpdateLastNewIndicatorIndex(item.Name);
        }

        foreach (var document in _documentTabs)
        {
            UpdateLastNewIndicatorIndex(document.Title);
        }

        return DefaultNewIndicatorName + ++_lastNewIndicatorIndex;
    }

    /// <summary>
    /// Names without the prefix, or with a suffix that int.TryParse rejects (including an empty
    /// suffix), are ignored. Math.Max keeps negative or smaller numbers from lowering the counter.
    /// </summary>
    private void UpdateLastNewIndicatorIndex(string? name)
    {
        if (string.IsNullOrWhiteSpace(name) ||
            !name.StartsWith(DefaultNewIndicatorName, StringComparison.Ordinal) ||
            !int.TryParse(name[DefaultNewIndicatorName.Length..], out var indexValue))
        {
            return;
        }

        _lastNewIndicatorIndex = Math.Max(_lastNewIndicatorIndex, indexValue);
    }

    private Control BuildDocumentTabs()
    {
        // The bar starts with a single plain string item for the management page, so the content
        // and action factories must handle both strings and IndicatorDocumentTab items.
        _documentTabBar = new FxOverflowTabBar
        {
            Variant = FxOverflowTabBarVariant.Segmented,
            ItemsSource = new[] { "指标管理" },
            SelectedItem = "指标管理",
            DisplayMemberPath = nameof(IndicatorDocumentTab.Title),
            ItemContentFactory = CreateDocumentTabContent,
            ItemActionFactory = CreateDocumentTabAction,
            OverflowItemActionFactory = CreateDocumentOverflowAction,
            OverflowItemConfigProvider = _ => new FxItemConfig
            {
                CheckPlacement = FxItemCheckPlacement.None,
                SelectedBackgroundKey = DocumentTabActiveBackgroundBrushKey,
                SelectedHoverBackgroundKey = DocumentTabActiveBackgroundBrushKey
            },
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            IsOverflowEnabled = true,
            AllowFullCollapse = false,
            OverflowText = "更多",
            UseSelectedOverflowText = true,
            ShowActiveBorder = true
        };
        // The token overrides point the active tab background, border and radius at this window's
        // own resource keys.
        _documentTabBar.OverrideToken(FxComponentThemeTokens.BrushKey("avalonia.navigation.pageTabBar", "activeBackground"), DocumentTabActiveBackgroundBrushKey);
        _documentTabBar.OverrideToken(FxComponentThemeTokens.BrushKey("avalonia.navigation.pageTabBar", "activeBorder"), "Brush.Border12");
        _documentTabBar.OverrideToken(FxComponentThemeTokens.MetricKey("avalonia.navigation.pageTabBar", "Radius.Medium"), DocumentTabRadiusMetricKey);
        _documentTabBar.SetMarginMetrics(
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginNone);
        _documentTabBar.SelectionChanged += OnDocumentTabSelectionChanged;

        _addDocumentButton = new FxButton
        {
            Variant = GalvaRiaButtonVariant.TextSecondary,
            IconKey = FigmaIconKeys.CommonAdd24,
            IconFillColorKey = DocumentTabActionIconBrushKey,
            IconSize = 12,
            Width = DocumentTabAddButtonSize,
            Height = DocumentTabAddButtonSize,
            Padding = new Thickness(0),
            IsEnabled = true,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The backgrounds are bound through dynamic resources so that theme changes reach the
        // button.
        _addDocumentButton.Bind(FxButton.NormalBackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(DocumentTabAddNormalBackgroundBrushKey));
        _addDocumentButton.Bind(FxButton.HoverBackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(DocumentTabActionHoverBackgroundBrushKey));
        _addDocumentButton.SetBorderBrushKey("Brush.Border04");
        _addDocumentButton.SetBorderThicknessMetric(ComponentMetricKeys.BorderXs);
        // Every click creates a fresh local draft and opens it.
        _addDocumentButton.Click += (_, _) => CreateNewIndicator();
        _addDocumentButton.SetMarginMetrics(
            ComponentMetricKeys.GapXs,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginNone);

        var layout = new IndicatorDocumentTabStrip(_documentTabBar, _addDocumentButton)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        layout.SetMarginMetrics(
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.PaddingSm);
        return layout;
    }

    private Control CreateDocumentTabContent(object? item)
    {
        // The title comes from a document tab or from a plain string item. Any other item shows an
        // empty label.
        var title = item is IndicatorDocumentTab document
            ? document.Title
            : item as string ?? string.Empty;

        // The fixed width of 97, together with ellipsis trimming, keeps every tab the same size
        // however long its name is.
        var grid = new FxGrid
        {
            Width = 97,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };

        var label = new FxTextBlock
        {
            Text = title,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        label.SetFontSizeKey(FontKeys.Smallest);
        label.SetForegroundKey("Brush.TextActive");
        Grid.SetColumn(label, 0);
        grid.Children.Add(label);

        return grid;
    }

    private Control? CreateDocumentTabAction(object? item)
    {
        // The management string item has no action control.
        if (item is not IndicatorDocumentTab document)
        {
            return null;
        }

        // When the close button is hidden, a fully transparent 14×14 border takes its place and
        // still occupies layout space.
        if (!ShouldShowDocumentTabClose(document.IndicatorId, _currentDocument?.IndicatorId))
        {
            var placeholder = new FxBorder
            {
                Width = 14,
                Height = 14,
                Opacity = 0
            };
            placeholder.SetBackgroundKey("Brush.Transparent");
            return placeholder;
        }

        return CreateDocumentTabCloseAction(document);
    }

    private Control? CreateDocumentOverflowAction(object? item)
    {
        // The overflow menu offers a close action for every document, without the visibility check
        // used on the visible tabs.
        if (item is not IndicatorDocumentTab document)
        {
            return null;
        }

        return CreateDocumentTabCloseAction(document);
    }
}

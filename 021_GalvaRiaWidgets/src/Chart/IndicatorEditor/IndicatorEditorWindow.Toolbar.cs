/*
 * Drives the indicator editor's toolbar and the preview and backtest flows that start from it.
 * Static predicates decide from the model, the catalog entry and the editor text whether an
 * indicator can be edited, analyzed or backtested, and UpdateToolbarState turns those answers into
 * button states, with most buttons disabled while _isOperationRunning is set. The selector, insert
 * menu and function dialog put text into the source editor at a remembered caret position. The
 * lock toggle is applied to the editor first and then saved through the catalog service, and it is
 * rolled back if the save fails. The preview chart is created once and reused, and
 * _previewStartVersion acts as a token: hiding or disposing the preview increments it, so any
 * start or polling loop still running sees the change and stops.
 */
using System;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Messaging;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Indicator;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Chart.IndicatorEditor;

internal sealed partial class IndicatorEditorWindow : GalvaRiaWindow
{
    /// <summary>
    /// Rejecting checks run first, and any one of them being true returns false. Next, a catalog
    /// entry marked non-editable always wins. After that, CUSTOM types or ids starting with
    /// "custom-local-" are editable. Otherwise the catalog entry must say editable. Example: a
    /// CUSTOM model with language MYLANGUAGE that is runtime ready and has no catalog item returns
    /// true.
    /// </summary>
    internal static bool CanEditIndicatorModel(IndicatorModel? model, string? indicatorId, IndicatorCatalogItem? catalogItem)
    {
        // A blank SourceCodeLang passes this chain. Only a non-blank language other than
        // MYLANGUAGE (compared case-insensitively) rejects the model. The non-candle test is
        // applied to the passed id, the model's id and the catalog item's id.
        if (model == null ||
            IsSystemIndicator(model) ||
            IsReadOnlyIndicatorType(catalogItem?.IndicatorType) ||
            (catalogItem?.Source == IndicatorCatalogSource.System ||
             catalogItem?.Source == IndicatorCatalogSource.External) ||
            IndicatorCatalogScope.IsNonCandleIndicator(indicatorId) ||
            IndicatorCatalogScope.IsNonCandleIndicator(model!.IndicatorId) ||
            IndicatorCatalogScope.IsNonCandleIndicator(catalogItem?.IndicatorId) ||
            model!.SourceCodeEncrypt ||
            model!.IsSourceCodeHidden ||
            model.IsLocalCompatibilityMapping ||
            (!string.IsNullOrWhiteSpace(model.SourceCodeLang) &&
             !string.Equals(model.SourceCodeLang, "MYLANGUAGE", StringComparison.OrdinalIgnoreCase)) ||
            model!.IsRuntimeReady == false)
        {
            return false;
        }

        // This comes before the CUSTOM check, so a catalog entry can lock even a custom indicator.
        if (catalogItem != null && !catalogItem.IsEditable)
        {
            return false;
        }

        // CUSTOM indicators and local ids are editable even when no catalog entry exists.
        if (string.Equals(model!.IndicatorType, "CUSTOM", StringComparison.OrdinalIgnoreCase) ||
            indicatorId!.StartsWith("custom-local-", StringComparison.Ordinal))
        {
            return true;
        }

        // A null catalogItem gives false here, because a null IsEditable does not equal true.
        return catalogItem?.IsEditable == true;
    }

    /// <summary>
    /// Passes the live editor text, so unsaved edits decide whether analysis is possible.
    /// </summary>
    private bool CanAnalyzeCurrentModel()
    {
        return CanAnalyzeIndicatorModel(_currentModel, _sourceEditor?.Text);
    }

    private bool CanRunBacktestCurrentModel()
    {
        return CanRunBacktestIndicatorModel(_currentModel, _sourceEditor?.Text);
    }

    /// <summary>
    /// Throws on null even though the parameter is nullable. Returns true only for the seven listed
    /// ids, compared ordinally.
    /// </summary>
    internal static bool IsWpfPcAchieveIndicator(IndicatorModel? model)
    {
        ArgumentNullException.ThrowIfNull(model);

        var indicatorId = model.IndicatorId;
        return string.Equals(indicatorId, IndicatorIds.TrendYesterdayVolumeIndicatorId, StringComparison.Ordinal) ||
               string.Equals(indicatorId, IndicatorIds.CandleBasisIndicatorId, StringComparison.Ordinal) ||
               string.Equals(indicatorId, IndicatorIds.CandleLgtPositionIndicatorId, StringComparison.Ordinal) ||
               string.Equals(indicatorId, IndicatorIds.CandleLgtMoneyIndicatorId, StringComparison.Ordinal) ||
               string.Equals(indicatorId, IndicatorIds.CandleFutureQZXIndicatorId, StringComparison.Ordinal) ||
               string.Equals(indicatorId, IndicatorIds.Candle9ZhuanIndicatorId, StringComparison.Ordinal) ||
               string.Equals(indicatorId, IndicatorIds.CandleWuXianPuIndicatorId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Null models, the seven fixed ids and PYTHON source are rejected. For encrypted or hidden
    /// source, the editor text is ignored and the answer depends on runtime readiness and the
    /// resolver. Otherwise the editor text is used first and SourceCode is the fallback when it is
    /// null.
    /// </summary>
    internal static bool CanAnalyzeIndicatorModel(IndicatorModel? model, string? editorSource)
    {
        if (model == null ||
            IsWpfPcAchieveIndicator(model) ||
            string.Equals(model.SourceCodeLang, "PYTHON", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (model.SourceCodeEncrypt || model.IsSourceCodeHidden)
        {
            return model.IsRuntimeReady && IndicatorSourceCodeResolver.CanResolveForExecution(model);
        }

        return HasFormulaSource(editorSource ?? model.SourceCode);
    }

    /// <summary>
    /// Example: canAnalyze true, no operation running, preview visible gives false. A test cannot
    /// start while a preview is shown.
    /// </summary>
    internal static bool ShouldEnableTestButton(bool canAnalyze, bool isOperationRunning, bool isPreviewVisible)
    {
        return canAnalyze && !isOperationRunning && !isPreviewVisible;
    }

    /// <summary>
    /// Backtest eligibility uses exactly the same rules as analysis.
    /// </summary>
    internal static bool CanRunBacktestIndicatorModel(IndicatorModel? model, string? editorSource)
    {
        return CanAnalyzeIndicatorModel(model, editorSource);
    }

    /// <summary>
    /// All three must hold: IsCloudSync equals 1, the source is encrypted and IsBacktesting is set.
    /// A null model makes the first comparison false.
    /// </summary>
    internal static bool HasDeclaredCloudBacktestCapability(IndicatorModel? model)
    {
        return model?.IsCloudSync == 1 && model.SourceCodeEncrypt && model.IsBacktesting;
    }

    private static bool HasFormulaSource(string? source)
    {
        return IndicatorSourceCodeResolver.HasExecutableContent(source);
    }

    /// <summary>
    /// Recomputes every button from scratch and is called after each state change. Each button is
    /// null-checked because some may not be built. View source is the only button not gated by
    /// _isOperationRunning.
    /// </summary>
    private void UpdateToolbarState()
    {
        var canEdit = CanEditCurrentModel();
        var canModifyIndicator = CanModifyIndicator(canEdit, _isLocked);
        var canAnalyze = CanAnalyzeCurrentModel();
        var canBacktest = CanRunBacktestCurrentModel();
        // The selector only needs a current id. Read-only indicators can still switch to another
        // indicator.
        var canOpenIndicatorSelector = !string.IsNullOrWhiteSpace(_currentIndicatorId);
        var canPublish = canEdit && _publishAction != null;

        if (_viewSourceButton != null)
            _viewSourceButton.IsEnabled = canOpenIndicatorSelector;
        if (_insertButton != null)
            _insertButton.IsEnabled = canModifyIndicator && !_isOperationRunning;
        if (_lockButton != null)
        {
            _lockButton.IsEnabled = canEdit && !_isOperationRunning;
            // The label names the action a click will perform, so a locked editor shows the unlock
            // text.
            _lockButton.Content = _isLocked ? "解锁" : "锁定";
        }
        if (_publishButton != null)
            _publishButton.IsEnabled = canPublish && !_isOperationRunning;
        if (_backtestButton != null)
            _backtestButton.IsEnabled = canBacktest && !_isOperationRunning;
        if (_testButton != null)
            _testButton.IsEnabled = ShouldEnableTestButton(canAnalyze, _isOperationRunning, _previewLayer?.IsVisible == true);
        if (_saveButton != null)
            _saveButton.IsEnabled = canEdit && !_isOperationRunning;
        if (_copySystemIndicatorButton != null)
        {
            // Visibility and enablement share one condition, so the copy button is either shown
            // and usable or hidden.
            var isSystemIndicator = ShouldShowSystemIndicatorCopyPrompt(_currentModel, canEdit);
            _copySystemIndicatorButton.IsVisible = isSystemIndicator;
            _copySystemIndicatorButton.IsEnabled = isSystemIndicator && !_isOperationRunning;
        }
    }

    /// <summary>
    /// Acts as a toggle. With no selector it just returns focus to the editor, and a second click
    /// closes an open selector.
    /// </summary>
    private void OnViewSource()
    {
        if (_indicatorSelector == null)
        {
            _sourceEditor?.Focus();
            return;
        }

        if (_indicatorSelector.IsVisible)
        {
            CloseIndicatorSelector();
            _sourceEditor?.Focus();
            return;
        }

        // Passes the current id so the selector can mark it as selected.
        TryOpenIndicatorSelector(_currentIndicatorId, false);
    }

    /// <summary>
    /// Opening from home passes an empty id and uses the right-aligned placement.
    /// </summary>
    private void OpenIndicatorSelectorFromHome()
    {
        TryOpenIndicatorSelector(string.Empty, true);
    }

    /// <summary>
    /// Warns and returns false if the selector or catalog service is missing. Otherwise it places
    /// the selector, refreshes it, shows it, flips the dropdown icon and focuses search.
    /// </summary>
    private bool TryOpenIndicatorSelector(string? selectedIndicatorId, bool isHome)
    {
        if (_indicatorSelector == null)
        {
            GalvaRiaGlobalPromptService.ShowWarning(
                "指标选择器暂不可用",
                "请关闭指标编辑器后重试。",
                anchorWindow: PromptAnchorWindow);
            return false;
        }

        if (_catalogService == null)
        {
            GalvaRiaGlobalPromptService.ShowWarning(
                "指标目录暂不可用",
                "当前无法加载指标列表，请稍后重试。",
                anchorWindow: PromptAnchorWindow);
            return false;
        }

        ApplyIndicatorSelectorPlacement(isHome);
        RefreshIndicatorSelector(selectedIndicatorId);
        _indicatorSelector.IsVisible = true;
        UpdateToolbarDropDownIcon(_viewSourceButton, true);
        _indicatorSelector.FocusSearch();
        return true;
    }

    /// <summary>
    /// Home placement aligns right with a 12 right margin. Otherwise it aligns left with a 12 left
    /// margin.
    /// </summary>
    private void ApplyIndicatorSelectorPlacement(bool isHome)
    {
        if (_indicatorSelector == null)
            return;

        _indicatorSelector.HorizontalAlignment = isHome ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        _indicatorSelector.Margin = isHome ? new Thickness(0, 0, 12, 0) : new Thickness(12, 0, 0, 0);
    }

    /// <summary>
    /// The selector closes first. Picking the indicator already shown only refocuses the editor
    /// instead of reloading it.
    /// </summary>
    private void OnIndicatorSelected(string indicatorId)
    {
        CloseIndicatorSelector();
        if (string.Equals(_currentIndicatorId, indicatorId, StringComparison.Ordinal))
        {
            _sourceEditor?.Focus();
            return;
        }

        ShowIndicator(indicatorId);
    }

    /// <summary>
    /// Takes a fresh catalog snapshot on every open, so the list reflects catalog changes since the
    /// last open.
    /// </summary>
    private void RefreshIndicatorSelector(string? selectedIndicatorId)
    {
        if (_indicatorSelector == null || _catalogService == null)
            return;

        var snapshot = _catalogService.GetSnapshot();
        _indicatorSelector.SetSnapshot(snapshot, selectedIndicatorId);
    }

    private void CloseIndicatorSelector()
    {
        if (_indicatorSelector != null)
            _indicatorSelector.IsVisible = false;
        UpdateToolbarDropDownIcon(_viewSourceButton, false);
    }

    /// <summary>
    /// A second click closes the menu. The caret is stored before the menu opens so a later
    /// insertion uses the position the user left, even after focus moves to the menu.
    /// </summary>
    private void OnInsert()
    {
        if (!CanEditCurrentModel() || _isLocked || _insertButton == null)
        {
            ShowStatus("当前指标处于只读或锁定状态。", "Brush.StatusWarning100");
            return;
        }

        if (_insertMenu?.IsOpen == true)
        {
            CloseInsertMenu();
            return;
        }

        _insertCaretIndex = _sourceEditor?.CaretIndex ?? 0;
        _insertMenu?.Open(_insertButton);
    }

    /// <summary>
    /// The loading flag stops a second concurrent load, and an already visible dialog is only
    /// reactivated. After the await, _isClosed and editability are checked again because either may
    /// change while the library loads. Exceptions are caught here because this method is async
    /// void.
    /// </summary>
    private async void OnOpenFunctionDialog()
    {
        if (!CanEditCurrentModel() || _isLocked || _insertButton == null)
        {
            return;
        }

        if (_isFunctionLibraryLoading)
        {
            return;
        }

        if (_insertDialog is { IsVisible: true } visibleDialog)
        {
            visibleDialog.Activate();
            return;
        }

        _isFunctionLibraryLoading = true;
        try
        {
            ShowStatus("正在加载麦语言函数库…", "Brush.TextSecondary");
            var definitions = await IndicatorFunctionLibraryService.LoadAsync();
            if (_isClosed)
            {
                return;
            }

            SetFunctionDefinitions(definitions);
            if (!CanEditCurrentModel() || _insertButton == null)
            {
                return;
            }

            // Copied into a local so the dialog callback always inserts at the caret captured when
            // the menu opened, even if _insertCaretIndex changes later.
            var insertionCaretIndex = _insertCaretIndex;
            var dialog = new IndicatorInsertDialog(definitions, function =>
            {
                InsertFunction(function, insertionCaretIndex);
            });
            // Removed again in OnInsertDialogClosed so the closed dialog does not stay attached to
            // this window.
            dialog.Closed += OnInsertDialogClosed;
            _insertDialog = dialog;
            dialog.Show(this);
        }
        catch (Exception ex)
        {
            ShowStatus("函数库暂不可用，请稍后重试。", "Brush.StatusWarning100");
            LogHelper.Quote.LogWarn($"[IndicatorEditorWindow] 打开函数库窗口失败: error={ex.Message}");
        }
        finally
        {
            _isFunctionLibraryLoading = false;
        }
    }

    /// <summary>
    /// The field is cleared only when it still points to the closing dialog, so a newer dialog
    /// reference is kept. Focus is not restored if the editor window itself has closed.
    /// </summary>
    private void OnInsertDialogClosed(object? sender, EventArgs e)
    {
        if (sender is IndicatorInsertDialog dialog)
        {
            dialog.Closed -= OnInsertDialogClosed;
        }

        if (ReferenceEquals(_insertDialog, sender))
        {
            _insertDialog = null;
        }

        if (_isClosed)
        {
            return;
        }

        Activate();
        _sourceEditor?.Focus();
    }

    /// <summary>
    /// The caret is clamped to the normalized text. Example: text length 10 and caret 25 inserts
    /// "MA" at 10 and leaves the caret at 12.
    /// </summary>
    private void InsertFormula(string formula, int insertionCaretIndex)
    {
        if (_sourceEditor == null || !CanEditCurrentModel() || _isLocked)
            return;

        var source = NormalizeEditorSourceText(_sourceEditor.Text);
        var caretIndex = Math.Clamp(insertionCaretIndex, 0, source.Length);
        _sourceEditor.Text = source.Insert(caretIndex, formula);
        _sourceEditor.CaretIndex = caretIndex + formula.Length;
        _sourceEditor.Focus();
    }

    /// <summary>
    /// A caret index of 0 means append at the end. Example: with text length 20 and caret 0, the
    /// insertion goes at 20. BuildInsertion's offset puts the cursor inside the inserted text, and
    /// bracket functions also get a parameter hint.
    /// </summary>
    private void InsertFunction(IndicatorFunctionDefinition function, int insertionCaretIndex)
    {
        if (_sourceEditor == null || !CanEditCurrentModel() || _isLocked)
            return;

        var source = NormalizeEditorSourceText(_sourceEditor.Text);
        var caretIndex = insertionCaretIndex == 0
            ? source.Length
            : Math.Clamp(insertionCaretIndex, 0, source.Length);
        var (inserted, caretOffset) = IndicatorSourceCompletion.BuildInsertion(function);
        ApplySourceEditorText(source.Insert(caretIndex, inserted), caretIndex + caretOffset);

        if (function.BracketFunction != 0)
            ScheduleSourceParameterHint(function);
    }

    /// <summary>
    /// Ignored while another operation runs. Drafts not yet in IndicatorConfig change lock state
    /// only locally. Otherwise the new state is applied at once, saved, and restored on failure,
    /// cancellation or exception, and the running flag is always cleared in finally.
    /// </summary>
    private async void OnToggleLock()
    {
        if (_isOperationRunning)
        {
            return;
        }

        if (!CanEditCurrentModel() || _catalogService == null || string.IsNullOrWhiteSpace(_currentIndicatorId))
        {
            // The status message appears only for a missing catalog service. Read-only models and
            // empty ids return silently.
            if (_catalogService == null)
            {
                ShowStatus("指标目录服务不可用，暂时无法保存锁定状态。", "Brush.StatusWarning100");
            }
            return;
        }

        // The document and id are captured before the await so a rollback hits the document that
        // was toggled, even if the user switched indicators meanwhile.
        var previousLockState = _isLocked;
        var targetLockState = !previousLockState;
        var document = _currentDocument;
        var indicatorId = _currentIndicatorId;

        if (IndicatorConfig.GetIndicatorById(_currentIndicatorId) == null &&
            (_currentModel?.IsDraft ?? false))
        {
            ApplyCurrentLockState(targetLockState);
            ApplyEditorEditingState();
            ShowLockStatePrompt(targetLockState);
            return;
        }

        _isOperationRunning = true;
        ApplyCurrentLockState(targetLockState);
        ApplyEditorEditingState();
        UpdateToolbarState();

        try
        {
            var success = await _catalogService.SaveIndicatorReadonlyStateAsync(indicatorId, targetLockState);
            if (!success)
            {
                // The rollback targets the captured document. The status appears only if that
                // document is still the one on screen.
                ApplyDocumentLockState(document, previousLockState);
                ApplyEditorEditingState();
                if (ReferenceEquals(document, _currentDocument))
                {
                    ShowStatus("锁定状态保存失败，请稍后重试。", "Brush.StatusWarning100");
                }
                return;
            }

            if (ReferenceEquals(document, _currentDocument))
            {
                ShowLockStatePrompt(targetLockState);
            }
        }
        catch (OperationCanceledException)
        {
            ApplyDocumentLockState(document, previousLockState);
            ApplyEditorEditingState();
            if (ReferenceEquals(document, _currentDocument))
            {
                ShowStatus("锁定状态保存已取消。", "Brush.StatusWarning100");
            }
        }
        catch (Exception ex)
        {
            ApplyDocumentLockState(document, previousLockState);
            ApplyEditorEditingState();
            LogHelper.Quote.LogWarn($"[IndicatorEditorWindow] 保存锁定状态失败: indicator={indicatorId}, error={ex.Message}");
            if (ReferenceEquals(document, _currentDocument))
            {
                ShowStatus("锁定状态保存失败，请稍后重试。", "Brush.StatusWarning100");
            }
        }
        finally
        {
            _isOperationRunning = false;
            UpdateToolbarState();
        }
    }

    /// <summary>
    /// Stops any pending syntax validation, then shows the locked or unlocked text as a prompt.
    /// </summary>
    private void ShowLockStatePrompt(bool isLocked)
    {
        CancelSourceSyntaxValidation();
        var promptText = isLocked ? EditorLockedPromptText : EditorUnlockedPromptText;
        ShowEditorPrompt(promptText);
    }

    /// <summary>
    /// Writes the text to the status bar and also shows a success toast that closes after 3
    /// seconds.
    /// </summary>
    private void ShowEditorPrompt(string promptText)
    {
        ShowStatus(promptText, "Brush.TextSecondary");
        GalvaRiaGlobalPromptService.ShowSuccess(
            promptText,
            anchorWindow: PromptAnchorWindow,
            autoCloseAfter: TimeSpan.FromSeconds(3));
    }
    /// <summary>
    /// Skipped while the editor is being restored, so loading content does not mark the model
    /// dirty.
    /// </summary>
    private void UpdateEditorDirtyState()
    {
        if (_currentModel == null || _isRestoringEditor)
            return;

        _isDirty = true;
        UpdateToolbarState();
    }

    /// <summary>
    /// Runs in order: build model, capability check, validation, trade-function check, preview,
    /// draft save, security check, open backtest. Any step can stop the chain. The whole body sits
    /// in try/catch because the method is async void.
    /// </summary>
    private async void OnBacktest()
    {
        try
        {
            if (!TryBuildAnalysisModel(out var model) || model == null)
            {
                return;
            }

            // Read from the built model before validation. It later allows a backtest when no
            // trade function is found.
            var declaredCloudBacktest = HasDeclaredCloudBacktestCapability(model);
            if (!CanRunBacktestIndicatorModel(model, model.SourceCode))
            {
                ShowStatus("当前指标不支持回测。", "Brush.StatusWarning100");
                return;
            }

            var validation = await ValidateModelAsync(model, "回测");
            if (validation == null || !validation.Succeeded)
            {
                return;
            }

            // Example: no trade function but IsCloudSync 1, encrypted and IsBacktesting still
            // continues. Without those flags a warning stops the run.
            if (!validation.HasTradeFunction && !declaredCloudBacktest)
            {
                GalvaRiaGlobalPromptService.ShowWarning(
                    "无法回测",
                    "源码中无交易函数。",
                    anchorWindow: PromptAnchorWindow,
                    autoCloseAfter: TimeSpan.FromSeconds(3));
                return;
            }

            var previewResult = await RunIndicatorPreviewAsync(model);
            // A canceled preview returns silently. Only a real failure shows its error.
            if (previewResult.Canceled)
            {
                return;
            }

            if (!previewResult.Succeeded)
            {
                ShowStatus($"回测失败：{previewResult.ErrorMessage}", "Brush.StatusWarning100");
                return;
            }

            // Line styles from the preview replace the model's only when they are non-blank.
            if (!string.IsNullOrWhiteSpace(previewResult.LineStyles))
            {
                model.LineStyles = previewResult.LineStyles;
            }

            ShowStatus("回测通过：正在打开策略回测。", "Brush.StatusSuccess100");
            model.IsBacktesting = true;

            // Only drafts are saved, and only when the current model is editable. A failed save
            // stops before the backtest opens.
            if (model.IsDraft && CanEditCurrentModel())
            {
                var saveResult = await SaveModelAsync(model, model.IsCloudSync == 1, false, null, false);
                if (!saveResult.Succeeded)
                {
                    return;
                }
            }

            var security = _workspaceSecurity;
            if (security == null || Security.IsNullOrBad(security))
            {
                ShowStatus("请先选择有效合约后再回测。", "Brush.StatusWarning100");
                return;
            }

            if (_backtestAction == null)
            {
                ShowStatus("回测页面暂不可用。", "Brush.StatusWarning100");
                return;
            }

            // The boolean is true when IndicatorType is SQUARE, compared case-insensitively.
            await _backtestAction(new IndicatorBacktestOpenRequest(
                this,
                security,
                model.IndicatorId,
                model.Version,
                model.IndicatorType,
                string.Equals(model.IndicatorType, "SQUARE", StringComparison.OrdinalIgnoreCase),
                "editor"));
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[IndicatorEditorWindow] 打开指标回测失败: indicator={_currentIndicatorId}, error={ex.Message}");
            ShowStatus("回测打开失败，请稍后重试。", "Brush.StatusWarning100");
        }
    }

    /// <summary>
    /// Needs the preview layer and content. The chart is created once through ModuleHost, and a
    /// widget of the wrong type is disposed. A reused chart has its feed stopped and its old
    /// preview cleared. The data feed is not started here; RunIndicatorPreviewAsync starts it once
    /// the layout is ready.
    /// </summary>
    private bool TryShowIndicatorPreview(IndicatorModel model, out string errorMessage)
    {
        errorMessage = string.Empty;
        if (_previewLayer == null || _previewContent == null)
        {
            errorMessage = "效果图容器尚未初始化。";
            return false;
        }

        try
        {
            if (!IndicatorSourceCodeResolver.TryResolveForExecution(model, out var resolvedModel, out errorMessage))
            {
                return false;
            }

            if (_previewChart == null)
            {
                var createdPreviewWidget = ModuleHost.CreateWidget(WidgetKeys.CandleChart);
                if (createdPreviewWidget is not CandleChartWidget previewChart)
                {
                    createdPreviewWidget.Dispose();
                    errorMessage = "无法创建 K 线图组件。";
                    return false;
                }

                _previewChart = previewChart;
                _previewChart.HorizontalAlignment = HorizontalAlignment.Stretch;
                _previewChart.VerticalAlignment = VerticalAlignment.Stretch;
                _previewChart.Margin = new Thickness(0, 8, 0, 0);
                // Placed in row 1 of the preview content grid.
                Grid.SetRow(previewChart, 1);
                _previewContent.Children.Add(previewChart);
            }
            else
            {
                _previewChart.StopDataFeed();
                _previewChart.ClearIndicatorEditorPreview();
            }

            _previewChart.SetIndicatorBarVisible(false);
            _previewChart.SetDrawingToolbarVisible(false);
            _previewChart.SetBottomLeftToolbarEnabled(false);
            _previewChart.Period = Periods.day;
            var previewSecurity = _workspaceSecurity;
            // Falls back to a fixed Shenzhen A-share security when the workspace security is
            // missing or bad.
            var security = previewSecurity != null && !Security.IsNullOrBad(previewSecurity)
                ? previewSecurity
                : new Security(Markets.ShenzhenStockA, PreviewSecurityCode);
            _previewChart.security = security;
            _previewChart.ConfigureIndicatorEditorPreview();
            if (!_previewChart.TryApplyIndicatorEditorPreview(resolvedModel, out errorMessage))
            {
                return false;
            }
            _previewChart.IsVisible = true;
            _previewLayer.IsVisible = true;
            // Refreshed so the test button disables now that the preview is visible.
            UpdateToolbarState();
            return true;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[IndicatorEditorWindow] 生成指标效果图失败: indicator={model.IndicatorId}, error={ex.Message}");
            errorMessage = "效果图生成失败，请稍后重试。";
            // Hides the preview after an exception so a half-built chart is not left on screen.
            HideIndicatorPreview();
            return false;
        }
    }

    /// <summary>
    /// Incrementing the version makes any running start or poll loop treat itself as canceled.
    /// </summary>
    private void HideIndicatorPreview()
    {
        _previewStartVersion++;
        if (_previewLayer != null)
        {
            _previewLayer.IsVisible = false;
        }

        if (_previewChart == null)
        {
            UpdateToolbarState();
            return;
        }

        _previewChart.ClearIndicatorEditorPreview();
        _previewChart.StopDataFeed();
        UpdateToolbarState();
    }

    /// <summary>
    /// The version token taken at start decides cancellation. After the feed starts, results are
    /// polled on the UI thread up to PreviewResultMaxAttempts times. A missing result or a loading
    /// image waits and retries. An invalid result or an image error ends the run, and running out
    /// of attempts returns a timeout message.
    /// </summary>
    private async System.Threading.Tasks.Task<IndicatorEditorPreviewRunResult> RunIndicatorPreviewAsync(IndicatorModel model)
    {
        var version = ++_previewStartVersion;
        if (!TryShowIndicatorPreview(model, out var errorMessage) || _previewChart == null)
        {
            return new IndicatorEditorPreviewRunResult(false, false, errorMessage);
        }

        var chart = _previewChart;
        var started = await StartIndicatorPreviewDataFeedWhenReadyAsync(chart, version);
        if (!started)
        {
            // Cancellation gets an empty message so callers stay quiet. Only a layout that never
            // became ready shows text.
            var canceled = version != _previewStartVersion || !ReferenceEquals(_previewChart, chart);
            var visibleMessage = canceled ? string.Empty : "效果图布局尚未就绪，请重试。";
            return new IndicatorEditorPreviewRunResult(false, canceled, visibleMessage);
        }

        for (var attempt = 0; attempt < PreviewResultMaxAttempts; attempt++)
        {
            // Runs on the UI thread because, after ConfigureAwait(false), the loop may continue on
            // a pool thread.
            var poll = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                var canceled = version != _previewStartVersion ||
                               !ReferenceEquals(_previewChart, chart) ||
                               _previewLayer?.IsVisible != true ||
                               !chart.IsVisible;
                var previewResult = canceled ? null : chart.GetIndicatorEditorPreviewResult();
                var imageStatus = canceled || previewResult == null || !previewResult.IsValid
                    ? default
                    : chart.GetIndicatorEditorPreviewImageLoadStatus();
                return (Canceled: canceled, Result: previewResult, ImageStatus: imageStatus);
            });

            if (poll.Canceled)
            {
                return new IndicatorEditorPreviewRunResult(false, true, string.Empty);
            }

            if (poll.Result != null)
            {
                if (!poll.Result.IsValid)
                {
                    // Falls back to a generic message when the formula result carries no error
                    // text.
                    var message = string.IsNullOrWhiteSpace(poll.Result.ErrorMessage)
                        ? "指标公式计算失败，请检查源码和参数。"
                        : poll.Result.ErrorMessage;
                    return new IndicatorEditorPreviewRunResult(false, false, message);
                }

                var imageStatus = poll.ImageStatus;
                if (!string.IsNullOrWhiteSpace(imageStatus.ErrorMessage))
                {
                    return new IndicatorEditorPreviewRunResult(false, false, imageStatus.ErrorMessage);
                }

                if (imageStatus.IsLoading)
                {
                    await System.Threading.Tasks.Task.Delay(PreviewResultRetryDelayMs).ConfigureAwait(false);
                    continue;
                }

                // On success, line styles are built from the result and the model's existing
                // styles.
                return new IndicatorEditorPreviewRunResult(
                    true,
                    false,
                    string.Empty,
                    BuildPreviewLineStyles(poll.Result, model.LineStyles, model.SourceCodeLang));
            }

            await System.Threading.Tasks.Task.Delay(PreviewResultRetryDelayMs).ConfigureAwait(false);
        }

        return new IndicatorEditorPreviewRunResult(false, false, "效果图计算超时，请检查行情连接后重试。");
    }

    /// <summary>
    /// Each attempt runs at Loaded priority. Completed ends the loop, either with a started feed or
    /// because the token or chart changed, and a chart that is not ready is retried after a delay.
    /// Running out of attempts or an exception returns false.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> StartIndicatorPreviewDataFeedWhenReadyAsync(CandleChartWidget chart, int version)
    {
        try
        {
            for (var attempt = 0; attempt < PreviewChartReadyStartMaxAttempts; attempt++)
            {
                var result = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (version != _previewStartVersion ||
                        !ReferenceEquals(_previewChart, chart) ||
                        _previewLayer?.IsVisible != true ||
                        !chart.IsVisible)
                    {
                        return (Completed: true, Started: false);
                    }

                    if (!chart.IsUIStatusReady())
                    {
                        return (Completed: false, Started: false);
                    }

                    chart.StartDataFeed();
                    return (Completed: true, Started: true);
                }, Avalonia.Threading.DispatcherPriority.Loaded);

                if (result.Completed)
                {
                    return result.Started;
                }

                await System.Threading.Tasks.Task.Delay(PreviewChartReadyStartRetryDelayMs).ConfigureAwait(false);
            }

            return false;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[IndicatorEditor] Start preview chart after ready failed: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Styles already stored are kept, normalized for the source language. Only when none parse are
    /// styles generated from the calculated result.
    /// </summary>
    internal static string BuildPreviewLineStyles(
        FormulaResult result,
        string existingLineStyles = "",
        string? sourceCodeLanguage = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        var existingStyles = IndicatorLineStyle.ParseFromJson(existingLineStyles);
        if (existingStyles.Count > 0)
        {
            return IndicatorLineStyle.NormalizeJsonForCloud(existingLineStyles, sourceCodeLanguage);
        }

        return IndicatorLineStyle.FromCalculatedResult(result, sourceCodeLanguage);
    }

    /// <summary>
    /// Non-cloud indicators save both before and after the preview. Cloud-synced ones save only
    /// after it.
    /// </summary>
    internal static IndicatorEditorSaveExecutionPlan GetSaveExecutionPlan(bool isCloudSync)
    {
        return new IndicatorEditorSaveExecutionPlan(
            SaveBeforePreview: !isCloudSync,
            SaveAfterPreview: true);
    }

    /// <summary>
    /// Increments the version to stop any running loops, detaches the close handler, stops and
    /// disposes the chart, removes the host or the bare layer from the shell, and then drops all
    /// preview references.
    /// </summary>
    private void DisposeIndicatorPreview()
    {
        _previewStartVersion++;
        if (_previewCloseButton != null)
        {
            _previewCloseButton.Click -= OnIndicatorPreviewCloseButtonClick;
            _previewCloseButton = null!;
        }

        if (_previewChart != null)
        {
            _previewChart.ClearIndicatorEditorPreview();
            _previewChart.StopDataFeed();
            _previewContent?.Children.Remove(_previewChart);
            _previewChart.Dispose();
            _previewChart = null;
        }

        if (_previewLayerHost != null)
        {
            _shellRoot?.Children.Remove(_previewLayerHost);
        }
        else if (_previewLayer != null)
        {
            _shellRoot?.Children.Remove(_previewLayer);
        }

        _previewLayerHost = null!;
        _previewLayer = null!;
        _previewContent = null!;
    }
}

/*
 * Manages the indicator editor's open documents as a list of tabs: opening an indicator by id or
 * by model, switching between tabs, closing a tab after an unsaved-changes check, and reloading
 * tabs when the catalog or cloud sync reports a change. Each tab keeps a saved model, an optional
 * draft snapshot, a dirty flag and a lock flag. CaptureCurrentDocument copies the live editor
 * state into the current tab before another tab takes over, and ActivateDocument rebuilds the
 * editor from a tab and copies its state back into the window fields. Cloud indicators whose model
 * is missing or not runtime-ready are loaded in the background and applied on the UI thread, but
 * only to tabs without unsaved edits. Guard flags keep tab-bar syncing, closing and other running
 * operations from re-entering each other.
 */
using Avalonia.Input;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Threading;
using GalvaRia.Business.Chart;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.Model.Indicator;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Widgets.Chart.IndicatorEditor
{
    /// <summary>
    /// 指标管理编辑窗口。
    /// </summary>
    internal sealed partial class IndicatorEditorWindow : GalvaRiaWindow
    {
        /// <summary>
        /// Builds the small close action for a document tab: an icon-only button inside a 14×14
        /// host border. The button's own background and border stay transparent, so the host border
        /// is what draws the rounded hover background.
        /// </summary>
        private Control CreateDocumentTabCloseAction(IndicatorDocumentTab document)
        {
            var acceptButton = new FxButton
            {
                Variant = GalvaRiaButtonVariant.Primary,
                Size = GalvaRiaControlSize.Small,
                IconKey = FigmaIconKeys.CommonClose24,
                IconFillColorKey = DocumentTabActionIconBrushKey,
                IsIconHighlightEnabled = true,
                IconSize = 12,
                Width = 14,
                Height = 14,
                MinWidth = 14,
                MinHeight = 14,
                Padding = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            var actionHost = new FxBorder
            {
                Width = 14,
                Height = 14,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Child = acceptButton,
                Cursor = new Cursor(StandardCursorType.Hand)
            };

            // Gives the icon-only button an accessible name that includes the tab title, so each
            // tab's close action can be told apart.
            AutomationProperties.SetName(acceptButton, "关闭 " + document.Title);
            acceptButton.SetBackgroundKey("Brush.Transparent");
            acceptButton.SetBorderBrushKey("Brush.Transparent");
            acceptButton.BorderThickness = new Thickness(0);
            actionHost.SetBackgroundKey("Brush.Transparent");
            actionHost.SetCornerRadiusMetric(ComponentMetricKeys.RadiusXs);
            actionHost.PointerEntered += (_, _) =>
                actionHost.SetBackgroundKey(DocumentTabActionHoverBackgroundBrushKey);
            actionHost.PointerExited += (_, _) =>
                actionHost.SetBackgroundKey("Brush.Transparent");
            // Left-button presses on the host are marked handled so that ordinary handlers on
            // ancestor controls do not also receive them. Presses with other buttons are left
            // unhandled.
            actionHost.PointerPressed += (_, e) =>
            {
                if (!e.GetCurrentPoint(actionHost).Properties.IsLeftButtonPressed)
                    return;

                e.Handled = true;
            };
            // Closing is fire-and-forget; CloseDocumentTabAsync catches and logs its own
            // exceptions.
            acceptButton.Click += (_, _) =>
                _ = CloseDocumentTabAsync(document);
            return actionHost;
        }

        /// <summary>
        /// True only for a non-blank id that matches the current id exactly under ordinal
        /// comparison. For example ("MA", "MA") gives true, ("MA", "ma") gives false, and ("  ", "
        /// ") gives false.
        /// </summary>
        private static bool ShouldShowDocumentTabClose(
            string indicatorId,
            string currentIndicatorId)
        {
            return !string.IsNullOrWhiteSpace(indicatorId)
                && string.Equals(
                    indicatorId,
                    currentIndicatorId,
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// Ignores selection events raised while RefreshDocumentTabBar rewrites the bar, the
        /// placeholder string item, and re-selection of the current tab. Otherwise it saves the
        /// editor into the old tab before switching, so its edits survive.
        /// </summary>
        private void OnDocumentTabSelectionChanged(object? sender, EventArgs e)
        {
            if (_isSyncingDocumentTabSelection
                || _documentTabBar?.SelectedItem is not IndicatorDocumentTab selectedDocument
                || selectedDocument == _currentDocument)
                return;

            CaptureCurrentDocument();
            ActivateDocument(selectedDocument);
        }

        /// <summary>
        /// Returns quietly when another operation, the window-close prompt or another close is
        /// already running. It also returns when the tab is no longer in the list, for example
        /// after a repeated click on an already closed tab.
        /// </summary>
        private async Task CloseDocumentTabAsync(IndicatorDocumentTab document)
        {
            if (_isOperationRunning
                || _isWindowClosePromptRunning
                || _isDocumentCloseRunning
                || !_documentTabs.Contains(document))
            {
                return;
            }

            _isDocumentCloseRunning = true;
            try
            {
                var isCurrentDocument = document == _currentDocument;
                // The active tab is captured first so that the unsaved-changes check sees its
                // latest edits.
                if (isCurrentDocument)
                    CaptureCurrentDocument();

                // When ResolveUnsavedChangesAsync returns false, the tab stays open and nothing
                // else changes.
                if (!await ResolveUnsavedChangesAsync(document).ConfigureAwait(true))
                    return;

                // Closing the last tab goes to the home view, which clears the whole tab list
                // instead of removing the tab here.
                if (_documentTabs.Count <= 1)
                {
                    ShowHome();
                    return;
                }

                var removedIndex = _documentTabs.IndexOf(document);
                _documentTabs.RemoveAt(removedIndex);
                // Closing a background tab leaves the current editor untouched; only the tab bar
                // is rebuilt.
                if (!isCurrentDocument)
                {
                    RefreshDocumentTabBar();
                    return;
                }

                // Selects the tab that moved into the removed slot, or the new last tab. Example:
                // with tabs A, B, C, closing current B at index 1 gives min(1, 1) = 1, which is C;
                // closing current C at index 2 gives min(2, 1) = 1, which is B.
                var nextIndex = Math.Min(removedIndex, _documentTabs.Count - 1);
                ActivateDocument(_documentTabs[nextIndex]);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogWarn(
                    "[IndicatorEditorWindow] 关闭指标页签失败: indicator=" +
                    document.IndicatorId + ", error=" + ex.Message);
                ShowStatus("关闭指标页签失败，请稍后重试。", "Brush.StatusWarning100");
            }
            finally
            {
                // Cleared in every case, so later close requests are accepted again after an error
                // or an early return.
                _isDocumentCloseRunning = false;
            }
        }

        /// <summary>
        /// Visits the documents in list order and calls resolveDocumentAsync only for dirty ones,
        /// awaiting each before the next so prompts appear one at a time. The first false result
        /// stops the walk and returns false. An empty list, or one with no dirty documents, returns
        /// true.
        /// </summary>
        internal static async Task<bool> ResolveDocumentsBeforeWindowCloseAsync<TDocument>(
            IReadOnlyList<TDocument> documents,
            Func<TDocument, bool> isDirty,
            Func<TDocument, Task<bool>> resolveDocumentAsync)
        {
            ArgumentNullException.ThrowIfNull(documents);
            ArgumentNullException.ThrowIfNull(isDirty);
            ArgumentNullException.ThrowIfNull(resolveDocumentAsync);

            foreach (var document in documents)
            {
                if (!isDirty(document))
                    continue;

                if (!await resolveDocumentAsync(document).ConfigureAwait(true))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Drops the draft and the dirty flag so the tab falls back to its saved Model. The active
        /// tab is rebuilt at once so the editor shows that model.
        /// </summary>
        private void DiscardDocumentChanges(IndicatorDocumentTab document)
        {
            document.DraftModel = null;
            document.IsDirty = false;
            if (document == _currentDocument)
                ActivateDocument(document);
        }

        private void RefreshDocumentTabBar()
        {
            if (_documentTabBar is null)
                return;

            // Set while ItemsSource and SelectedItem are rewritten so
            // OnDocumentTabSelectionChanged ignores the resulting events. The finally block resets
            // it, including after the early return.
            _isSyncingDocumentTabSelection = true;
            try
            {
                // With no documents the bar shows a single placeholder string, which the selection
                // handler skips because it is not an IndicatorDocumentTab.
                if (_documentTabs.Count == 0)
                {
                    _documentTabBar.ItemsSource = new[] { "指标管理" };
                    _documentTabBar.SelectedItem = "指标管理";
                    return;
                }

                // The bar gets a copy of the list, so later changes to _documentTabs appear only
                // after another refresh.
                _documentTabBar.ItemsSource = _documentTabs.ToArray();
                _documentTabBar.SelectedItem = _currentDocument;
            }
            finally
            {
                _isSyncingDocumentTabSelection = false;
            }
        }

        /// <summary>
        /// Renames the current tab from the name editor's text. The tab bar is rebuilt only when
        /// the resolved title is non-blank and actually differs.
        /// </summary>
        private void UpdateCurrentDocumentTitle()
        {
            if (_currentDocument is null || _nameEditor is null)
                return;

            var title = ResolveDocumentTabTitle(_currentDocument.Title, _nameEditor.Text ?? "");
            if (string.IsNullOrWhiteSpace(title)
                || string.Equals(_currentDocument.Title, title, StringComparison.Ordinal))
                return;

            _currentDocument.Title = title;
            RefreshDocumentTabBar();
        }

        /// <summary>
        /// A blank edited name keeps the current title. For example ("MA", "  MyMA ") gives "MyMA",
        /// and ("MA", "   ") gives "MA".
        /// </summary>
        internal static string ResolveDocumentTabTitle(string currentTitle, string editedName)
        {
            return string.IsNullOrWhiteSpace(editedName) ? currentTitle : editedName.Trim();
        }

        /// <summary>
        /// Builds a copy of the loaded model with every editor field applied, leaving _currentModel
        /// unchanged, and returns null when no model is loaded. Where an editor control is null,
        /// the model's own value is kept.
        /// </summary>
        private IndicatorModel? BuildCurrentEditorModelSnapshot()
        {
            if (_currentModel is null)
                return null;

            var model = _currentModel.ShallowCopy();
            model.Name = _nameEditor?.Text ?? model.Name;
            model.Description = _descriptionEditor?.Text ?? model.Description;
            model.IsBacktesting = _sourceHasTradeFunction;
            model.AttachedType = ResolveAttachedType(_typeEditor?.SelectedItem as string);
            // An AttachedType of 1 or less sets IsMain and a PositionPeriod of 1; higher values
            // give false and 0.
            model.IsMain = model.AttachedType <= 1;
            model.PositionPeriod = model.IsMain ? 1 : 0;
            model.IsReadonly = _isLocked;
            // Set to 1 only when the save-location selector shows CloudSaveLocation; any other
            // selection, or a null selector, gives 0.
            model.IsCloudSync = string.Equals(
                _saveLocationEditor?.SelectedItem as string,
                CloudSaveLocation,
                StringComparison.Ordinal)
                ? 1
                : 0;
            model.Digit = ResolveDigit(_digitEditor?.SelectedItem as string);
            model.Category = NormalizeIndicatorCategory(
                _categoryEditor?.SelectedItem as string ?? model.Category);
            model.ExtraYLines = BuildExtraYAxisValueText();
            // Params are replaced only when the parameter editors produce valid JSON; otherwise
            // the copied model keeps its Params.
            if (TryBuildParameterJson(out var paramsJson, out _))
                model.Params = paramsJson;
            ApplyEditorSource(model, NormalizeEditorSourceText(_sourceEditor?.Text ?? model.SourceCode));
            return model;
        }

        /// <summary>
        /// Stores the editor state in the current tab: a copy of the loaded model, a full editor
        /// snapshot as the draft, the dirty and lock flags, and the trimmed edited name as the
        /// title. Nothing is stored when there is no current tab or the current id is blank.
        /// </summary>
        private void CaptureCurrentDocument()
        {
            if (_currentDocument is null || string.IsNullOrWhiteSpace(_currentIndicatorId))
                return;

            _currentDocument.IndicatorId = _currentIndicatorId;
            _currentDocument.Model = _currentModel?.ShallowCopy();
            _currentDocument.DraftModel = BuildCurrentEditorModelSnapshot();
            _currentDocument.IsDirty = _isDirty;
            _currentDocument.IsLocked = _isLocked;
            var editedName = _currentDocument.DraftModel?.Name;
            if (!string.IsNullOrWhiteSpace(editedName))
                _currentDocument.Title = editedName.Trim();
        }

        /// <summary>
        /// Makes the document the active tab. The draft is preferred over the saved model when
        /// building the editor, so unsaved edits reappear after switching back, while _currentModel
        /// holds the saved model. The stored models are copied, so editing never changes them
        /// directly.
        /// </summary>
        private void ActivateDocument(IndicatorDocumentTab document)
        {
            // Pending syntax validation of the old source is cancelled before the editor content
            // is replaced; a new run is scheduled near the end.
            CancelSourceSyntaxValidation();
            _currentDocument = document;
            var draftModel = document.DraftModel?.ShallowCopy()
                             ?? document.Model?.ShallowCopy();
            _bodyHost!.Content = BuildEditorContent(
                draftModel,
                document.IndicatorId);
            _currentModel = document.Model?.ShallowCopy();
            _currentIndicatorId = document.IndicatorId;
            _isDirty = document.IsDirty;
            // The tab's own lock flag can add a lock on top of the one derived from the model and
            // catalog, but it can never lift that lock.
            _isLocked = document.IsLocked
                || ResolveUserLockState(_currentModel, FindCatalogItem(document.IndicatorId));
            ApplyEditorEditingState();
            RefreshDocumentTabBar();
            RefreshIndicatorSelector(document.IndicatorId);
            UpdateToolbarState();
            ScheduleSourceSyntaxValidation();
            // Runs last, so draft recovery starts only after the editor has fully switched to this
            // tab.
            TryStartDraftRecovery();
        }

        /// <summary>
        /// Returns to the home view by clearing the tabs, the current document, the model, the id
        /// and the flags, then replacing the body with home content. The tab bar then shows only
        /// the placeholder.
        /// </summary>
        private void ShowHome()
        {
            CancelSourceSyntaxValidation();
            ResetEditorPropertiesReferences();
            DisposeIndicatorPreview();
            CloseIndicatorSelector();
            SetShellMode(false);
            _documentTabs.Clear();
            _currentDocument = null;
            _currentModel = null;
            _currentIndicatorId = string.Empty;
            _isDirty = false;
            _isLocked = false;
            _bodyHost!.Content = BuildHomeContent();
            ClearEditorStatus();
            RefreshDocumentTabBar();
            UpdateToolbarState();
        }

        /// <summary>
        /// Opens the tab for an indicator id, or reuses and refreshes the existing one. A blank id
        /// goes to the home view, and a non-candle id only shows a warning.
        /// </summary>
        private void ShowIndicator(string indicatorId)
        {
            if (string.IsNullOrWhiteSpace(indicatorId))
            {
                ShowHome();
                return;
            }

            indicatorId = indicatorId.Trim();
            if (IndicatorCatalogScope.IsNonCandleIndicator(indicatorId))
            {
                ShowStatus("指标编辑器仅支持 K 线指标。", "Brush.StatusWarning100");
                return;
            }

            // The previous tab is captured before any lookup, so it keeps its edits even when this
            // call only refocuses an existing tab.
            CaptureCurrentDocument();
            var catalogItem = FindCatalogItem(indicatorId);
            var model = IndicatorConfig.GetIndicatorById(indicatorId);
            // For a cloud-synced catalog entry the model is flagged IsCloudSync; when no model is
            // stored locally, one is built from the catalog item.
            if (catalogItem?.IsCloudSynced == true)
                model = NormalizeCloudEditorModel(model, catalogItem);
            var isCloudIndicator =
                model?.IsCloudSync == 1 || (catalogItem?.IsCloudSynced ?? false);
            model = ResolveEditorParameterDefaults(
                model,
                ChartPreferenceService.Shared,
                _editorPeriodKey);
            // Matches the trimmed id exactly, so the same indicator never gets a second tab
            // through this path.
            var document = _documentTabs.FirstOrDefault(item =>
                string.Equals(item.IndicatorId, indicatorId, StringComparison.Ordinal));
            if (document is null)
            {
                // When a cloud draft exists, the new tab opens with the published cloud version
                // instead. NeedsDraftRecovery is set when that draft is flagged IsCloudSync, which
                // lets TryStartDraftRecovery start recovery after activation.
                var draftModel = IndicatorConfig.GetCloudDraftIndicator(indicatorId);
                if (draftModel != null)
                    model = ResolveEditorParameterDefaults(
                        IndicatorConfig.GetPublishedCloudIndicator(indicatorId),
                        ChartPreferenceService.Shared,
                        _editorPeriodKey);
                document = new IndicatorDocumentTab(
                    indicatorId,
                    model?.Name ?? catalogItem?.Name ?? indicatorId,
                    model?.ShallowCopy())
                {
                    NeedsDraftRecovery = draftModel?.IsCloudSync == 1
                };
                _documentTabs.Add(document);
            }
            else if (!document.IsDirty && model != null)
            {
                // A clean existing tab is reloaded from the freshly resolved model and its draft
                // is dropped; a tab awaiting draft recovery reloads the published cloud version.
                // Dirty tabs keep their state.
                document.Model = document.NeedsDraftRecovery
                    ? ResolveEditorParameterDefaults(
                        IndicatorConfig.GetPublishedCloudIndicator(indicatorId),
                        ChartPreferenceService.Shared,
                        _editorPeriodKey)
                    : model.ShallowCopy();
                document.DraftModel = null;
                document.Title = string.IsNullOrWhiteSpace(document.Model?.Name)
                    ? document.Title
                    : document.Model.Name.Trim();
            }

            ActivateDocument(document);
            // Tabs awaiting draft recovery are not hydrated. Otherwise a cloud model that is
            // missing or not runtime-ready is loaded in the background, and ApplyHydratedDocument
            // applies it later.
            if (!document.NeedsDraftRecovery
                && ShouldHydrateCloudIndicator(document.Model, catalogItem)
                && _catalogService != null)
            {
                LogHelper.Quote.LogInfo(
                    "[IndicatorEditorWindow] 开始加载云端指标详情: indicator=" + indicatorId);
                _ = HydrateIndicatorAsync(indicatorId);
                return;
            }

            // Reached for a cloud indicator with no model when no hydration was started, for
            // example because the catalog service is null.
            if (isCloudIndicator && document.Model is null)
            {
                LogHelper.Quote.LogWarn(
                    "[IndicatorEditorWindow] 云端指标缺少目录服务，无法加载源码: indicator=" +
                    indicatorId);
                ShowStatus("云端指标源码加载失败，请稍后重试。", "Brush.StatusWarning100");
            }
        }

        /// <summary>
        /// Returns a copy of the model with saved parameter preferences applied; a null model comes
        /// back as null. Local custom indicators only have their Params resolved for periodKey and
        /// skip both preference lookups. Others first take the all-periods candle override, using
        /// its Params only when they parse to a non-empty array and its ExtraYLines when not null.
        /// After that, saved editor values are matched to parameters by name.
        /// </summary>
        internal static IndicatorModel ResolveEditorParameterDefaults(
            IndicatorModel? model,
            ChartPreferenceService preferences,
            string? periodKey = null)
        {
            if (model == null)
                return model!;
            var resolved = model.ShallowCopy();
            var localCustom = IndicatorCatalogService.IsLocalCustomIndicatorModel(model);
            if (localCustom)
                resolved.Params = IndicatorParamModel.ResolvePeriodJson(
                    resolved.Params, periodKey);
            var overrideSnapshot = localCustom
                ? null
                : preferences.GetIndicatorOverride(
                    ChartPreferenceKind.Candle, IndicatorParamOverride.AllPeriodsKey, model.IndicatorId);
            if (overrideSnapshot != null)
            {
                var paramsArray = GalvaRia.Util.JsonHelper.ParseArray(overrideSnapshot.ParamsJson);
                if (paramsArray is { Count: > 0 })
                    resolved.Params = overrideSnapshot.ParamsJson;
                if (overrideSnapshot.ExtraYLines != null)
                    resolved.ExtraYLines = overrideSnapshot.ExtraYLines;
            }

            var saved = localCustom
                ? null
                : preferences.GetIndicatorEditorParams(model.IndicatorId);
            if (saved is null)
                return resolved;

            var current = IndicatorParamModel.ParseFromJson(resolved.Params);
            var restored = IndicatorParamModel.ParseFromJson(saved);
            // A saved value is used only if it is finite and within the parameter's low and high
            // bounds. Example: a saved N=30 with range 1 to 100 sets both the default and current
            // value to 30, while N=500 or NaN is skipped and the existing default stays.
            // Parameters without a saved match keep their values.
            foreach (var parameter in current)
            {
                var overrideParam = restored.Find(item =>
                    string.Equals(item.ParamName, parameter.ParamName, StringComparison.Ordinal));
                if (overrideParam is null
                    || !double.IsFinite(overrideParam.DefaultValue)
                    || overrideParam.DefaultValue < parameter.LowValue
                    || overrideParam.DefaultValue > parameter.HighValue)
                    continue;
                parameter.DefaultValue = overrideParam.DefaultValue;
                parameter.CurrentValue = overrideParam.DefaultValue;
            }

            // The parameter list is serialized back even when no value changed.
            resolved.Params = GalvaRia.Util.JsonHelper.SerializeObjectByModel(current);
            return resolved;
        }

        /// <summary>
        /// Returns a model flagged IsCloudSync = 1. With no model, a new one is built from the
        /// catalog item and marked not runtime-ready, so it qualifies for hydration; its type falls
        /// back to CUSTOM for editable entries and SYSTEM otherwise. An already flagged model is
        /// returned as is, and any other model is returned as a flagged copy.
        /// </summary>
        private static IndicatorModel NormalizeCloudEditorModel(
            IndicatorModel? model,
            GalvaRia.Model.Indicator.IndicatorCatalogItem catalogItem)
        {
            if (model == null)
            {
                return new IndicatorModel
                {
                    IndicatorId = catalogItem.IndicatorId,
                    Name = catalogItem.Name,
                    Category = catalogItem.Category,
                    IsMain = catalogItem.IsMain,
                    AttachedType = catalogItem.IsMain ? 0 : 2,
                    IndicatorKey = catalogItem.Name,
                    IndicatorType = string.IsNullOrWhiteSpace(catalogItem.IndicatorType)
                        ? (catalogItem.IsEditable ? "CUSTOM" : "SYSTEM")
                        : catalogItem.IndicatorType,
                    IsReadonly = catalogItem.IsLocked,
                    IsDraft = catalogItem.IsDraft,
                    Description = catalogItem.Description,
                    SourceCodeLang = catalogItem.SourceCodeLanguage,
                    Version = catalogItem.Version,
                    IsCloudSync = 1,
                    IsRuntimeReady = false
                };
            }

            if (model.IsCloudSync == 1)
                return model;

            var normalized = model.ShallowCopy();
            normalized.IsCloudSync = 1;
            return normalized;
        }

        /// <summary>
        /// True for a cloud indicator, identified by the model flag or the catalog item, whose
        /// model is missing or not runtime-ready. Example: a null model with a catalog item that is
        /// not cloud-synced gives false.
        /// </summary>
        internal static bool ShouldHydrateCloudIndicator(
            IndicatorModel? model,
            GalvaRia.Model.Indicator.IndicatorCatalogItem? catalogItem)
        {
            return (model?.IsCloudSync == 1 || (catalogItem?.IsCloudSynced ?? false))
                && (model is null || !model.IsRuntimeReady);
        }

        /// <summary>
        /// Searches the current catalog snapshot for an exact ordinal id match; returns null when
        /// there is no catalog service.
        /// </summary>
        private GalvaRia.Model.Indicator.IndicatorCatalogItem? FindCatalogItem(string indicatorId)
        {
            if (_catalogService is null)
                return null;

            return _catalogService.GetSnapshot().Items.FirstOrDefault(item =>
                string.Equals(item.IndicatorId, indicatorId, StringComparison.Ordinal));
        }

        /// <summary>
        /// Runs after ShowIndicator has already activated the tab. Because the service call
        /// continues off the UI thread (ConfigureAwait(false)), both the result and the error path
        /// are posted back to the UI thread. The error status appears only if that indicator is
        /// still the current one.
        /// </summary>
        private async Task HydrateIndicatorAsync(string indicatorId)
        {
            try
            {
                var runtimeSupported = await _catalogService!.EnsureIndicatorModelAsync(
                    indicatorId).ConfigureAwait(false);
                Dispatcher.UIThread.Post(() =>
                    ApplyHydratedDocument(indicatorId, runtimeSupported));
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError(
                    $"指标编辑器加载云端指标源码失败，indicatorId={indicatorId}，异常={ex}");
                Dispatcher.UIThread.Post(() =>
                {
                    if (string.Equals(_currentIndicatorId, indicatorId, StringComparison.Ordinal))
                        ShowStatus("云端指标源码加载失败，请稍后重试。", "Brush.StatusWarning100");
                });
            }
        }

        /// <summary>
        /// Does nothing if the tab was closed during loading. The active tab is captured first so
        /// edits made while loading count, and a dirty tab keeps its edits instead of taking the
        /// loaded model.
        /// </summary>
        private void ApplyHydratedDocument(string indicatorId, bool runtimeSupported)
        {
            var document = _documentTabs.FirstOrDefault(item =>
                string.Equals(item.IndicatorId, indicatorId, StringComparison.Ordinal));
            if (document is null)
                return;
            if (document == _currentDocument)
                CaptureCurrentDocument();
            if (document.IsDirty)
                return;

            var model = IndicatorConfig.GetIndicatorById(indicatorId);
            // A model that is still not runtime-ready is rejected, and the tab keeps showing what
            // it had.
            if (!IsHydratedModelAvailableForDisplay(model))
            {
                LogHelper.Quote.LogWarn(
                    "[IndicatorEditorWindow] 云端指标加载结果缺少完整详情模型: indicator=" +
                    indicatorId + ", modelPresent=" + (model != null) +
                    ", runtimeReady=" + (model?.IsRuntimeReady ?? false) +
                    ", runtimeSupported=" + runtimeSupported);
                if (string.Equals(
                    _currentIndicatorId,
                    indicatorId,
                    StringComparison.Ordinal))
                {
                    ShowStatus("云端指标源码加载失败，请稍后重试。", "Brush.StatusWarning100");
                }

                return;
            }

            model = ResolveEditorParameterDefaults(
                model,
                ChartPreferenceService.Shared,
                _editorPeriodKey);
            document.Model = model?.ShallowCopy();
            document.DraftModel = null;
            if (model != null && !string.IsNullOrWhiteSpace(model.Name))
                document.Title = model.Name.Trim();
            // Only the active tab is rebuilt now; a background tab shows the new model the next
            // time it is activated.
            if (document == _currentDocument)
                ActivateDocument(document);
        }

        /// <summary>
        /// A null model counts as unavailable.
        /// </summary>
        internal static bool IsHydratedModelAvailableForDisplay(IndicatorModel? model)
        {
            return model?.IsRuntimeReady ?? false;
        }

        /// <summary>
        /// Always adds a new tab for a supplied model, even if a tab with the same id is open. A
        /// draft model is also set as the tab's draft, so the editor opens on it, and focus then
        /// moves to the source editor.
        /// </summary>
        private void ShowIndicatorModel(IndicatorModel model)
        {
            CaptureCurrentDocument();
            var document = new IndicatorDocumentTab(
                model.IndicatorId,
                model.Name,
                model.ShallowCopy());
            if (model.IsDraft)
                document.DraftModel = model.ShallowCopy();
            _documentTabs.Add(document);
            ActivateDocument(document);
            _sourceEditor?.Focus();
        }

        /// <summary>
        /// Shows the idle message from ResolveIdleStatus, or clears the status when none applies.
        /// </summary>
        private void ResetEditorStatus()
        {
            var idleStatus = ResolveIdleStatus(
                _currentModel,
                CanEditCurrentModel(),
                _isLocked);
            if (idleStatus.HasValue)
            {
                ShowStatus(
                    idleStatus.Value.Message,
                    idleStatus.Value.ColorKey);
            }
            else
            {
                ClearEditorStatus();
            }
        }

        /// <summary>
        /// Checks messages in priority order: the copy prompt for system indicators, the system
        /// read-only prompt for a non-editable SYSTEM type (case-insensitive), a generic read-only
        /// text for any other non-editable model, and the locked prompt. Null means no message.
        /// </summary>
        internal static (string Message, string ColorKey)? ResolveIdleStatus(
            IndicatorModel? model,
            bool canEdit,
            bool isLocked)
        {
            if (ShouldShowSystemIndicatorCopyPrompt(model, canEdit))
            {
                return (
                    SystemIndicatorCopyPromptText,
                    "Brush.StatusWarning100");
            }

            if (!canEdit && string.Equals(
                model?.IndicatorType,
                "SYSTEM",
                StringComparison.OrdinalIgnoreCase))
            {
                return (
                    SystemIndicatorReadonlyPromptText,
                    "Brush.TextSecondary");
            }

            // 系统公式始终保持只读；自编指标使用后端 isLocked 作为编辑授权边界。
            if (!canEdit && model != null)
            {
                return (
                    "当前指标仅支持只读查看，无法编辑。",
                    "Brush.TextSecondary");
            }

            return isLocked ? (EditorLockedPromptText, "Brush.TextSecondary") : null;
        }

        internal static bool ResolveUserLockState(
            IndicatorModel? model,
            GalvaRia.Model.Indicator.IndicatorCatalogItem? catalogItem)
        {
            if (catalogItem != null)
            {
                // For custom catalog entries, the model's read-only flag wins and
                // the catalog lock is used only when there is no model. Every other source is
                // never user-locked.
                return catalogItem.Source is GalvaRia.Model.Indicator.IndicatorCatalogSource.Custom
                    ? model?.IsReadonly ?? catalogItem.IsLocked
                    : false;
            }

            // Without a catalog item, only a CUSTOM-typed model (case-insensitive) can be
            // user-locked, through IsReadonly; a null model gives false.
            return string.Equals(
                model?.IndicatorType,
                "CUSTOM",
                StringComparison.OrdinalIgnoreCase)
                ? model?.IsReadonly ?? false
                : false;
        }

        /// <summary>
        /// Catalog events may arrive off the UI thread, so the handler re-posts itself there. The
        /// selector snapshot is refreshed only while the selector is visible, and category options
        /// are refreshed every time.
        /// </summary>
        private void OnCatalogChanged(
            object? sender,
            IndicatorCatalogChangedEventArgs e)
        {
            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(() => OnCatalogChanged(sender, e));
                return;
            }
            if (_indicatorSelector?.IsVisible == true)
                _indicatorSelector.SetSnapshot(e.Snapshot, _currentIndicatorId);
            RefreshIndicatorCategoryOptions();
        }

        /// <summary>
        /// Only custom-updated, square-updated and square-installed changes with a non-blank id are
        /// handled. Other events are dropped before any thread switch, and the handled ones are
        /// posted at background priority when needed.
        /// </summary>
        private void OnIndicatorCloudSyncChanged(
            GalvaRia.Model.Events.Chart.IndicatorCloudSyncChangedEvent change)
        {
            if (string.IsNullOrWhiteSpace(change.IndicatorId)
                || change.ChangeKind is not (
                    GalvaRia.Model.Events.Chart.IndicatorCloudSyncChangeKind.CustomUpdated or
                    GalvaRia.Model.Events.Chart.IndicatorCloudSyncChangeKind.SquareUpdated or
                    GalvaRia.Model.Events.Chart.IndicatorCloudSyncChangeKind.SquareInstalled))
            {
                return;
            }

            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(
                    () => OnIndicatorCloudSyncChanged(change),
                    DispatcherPriority.Background);
                return;
            }

            RefreshIndicatorFromExternalChange(change.IndicatorId);
        }

        /// <summary>
        /// Reloads the current tab only when the window is open, no operation is running, the ids
        /// match, and neither the window nor the tab is dirty, so external updates never overwrite
        /// unsaved edits. It reuses ShowIndicator's loading steps but never starts hydration.
        /// </summary>
        private void RefreshIndicatorFromExternalChange(string indicatorId)
        {
            if (_isClosed
                || _isOperationRunning
                || _currentDocument is null
                || !string.Equals(
                    indicatorId,
                    _currentIndicatorId,
                    StringComparison.Ordinal)
                || _isDirty
                || _currentDocument.IsDirty)
            {
                return;
            }

            var catalogItem = FindCatalogItem(indicatorId);
            var model = IndicatorConfig.GetIndicatorById(indicatorId);
            if (catalogItem?.IsCloudSynced == true)
                model = NormalizeCloudEditorModel(model, catalogItem);
            model = ResolveEditorParameterDefaults(
                model,
                ChartPreferenceService.Shared,
                _editorPeriodKey);
            // Stops when neither a stored model nor a catalog fallback exists.
            if (model == null)
                return;

            _currentDocument.Model = model.ShallowCopy();
            _currentDocument.DraftModel = null;
            if (!string.IsNullOrWhiteSpace(model.Name))
                _currentDocument.Title = model.Name.Trim();
            ActivateDocument(_currentDocument);
        }

        private void OnDraftRecoveryWindowOpened(object? sender, EventArgs e)
        {
            TryStartDraftRecovery();
        }

        /// <summary>
        /// Called when the window opens and after each activation, because recovery needs a visible
        /// window. It starts RecoverCloudDraftAsync only for an active tab that is flagged for
        /// recovery and clean, and only when no recovery is already running.
        /// </summary>
        private void TryStartDraftRecovery()
        {
            if (!IsVisible
                || _isClosed
                || _isDraftRecoveryRunning
                || _currentDocument is not { } document
                || !document.NeedsDraftRecovery
                || document.IsDirty)
            {
                return;
            }

            _ = RecoverCloudDraftAsync(document);
        }
    }
}

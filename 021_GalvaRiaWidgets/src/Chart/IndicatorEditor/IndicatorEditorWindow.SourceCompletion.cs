/*
 * Drives the source editor's function-name completion popup and its side description panel, the
 * parameter hint shown after a function is inserted, live syntax validation, Ctrl+wheel font
 * sizing and hover tooltips with diagnostic logging. A text change rebuilds the hover index and
 * closes hints. It refreshes completion unless the change came from a completion insert, which
 * `_isApplyingSourceCompletion` marks. It also schedules a delayed validation. Posted UI work and
 * async validation are discarded when stale, by comparing version counters and the
 * `_sourceSyntaxValidationCts` reference captured at start. Inserts go through
 * `ApplySourceEditorReplacement`, which hides completion before writing text and caret.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using Avalonia.Layout;
using Avalonia.Threading;
using GalvaRia.Logging;
using GalvaRia.UI;


namespace GalvaRia.Widgets.Chart.IndicatorEditor;

/// <summary>
/// 指标编辑器功能名联想逻辑
/// </summary>
internal sealed partial class IndicatorEditorWindow : GalvaRiaWindow
{
    /// <summary>
    /// 移动候选选择
    /// </summary>
    /// <param name="delta">移动步数</param>
    private void MoveSourceCompletionSelection(int delta)
    {
        // With no list or no candidates there is nothing to move through, so keyboard navigation
        // is ignored.
        if (_sourceCompletionList is null || _sourceCompletionCandidates.Count == 0)
        {
            return;
        }

        // Clamps rather than wraps. With no selection (-1) and delta +1 the first item (0) is
        // chosen. With 5 candidates, +1 from index 4 stays at 4, and -1 from 0 stays at 0.
        int targetIndex = Math.Clamp(_sourceCompletionList.SelectedIndex + delta, 0, _sourceCompletionCandidates.Count - 1);
        _sourceCompletionList.SelectedIndex = targetIndex;
        // Scrolls the list so a keyboard-moved selection stays visible when the list is taller
        // than the popup.
        _sourceCompletionList.ScrollIntoView(targetIndex);
    }

    /// <summary>
    /// 候选项鼠标释放事件
    /// </summary>
    /// <param name="sender">事件来源</param>
    /// <param name="e">事件参数</param>
    private void OnSourceCompletionPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // 禁用右键等非左键选中行为
        if (e.InitialPressMouseButton != MouseButton.Left || e.Source is not Control source)
        {
            return;
        }

        // 判断是否为 ListBoxItem
        if (source is not ListBoxItem && source.FindAncestorOfType<ListBoxItem>() is null)
        {
            return;
        }

        // Hovering already moved the selection to the item under the pointer, so releasing commits
        // that selected candidate. Marking the event handled stops further processing of the
        // click.
        ApplySelectedSourceCompletion();
        e.Handled = true;
    }

    /// <summary>
    /// 候选项鼠标移动事件
    /// </summary>
    /// <param name="sender">事件来源</param>
    /// <param name="e">事件参数</param>
    private void OnSourceCompletionPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_sourceCompletionList is null || e.Source is not Control source)
        {
            return;
        }

        // The event source may be an inner element of the row, such as its text, so the owning
        // `ListBoxItem` is found by walking up the visual tree.
        ListBoxItem? item = source as ListBoxItem ?? source.FindAncestorOfType<ListBoxItem>();
        // Selection follows the pointer only when it lands on a different candidate, so moving
        // within the same row does not reassign it. Each real change reaches
        // `OnSourceCompletionSelectionChanged` and refreshes the description.
        if (item?.DataContext is IndicatorSourceCompletionCandidate candidate && !ReferenceEquals(_sourceCompletionList.SelectedItem, candidate))
        {
            _sourceCompletionList.SelectedItem = candidate;
        }
    }

    /// <summary>
    /// 候选项选择变化事件
    /// </summary>
    /// <param name="sender">事件来源</param>
    /// <param name="e">事件参数</param>
    private void OnSourceCompletionSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Each selection change rebuilds the side description for the newly selected candidate, or
        // hides it when nothing is selected.
        UpdateSourceCompletionDescription();
    }

    /// <summary>
    /// 候选弹窗打开事件
    /// </summary>
    /// <param name="sender">事件来源</param>
    /// <param name="e">事件参数</param>
    private void OnSourceCompletionPopupOpened(object? sender, EventArgs e)
    {
        // 等首次可视树布局完成后再定位说明弹窗，避免仅使用 Loaded 阶段的临时 Bounds
        Dispatcher.UIThread.Post(OpenSourceCompletionDescriptionAtCandidateSurface, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// 候选弹窗关闭事件
    /// </summary>
    /// <param name="sender">事件来源</param>
    /// <param name="e">事件参数</param>
    private void OnSourceCompletionPopupClosed(object? sender, EventArgs e)
    {
        // The description panel is attached to the candidate popup, so it closes and drops its
        // content whenever the candidate popup closes.
        HideSourceCompletionDescription();
    }

    /// <summary>
    /// 更新功能说明
    /// </summary>
    private void UpdateSourceCompletionDescription()
    {
        // The description is shown only while the candidate popup is open, its host surface exists
        // and a candidate is selected. Otherwise it is hidden, for example after
        // `HideSourceCompletion` resets the index to -1.
        if (_sourceCompletionPopup?.IsOpen != true || _sourceCompletionDescriptionSurface is null
            || _sourceCompletionList?.SelectedItem is not IndicatorSourceCompletionCandidate candidate)
        {
            HideSourceCompletionDescription();
            return;
        }

        // A fresh content control is built for every selection and replaces the previous child.
        _sourceCompletionDescriptionSurface.Child = CreateSourceCompletionDescription(candidate.Definition);
        // The panel is repositioned on every selection because the candidate surface can change
        // size between refreshes.
        OpenSourceCompletionDescriptionAtCandidateSurface();
    }

    /// <summary>
    /// 按候选外壳真实定位说明弹窗
    /// </summary>
    private void OpenSourceCompletionDescriptionAtCandidateSurface()
    {
        // `Child` must already be set. So when the post from `OnSourceCompletionPopupOpened` runs
        // before any selection exists, the panel stays hidden.
        if (_sourceCompletionPopup?.IsOpen != true || _sourceCompletionDescriptionPopup is null || _sourceCompletionSurface is null
            || _sourceCompletionDescriptionSurface?.Child is null)
        {
            HideSourceCompletionDescription();
            return;
        }

        // Converts the surface's top-left corner into window coordinates. The result is null when
        // the surface cannot be related to this window's visual tree.
        Point? surfaceOrigin = _sourceCompletionSurface.TranslatePoint(new Point(), this);
        Size surfaceSize = _sourceCompletionSurface.Bounds.Size;
        // A zero size means layout has not produced real bounds yet. The method returns without
        // hiding, so a later call such as a selection change can still place the panel.
        if (surfaceOrigin is null || surfaceSize.Width <= 0d || surfaceSize.Height <= 0d)
        {
            return;
        }

        double horizontalGap = ComponentMetricKeys.GapXs.EvaluateMetricExpression();
        // The placement rectangle is widened by the gap on both sides. For a surface at X=100 with
        // width 200 and a gap of 4, the rectangle is X=96 with width 208. A popup aligned to
        // either edge of this rectangle therefore sits one gap away from the candidate list.
        _sourceCompletionDescriptionPopup.PlacementRect = new Rect(
            surfaceOrigin.Value.X - horizontalGap,
            surfaceOrigin.Value.Y,
            surfaceSize.Width + horizontalGap * 2,
            surfaceSize.Height);
        _sourceCompletionDescriptionPopup.IsOpen = true;
    }

    /// <summary>
    /// 创建功能说明候选壳
    /// </summary>
    /// <returns>说明弹窗承载壳</returns>
    private static FxBorder CreateSourceCompletionDescriptionSurface()
    {
        // Width and MaxWidth are equal, so the panel keeps one fixed width whatever the text
        // length. Its MaxHeight matches the candidate popup's maximum, and longer text scrolls
        // inside the content scroll viewer.
        FxBorder surface = new();
        surface.Width = SourceCompletionDescriptionWidth;
        surface.MaxWidth = SourceCompletionDescriptionWidth;
        surface.MaxHeight = SourceCompletionPopupMaxHeight;
        // Brushes are set by theme resource keys rather than fixed colors, so the panel follows
        // the active theme like the menu it sits beside.
        surface.SetBackgroundKey("Brush.Menu.Background");
        surface.SetBorderBrushKey("Brush.Border04");
        surface.SetBorderThicknessMetric(ComponentMetricKeys.BorderXs);
        surface.SetPaddingMetrics(
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd);
        surface.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        return surface;
    }

    /// <summary>
    /// 创建功能说明内容
    /// </summary>
    /// <param name="definition">功能定义</param>
    /// <returns>说明弹窗内容</returns>
    private static Control CreateSourceCompletionDescription(IndicatorFunctionDefinition definition)
    {
        // The description text comes from `IndicatorInsertDialog.BuildFunctionDescription`, so
        // completion shows the same wording as the insert dialog.
        FxTextBlock description = new()
        {
            Text = IndicatorInsertDialog.BuildFunctionDescription(definition),
            TextWrapping = TextWrapping.Wrap
        };
        description.SetFontSizeKey(FontKeys.Smallest);
        description.SetForegroundKey("Brush.TextPrimary");

        // Horizontal scrolling is disabled, so wrapped text is measured against the fixed panel
        // width. Vertical scrolling appears only when the text exceeds the panel's MaxHeight.
        FxScrollViewer scrollViewer = new()
        {
            Content = description,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };
        // The background property is registered with the theme binder before it is set to a
        // transparent key. The scroll viewer then shows the surface's menu background rather than
        // a fill of its own.
        FxComponentThemeBinder.PreserveComponentProperty(
            scrollViewer,
            Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty);
        scrollViewer.SetBackgroundKey("Brush.Transparent");
        return scrollViewer;
    }

    /// <summary>
    /// 应用候选
    /// </summary>
    /// <param name="commitText">触发自动完成的提交文本；Tab/Enter 应传 null</param>
    /// <returns>成功返回 true</returns>
    private bool ApplySelectedSourceCompletion(string? commitText = null)
    {
        // The method fails and closes the popup when the editor, list or captured token is
        // missing, when the selected index lies outside the candidate list, or when the current
        // model cannot be modified.
        if (_sourceEditor is null || _sourceCompletionList is null || !_sourceCompletionToken.HasValue
            || _sourceCompletionList.SelectedIndex < 0
            || _sourceCompletionList.SelectedIndex >= _sourceCompletionCandidates.Count || !CanModifyCurrentModel())
        {
            HideSourceCompletion();
            return false;
        }

        IndicatorSourceCompletionToken token = _sourceCompletionToken.Value;
        string source = _sourceEditor.Text ?? string.Empty;
        // The token captured when the candidates were built must still match the editor text at
        // the same place. For a token at Start 5 with Length 2 and an editor text now 6 characters
        // long, 5+2 exceeds 6, so the popup closes instead of replacing the wrong characters.
        if (token.Start < 0 || token.Start + token.Length > source.Length
            || !source.AsSpan(token.Start, token.Length).SequenceEqual(token.Text.AsSpan()))
        {
            HideSourceCompletion();
            return false;
        }

        // The list items and `_sourceCompletionCandidates` share the same order, so the selected
        // index picks the matching definition directly.
        IndicatorFunctionDefinition definition = _sourceCompletionCandidates[_sourceCompletionList.SelectedIndex].Definition;

        // 构建替换文本和光标偏移
        (string replacement, int caretOffset) = IndicatorSourceCompletion.BuildInsertion(definition, commitText);

        // Replaces exactly the token's characters. `caretOffset` is relative to the token start,
        // so the caret lands where `BuildInsertion` chose inside the replacement.
        ApplySourceEditorReplacement(token.Start, token.Length, replacement, caretOffset);
        // Only definitions with a nonzero `BracketFunction` get the parameter hint after
        // insertion.
        if (definition.BracketFunction != 0)
        {
            ScheduleSourceParameterHint(definition);
        }
        return true;
    }

    /// <summary>
    /// 当前光标前的标识符紧邻左括号时补齐右括号
    /// </summary>
    /// <returns>成功处理 true</returns>
    private bool TryInsertAutoClosingParenthesis()
    {
        // In a read-only model nothing is inserted and false is returned, leaving the keystroke
        // unhandled here.
        if (_sourceEditor is null || !CanModifyCurrentModel())
        {
            return false;
        }

        string source = _sourceEditor.Text ?? string.Empty;
        // The selection can run backwards. Start 10 with end 4 becomes start 4 with length 6, and
        // any selected text is replaced by the pair.
        int start = Math.Min(_sourceEditor.SelectionStart, _sourceEditor.SelectionEnd);
        int length = Math.Abs(_sourceEditor.SelectionEnd - _sourceEditor.SelectionStart);

        IndicatorFunctionDefinition? definition = null;
        // The identifier right before the insertion point is looked up in the definition map.
        // `definition` stays null for unknown names, and the parentheses are still inserted.
        if (IndicatorSourceCompletion.TryGetTokenBeforeCaret(source, start, out IndicatorSourceCompletionToken token))
        {
            _functionDefinitionMap.TryGetValue(token.Text, out definition);
        }

        // Caret offset 1 places the caret between the parentheses. Typing at "MA|" with the caret
        // at 2 yields "MA(|)" with the caret at 3.
        ApplySourceEditorReplacement(start, length, "()", 1);
        if (definition is not null && definition.BracketFunction != 0)
        {
            ScheduleSourceParameterHint(definition);
        }
        return true;
    }

    /// <summary>
    /// 应用源码编辑器替换并定位光标
    /// </summary>
    /// <param name="start">替换起始位置</param>
    /// <param name="length">替换长度</param>
    /// <param name="replacement">替换文本</param>
    /// <param name="caretOffset">光标相对替换起始位置的偏移</param>
    private void ApplySourceEditorReplacement(int start, int length, string replacement, int caretOffset)
    {
        if (_sourceEditor is null)
        {
            return;
        }

        string source = _sourceEditor.Text ?? string.Empty;
        // Builds the new text as prefix, replacement, then the text after the removed range. For
        // "a+ma;" with start 2, length 2, replacement "MAX()" and offset 4, the result is
        // "a+MAX();" with the caret at 6, between the parentheses.
        ApplySourceEditorText(
            string.Concat(source.AsSpan(0, start), replacement.AsSpan(), source.AsSpan(start + length)),
            start + caretOffset);
    }

    /// <summary>
    /// 设置源码编辑器文本并定位光标
    /// </summary>
    /// <param name="text">新文本</param>
    /// <param name="caretIndex">光标位置</param>
    private void ApplySourceEditorText(string text, int caretIndex)
    {
        if (_sourceEditor is null)
        {
            return;
        }

        // While this flag is set, `OnSourceTextChanged` skips the completion refresh. Without it,
        // the inserted name would immediately reopen the popup. The finally block resets the flag
        // even if a setter throws.
        _isApplyingSourceCompletion = true;
        try
        {
            // Completion is closed before the text is written, which also clears the captured
            // token and candidates that refer to the old text.
            HideSourceCompletion();
            _sourceEditor.Text = text;
            // The caret is clamped to the new text. A requested index of 12 in a 10-character text
            // becomes 10.
            _sourceEditor.CaretIndex = Math.Clamp(caretIndex, 0, text.Length);
            // Collapses the selection onto the caret, so no text remains selected after the
            // insertion.
            _sourceEditor.SelectionStart = _sourceEditor.CaretIndex;
            _sourceEditor.SelectionEnd = _sourceEditor.CaretIndex;
            _sourceEditor.Focus();
        }
        finally
        {
            _isApplyingSourceCompletion = false;
        }
    }

    /// <summary>
    /// 在自动完成候选后根据函数定义预约显示一次完整的说明气泡
    /// </summary>
    /// <param name="definition">刚刚被插入或显式选中的函数定义</param>
    private void ScheduleSourceParameterHint(IndicatorFunctionDefinition definition)
    {
        // Any open hint or hover tooltip is closed first. The hint version is then incremented
        // again and captured, so only this request's post can still pass the check below.
        HideSourceParameterHint();
        HideSourceFunctionToolTip();
        int version = ++_sourceParameterHintVersion;
        // The hint is posted at Loaded priority instead of being shown inline, so the caret
        // rectangle is read after the text change just applied has been processed.
        Dispatcher.UIThread.Post(() =>
        {
            // Any later `HideSourceParameterHint` or another schedule changes the version, for
            // example on a text change, pointer move or scroll, which turns this post into a
            // no-op. It also gives up when the editor became read-only or no caret rectangle is
            // available.
            if (version != _sourceParameterHintVersion || _sourceEditor is null || _sourceParameterHintPopup is null
                || _sourceEditor.IsReadOnly || !TryGetSourceCaretRect(out Rect caretRect))
            {
                return;
            }

            _sourceParameterHintPopup.Child = IndicatorFunctionToolTipFactory.CreateContent(definition, true);
            // The hint is anchored to the caret rectangle, so it appears next to the insertion
            // point.
            _sourceParameterHintPopup.PlacementRect = caretRect;
            _sourceParameterHintPopup.IsOpen = true;
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// 关闭当前函数自动完成后的参数提示
    /// </summary>
    private void HideSourceParameterHint()
    {
        // Bumping the version cancels a hint that is posted but not yet shown, even when the popup
        // is still closed.
        _sourceParameterHintVersion++;
        if (_sourceParameterHintPopup is not null)
        {
            _sourceParameterHintPopup.IsOpen = false;
            // The child is dropped so a closed popup keeps no function content alive.
            _sourceParameterHintPopup.Child = null;
        }
    }


    /// <summary>
    /// 关闭功能名联想
    /// </summary>
    private void HideSourceCompletion()
    {
        // Incrementing the refresh version marks any completion refresh counted before this call
        // as older than the current state.
        _sourceCompletionRefreshVersion++;
        if (_sourceCompletionPopup is not null)
        {
            _sourceCompletionPopup.IsOpen = false;
        }
        HideSourceCompletionDescription();
        // Clearing the token makes `ApplySelectedSourceCompletion` fail its guard until a new
        // refresh captures one.
        _sourceCompletionToken = null;
        _sourceCompletionCandidates = [];
        if (_sourceCompletionList is not null)
        {
            // The list is emptied and its index reset, so the list stays in step with the
            // now-empty candidate collection.
            _sourceCompletionList.ItemsSource = null;
            _sourceCompletionList.SelectedIndex = -1;
        }
    }

    /// <summary>
    /// 关闭候选项右侧功能简介候选壳
    /// </summary>
    private void HideSourceCompletionDescription()
    {
        if (_sourceCompletionDescriptionPopup is not null)
        {
            _sourceCompletionDescriptionPopup.IsOpen = false;
        }

        if (_sourceCompletionDescriptionSurface is not null)
        {
            _sourceCompletionDescriptionSurface.Child = null;
        }
    }

    /// <summary>
    /// 源码文本变更事件（自动完成刷新）
    /// </summary>
    /// <param name="sender">事件来源</param>
    /// <param name="e">事件参数</param>
    private void OnSourceTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Any edit shifts text positions. The hover index is therefore rebuilt, and the logging
        // dedupe state is reset so the next hover and pointer events are logged again.
        HideSourceParameterHint();
        _sourceHoverIndex = IndicatorSourceSyntaxHighlighter.BuildHoverIndex(_sourceEditor?.Text);
        _lastSourceHoverDiagnosticState = null;
        _lastSourcePointerEventRow = null;
        CancelPendingSourceFunctionToolTip();
        HideSourceFunctionToolTip();
        // Programmatic completion edits do not trigger a refresh; typed edits do.
        if (!_isApplyingSourceCompletion)
        {
            ScheduleSourceCompletionRefresh();
        }
        // Completion and hover are updated even without a loaded model. Validation, preview hiding
        // and dirty-state tracking need both a model and the editor.
        if (_currentModel is null || _sourceEditor is null)
        {
            return;
        }

        ScheduleSourceSyntaxValidation();
        HideIndicatorPreview();
        UpdateEditorDirtyState();
    }

    /// <summary>
    /// 为任意源码行触发预约一次实时语法验证
    /// </summary>
    private void ScheduleSourceSyntaxValidation()
    {
        // Any pending delay and in-flight validation are cancelled first, so only the latest text
        // is ever validated.
        CancelSourceSyntaxValidation();
        // Validation is skipped for encrypted or hidden source and for any language other than
        // "MYLANGUAGE". An empty or whitespace language is treated as validatable.
        if (_sourceEditor is null || _currentModel is null || _currentModel.SourceCodeEncrypt || _currentModel.IsSourceCodeHidden
            || (!string.IsNullOrWhiteSpace(_currentModel.SourceCodeLang)
                && !string.Equals(_currentModel.SourceCodeLang, "MYLANGUAGE", StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // Normalization turns the untouched default template into an empty string, so the template
        // counts as empty code.
        string source = NormalizeEditorSourceText(_sourceEditor.Text);
        if (!IndicatorSourceCodeResolver.HasExecutableContent(source))
        {
            // For empty code, warnings are refreshed from a shallow copy with notice functions
            // cleared, so `_currentModel` itself is not edited. The status is shown only when the
            // model can be modified.
            IndicatorModel clearedModel = _currentModel.ShallowCopy();
            clearedModel.NoticeFunctions = [];
            ApplySourceTradeFunctionState(false);
            RefreshWarningProperties(clearedModel);
            if (CanModifyCurrentModel())
            {
                ShowStatus("语法检查：指标代码为空", "Brush.StatusError100");
            }

            return;
        }

        if (CanModifyCurrentModel())
        {
            ShowStatus(SyntaxCheckingStatusText, "Brush.TextTertiary");
        }

        // A non-empty source only restarts the delay here. Each new edit cancels and reschedules
        // it above.
        _sourceSyntaxValidationDelay.Schedule();
    }

    /// <summary>
    /// 开始一次非交互式语法验证
    /// </summary>
    private void BeginSourceSyntaxValidation()
    {
        // The task is discarded deliberately. All failures are caught inside
        // `ValidateCurrentSourceSyntaxAsync`.
        _ = ValidateCurrentSourceSyntaxAsync();
    }

    /// <summary>
    /// 对当前编辑器源码执行一次不入库的完整语法和函数预解析
    /// </summary>
    private async Task ValidateCurrentSourceSyntaxAsync()
    {
        // The indicator id and normalized source are captured now, so
        // `IsCurrentSourceSyntaxValidation` can later detect whether the user moved on.
        string indicatorId = _currentIndicatorId;
        string source = NormalizeEditorSourceText(_sourceEditor?.Text);
        IndicatorModel? model = BuildCurrentEditorModelSnapshot();
        if (model is null || !IndicatorSourceCodeResolver.HasExecutableContent(source))
        {
            return;
        }

        // The snapshot validates the normalized source rather than the raw editor text.
        model.SourceCode = source;
        // The token is linked to `_sourceEditorCts`, so cancelling that source also cancels this
        // run. It is stored so `CancelSourceSyntaxValidation` can reach it.
        CancellationTokenSource validationCts = CancellationTokenSource.CreateLinkedTokenSource(_sourceEditorCts.Token);
        _sourceSyntaxValidationCts = validationCts;
        try
        {
            IndicatorEditorValidationResult result = await IndicatorEditorValidationService.ValidateLiveAsync(model, validationCts.Token);
            // Results are dropped when the window closed, a newer validation replaced the handle,
            // the indicator changed, or the text differs from the snapshot.
            if (!IsCurrentSourceSyntaxValidation(validationCts, indicatorId, source))
            {
                return;
            }

            // A null `NoticeFunctions` result becomes an empty list.
            model.NoticeFunctions = result.NoticeFunctions?.ToList() ?? [];
            ApplyValidatedTradeFunctionState(model, result);
            RefreshWarningProperties(model);

            if (CanModifyCurrentModel())
            {
                ShowStatus(FormatSyntaxValidationStatus(result), result.Succeeded ? "Brush.StatusSuccess100" : "Brush.StatusError100");
            }
        }
        catch (OperationCanceledException) when (validationCts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Failures are always logged, but the status bar changes only if this run is still
            // current and editable.
            LogHelper.Quote.LogWarn($"[IndicatorEditorWindow] 实时语法检查失败: indicator={indicatorId}, error={ex.Message}");
            if (IsCurrentSourceSyntaxValidation(validationCts, indicatorId, source) && CanModifyCurrentModel())
            {
                ShowStatus("语法检查：检查服务暂不可用", "Brush.StatusError100");
            }
        }
        finally
        {
            // The field is cleared only if it still holds this run's handle, because a newer
            // validation may already own it. The handle itself is always disposed.
            if (ReferenceEquals(_sourceSyntaxValidationCts, validationCts))
            {
                _sourceSyntaxValidationCts = null;
            }
            validationCts.Dispose();
        }
    }

    /// <summary>
    /// 判断异步验证完成时是否仍对应当前编辑器内容
    /// </summary>
    /// <param name="validationCts">待判断的验证句柄</param>
    /// <param name="indicatorId">启动时的指标标识</param>
    /// <param name="source">启动时的源码快照</param>
    /// <returns>仍对应当前内容返回 true</returns>
    private bool IsCurrentSourceSyntaxValidation(CancellationTokenSource validationCts, string indicatorId, string source)
    {
        // The editor text is normalized the same way as the snapshot and compared ordinally, so
        // any change, even whitespace, counts as different.
        return !_isClosed && ReferenceEquals(_sourceSyntaxValidationCts, validationCts)
            && string.Equals(indicatorId, _currentIndicatorId, StringComparison.Ordinal)
            && string.Equals(source, NormalizeEditorSourceText(_sourceEditor?.Text), StringComparison.Ordinal);
    }

    /// <summary>
    /// 停止所有待执行或在途的语法验证
    /// </summary>
    private void CancelSourceSyntaxValidation()
    {
        // Nulling the field also makes any run still in flight fail its
        // `IsCurrentSourceSyntaxValidation` check.
        _sourceSyntaxValidationDelay.Cancel();
        _sourceSyntaxValidationCts?.Cancel();
        _sourceSyntaxValidationCts = null;
    }

    /// <summary>
    /// 构造实时语法状态栏文本
    /// </summary>
    /// <param name="result">验证结果</param>
    /// <returns>用户可读的状态文本</returns>
    internal static string FormatSyntaxValidationStatus(IndicatorEditorValidationResult result)
    {
        // A null result throws.
        ArgumentNullException.ThrowIfNull(result);
        if (result.Succeeded)
        {
            return "语法检查：通过";
        }

        // A blank message falls back to a generic text. Otherwise the message is trimmed and a
        // leading "[line …]" prefix is removed.
        string message = string.IsNullOrWhiteSpace(result.Message)
            ? "公式预解析失败"
            : TrimNativeDiagnosticLocationPrefix(result.Message.Trim());
        return result.ErrorLine > 0 && result.ErrorColumn > 0
            ? $"语法检查：第 {result.ErrorLine} 行，第 {result.ErrorColumn} 列：{message}"
            : result.ErrorLine > 0 ? $"语法检查：第 {result.ErrorLine} 行：{message}" : "语法检查：" + message;
    }

    /// <summary>
    /// 移除原生分析器已按行号重写过的前缀，避免标题和正文重复表达位置
    /// </summary>
    /// <param name="message">原生诊断文本</param>
    /// <returns>不含重复行号前缀的文本</returns>
    private static string TrimNativeDiagnosticLocationPrefix(string message)
    {
        if (!message.StartsWith("[line ", StringComparison.OrdinalIgnoreCase))
        {
            return message;
        }

        int closingIndex = message.IndexOf(']');
        // When ']' is missing or is the last character, the message is returned unchanged.
        return closingIndex >= 0 && closingIndex + 1 < message.Length
            ? message[(closingIndex + 1)..].TrimStart()
            : message;
    }

    /// <summary>
    /// 将新指标默认源码归一化为可配置编辑的空源码
    /// </summary>
    /// <param name="source">源码编辑器文本</param>
    /// <returns>归一化后的源码</returns>
    private static string NormalizeEditorSourceText(string? source)
    {
        string normalized = source ?? string.Empty;
        // Only an exact ordinal match of the trimmed text against `DefaultSource` counts as empty.
        // Any other text is returned untrimmed, keeping its whitespace.
        return normalized.Trim().Equals(DefaultSource, StringComparison.Ordinal) ? string.Empty : normalized;
    }

    /// <summary>
    /// Ctrl+鼠标滚轮调节源码字号
    /// </summary>
    /// <param name="sender">事件来源</param>
    /// <param name="e">事件参数</param>
    private void OnSourceEditorPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        // Any wheel movement closes completion and the hint, even a plain scroll or one over a
        // read-only editor.
        HideSourceCompletion();
        HideSourceParameterHint();
        // 只读指标保持稳定字号
        if (_sourceEditor?.IsReadOnly == true || !e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.Delta.Y == 0)
        {
            return;
        }

        // Each notch changes the size by exactly one point whatever the delta's magnitude. The
        // size is clamped between the theme's Smaller and Biggest sizes, so scrolling up at
        // Biggest has no effect.
        _sourceEditorFontSize = Math.Clamp(_sourceEditorFontSize + (e.Delta.Y > 0 ? 1d : -1d),
            Themes.Fonts[FontKeys.Smaller], Themes.Fonts[FontKeys.Biggest]);
        _sourceEditor.FontSize = _sourceEditorFontSize;
        e.Handled = true;
    }

    /// <summary>
    /// 绑定源码编辑器内部文本布局
    /// </summary>
    /// <param name="sender">事件来源</param>
    /// <param name="e">模板应用事件参数</param>
    private void OnSourceEditorTemplateApplied(object? sender, TemplateAppliedEventArgs e)
    {
        // Templates applied to other senders are ignored; only the tracked editor's template
        // matters.
        if (_sourceEditor is null || !ReferenceEquals(sender, _sourceEditor))
        {
            return;
        }

        // A template can be applied more than once. The old scroll viewer is detached first so its
        // handler does not stay subscribed.
        if (_sourceEditorScrollViewer is not null)
        {
            _sourceEditorScrollViewer.ScrollChanged -= OnSourceEditorScrollChanged;
        }

        // Both template parts are looked up by name and may be null, which later hover checks
        // treat as "layout missing".
        _sourceEditorTextPresenter = e.NameScope.Find<TextPresenter>("PART_TextPresenter");
        _sourceEditorScrollViewer = e.NameScope.Find<ScrollViewer>("PART_ScrollViewer");
        if (_sourceEditorScrollViewer is not null)
        {
            _sourceEditorScrollViewer.ScrollChanged += OnSourceEditorScrollChanged;
        }

        LogHelper.Quote.LogInfo($"[IndicatorEditorHover] template-applied presenter={_sourceEditorTextPresenter is not null}, " +
            $"scrollViewer={_sourceEditorScrollViewer is not null}, editorBounds={_sourceEditor.Bounds}, " +
            $"presenterBounds={_sourceEditorTextPresenter?.Bounds}");
        // If the pointer was already over the editor, the tooltip is retried now that the
        // presenter exists.
        if (_sourceLastPointerPosition is Point pointerPosition)
        {
            ShowSourceFunctionToolTipAt(pointerPosition);
        }
    }

    /// <summary>
    /// 编辑器滚动时关闭悬浮提示
    /// </summary>
    /// <param name="sender">事件来源</param>
    /// <param name="e">事件参数</param>
    private void OnSourceEditorScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        // Popups anchored to the caret or the completion token would drift when the content
        // scrolls, so they are closed.
        HideSourceCompletion();
        HideSourceParameterHint();
    }

    /// <summary>
    /// 源码编辑器移动时显示函数说明
    /// </summary>
    /// <param name="sender">事件来源</param>
    /// <param name="e">事件参数</param>
    private void OnSourceEditorPointerMoved(object? sender, PointerEventArgs e)
    {
        HideSourceParameterHint();
        // The position is kept relative to the editor, so `OnSourceEditorTemplateApplied` can
        // replay it. The pointer event is logged only when the row changes.
        _sourceLastPointerPosition = e.GetPosition(_sourceEditor);
        RecordSourcePointerEventDiagnostic(_sourceLastPointerPosition.Value);
        ShowSourceFunctionToolTipAt(_sourceLastPointerPosition.Value);
    }

    /// <summary>
    /// 按编辑器坐标显示函数名称提示
    /// </summary>
    /// <param name="editorPoint">编辑器坐标</param>
    private void ShowSourceFunctionToolTipAt(Point editorPoint)
    {
        // Each check below that fails logs its stage and cancels any pending tooltip. All of them
        // except this first one also hide the tooltip currently shown.
        if (_sourceEditor is null)
        {
            CancelPendingSourceFunctionToolTip();
            RecordSourceHoverDiagnostic("skip:editor-missing", editorPoint, -1, string.Empty);
            return;
        }

        if (_sourceEditorTextPresenter?.TextLayout is null)
        {
            CancelPendingSourceFunctionToolTip();
            HideSourceFunctionToolTip();
            RecordSourceHoverDiagnostic("skip:layout-missing", editorPoint, -1, string.Empty);
            return;
        }

        if (_sourceHoverIndex is null)
        {
            CancelPendingSourceFunctionToolTip();
            HideSourceFunctionToolTip();
            RecordSourceHoverDiagnostic("skip:hover-index-missing", editorPoint, -1, string.Empty);
            return;
        }

        if (_functionDefinitionMap.Count == 0)
        {
            CancelPendingSourceFunctionToolTip();
            HideSourceFunctionToolTip();
            RecordSourceHoverDiagnostic("skip:function-library-empty", editorPoint, -1, string.Empty);
            return;
        }

        // Text hit testing works in presenter coordinates, so the editor point is translated
        // first.
        Point? presenterPoint = _sourceEditor.TranslatePoint(editorPoint, _sourceEditorTextPresenter);
        if (presenterPoint is null)
        {
            RecordSourceHoverDiagnostic("miss:translate", editorPoint, -1, string.Empty);
            CancelPendingSourceFunctionToolTip();
            HideSourceFunctionToolTip();
            return;
        }

        Point hoverPoint = presenterPoint.Value;
        // The hit test yields a text position even for points beyond the text, so
        // `IsSourceTextPointInside` checks the real line rectangle separately.
        TextHitTestResult hitTest = _sourceEditorTextPresenter.TextLayout.HitTestPoint(ref hoverPoint);
        bool isInsideVisualLine = IsSourceTextPointInside(_sourceEditorTextPresenter, hoverPoint, out double lineTop,
            out double lineHeight, out double lineWidth);
        if (!isInsideVisualLine)
        {
            RecordSourceHoverDiagnostic("miss:outside", editorPoint, hitTest.TextPosition, string.Empty,
                $"layoutInside={hitTest.IsInside}, lineTop={lineTop:F1}, lineHeight={lineHeight:F1}, lineWidth={lineWidth:F1}");
            CancelPendingSourceFunctionToolTip();
            HideSourceFunctionToolTip();
            return;
        }

        // The hover index maps the text position to a function name, either the name itself or a
        // parameter inside its call.
        if (!_sourceHoverIndex.TryResolve(hitTest.TextPosition, _functionDefinitionNames, out IndicatorSourceHoverTarget hoverTarget))
        {
            RecordSourceHoverDiagnostic("miss:source-token", editorPoint, hitTest.TextPosition, string.Empty);
            CancelPendingSourceFunctionToolTip();
            HideSourceFunctionToolTip();
            return;
        }

        // A name resolved by the index must also exist in the definition map, or the tooltip is
        // not shown.
        if (!_functionDefinitionMap.TryGetValue(hoverTarget.FunctionName, out IndicatorFunctionDefinition? definition))
        {
            RecordSourceHoverDiagnostic("miss:function-definition", editorPoint, hitTest.TextPosition, hoverTarget.FunctionName);
            CancelPendingSourceFunctionToolTip();
            HideSourceFunctionToolTip();
            return;
        }

        RecordSourceHoverDiagnostic(hoverTarget.IsParameter ? "hit:parameter" : "hit:function", editorPoint, hitTest.TextPosition,
            hoverTarget.FunctionName,
            $"layoutInside={hitTest.IsInside}, normalizedInside={isInsideVisualLine}, lineTop={lineTop:F1}, lineHeight={lineHeight:F1}");
        // The tooltip is scheduled rather than opened immediately.
        ScheduleSourceFunctionToolTip(definition, hoverTarget);
    }

    /// <summary>
    /// 判断布局坐标是否落在完整行矩形内
    /// </summary>
    /// <param name="presenter">源码编辑器文本呈现器</param>
    /// <param name="point">呈现器坐标</param>
    /// <param name="lineTop">命中行顶部</param>
    /// <param name="lineHeight">命中行高度</param>
    /// <param name="lineWidth">命中行含尾部空白的宽度</param>
    /// <returns>坐标位于实际文本行矩形内返回 true</returns>
    private static bool IsSourceTextPointInside(TextPresenter presenter, Point point,
        out double lineTop, out double lineHeight, out double lineWidth)
    {
        lineTop = 0;
        lineHeight = 0;
        lineWidth = 0;
        foreach (Avalonia.Media.TextFormatting.TextLine textLine in presenter.TextLayout.TextLines)
        {
            lineHeight = textLine.Height;
            lineWidth = textLine.WidthIncludingTrailingWhitespace;
            double lineBottom = lineTop + lineHeight;
            if (point.Y <= lineBottom)
            {
                return point.Y >= lineTop && point.X >= 0 && point.X <= lineWidth;
            }

            lineTop = lineBottom;
        }

        // A Y below the last line returns false, with the out values describing the last line.
        return false;
    }

    /// <summary>
    /// Logs one hover outcome. Entries equal to the last logged (stage, row, target) state are
    /// skipped, so a steady hover does not flood the log.
    /// </summary>
    private void RecordSourceHoverDiagnostic(string stage, Point editorPoint, int textPosition,
        string target, string? details = null)
    {
        int currentRow = GetSourcePointerRow(editorPoint);
        var state = new SourceHoverDiagnosticState(stage, currentRow, target);
        if (_lastSourceHoverDiagnosticState == state)
        {
            return;
        }

        _lastSourceHoverDiagnosticState = state;
        LogHelper.Quote.LogInfo($"[IndicatorEditorHover] stage={stage}, pointerRow={currentRow}, " +
            $"pointer=({editorPoint.X:F1},{editorPoint.Y:F1}), textPosition={textPosition}, " +
            $"target={(string.IsNullOrEmpty(target) ? "<none>" : target)}, " +
            $"functionDefinitions={_functionDefinitionMap.Count}" +
            (string.IsNullOrWhiteSpace(details) ? string.Empty : ", " + details));
    }

    /// <summary>
    /// Logs pointer movement only when the row under the pointer changes.
    /// </summary>
    private void RecordSourcePointerEventDiagnostic(Point editorPoint)
    {
        int currentRow = GetSourcePointerRow(editorPoint);
        // `OnSourceTextChanged` resets this row to null, so the first move after an edit is always
        // logged.
        if (_lastSourcePointerEventRow == currentRow)
        {
            return;
        }

        _lastSourcePointerEventRow = currentRow;
        LogHelper.Quote.LogInfo($"[IndicatorEditorHover] stage=event:pointer-moved, pointerRow={currentRow}, " +
            $"pointer=({editorPoint.X:F1},{editorPoint.Y:F1}), functionDefinitions={_functionDefinitionMap.Count}");
    }
}

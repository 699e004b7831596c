/*
 * Shows hover tooltips for indicator functions in the source editor, detaches the editor's event
 * wiring, and loads the function library in the background. It also holds the window's option
 * lists, input-validation patterns and small nested state types. A hover first goes into a pending
 * request through ScheduleSourceFunctionToolTip. ShowPendingSourceFunctionToolTip later consumes
 * that request and re-hit-tests the last pointer position before ShowSourceFunctionToolTip
 * attaches the tip. These methods share _pendingSourceFunctionToolTip, _sourceHoverKey and
 * _sourceLastPointerPosition, and pointer exit or detach clears all three. The library loads off
 * the UI thread and is posted back, where it is turned into case-insensitive lookups used for
 * hover resolution.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.IO;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using GalvaRia.Business;
using GalvaRia.Logging;
using GalvaRia.Model.Indicator;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Widgets.Chart.IndicatorEditor;

internal sealed partial class IndicatorEditorWindow : GalvaRiaWindow
{
    private static readonly string DocumentTabRadiusMetricKey = ComponentMetricKeys.RadiusMd;
    private static readonly TimeSpan IndicatorSavedPromptAutoCloseAfter = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Ten entries: the automatic option first, followed by fixed digit counts "0" through "8".
    /// </summary>
    private static readonly string[] DigitOptions = new[] { AutoDigitOption, "0", "1", "2", "3", "4", "5", "6", "7", "8" };

    /// <summary>
    /// A parameter name must begin with a CJK ideograph or an ASCII letter, and may continue with
    /// those or ASCII digits, so "p1" passes while "1p" and "p_1" fail.
    /// </summary>
    private static readonly Regex ParameterNameRegex = new(
        @"^[\u4e00-\u9fa5a-zA-Z][\u4e00-\u9fa5a-zA-Z0-9]*$",
        RegexOptions.Compiled);

    /// <summary>
    /// This only limits the characters to digits, dots and minus signs; it does not check that the
    /// text forms one valid number.
    /// </summary>
    private static readonly Regex NumericInputRegex = new(
        @"^[\d.-]+$",
        RegexOptions.Compiled);

    private static readonly string[] IndicatorTypeOptions = new[] { "主图叠加", "主图（K线附属）", "副图" };
    private static readonly string[] SaveLocationOptions = new[] { "本地", "云端" };

    /// <summary>
    /// Everything above 14 units is row 0, and each following band of SourceCodeLineHeight is the
    /// next row. For example, with a line height of 20, Y=40 gives floor(26/20)+1 = 2.
    /// </summary>
    private static int GetSourcePointerRow(Point editorPoint)
    {
        return editorPoint.Y < 14d
            ? 0
            : (int)Math.Floor((editorPoint.Y - 14d) / SourceCodeLineHeight) + 1;
    }

    /// <summary>
    /// 延迟显示源码函数提示，避免鼠标快速掠过时悬浮框乱跳。
    /// </summary>
    private void ScheduleSourceFunctionToolTip(IndicatorFunctionDefinition definition, IndicatorSourceHoverTarget target)
    {
        // 指标编辑区只负责排队和取消 UI 悬浮提示，不参与函数库读取或指标保存。

        if (_sourceEditor == null)
        {
            return;
        }

        // A hover target is identified by the function name, whether it is a parameter hover, and
        // its start offset in the source.
        var key = (definition.Name, target.IsParameter, target.SourceStart);
        // If the tip for this exact target is already open, it stays as it is and only a queued
        // request is dropped.
        if (_sourceHoverKey == key && ToolTip.GetIsOpen(_sourceEditor))
        {
            CancelPendingSourceFunctionToolTip();
            return;
        }

        if (_pendingSourceFunctionToolTip.HasValue)
        {
            var pending = _pendingSourceFunctionToolTip.Value;
            // When the same target is already waiting, only the payload is replaced, so small
            // pointer moves inside one function do not restart the delay.
            if (pending.Definition.Name == key.Name
                && pending.Target.IsParameter == key.IsParameter
                && pending.Target.SourceStart == key.SourceStart)
            {
                _pendingSourceFunctionToolTip = (definition, target);

                // The delay is re-armed only if it has already expired or been cancelled.
                if (!_sourceFunctionToolTipDelay.IsPending)
                {
                    _sourceFunctionToolTipDelay.Schedule();
                }
                return;
            }
        }

        // For a different target, the old request and any visible tip are cleared before the full
        // delay starts again.
        CancelPendingSourceFunctionToolTip();
        HideSourceFunctionToolTip();
        _pendingSourceFunctionToolTip = (definition, target);
        _sourceFunctionToolTipDelay.Schedule();
    }

    /// <summary>
    /// 直接按最后一次指针位置展示函数库提示，绕开不可靠的原生 ToolTip 鼠标判定。
    /// </summary>
    private void ShowPendingSourceFunctionToolTip()
    {
        // Without an editor, a pointer position or a request, the request is discarded so a stale
        // one cannot fire later.
        if (_isClosed || _sourceEditor == null || !_sourceLastPointerPosition.HasValue || !_pendingSourceFunctionToolTip.HasValue)
        {
            _pendingSourceFunctionToolTip = null;
            return;
        }

        var pendingToolTip = _pendingSourceFunctionToolTip.Value;
        var editorPoint = _sourceLastPointerPosition.Value;
        // The pointer may have moved since the request was queued, so the target is resolved again
        // and the tip is hidden when it no longer matches.
        if (!IsPendingSourceFunctionToolTipStillValid(editorPoint, pendingToolTip.Target))
        {
            _pendingSourceFunctionToolTip = null;
            HideSourceFunctionToolTip();
            return;
        }

        // The request is consumed before showing, so a later call finds nothing pending.
        _pendingSourceFunctionToolTip = null;
        RecordSourceHoverDiagnostic("show:delayed", editorPoint, pendingToolTip.Target.SourceStart, pendingToolTip.Target.FunctionName, $"delayMs={SourceFunctionToolTipShowDelayMs}");
        ShowSourceFunctionToolTip(pendingToolTip.Definition, pendingToolTip.Target);
    }

    /// <summary>
    /// 延迟到期前复核鼠标仍停留在同一个源码函数上；如果已离开则取消本次提示。
    /// </summary>
    private bool IsPendingSourceFunctionToolTipStillValid(Point editorPoint, IndicatorSourceHoverTarget pendingTarget)
    {
        // Returns false when the layout or hover index is missing. Detach nulls the hover index,
        // so requests arriving after teardown are rejected here.
        if (_sourceEditor == null || _sourceEditorTextPresenter?.TextLayout == null || _sourceHoverIndex == null)
        {
            return false;
        }

        // Converts from editor coordinates to text-presenter coordinates; there is no value when
        // the two visuals cannot be related.
        var presenterPoint = _sourceEditor.TranslatePoint(editorPoint, _sourceEditorTextPresenter);
        if (!presenterPoint.HasValue)
        {
            return false;
        }

        var localPoint = presenterPoint.Value;
        // Points outside the text area are rejected before hit testing, so blank space is not
        // matched to the nearest character.
        if (!IsSourceTextPointInside(_sourceEditorTextPresenter, localPoint, out _, out _, out _))
        {
            return false;
        }

        var hit = _sourceEditorTextPresenter.TextLayout.HitTestPoint(localPoint);
        // Valid only when the current position resolves to a target equal to the queued one, using
        // the current set of known function names.
        return _sourceHoverIndex.TryResolve(hit.TextPosition, _functionDefinitionNames, out var currentTarget)
            && currentTarget == pendingTarget;
    }

    /// <summary>
    /// 取消尚未到期的函数提示请求。
    /// </summary>
    private void CancelPendingSourceFunctionToolTip()
    {
        _sourceFunctionToolTipDelay.Cancel();
        _pendingSourceFunctionToolTip = null;
    }

    /// <summary>
    /// 指针离开源码编辑区时取消提示等待，避免鼠标已经离开后仍弹出悬浮框。
    /// </summary>
    private void OnSourceEditorPointerExited(object? sender, PointerEventArgs e)
    {
        // 鼠标离开源码编辑区时只清理提示等待态，不修改编辑器焦点或保存状态。

        _sourceLastPointerPosition = null;
        // The hover diagnostics and row tracking are reset, so the next entry into the editor
        // starts without earlier state.
        _lastSourceHoverDiagnosticState = null;
        _lastSourcePointerEventRow = null;
        CancelPendingSourceFunctionToolTip();
        HideSourceFunctionToolTip();
    }

    /// <summary>
    /// 在源码悬停位置展示指标函数的中文参数、返回值和字典说明。
    /// </summary>
    private void ShowSourceFunctionToolTip(IndicatorFunctionDefinition definition, IndicatorSourceHoverTarget target)
    {
        if (_sourceEditor == null)
        {
            return;
        }

        // Showing the same target again while its tip is open is a no-op, which avoids flicker.
        var key = (definition.Name, target.IsParameter, target.SourceStart);
        if (_sourceHoverKey == key && ToolTip.GetIsOpen(_sourceEditor))
        {
            return;
        }

        // Any earlier function tip and the parameter hint are closed first, so only one of these
        // popups is visible.
        HideSourceFunctionToolTip();
        HideSourceParameterHint();
        _sourceHoverKey = key;
        _sourceFunctionToolTip = IndicatorFunctionToolTipFactory.Create(definition, target.IsParameter);
        ToolTip.SetTip(_sourceEditor, _sourceFunctionToolTip);
        // The tip follows the pointer, offset sideways by SourceFunctionToolTipOffset and 12 units
        // down.
        ToolTip.SetPlacement(_sourceEditor, PlacementMode.Pointer);
        ToolTip.SetHorizontalOffset(_sourceEditor, SourceFunctionToolTipOffset);
        ToolTip.SetVerticalOffset(_sourceEditor, 12);
        ToolTip.SetIsOpen(_sourceEditor, true);
    }

    /// <summary>
    /// 关闭当前源码函数悬浮框，鼠标离开代码区或文本改变时复用。
    /// </summary>
    private void HideSourceFunctionToolTip()
    {
        // Returns early when nothing is shown, so the editor's ToolTip properties are not touched
        // needlessly.
        if (_sourceFunctionToolTip == null && _sourceHoverKey == null)
        {
            return;
        }

        if (_sourceEditor != null)
        {
            ToolTip.SetIsOpen(_sourceEditor, false);
            // Clearing the tip as well as closing it releases the control built by the factory.
            ToolTip.SetTip(_sourceEditor, null);
        }

        _sourceFunctionToolTip = null;
        _sourceHoverKey = null;
    }

    private void DetachSourceEditorEvents()
    {
        // Syntax validation is cancelled even when no editor is attached.
        CancelSourceSyntaxValidation();

        if (_sourceEditor == null)
        {
            return;
        }

        // Every handler is removed so the discarded editor no longer calls back into this window.
        _sourceEditor.TextChanged -= OnSourceTextChanged;
        _sourceEditor.PointerWheelChanged -= OnSourceEditorPointerWheelChanged;
        _sourceEditor.RemoveHandler(InputElement.KeyDownEvent, OnSourceEditorKeyDown);
        _sourceEditor.RemoveHandler(InputElement.TextInputEvent, OnSourceEditorTextInput);
        _sourceEditor.RemoveHandler(InputElement.PointerMovedEvent, OnSourceEditorPointerMoved);
        _sourceEditor.RemoveHandler(InputElement.PointerExitedEvent, OnSourceEditorPointerExited);
        _sourceEditor.TemplateApplied -= OnSourceEditorTemplateApplied;
        if (_sourceEditorScrollViewer != null)
        {
            _sourceEditorScrollViewer.ScrollChanged -= OnSourceEditorScrollChanged;
        }
        // The popups are hidden before the fields are nulled, because HideSourceFunctionToolTip
        // needs _sourceEditor to close the tip.
        CancelPendingSourceFunctionToolTip();
        HideSourceFunctionToolTip();
        HideSourceCompletion();
        HideSourceParameterHint();
        if (_sourceCompletionPopup != null)
        {
            _sourceCompletionPopup.Opened -= OnSourceCompletionPopupOpened;
            _sourceCompletionPopup.Closed -= OnSourceCompletionPopupClosed;
        }
        if (_sourceCompletionList != null)
        {
            _sourceCompletionList.SelectionChanged -= OnSourceCompletionSelectionChanged;
            _sourceCompletionList.RemoveHandler(InputElement.PointerReleasedEvent, OnSourceCompletionPointerReleased);
            _sourceCompletionList.RemoveHandler(InputElement.PointerMovedEvent, OnSourceCompletionPointerMoved);
        }

        _sourceLastPointerPosition = null;
        _lastSourceHoverDiagnosticState = null;
        _lastSourcePointerEventRow = null;
        _sourceEditorScrollViewer = null;
        _sourceEditorTextPresenter = null;
        _sourceCompletionPopup = null;
        _sourceCompletionSurface = null;
        _sourceCompletionDescriptionPopup = null;
        _sourceCompletionDescriptionSurface = null;
        _sourceCompletionList = null;
        _sourceParameterHintPopup = null;
        // Null-forgiving assignment to a non-nullable field; the null checks in the hover methods
        // then treat the editor as detached.
        _sourceHoverIndex = null!;
        _sourceEditor = null;
    }

    private void BeginFunctionLibraryWarmup()
    {
        // The library is loaded at most once per window, because the task field stays set after
        // the first call.
        if (_isClosed || _functionLibraryWarmupTask != null)
        {
            return;
        }

        _functionLibraryWarmupTask = WarmFunctionLibraryAsync();
    }

    private async Task WarmFunctionLibraryAsync()
    {
        // The token is read once, so cancellation during the load is seen both by the load and by
        // the checks after it.
        var cancellationToken = _sourceEditorCts.Token;
        try
        {
            // ConfigureAwait(false) lets the continuation run off the UI thread, which is why the
            // result is posted back through the dispatcher.
            var functions = await IndicatorFunctionLibraryService.LoadAsync(cancellationToken).ConfigureAwait(false);
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            Dispatcher.UIThread.Post(() => ApplyFunctionDefinitions(functions));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // 窗口关闭后不再刷新补全与悬浮窗。
        }
        catch (Exception ex)
        {
            // Any other failure, including a cancellation not caused by this token, is only
            // logged; hover and completion then work without definitions.
            GalvaRia.Logging.LogHelper.Quote.LogWarn($"[IndicatorEditorWindow] 源码函数提示加载失败: error={ex.Message}");
        }
    }

    private void SetFunctionDefinitions(IReadOnlyList<IndicatorFunctionDefinition> functions)
    {
        ApplyFunctionDefinitionMap(functions);
    }

    private void ApplyFunctionDefinitions(IReadOnlyList<IndicatorFunctionDefinition> functions)
    {
        // The posted callback can run after the window has closed, so the closed and cancelled
        // state is checked again on the UI thread.
        if (_isClosed || _sourceEditorCts.IsCancellationRequested)
        {
            return;
        }

        SetFunctionDefinitions(functions);

        // Completion is refreshed only while the editor has keyboard focus, so the new names reach
        // an open list.
        if (_sourceEditor?.IsKeyboardFocusWithin == true)
        {
            ScheduleSourceCompletionRefresh();
        }

        // If the pointer is already resting in the editor, a tip is requested at once instead of
        // waiting for the next move.
        if (_sourceLastPointerPosition is { } pointerPosition)
        {
            ShowSourceFunctionToolTipAt(pointerPosition);
        }
    }

    private void ApplyFunctionDefinitionMap(IReadOnlyList<IndicatorFunctionDefinition> functions)
    {
        // Lookups ignore case, so "MA" and "ma" are treated as the same function.
        var definitionMap = new Dictionary<string, IndicatorFunctionDefinition>(StringComparer.OrdinalIgnoreCase);
        var definitionNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var definition in functions)
        {
            // Definitions with blank names are skipped and can never be resolved.
            if (string.IsNullOrWhiteSpace(definition.Name))
            {
                continue;
            }

            // TryAdd keeps the first definition for a name, so later duplicates that differ only
            // in case are ignored.
            definitionMap.TryAdd(definition.Name, definition);
            definitionNames.Add(definition.Name);
        }

        // Both collections are fully built before being assigned, and the old ones are replaced as
        // a whole.
        _functionDefinitionMap = definitionMap;
        _functionDefinitionNames = definitionNames;
    }

    /// <summary>
    /// Diagnostic snapshot compared by value across stage, visual row and target, so two states
    /// with identical fields are equal.
    /// </summary>
    private readonly record struct SourceHoverDiagnosticState(string Stage, int VisualRow, string Target)
        : IEquatable<SourceHoverDiagnosticState>
    {
        /// <summary>
        /// 获取 Stage 的公开状态。
        /// </summary>
        public string Stage { get; init; } = Stage;

        /// <summary>
        /// 获取 VisualRow 的公开状态。
        /// </summary>
        public int VisualRow { get; init; } = VisualRow;

        /// <summary>
        /// 获取 Target 的公开状态。
        /// </summary>
        public string Target { get; init; } = Target;
    }

    /// <summary>
    /// Holds one parameter's name, minimum, maximum and default text boxes, its host border, and
    /// whether the row is selected.
    /// </summary>
    private sealed class ParameterEditorRow
    {
        public required FxTextBox NameEditor { get; init; }

        public required FxTextBox MinimumEditor { get; init; }

        public required FxTextBox MaximumEditor { get; init; }

        public required FxTextBox DefaultEditor { get; init; }

        public required FxBorder Host { get; init; }

        public bool IsSelected { get; set; }
    }

    /// <summary>
    /// One open indicator document: its id, title, saved model, an optional draft model, and dirty,
    /// locked and draft-recovery flags.
    /// </summary>
    private sealed class IndicatorDocumentTab(string indicatorId, string title, IndicatorModel model)
    {
        /// <summary>
        /// 获取或设置 IndicatorId 的公开状态。
        /// </summary>
        public string IndicatorId { get; set; } = indicatorId;

        /// <summary>
        /// 获取或设置 Title 的公开状态。
        /// </summary>
        public string Title { get; set; } = title;

        /// <summary>
        /// 获取或设置 Model 的公开状态。
        /// </summary>
        public IndicatorModel Model { get; set; } = model;

        /// <summary>
        /// 获取或设置 DraftModel 的公开状态。
        /// </summary>
        public IndicatorModel? DraftModel { get; set; }

        /// <summary>
        /// 获取或设置 IsDirty 的公开状态。
        /// </summary>
        public bool IsDirty { get; set; }

        /// <summary>
        /// 获取或设置 IsLocked 的公开状态。
        /// </summary>
        public bool IsLocked { get; set; }

        /// <summary>
        /// 获取或设置 NeedsDraftRecovery 的公开状态。
        /// </summary>
        public bool NeedsDraftRecovery { get; set; }
    }
}

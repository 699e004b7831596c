/*
 * Shows an editable text box on the overlay canvas at a chart position, sizes it to its text and
 * reports the outcome through events. The constructor adds the box to the canvas, sizes and
 * positions it, and posts focus requests; losing focus is ignored until a Background-priority post
 * ends the settling phase. Losing focus, or a call to SubmitCurrentInput, first commits any
 * pending IME composition. SubmitInputAsync then trims trailing empty lines and awaits the
 * optional ValidateInputAsync callback. It then raises TextInputCompleted, or raises
 * TextInputValidationRejected and refocuses, or drops the result if the draft changed meanwhile.
 * Escape and Dispose cancel instead, and the shared _disposed flag stops every handler, posted
 * focus and pending submission once either path has run.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Input.TextInput;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.UI;
using static GalvaRia.UI.Themes;
using GalvaRia.Widgets.Component.Chart.Drawing.Tools;
using System.Runtime.InteropServices;

namespace GalvaRia.Widgets.Component.Chart.Drawing
{
    /// <summary>
    /// 文字输入浮层 - 在画布上创建可编辑的文本框
    ///
    /// 唯一用途：文字标注工具的文字输入
    /// - 自动宽度调整
    /// - Esc 取消
    /// - 失焦时确认输入
    /// </summary>
    internal partial class TextEditOverlay : IDisposable
    {
        /// <summary>
        /// Set as the text box's ZIndex so it draws above canvas children with a lower ZIndex.
        /// </summary>
        private const int TextInputZIndex = 1100;
        /// <summary>
        /// Passed to TextInputValidationRejected when submission throws, in place of a message from
        /// the validator.
        /// </summary>
        private const string ValidationUnavailableMessage = "文字校验暂时失败，请检查网络后重试。";
        /// <summary>
        /// Shared counter behind DiagnosticSession; it is incremented with Interlocked so every
        /// overlay gets a distinct id, even when created on different threads.
        /// </summary>
        private static long _nextDiagnosticSession;
        internal const double DefaultMinimumWidth = 80d;
        public const string OverlayClassName = "drawing-text-edit-overlay";

        #region 字段

        private readonly IOverlayUIContainer _overlayContainer;
        private readonly Canvas _canvas;
        private readonly FxTextBox _textBox;
        private readonly Point _position;
        private readonly double? _horizontalCenterX;
        /// <summary>
        /// Lower bound for the auto width; it is replaced by the preferred width when a valid
        /// preferred size is given.
        /// </summary>
        private readonly double _minimumWidth;
        /// <summary>
        /// In wrap mode the box wraps at MaxWidth 300 and UpdateAutoSize leaves its width alone.
        /// </summary>
        private readonly bool _autoWrap;
        private bool _disposed;
        /// <summary>
        /// True while a submission awaits validation, so a second lost-focus or outside-click
        /// submission does nothing until it finishes.
        /// </summary>
        private bool _isSubmitting;
        /// <summary>
        /// Returns a rejection message, or null or empty to accept; when the property is null,
        /// input is accepted without validation.
        /// </summary>
        internal Func<string, Task<string>>? ValidateInputAsync { get; set; }

        #endregion

        #region 事件

        /// <summary>
        /// 用户完成输入时触发（失焦或外部点击）
        /// </summary>
        public event Action<string>? TextInputCompleted;
        /// <summary>
        /// Raised with a message when validation rejects the text or fails; the overlay stays open
        /// and takes focus again.
        /// </summary>
        public event Action<string>? TextInputValidationRejected;

        /// <summary>
        /// 用户取消输入时触发（Esc）
        /// </summary>
        public event Action? TextInputCanceled;

        #endregion

        #region 构造函数

        /// <summary>
        /// 创建文字输入浮层
        /// </summary>
        /// <param name="overlayContainer">浮层容器</param>
        /// <param name="position">输入框位置（图表坐标）</param>
        /// <param name="initialText">初始文字</param>
        /// <param name="fontSize">字体大小</param>
        public TextEditOverlay(
            IOverlayUIContainer overlayContainer,
            Point position,
            string initialText = "",
            double fontSize = 12,
            double minimumWidth = DefaultMinimumWidth)
            : this(overlayContainer, position, initialText, fontSize, minimumWidth,
                preferredSize: null, horizontalCenterX: null, "Brush.TextPrimary", false)
        {
        }

        /// <summary>
        /// Written into every Trace line so log entries from one overlay can be grouped.
        /// </summary>
        internal long DiagnosticSession { get; } = Interlocked.Increment(ref _nextDiagnosticSession);

        /// <summary>
        /// Starts true so LostFocus events during the first focus handshake request focus again
        /// instead of submitting; a Background-priority post from the constructor clears it.
        /// </summary>
        private bool _suppressLostFocusWhileFocusIsSettling = true;

        /// <summary>
        /// The public constructor calls this with no preferred size, no center X, the
        /// Brush.TextPrimary foreground and wrapping off.
        /// </summary>
        internal TextEditOverlay(
            IOverlayUIContainer overlayContainer,
            Point position,
            string initialText,
            double fontSize,
            double minimumWidth,
            Size? preferredSize,
            double? horizontalCenterX,
            string foregroundBrushKey,
            bool autoWrap)
        {
            _overlayContainer = overlayContainer;
            _position = position;
            _horizontalCenterX = horizontalCenterX;
            _minimumWidth = minimumWidth;
            _autoWrap = autoWrap;

            // EditingTextBox gets CommitPreeditText, so pending IME text is inserted before the
            // base lost-focus handling runs.
            _textBox = new EditingTextBox(CommitPreeditText)
            {
                Text = initialText,
                MinWidth = minimumWidth,
                MaxWidth = autoWrap ? 300 : double.PositiveInfinity,

                // Avalonia 原生属性设置边框粗细
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4, 2),
                AcceptsReturn = true,
                TextWrapping = autoWrap ? Avalonia.Media.TextWrapping.Wrap : Avalonia.Media.TextWrapping.NoWrap,
                VerticalContentAlignment = VerticalAlignment.Center,
                PlaceholderText = "请输入文字",
                ZIndex = TextInputZIndex
            };
            // A preferred size is used only when both sides are finite and positive. Example:
            // preferred 200×40 with minimum 80 and no wrap gives MinWidth 80, MaxWidth still
            // infinite, Width 200, and _minimumWidth 200, so UpdateAutoSize never makes it
            // narrower than 200. With wrap on and a preferred width of 400, MaxWidth rises from
            // 300 to 400.
            if (preferredSize is { } size &&
                double.IsFinite(size.Width) && size.Width > 0 &&
                double.IsFinite(size.Height) && size.Height > 0)
            {
                _textBox.MinWidth = Math.Min(minimumWidth, size.Width);
                _textBox.MaxWidth = Math.Max(_textBox.MaxWidth, size.Width);
                _textBox.Width = size.Width;
                _minimumWidth = size.Width;
                _textBox.MinHeight = size.Height;
            }
            _textBox.SetBackgroundKey("Brush.Menu.Background");
            _textBox.OverrideBrushToken("avalonia.input.textBox", "foreground", foregroundBrushKey);
            // The placeholder takes the custom foreground only when it differs from the default
            // key; with the default key the theme's placeholder brush is kept.
            if (!string.Equals(foregroundBrushKey, "Brush.TextPrimary", StringComparison.Ordinal))
            {
                _textBox.OverrideBrushToken("avalonia.input.textBox", "placeholderForeground", foregroundBrushKey);
            }
            FxComponentThemeBinder.Refresh(_textBox);

            // UpdateFontSize also runs UpdateAutoSize, so the width already matches the font
            // before the box is added.
            UpdateFontSize(fontSize);

            // 使用动态主题键设置边框颜色
            _textBox.SetBorderBrushKey("Brush.BorderActive");
            _textBox.Classes.Add("text-edit-overlay");
            _textBox.Classes.Add(OverlayClassName);

            // 注册事件监听
            _textBox.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel, handledEventsToo: true);
            _textBox.PropertyChanged += OnTextBoxPropertyChanged;
            _textBox.LostFocus += OnLostFocus;
            // The size handler is attached only when a center X is given, so only then is the
            // position recomputed on every size change.
            if (_horizontalCenterX.HasValue)
            {
                _textBox.SizeChanged += OnTextBoxSizeChanged;
            }

            // 添加到画布
            _canvas = overlayContainer?.GetCanvas()
                ?? throw new InvalidOperationException("OverlayContainer is null");
            _canvas.Children.Add(_textBox);
            Trace("open", $"initialLength={initialText.Length}");

            // 自动调整大小
            UpdateAutoSize();
            // Measuring with unlimited space gives the box a desired size before UpdatePosition
            // runs.
            _textBox.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            // 设置位置
            UpdatePosition();

            // 延迟聚焦 - 确保布局完成后再获取焦点
            QueueFocus();
            // The two Background posts are queued in this order, so this second focus request is
            // issued before lost-focus suppression ends.
            Dispatcher.UIThread.Post(QueueFocus, DispatcherPriority.Background);
            Dispatcher.UIThread.Post(() => _suppressLostFocusWhileFocusIsSettling = false,
                DispatcherPriority.Background);
        }

        #endregion

        #region 事件处理

        private void OnTextBoxSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            UpdatePosition();
        }

        private void OnTextBoxPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            // Only text changes resize here; font size changes go through UpdateFontSize.
            if (e.Property == FxTextBox.TextProperty)
            {
                UpdateAutoSize();
            }
        }

        /// <summary>
        /// 自动调整大小
        /// </summary>
        private void UpdateAutoSize()
        {
            if (_autoWrap)
            {
                // 多行换行模式下不做固定尺寸的自动覆盖，让它基于 MaxWidth 与 Text 计算
                return;
            }

            // An empty box is measured with its placeholder, so the placeholder fits.
            var text = !string.IsNullOrEmpty(_textBox.Text) ? _textBox.Text : (_textBox.PlaceholderText ?? string.Empty);

            using var textLayout = new TextLayout(
                text: text,
                typeface: new Typeface(Fonts.DefaultFontFamily, _textBox.FontStyle, _textBox.FontWeight, _textBox.FontStretch),
                fontSize: _textBox.FontSize,
                foreground: _textBox.Foreground ?? GalvaRia.UI.Themes.Brushes["Brush.TextPrimary"],
                textAlignment: TextAlignment.Left,
                textWrapping: TextWrapping.NoWrap,
                textTrimming: TextTrimming.None
            );

            // Width = max(minimum, text width + left and right padding + left and right border).
            // Example: text 50 wide with padding 4+4 and border 1+1 gives 60, so a minimum of 80
            // wins; text 120 wide gives 130.
            _textBox.Width = Math.Max(
                _minimumWidth,
                textLayout.Width + _textBox.Padding.Left + _textBox.Padding.Right +
                _textBox.BorderThickness.Left + _textBox.BorderThickness.Right);
        }

        internal void UpdateFontSize(double fontSize)
        {
            // A non-finite or non-positive size is ignored and the current font size stays.
            if (!double.IsFinite(fontSize) || fontSize <= 0)
            {
                return;
            }

            _textBox.FontSize = fontSize;
            UpdateAutoSize();
        }

        /// <summary>
        /// 键盘事件处理
        /// </summary>
        private void OnKeyDown(object? sender, KeyEventArgs e)
        {
            // Only Escape is intercepted and marked handled; Enter is not, so with AcceptsReturn
            // it inserts a line break instead of submitting.
            switch (e.Key)
            {
                case Key.Escape:
                    e.Handled = true;
                    CancelInput();
                    break;
            }
        }

        /// <summary>
        /// 失去焦点时确认输入
        /// </summary>
        private void OnLostFocus(object? sender, RoutedEventArgs e)
        {
            Trace("lost-focus", $"settling={_suppressLostFocusWhileFocusIsSettling}, submitting={_isSubmitting}");
            if (_disposed)
            {
                return;
            }

            // Focus has moved into an open context menu or flyout, so editing continues without
            // submitting.
            if (_textBox.ContextFlyout?.IsOpen == true ||
                _textBox.ContextMenu?.IsOpen == true)
            {
                return;
            }

            // During settling the box asks for focus again instead of submitting.
            if (_suppressLostFocusWhileFocusIsSettling)
            {
                QueueFocus();
                return;
            }

            // Started without awaiting; SubmitInputAsync catches and logs its own exceptions.
            _ = SubmitInputAsync(_textBox.Text ?? string.Empty);
        }

        /// <summary>
        /// Entry point for a click outside the box. It commits IME text itself because this path
        /// does not go through EditingTextBox's lost-focus override. It returns true while the
        /// overlay is open, even when a submission is already running, and false once the overlay
        /// has closed.
        /// </summary>
        internal bool SubmitCurrentInput()
        {
            Trace("outside-click", $"submitting={_isSubmitting}");
            if (_disposed)
            {
                return false;
            }

            if (!_isSubmitting)
            {
                CommitPreeditText();
                _ = SubmitInputAsync(_textBox.Text ?? string.Empty);
            }

            return true;
        }

        private TextPresenter? FindPreeditPresenter()
        {
            // Returns the first TextPresenter inside the box that holds non-empty composition
            // text, or null when nothing is being composed.
            return _textBox.GetVisualDescendants()
                .OfType<TextPresenter>()
                .FirstOrDefault(presenter => !string.IsNullOrEmpty(presenter.PreeditText));
        }

        private void CommitPreeditText()
        {
            if (_disposed)
            {
                return;
            }

            var presenter = FindPreeditPresenter();
            var preeditText = presenter?.PreeditText;
            if (string.IsNullOrEmpty(preeditText))
            {
                return;
            }

            Trace("commit-preedit", $"preeditLength={preeditText.Length}");
            // Order: drop macOS marked text, disable the input method and requery so the platform
            // ends composition, clear the presenter's preedit, then raise TextInputEvent so the
            // box inserts the text as if it were typed. The finally block re-enables the input
            // method even if raising the event throws.
            DismissMacTextInputComposition();
            InputMethod.SetIsInputMethodEnabled(_textBox, false);
            RequeryInputMethod();
            try
            {
                presenter!.SetCurrentValue(TextPresenter.PreeditTextProperty, null);
                _textBox.RaiseEvent(new TextInputEventArgs
                {
                    RoutedEvent = InputElement.TextInputEvent,
                    Text = preeditText
                });
            }
            finally
            {
                InputMethod.SetIsInputMethodEnabled(_textBox, true);
                RequeryInputMethod();
            }
        }

        /// <summary>
        /// Runs the callback before the base OnLostFocus. Any exception from it is logged by type
        /// name only, so the base handling and the LostFocus event still happen.
        /// </summary>
        private sealed class EditingTextBox : FxTextBox
        {
            private readonly Action beforeLostFocus;

            public EditingTextBox(Action beforeLostFocus)
            {
                this.beforeLostFocus = beforeLostFocus;
            }

            protected override void OnLostFocus(FocusChangedEventArgs e)
            {
                try
                {
                    beforeLostFocus();
                }
                catch (Exception exception)
                {
                    LogHelper.Quote.LogError(
                        "[Drawing.TextInput] 提交输入法候选失败: " + exception.GetType().Name);
                }
                finally
                {
                    base.OnLostFocus(e);
                }
            }
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// Posts at Input priority and checks _disposed when the post runs, since the overlay may
        /// have closed in between.
        /// </summary>
        private void QueueFocus()
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (!_disposed)
                {
                    _textBox.Focus();
                }
            }, DispatcherPriority.Input);
        }

        private async Task SubmitInputAsync(string text)
        {
            if (_disposed || _isSubmitting)
            {
                return;
            }

            _isSubmitting = true;
            try
            {
                // Trailing empty lines are removed before validation, and the trimmed text is what
                // gets reported.
                var candidate = DrawingToolHelper.TrimTrailingEmptyLines(text);
                var startedAt = Stopwatch.GetTimestamp();
                Trace("validate-start", $"length={candidate.Length}");
                var rejectionMessage = ValidateInputAsync is null
                    ? string.Empty
                    : await ValidateInputAsync(candidate);
                // Escape or Dispose during the await closed the overlay, so the validation result
                // is dropped.
                if (_disposed)
                {
                    Trace("validate-discarded", "reason=editor-closed");
                    return;
                }
                Trace("validate-result",
                    $"rejected={!string.IsNullOrEmpty(rejectionMessage)}, elapsedMs={Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds:F0}");

                // The draft must match what was validated and have no composition in progress.
                // Example: "abc" is submitted and the user types "d" while it is validated, so
                // "abcd" differs, the result is dropped and focus returns for a later submission.
                var currentText = DrawingToolHelper.TrimTrailingEmptyLines(_textBox.Text ?? string.Empty);
                if (FindPreeditPresenter() is not null ||
                    !string.Equals(candidate, currentText, StringComparison.Ordinal))
                {
                    Trace("validate-discarded", "reason=draft-changed");
                    QueueFocus();
                    return;
                }

                // A rejection keeps the overlay open with the user's text and focus.
                if (!string.IsNullOrEmpty(rejectionMessage))
                {
                    NotifyValidationRejected(rejectionMessage);
                    QueueFocus();
                    return;
                }

                CompleteInput(candidate);
            }
            catch (Exception exception)
            {
                LogHelper.Quote.LogError(
                    "[Drawing.TextInput] 提交处理异常: " + exception.GetType().Name);
                if (!_disposed)
                {
                    NotifyValidationRejected(ValidationUnavailableMessage);
                    QueueFocus();
                }
            }
            finally
            {
                // Reset on every path, so later lost-focus or outside-click submissions can run.
                _isSubmitting = false;
            }
        }

        /// <summary>
        /// Handler exceptions are logged rather than rethrown, so a failing display of the message
        /// does not break the submission flow.
        /// </summary>
        private void NotifyValidationRejected(string message)
        {
            try
            {
                TextInputValidationRejected?.Invoke(message);
            }
            catch (Exception exception)
            {
                LogHelper.Quote.LogError(
                    "[Drawing.TextInput] 展示校验提示失败: " + exception.GetType().Name);
            }
        }

        private void CompleteInput(string text)
        {
            if (_disposed)
            {
                return;
            }

            // Set before raising the event so any re-entrant submit, cancel or lost focus does
            // nothing. The finally block removes the box even if a handler throws, and the layout
            // update is done once here rather than inside RemoveFromCanvas.
            _disposed = true;
            Trace("complete", $"length={text.Length}");

            try
            {
                TextInputCompleted?.Invoke(text);
            }
            finally
            {
                RemoveFromCanvas(false);
                _overlayContainer?.UpdateLayout();
            }
        }

        /// <summary>
        /// 取消输入
        /// </summary>
        private void CancelInput()
        {
            // Unlike completion, cancellation removes the box before raising its event.
            if (_disposed) return;
            _disposed = true;
            Trace("cancel");

            // 先移除画布，再触发事件
            RemoveFromCanvas();

            // 用户取消
            TextInputCanceled?.Invoke();
        }

        /// <summary>
        /// 从画布中移除控件
        /// </summary>
        private void RemoveFromCanvas(bool updateLayout = true)
        {
            // The input method is shut down before the box is detached, so no composition stays
            // bound to a removed control.
            DismissMacTextInputComposition();
            InputMethod.SetIsInputMethodEnabled(_textBox, false);
            RequeryInputMethod();

            // Removal is skipped when the box is no longer a child of the canvas.
            if (_canvas.Children.Contains(_textBox))
            {
                _canvas.Children.Remove(_textBox);
            }

            // 清理事件
            _textBox.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
            _textBox.PropertyChanged -= OnTextBoxPropertyChanged;
            _textBox.LostFocus -= OnLostFocus;
            // Unsubscribed even when it was never attached; removing a handler that is not
            // subscribed has no effect.
            _textBox.SizeChanged -= OnTextBoxSizeChanged;

            if (updateLayout)
            {
                _overlayContainer?.UpdateLayout();
            }
        }

        private void RequeryInputMethod()
        {
            // Asks the input method to query its client again so it picks up the enabled or
            // disabled state just set.
            _textBox.RaiseEvent(new TextInputMethodClientRequeryRequestedEventArgs
            {
                RoutedEvent = InputMethod.TextInputMethodClientRequeryRequestedEvent
            });
        }

        /// <summary>
        /// Writes one info log line with the session id, the action and the current _disposed
        /// state.
        /// </summary>
        private void Trace(string action, string detail = "")
        {
            LogHelper.Quote.LogInfo(
                $"[Drawing.TextEdit] session={DiagnosticSession}, action={action}, disposed={_disposed}, {detail}");
        }

        /// <summary>
        /// 关闭 macOS 输入法会话。提交 preedit 对象不会通知 NSTextInputContext，
        /// IME 可能仍持有 marked text，必须在关闭窗口前丢弃。
        /// </summary>
        private void DismissMacTextInputComposition()
        {
            // The marked-text discard exists only on macOS; on other platforms this does nothing.
            if (!OperatingSystem.IsMacOS())
            {
                return;
            }

            var topLevel = TopLevel.GetTopLevel(_textBox);
            // Only proceeds when the top level has a non-zero handle described as an NSWindow.
            if (topLevel?.TryGetPlatformHandle() is not { HandleDescriptor: "NSWindow", Handle: not 0 } handle)
            {
                return;
            }

            try
            {
                MacTextInputContext.DiscardMarkedText(handle.Handle);
            }
            catch (Exception exception) when (
                exception is DllNotFoundException or EntryPointNotFoundException)
            {
                LogHelper.Quote.LogWarn(
                    "[Drawing.TextInput] 关闭 macOS 输入法转换会话失败: " + exception.Message);
            }
        }

        /// <summary>
        /// Sends Objective-C messages through libobjc to reach the window's text input context.
        /// </summary>
        private static class MacTextInputContext
        {
            private const string ObjCLibrary = "libobjc.A.dylib";

            [DllImport(ObjCLibrary, EntryPoint = "sel_registerName")]
            private static extern IntPtr sel_registerName(string name);

            [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
            private static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector);

            /// <summary>
            /// The same objc_msgSend entry point is bound a second time with a void return for
            /// messages that return nothing.
            /// </summary>
            [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
            private static extern void objc_msgSend_void(IntPtr receiver, IntPtr selector);

            /// <summary>
            /// Follows window → firstResponder → inputContext and sends discardMarkedText; a zero
            /// result at any step stops the chain.
            /// </summary>
            internal static void DiscardMarkedText(IntPtr nsWindow)
            {
                var firstResponder = Send(nsWindow, "firstResponder");
                var inputContext = Send(firstResponder, "inputContext");
                if (inputContext != IntPtr.Zero)
                {
                    objc_msgSend_void(inputContext, sel_registerName("discardMarkedText"));
                }
            }

            private static IntPtr Send(IntPtr receiver, string selectorName)
            {
                // A zero receiver returns zero without sending a message, so one missing link ends
                // the chain.
                return receiver == IntPtr.Zero
                    ? IntPtr.Zero
                    : objc_msgSend(receiver, sel_registerName(selectorName));
            }
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            // Cancels while the overlay is open, which raises TextInputCanceled; after completion
            // or cancellation it does nothing.
            if (_disposed) return;
            CancelInput();
        }

        #endregion
    }
}

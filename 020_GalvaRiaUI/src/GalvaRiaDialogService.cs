/*
 * Provides awaitable modal dialogs: confirm, confirm list, message, download completed, free-text
 * prompt and a compact length-limited prompt. Each one builds a private window subclass, shows it
 * over an owner window, and turns the window's bool? close result into a GalvaRiaDialogResult.
 * Every window pairs a content control with a footer configuration. The content's ConfirmAsync
 * calls a Close(true) callback handed in by its window, and that is how a confirmation reaches the
 * awaiting caller. The prompt variants read the typed text back from the window after ShowDialog
 * completes, and internal helpers hold the compact prompt's rules for counting, overflow, validity
 * and focus-dependent brushes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace GalvaRia.UI;

public static class GalvaRiaDialogService
{
    private const double ConfirmDialogWidth = 320;
    private const double PromptDialogWidth = 320;
    private const double CompactPromptDialogWidth = 308;
    private const double CompactPromptDialogHeight = 156;
    /// <summary>
    /// The compact prompt's title bar uses two heights: the visual bar height and the taller host
    /// height. Its window overrides return them separately.
    /// </summary>
    private const double CompactPromptTitleBarVisualHeight = 32;
    private const double CompactPromptTitleBarHostHeight = 40;
    private const double CompactPromptInputHeight = 36;
    private const double CompactPromptButtonHeight = 32;
    private const double CompactPromptButtonWidth = 58;
    /// <summary>
    /// Default limit for ShowCompactPromptAsync; both the content and the helpers raise any limit
    /// below 1 to 1.
    /// </summary>
    private const int CompactPromptMaxLength = 10;

    /// <summary>
    /// Convenience overload that keeps the standard backdrop by passing useOwnerOnlyBackdrop as
    /// false.
    /// </summary>
    public static Task<GalvaRiaDialogResult> ShowConfirmAsync(
        Window owner,
        string title,
        string message,
        GalvaRiaOverlayTone tone = GalvaRiaOverlayTone.Neutral)
    {
        return ShowConfirmAsync(owner, title, message, tone, useOwnerOnlyBackdrop: false);
    }

    public static async Task<GalvaRiaDialogResult> ShowConfirmAsync(
        Window owner,
        string title,
        string message,
        GalvaRiaOverlayTone tone,
        bool useOwnerOnlyBackdrop)
    {
        var dialog = new ModalConfirmDialog(title, message, tone, useOwnerOnlyBackdrop);
        // Only an explicit true close result counts as Confirmed. Close(false), or a window closed
        // without a result (null), both map to Cancelled.
        return await dialog.ShowDialog<bool?>(owner) == true
            ? GalvaRiaDialogResult.Confirmed
            : GalvaRiaDialogResult.Cancelled;
    }

    /// <summary>
    /// 弹出"价格已达到触发条件"二次确认,统一文案,业务层无需直接持有 _alertPage.xxx 控件 Text。
    /// 命名按场景而非文案(为未来换文案留出口):价格预警 / 网格 / 马丁风险等场景复用同一入口。
    /// </summary>
    public static Task<GalvaRiaDialogResult> ShowImmediatePriceTriggerConfirmAsync(Window owner)
    {
        // Fixed title and message for the price-trigger case, always shown with the Neutral tone.
        return ShowConfirmAsync(
            owner,
            "价格已达到触发条件",
            "价格已达到触发条件，可能立即触发，确认继续创建？",
            GalvaRiaOverlayTone.Neutral);
    }

    public static async Task<FenveNormptResult> ShowPromptAsync(
        Window owner,
        string title,
        string message,
        string initialText = "")
    {
        var dialog = new ModalPromptDialog(title, message, initialText);
        var result = await dialog.ShowDialog<bool?>(owner) == true
            ? GalvaRiaDialogResult.Confirmed
            : GalvaRiaDialogResult.Cancelled;
        // InputText is read even when the dialog was cancelled, so callers get the text either way
        // and must check the result to know whether to use it.
        return new FenveNormptResult(result, dialog.InputText);
    }

    public static async Task<FenveNormptResult> ShowCompactPromptAsync(
        Window owner,
        string title,
        string placeholder,
        string initialText = "",
        int maxLength = CompactPromptMaxLength,
        Func<string, Task<string?>>? validateOnConfirmAsync = null,
        Action<string?>? onValidationFailed = null)
    {
        // The validator and failure callback go to the content unchanged. When the validator is
        // null, confirming depends only on the local length and non-blank check.
        var dialog = new ModalCompactPromptDialog(title, placeholder, initialText, maxLength, validateOnConfirmAsync, onValidationFailed);
        var result = await dialog.ShowDialog<bool?>(owner) == true
            ? GalvaRiaDialogResult.Confirmed
            : GalvaRiaDialogResult.Cancelled;
        return new FenveNormptResult(result, dialog.InputText);
    }

    /// <summary>
    /// A confirm dialog whose message is the header followed by one line per item. Cancelling
    /// dismissToken closes the dialog as Cancelled.
    /// </summary>
    public static async Task<GalvaRiaDialogResult> ShowConfirmListAsync(
        Window owner,
        string title,
        string header,
        IReadOnlyList<string> items,
        GalvaRiaOverlayTone tone = GalvaRiaOverlayTone.Neutral,
        CancellationToken dismissToken = default)
    {
        // Example: header "H" with items ["a", "b"] gives "H\n· a\n· b". An empty list gives just
        // the header, with no trailing newline.
        var message = items.Count == 0
            ? header
            : header + "\n" + string.Join("\n", items.Select(item => "· " + item));
        var dialog = new ModalConfirmDialog(title, message, tone, useOwnerOnlyBackdrop: false);
        // Cancellation callbacks can run off the UI thread, so the close is posted to the
        // dispatcher. Close(false) makes the awaited result Cancelled. Disposing the registration
        // when the method ends means a later cancellation no longer reaches the closed dialog.
        using var dismiss = dismissToken.Register(
            () => Avalonia.Threading.Dispatcher.UIThread.Post(() => dialog.Close(false)));
        return await dialog.ShowDialog<bool?>(owner) == true
            ? GalvaRiaDialogResult.Confirmed
            : GalvaRiaDialogResult.Cancelled;
    }

    public static async Task<GalvaRiaDialogResult> ShowMessageAsync(
        Window owner,
        string title,
        string message,
        string buttonText = "知道了",
        GalvaRiaOverlayTone tone = GalvaRiaOverlayTone.Neutral)
    {
        var dialog = new ModalInfoDialog(title, message, buttonText, tone);
        return await dialog.ShowDialog<bool?>(owner) == true
            ? GalvaRiaDialogResult.Confirmed
            : GalvaRiaDialogResult.Cancelled;
    }

    public static async Task<GalvaRiaDialogResult> ShowDownloadCompletedAsync(
        Window owner,
        string title,
        string message,
        Func<Task<bool>> openFolderAsync,
        string openFolderText = "打开文件地址",
        string confirmText = "知道了",
        GalvaRiaOverlayTone tone = GalvaRiaOverlayTone.Neutral)
    {
        var dialog = new ModalDownloadCompletedDialog(title, message, openFolderAsync, openFolderText, confirmText, tone);
        return await dialog.ShowDialog<bool?>(owner) == true
            ? GalvaRiaDialogResult.Confirmed
            : GalvaRiaDialogResult.Cancelled;
    }

    /// <summary>
    /// Shared message block: wraps at 420 units wide, uses the primary text brush and the small
    /// font size.
    /// </summary>
    private static FxTextBlock CreateDialogMessage(string message)
    {
        var textBlock = new FxTextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 420
        };
        textBlock.SetForegroundKey("Brush.TextPrimary");
        textBlock.SetFontSizeKey(FontKeys.Small);
        return textBlock;
    }

    internal static string ResolveCompactPromptCounterBrushKey(int textLength, int maxLength, bool hasOverflowAttempted = false)
    {
        // Example with maxLength 10: length 10 and no overflow attempt gives the secondary brush.
        // Length 11, or any blocked insert, gives the error brush. A maxLength of 0 or less is
        // treated as 1.
        return !hasOverflowAttempted && textLength <= Math.Max(1, maxLength)
            ? "Brush.TextSecondary"
            : "Brush.StatusError100";
    }

    /// <summary>
    /// Predicts whether inserting incomingText over the current selection would push the length
    /// past maxLength, before the TextBox applies the insert.
    /// </summary>
    internal static bool IsCompactPromptTextInputOverflow(
        string? currentText,
        int selectionStart,
        int selectionEnd,
        string? incomingText,
        int maxLength)
    {
        var text = currentText ?? string.Empty;
        var incoming = incomingText ?? string.Empty;
        // An empty insertion cannot grow the text, so it never counts as overflow.
        if (incoming.Length == 0)
        {
            return false;
        }

        // Min and Abs accept a selection in either direction, and the clamp keeps an out-of-range
        // start inside the text. Example: "abcdefghij" with selection 5..2 replaces 3 characters,
        // and inserting "xy" gives 10 - 3 + 2 = 9, which is not overflow. With no selection at 10,
        // inserting "x" gives 11 > 10, which is overflow.
        var replacedStart = Math.Clamp(Math.Min(selectionStart, selectionEnd), 0, text.Length);
        var replacedLength = Math.Min(Math.Abs(selectionStart - selectionEnd), text.Length - replacedStart);
        return text.Length - replacedLength + incoming.Length > Math.Max(1, maxLength);
    }

    internal static bool IsCompactPromptInputValid(string? text, int maxLength)
    {
        // Null, empty or whitespace-only text is invalid whatever its length. The upper bound uses
        // the same floor of 1 as the counter.
        return !string.IsNullOrWhiteSpace(text) && text.Length <= Math.Max(1, maxLength);
    }

    /// <summary>
    /// Styles a compact prompt TextBox so its background, border and placeholder follow focus. The
    /// brushes are applied both to the control and, once the template is applied, to its named
    /// template parts.
    /// </summary>
    internal static void ConfigureCompactPromptInput(FxTextBox input)
    {
        input.VerticalContentAlignment = VerticalAlignment.Center;
        // These stay null until TemplateApplied runs, so calls made before that only affect the
        // TextBox itself.
        Border? chrome = null;
        TextBlock? placeholder = null;

        void ApplyInputBrushState(bool isFocused)
        {
            var (surfaceKey, borderKey) = ResolveCompactPromptInputBrushKeys(isFocused);
            input.SetBackgroundKey(surfaceKey);
            input.SetBorderBrushKey(borderKey);
            input.PreserveComponentProperty(TextBox.PlaceholderForegroundProperty);
            // A dynamic resource binding keeps the placeholder color tied to the current value of
            // Brush.TextDisable rather than a fixed brush.
            input.Bind(
                TextBox.PlaceholderForegroundProperty,
                new DynamicResourceExtension("Brush.TextDisable"));
            chrome?.BindBackgroundBrush(surfaceKey);
            chrome?.BindBorderBrush(borderKey);
            placeholder?.BindForegroundBrush("Brush.TextDisable");
        }

        input.TemplateApplied += (_, e) =>
        {
            chrome = e.NameScope.Find<Border>("PART_BorderElement");
            placeholder =
                e.NameScope.Find<TextBlock>("PART_Placeholder")
                ?? e.NameScope.Find<TextBlock>("PART_Watermark");
            // Re-applies the brushes with the real focus state, because the template may be
            // applied while the input already has focus.
            ApplyInputBrushState(input.IsFocused);
        };
        // Gives the unfocused look right away, before any template or focus event has fired.
        ApplyInputBrushState(false);

        input.GotFocus += (_, _) => ApplyInputBrushState(true);
        input.LostFocus += (_, _) => ApplyInputBrushState(false);
    }

    internal static (string SurfaceKey, string BorderKey) ResolveCompactPromptInputBrushKeys(bool isFocused)
    {
        // Focused input uses the brand-tinted surface and the active border; unfocused input uses
        // the base surface and the Border12 border.
        return isFocused
            ? ("Brush.SurfaceButtonBrand10", "Brush.BorderActive")
            : ("Brush.SurfaceButtonBase", "Brush.Border12");
    }

    /// <summary>
    /// Wraps dialog content in a border that stretches both ways, with the small padding metric on
    /// all four sides.
    /// </summary>
    private static Control BuildContentHost(Control content)
    {
        var host = new FxBorder
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = content
        };
        host.SetPaddingMetrics(
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm);
        return host;
    }

    /// <summary>
    /// Sets the message foreground to Brush.TextPrimary.
    /// </summary>
    private static void ApplyToneToContent(ModalMessageDialogContent content, GalvaRiaOverlayTone tone)
    {
        content.SetMessageBrushKey("Brush.TextPrimary");
    }

    /// <summary>
    /// Confirm window with a fixed 320 width whose height follows its content. Confirming through
    /// the content closes it with true.
    /// </summary>
    private sealed class ModalConfirmDialog : GalvaRiaModalDialogWindow
    {
        private readonly bool _useOwnerOnlyBackdrop;

        /// <summary>
        /// Hands the constructor's backdrop choice to the base window through its overridable
        /// property.
        /// </summary>
        protected override bool UseOwnerOnlyBackdrop => _useOwnerOnlyBackdrop;

        public ModalConfirmDialog(string title, string message, GalvaRiaOverlayTone tone, bool useOwnerOnlyBackdrop)
            : base(title, null, ConfirmDialogWidth, 300, closeMode: GalvaRiaWindowCloseMode.Dispose)
        {
            _useOwnerOnlyBackdrop = useOwnerOnlyBackdrop;
            MinWidth = ConfirmDialogWidth;
            MaxWidth = ConfirmDialogWidth;
            // A NaN height together with SizeToContent.Height lets the window grow to fit the
            // message, while the equal min and max widths keep it at 320.
            Height = double.NaN;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // The close callback is what turns the content's ConfirmAsync into a true dialog
            // result.
            var content = new ModalMessageDialogContent(message, () => Close(true));
            ConfigureStandardDialogContent(
                content,
                GalvaRiaModalDialogFooterConfig.CreateCancelConfirm(
                    "取消",
                    "确定",
                    84,
                    GalvaRiaControlSize.Medium,
                    false),
                content);
            ApplyToneToContent(content, tone);
        }
    }

    /// <summary>
    /// Prompt window with the same sizing as the confirm dialog. It exposes the content's text so
    /// ShowPromptAsync can read it after closing.
    /// </summary>
    private sealed class ModalPromptDialog : GalvaRiaModalDialogWindow
    {
        private readonly ModalPromptDialogContent _content;

        public ModalPromptDialog(string title, string message, string initialText)
            : base(title, null, PromptDialogWidth, 300, closeMode: GalvaRiaWindowCloseMode.Dispose)
        {
            MinWidth = PromptDialogWidth;
            MaxWidth = PromptDialogWidth;
            Height = double.NaN;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            _content = new ModalPromptDialogContent(message, initialText, () => Close(true));
            ConfigureStandardDialogContent(
                _content,
                GalvaRiaModalDialogFooterConfig.CreateCancelConfirm(
                    "取消",
                    "确定",
                    84,
                    GalvaRiaControlSize.Medium,
                    false),
                _content);
        }

        public string InputText => _content.InputText;
    }

    /// <summary>
    /// 紧凑型编辑弹窗（手册 14.1.3 复合内容弹窗）：308×156，顶栏 16/500，输入框 36px 容器
    /// 支持 0-10 个中文字符 + 右侧 0/10 实时计数；底部按钮 58×32 取消/确定。
    /// 默认走本地最大长度校验；需要后端校验时通过 <paramref name="validateOnConfirmAsync"/> 异步触发，
    /// 业务方返回非空错误文案时窗口保留并回调 <paramref name="onValidationFailed"/>，业务方自行提示红字。
    /// </summary>
    private sealed class ModalCompactPromptDialog : GalvaRiaModalDialogWindow
    {
        /// <summary>
        /// Held so InputText can still be read after the dialog closes.
        /// </summary>
        private readonly ModalCompactPromptDialogContent _content;

        public ModalCompactPromptDialog(
            string title,
            string placeholder,
            string initialText,
            int maxLength,
            Func<string, Task<string?>>? validateOnConfirmAsync,
            Action<string?>? onValidationFailed)
            : base(title, null, CompactPromptDialogWidth, CompactPromptDialogHeight, closeMode: GalvaRiaWindowCloseMode.Dispose)
        {
            // 固定尺寸：禁止 SizeToContent 让窗口因内容撑大
            MinWidth = CompactPromptDialogWidth;
            MaxWidth = CompactPromptDialogWidth;
            MinHeight = CompactPromptDialogHeight;
            MaxHeight = CompactPromptDialogHeight;
            // Manual sizing, together with equal min and max sizes, pins the window at 308×156
            // however tall the content becomes.
            SizeToContent = SizeToContent.Manual;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            _content = new ModalCompactPromptDialogContent(
                placeholder,
                initialText,
                maxLength,
                () => Close(true),
                validateOnConfirmAsync,
                onValidationFailed);
            // Adds only a top margin, using the small metric, to separate the input from the title
            // bar.
            _content.SetMarginMetrics(
                ComponentMetricKeys.MarginNone,
                ComponentMetricKeys.MarginSm,
                ComponentMetricKeys.MarginNone,
                ComponentMetricKeys.MarginNone);

            // Inline footer with two 58-wide, 32-high medium-weight buttons, Secondary for cancel
            // and Primary for confirm, each mapped to the matching built-in behavior.
            ConfigureStandardDialogContent(
                _content,
                new GalvaRiaModalDialogFooterConfig(
                    [
                        new GalvaRiaModalDialogActionConfig(
                            "取消",
                            GalvaRiaButtonVariant.Secondary,
                            GalvaRiaModalDialogActionBehavior.Cancel,
                            minWidth: CompactPromptButtonWidth),
                        new GalvaRiaModalDialogActionConfig(
                            "确定",
                            GalvaRiaButtonVariant.Primary,
                            GalvaRiaModalDialogActionBehavior.Confirm,
                            minWidth: CompactPromptButtonWidth)
                    ],
                    GalvaRiaModalDialogFooterStyle.Inline,
                    buttonHeight: CompactPromptButtonHeight,
                    buttonFontWeight: FontWeight.Medium),
                _content);
        }

        public string InputText => _content.InputText;

        protected override double GetTitleBarVisualHeight() => CompactPromptTitleBarVisualHeight;

        protected override double GetTitleBarHeight() => CompactPromptTitleBarHostHeight;

        /// <summary>
        /// Corner radius comes from evaluating the large radius metric expression.
        /// </summary>
        protected override CornerRadius GetWindowCornerRadius() => new(ComponentMetricKeys.RadiusLg.EvaluateMetricExpression());

        protected override FontWeight GetTitleBarFontWeight() => FontWeight.Medium;
    }

    private sealed class ModalInfoDialog : GalvaRiaModalDialogWindow
    {
        public ModalInfoDialog(string title, string message, string buttonText, GalvaRiaOverlayTone tone)
            : base(title, null, ConfirmDialogWidth, 300, closeMode: GalvaRiaWindowCloseMode.Dispose)
        {
            MinWidth = ConfirmDialogWidth;
            MaxWidth = ConfirmDialogWidth;
            Height = double.NaN;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var content = new ModalMessageDialogContent(message, () => Close(true));
            ConfigureStandardDialogContent(
                content,
                GalvaRiaModalDialogFooterConfig.CreatePrimaryOnly(
                    buttonText,
                    null,
                    false,
                    GalvaRiaControlSize.Medium,
                    buttonMinWidth: 84),
                content);
            ApplyToneToContent(content, tone);
        }
    }

    /// <summary>
    /// Message dialog 460 units wide with two footer buttons. Open Folder runs the caller's
    /// delegate as a custom action, and the confirm button closes the window with true.
    /// </summary>
    private sealed class ModalDownloadCompletedDialog : GalvaRiaModalDialogWindow
    {
        public ModalDownloadCompletedDialog(
            string title,
            string message,
            Func<Task<bool>> openFolderAsync,
            string openFolderText,
            string confirmText,
            GalvaRiaOverlayTone tone)
            : base(title, null, 460, 300, closeMode: GalvaRiaWindowCloseMode.Dispose)
        {
            MinWidth = 460;
            MaxWidth = 460;
            Height = double.NaN;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var content = new ModalMessageDialogContent(message, () => Close(true));
            ConfigureStandardDialogContent(
                content,
                new GalvaRiaModalDialogFooterConfig(
                    [
                        new GalvaRiaModalDialogActionConfig(
                            openFolderText,
                            GalvaRiaButtonVariant.Secondary,
                            GalvaRiaModalDialogActionBehavior.Custom,
                            _ => openFolderAsync(),
                            null,
                            null,
                            true,
                            false,
                            false,
                            120),
                        new GalvaRiaModalDialogActionConfig(
                            confirmText,
                            GalvaRiaButtonVariant.Primary,
                            GalvaRiaModalDialogActionBehavior.Confirm,
                            minWidth: 84)
                    ],
                    GalvaRiaModalDialogFooterStyle.Inline,
                    buttonHeight: 32,
                    buttonFontWeight: FontWeight.Regular),
                content);
            ApplyToneToContent(content, tone);
        }
    }

    /// <summary>
    /// Read-only message content. Confirming just runs the window's close callback.
    /// </summary>
    private sealed class ModalMessageDialogContent : GalvaRiaModalDialogContentBase
    {
        private readonly Action _confirmAction;
        private readonly FxTextBlock _messageText;

        public ModalMessageDialogContent(string message, Action confirmAction)
        {
            _confirmAction = confirmAction;
            _messageText = CreateDialogMessage(message);
            Content = BuildContentHost(_messageText);
        }

        public void SetMessageBrushKey(string brushKey)
        {
            _messageText.SetForegroundKey(brushKey);
        }

        /// <summary>
        /// Always succeeds: closes through the callback and reports true.
        /// </summary>
        public override Task<bool> ConfirmAsync()
        {
            _confirmAction();
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Message above a stretching text box, 8 units apart. The typed text is exposed as InputText,
    /// with null treated as empty.
    /// </summary>
    private sealed class ModalPromptDialogContent : GalvaRiaModalDialogContentBase
    {
        private readonly Action _confirmAction;
        private readonly FxTextBox _input;

        public ModalPromptDialogContent(string message, string initialText, Action confirmAction)
        {
            _confirmAction = confirmAction;
            _input = new FxTextBox
            {
                Text = initialText,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            var panel = new FxStackPanel
            {
                Spacing = 8
            };

            panel.Children.Add(CreateDialogMessage(message));
            panel.Children.Add(_input);
            Content = BuildContentHost(panel);
        }

        public string InputText => _input.Text ?? string.Empty;

        /// <summary>
        /// Puts focus in the input and places the caret after any initial text, so typing appends.
        /// </summary>
        public override void OnDialogOpened()
        {
            _input.Focus();
            _input.CaretIndex = InputText.Length;
        }

        public override Task<bool> ConfirmAsync()
        {
            _confirmAction();
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// 308×156 紧凑编辑弹窗内容：36px 输入框容器 + 右侧 0/10 计数，超出长度时计数变为红字。
    /// </summary>
    private sealed class ModalCompactPromptDialogContent : GalvaRiaModalDialogContentBase
    {
        private readonly Action _confirmAction;
        private readonly FxTextBox _input;
        private readonly FxTextBlock _counter;
        private readonly int _maxLength;
        private readonly Func<string, Task<string?>>? _validateOnConfirmAsync;
        private readonly Action<string?>? _onValidationFailed;
        /// <summary>
        /// True only while the async validator is awaited; it makes CanConfirm false so a repeated
        /// confirm is refused.
        /// </summary>
        private bool _isConfirming;
        /// <summary>
        /// Set when a typed insert was blocked for length and cleared on the next real text change.
        /// While set, the counter shows the error brush even though the text fits.
        /// </summary>
        private bool _hasOverflowAttempted;

        public ModalCompactPromptDialogContent(
            string placeholder,
            string initialText,
            int maxLength,
            Action confirmAction,
            Func<string, Task<string?>>? validateOnConfirmAsync,
            Action<string?>? onValidationFailed)
        {
            _confirmAction = confirmAction;
            _validateOnConfirmAsync = validateOnConfirmAsync;
            _onValidationFailed = onValidationFailed;
            // Floors the limit at 1 so the counter never shows "/0" and matches the helper checks.
            _maxLength = Math.Max(1, maxLength);

            _counter = new FxTextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                IsHitTestVisible = false
            };
            _counter.SetFontSizeKey(FontKeys.Smaller);
            _counter.SetMarginMetrics(
                ComponentMetricKeys.MarginSm,
                ComponentMetricKeys.MarginNone,
                ComponentMetricKeys.MarginSm,
                ComponentMetricKeys.MarginNone);

            _input = new FxTextBox
            {
                Variant = FxTextBoxVariant.SingleLine,
                MaxLength = _maxLength,
                Text = initialText,
                PlaceholderText = placeholder,
                Height = CompactPromptInputHeight,
                MinHeight = CompactPromptInputHeight,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top,
                InnerRightContent = _counter
            };
            // 看起来像输入框的视觉容器（背景 + 描边），由 TemplateApplied 后统一覆盖模板。
            ConfigureCompactPromptInput(_input);
            // Tunnel routing runs this handler before the TextBox inserts the text, so marking the
            // event handled can block the insert and turn the counter red.
            _input.AddHandler(
                InputElement.TextInputEvent,
                OnInputTextInput,
                RoutingStrategies.Tunnel);
            _input.TextChanged += OnInputTextChanged;

            Content = BuildContentHost(_input);
            // Sets the counter for the initial text, e.g. "abc" with limit 10 shows "3/10" in the
            // secondary brush.
            UpdateCounter();
        }

        public string InputText => _input.Text ?? string.Empty;

        public override bool CanConfirm => !_isConfirming && IsCompactPromptInputValid(InputText, _maxLength);

        public override void OnDialogOpened()
        {
            _input.Focus();
            _input.CaretIndex = InputText.Length;
        }

        public override async Task<bool> ConfirmAsync()
        {
            // Covers repeated confirms while validating and blank or too-long text.
            if (!CanConfirm)
            {
                return false;
            }

            if (_validateOnConfirmAsync is not null)
            {
                _isConfirming = true;
                // Disables editing so the text being validated cannot change while the validator
                // runs.
                _input.IsEnabled = false;
                NotifyDialogStateChanged();
                try
                {
                    var error = await _validateOnConfirmAsync(InputText);
                    // If the content is no longer attached to a top-level window after the await,
                    // the dialog was closed meanwhile, so it stops without calling the failure
                    // callback.
                    if (TopLevel.GetTopLevel(this) is null)
                    {
                        return false;
                    }
                    // A non-empty error keeps the window open and hands the message to the
                    // caller's callback. A null or empty error lets confirmation go on.
                    if (!string.IsNullOrEmpty(error))
                    {
                        // 由业务方订阅 onValidationFailed 做后续处理（保留 / 还原等）。
                        _onValidationFailed?.Invoke(error);
                        return false;
                    }
                }
                finally
                {
                    // Runs on success, on error and when the validator throws, so the input is
                    // re-enabled and the busy flag cleared. An exception still propagates
                    // afterwards.
                    _isConfirming = false;
                    _input.IsEnabled = true;
                    NotifyDialogStateChanged();
                }
            }

            // Reached with no validator, or after the validator accepted the text; the callback
            // closes the window with true.
            _confirmAction();
            return true;
        }

        private void OnInputTextChanged(object? sender, TextChangedEventArgs e)
        {
            // Any real change means the text was accepted, so a previous blocked-insert warning no
            // longer applies.
            _hasOverflowAttempted = false;
            UpdateCounter();
            // Signals that CanConfirm may have changed because validity depends on the new text.
            NotifyDialogStateChanged();
        }

        private void OnInputTextInput(object? sender, TextInputEventArgs e)
        {
            // Uses the current selection so that typing over selected text is allowed when the
            // result still fits the limit.
            if (!IsCompactPromptTextInputOverflow(InputText, _input.SelectionStart, _input.SelectionEnd, e.Text, _maxLength))
            {
                return;
            }

            _hasOverflowAttempted = true;
            // Marking the event handled stops the insert. The text does not change and TextChanged
            // does not fire, so the counter is refreshed here.
            e.Handled = true;
            UpdateCounter();
        }

        private void UpdateCounter()
        {
            var current = InputText.Length;
            _counter.Text = $"{current}/{_maxLength}";
            // The brush turns to the error color only after a blocked insert, because the TextBox
            // MaxLength already caps the length at _maxLength.
            _counter.SetForegroundKey(ResolveCompactPromptCounterBrushKey(current, _maxLength, _hasOverflowAttempted));
        }
    }
}

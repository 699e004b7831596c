/*
 * Provides a fixed-size modal dialog for entering a short name, checks it as the user types, and
 * runs an asynchronous sensitive-word check before accepting it. The abstract window sets up the
 * size, the footer buttons and a nested content control. That control owns the text box, the
 * counter and the validation state, and reports to the host through CanConfirm and
 * NotifyDialogStateChanged. On a successful confirm, the control calls back into the window, which
 * closes with the trimmed name as its result. A revision counter, together with a visibility
 * check, discards any check result that arrives after the text changed or the window closed.
 */
using Avalonia.VisualTree;
using GalvaRia.Business.SensitiveWords;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Product.DiyPage;

internal abstract class DiyPageNameInputModalDialog : GalvaRiaModalDialogWindow
{
    /// <summary>
    /// Limits the text box's MaxLength and sets the counter's denominator, so at most "10/10" can
    /// be shown.
    /// </summary>
    protected const int MaxNameLength = 10;
    private const double DialogWidth = 320;
    private const double DialogHeight = 150;
    private const double InputHeight = 34;
    private const double InputContentGap = 12;
    private const double ConfirmButtonHeight = 32;

    protected DiyPageNameInputModalDialog(
        string title,
        string initialName,
        string watermark,
        Func<string, bool> isDuplicateName,
        string duplicateErrorText,
        string confirmText = "确认修改",
        bool includeCancelButton = false)
        : base(title, dialogWidth: DialogWidth, dialogHeight: DialogHeight, resizeEnabled: false, showLoading: true)
    {
        ArgumentNullException.ThrowIfNull(isDuplicateName);
        ArgumentException.ThrowIfNullOrWhiteSpace(watermark);
        ArgumentException.ThrowIfNullOrWhiteSpace(duplicateErrorText);
        ArgumentException.ThrowIfNullOrWhiteSpace(confirmText);

        // Setting the min and max to the same constants keeps the window at exactly 320 by 150.
        MinWidth = DialogWidth;
        MaxWidth = DialogWidth;
        MinHeight = DialogHeight;
        MaxHeight = DialogHeight;
        WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner;

        // A null initial name becomes empty, and an accepted name closes the window with that name
        // as the dialog result.
        var content = new NameInputDialogContent(
            initialName ?? string.Empty,
            watermark,
            isDuplicateName,
            duplicateErrorText,
            acceptedName => Close(acceptedName));

        // With a cancel button the footer has two 84-wide buttons, and only the cancel one is
        // given an explicit behavior; otherwise a single confirm button carries the Confirm
        // behavior.
        var footerConfig = includeCancelButton
            ? new GalvaRiaModalDialogFooterConfig(
                new[]
                {
                    new GalvaRiaModalDialogActionConfig(
                        "取消",
                        GalvaRiaButtonVariant.Ghost,
                        GalvaRiaModalDialogActionBehavior.Cancel,
                        width: 84),
                    new GalvaRiaModalDialogActionConfig(
                        confirmText,
                        GalvaRiaButtonVariant.Primary,
                        width: 84)
                },
                height: ConfirmButtonHeight,
                buttonSize: GalvaRiaControlSize.Small,
                fontWeight: Avalonia.Media.FontWeight.Medium)
            : new GalvaRiaModalDialogFooterConfig(
                new[]
                {
                    new GalvaRiaModalDialogActionConfig(
                        confirmText,
                        GalvaRiaButtonVariant.Primary,
                        GalvaRiaModalDialogActionBehavior.Confirm,
                        null,
                        null,
                        null,
                        false,
                        true)
                },
                height: ConfirmButtonHeight,
                buttonSize: GalvaRiaControlSize.Small,
                fontWeight: Avalonia.Media.FontWeight.Medium);

        ConfigureStandardDialogContent(content, footerConfig);
    }

    private sealed class NameInputDialogContent : GalvaRiaModalDialogContentBase
    {
        private readonly Func<string, bool> _isDuplicateName;
        private readonly string _duplicateErrorText;
        private readonly Action<string> _acceptName;
        private readonly FxTextBox _nameBox;
        private readonly FxTextBlock _counterText;
        private readonly FxBorder _inputShell;
        /// <summary>
        /// Captured when the dialog opens and used after the sensitive-word await to detect a
        /// window that was closed meanwhile.
        /// </summary>
        private Avalonia.Controls.Window? _dialogWindow;
        /// <summary>
        /// An empty value means no validation error; it is set only for duplicate names.
        /// </summary>
        private string _validationErrorText = string.Empty;
        /// <summary>
        /// True only while ConfirmAsync awaits the check, which keeps CanConfirm false so the
        /// confirm cannot run twice.
        /// </summary>
        private bool _isCheckingSensitiveWord;
        /// <summary>
        /// Incremented on every text change so ConfirmAsync can tell whether its result still
        /// matches the input.
        /// </summary>
        private int _nameRevision;

        public NameInputDialogContent(
            string initialName,
            string watermark,
            Func<string, bool> isDuplicateName,
            string duplicateErrorText,
            Action<string> acceptName)
        {
            _isDuplicateName = isDuplicateName ?? throw new ArgumentNullException(nameof(isDuplicateName));
            _duplicateErrorText = duplicateErrorText ?? throw new ArgumentNullException(nameof(duplicateErrorText));
            _acceptName = acceptName ?? throw new ArgumentNullException(nameof(acceptName));

            _nameBox = BuildNameInput(initialName, watermark);
            _nameBox.TextChanged += OnNameBoxTextChanged;

            _counterText = new FxTextBlock
            {
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                LineHeight = Themes.Fonts[LineHeightKeys.Height18]
            };
            _counterText.SetFontSizeKey(FontKeys.Smaller);
            _counterText.SetForegroundKey("Brush.TextTertiary");

            var inner = new FxGrid
            {
                ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("*,Auto"),
                ColumnSpacing = InputContentGap
            };
            Avalonia.Controls.Grid.SetColumn(_nameBox, 0);
            Avalonia.Controls.Grid.SetColumn(_counterText, 1);
            inner.Children.Add(_nameBox);
            inner.Children.Add(_counterText);

            _inputShell = new FxBorder
            {
                Height = InputHeight,
                MinHeight = InputHeight,
                MaxHeight = InputHeight,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Child = inner,
                BorderThickness = new Avalonia.Thickness(1)
            };
            _inputShell.SetBackgroundKey("Brush.SurfaceQuaternary");
            _inputShell.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
            _inputShell.SetPaddingMetrics(ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingMd);

            var root = new FxBorder
            {
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
                Child = _inputShell
            };
            root.SetPaddingMetrics(ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingSm);

            Content = root;
            // Runs once before any edit so the counter, border and tooltip match the initial name.
            RefreshValidationState();
        }

        /// <summary>
        /// All three conditions must hold: no check in flight, no duplicate error, and a trimmed
        /// name that is not blank. For example, "   " gives false.
        /// </summary>
        public override bool CanConfirm => !_isCheckingSensitiveWord && string.IsNullOrEmpty(_validationErrorText) && !string.IsNullOrWhiteSpace(GetNormalizedName());

        private void OnNameBoxTextChanged(object? sender, Avalonia.Controls.TextChangedEventArgs e)
        {
            // The revision is bumped before the refresh so an in-flight ConfirmAsync sees the edit
            // when it resumes.
            _nameRevision++;
            RefreshValidationState();
            NotifyDialogStateChanged();
        }

        public override void OnDialogOpened()
        {
            // The visual root is looked up here rather than in the constructor, where the control
            // is not yet attached to a window.
            _dialogWindow = this.GetVisualRoot() as Avalonia.Controls.Window;
            _nameBox.Focus();
            // Selecting all lets typing replace the initial name at once.
            _nameBox.SelectAll();
        }

        public override async System.Threading.Tasks.Task<bool> ConfirmAsync()
        {
            var normalizedName = GetNormalizedName();
            if (!CanConfirm || string.IsNullOrWhiteSpace(normalizedName))
            {
                return false;
            }

            // Snapshot of the revision, compared after the await to detect edits made during the
            // check.
            var requestRevision = _nameRevision;
            // The flag is raised and the host notified before awaiting, so the confirm action is
            // disabled during the call.
            _isCheckingSensitiveWord = true;
            NotifyDialogStateChanged();
            string warningMessage;
            try
            {
                warningMessage = await SensitiveWordCheckClient.CheckAsync(SensitiveWordCheckAppId.Teams, normalizedName);
            }
            finally
            {
                // Reset in finally so a failing check does not leave the dialog unable to confirm;
                // the exception still propagates.
                _isCheckingSensitiveWord = false;
                NotifyDialogStateChanged();
            }

            // If the window was hidden or closed while waiting, the result is dropped without a
            // toast.
            if (_dialogWindow is not null && !_dialogWindow.IsVisible)
            {
                return false;
            }

            // Either a newer revision or a different trimmed name makes the check stale, and the
            // dialog stays open for another confirm.
            if (requestRevision != _nameRevision || !string.Equals(normalizedName, GetNormalizedName(), StringComparison.Ordinal))
            {
                return false;
            }

            // A non-empty message from the check means the name was rejected; it is shown as a
            // toast and the dialog stays open.
            if (!string.IsNullOrEmpty(warningMessage))
            {
                ToastService.ShowWarning(warningMessage, IconKeys.CommonWarning, 3000);
                return false;
            }

            // Re-evaluated now that the checking flag is cleared, as a final gate before
            // accepting.
            if (!CanConfirm)
            {
                return false;
            }

            _acceptName(normalizedName);
            return true;
        }

        private void RefreshValidationState()
        {
            var normalizedName = GetNormalizedName();
            var inputLength = GetInputDisplayLength();
            // The predicate is called only for non-blank names and always receives the trimmed
            // text.
            var isDuplicate = !string.IsNullOrWhiteSpace(normalizedName) && _isDuplicateName(normalizedName);
            var showValidationError = isDuplicate;
            _validationErrorText = isDuplicate ? _duplicateErrorText : string.Empty;

            // The counter uses the raw length, including spaces. For example, " ab " shows "4/10"
            // while "ab" is the name that gets validated.
            _counterText.Text = $"{inputLength}/{MaxNameLength}";
            // Reaching the limit only recolors the counter and does not block confirming.
            _counterText.SetForegroundKey(inputLength >= MaxNameLength ? "Brush.StatusError100" : "Brush.TextTertiary");
            // Only a duplicate name turns the border to the error color.
            _inputShell.SetBorderBrushKey(showValidationError ? "Brush.StatusError100" : "Brush.BorderActive");
            // Passing null removes the tooltip once the error clears.
            Avalonia.Controls.ToolTip.SetTip(_nameBox, string.IsNullOrEmpty(_validationErrorText) ? null : _validationErrorText);
        }

        private string GetNormalizedName() => (_nameBox.Text ?? string.Empty).Trim();

        private int GetInputDisplayLength() => _nameBox.Text?.Length ?? 0;

        private static FxTextBox BuildNameInput(string initialName, string watermark)
        {
            var textBox = new FxTextBox
            {
                Text = initialName,
                MaxLength = MaxNameLength,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                PlaceholderText = watermark,
                MinHeight = 0,
                Padding = new Avalonia.Thickness(0),
                VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            // The text box's own background and border are transparent, so the surrounding shell
            // supplies the visible frame.
            textBox.SetBackgroundKey("Brush.Transparent");
            textBox.SetBorderBrushKey("Brush.Transparent");
            textBox.SetForegroundKey("Brush.TextPrimary");
            textBox.Bind(
                Avalonia.Controls.TextBox.SelectionBrushProperty,
                new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.Primary9"));
            textBox.SetFontSizeKey(FontKeys.Smaller);
            return textBox;
        }
    }
}

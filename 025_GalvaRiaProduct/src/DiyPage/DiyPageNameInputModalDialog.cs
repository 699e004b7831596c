/*
 * Shows a fixed-size modal dialog that asks for a short name, checks it for duplicates as the user
 * types, and on confirm runs an asynchronous sensitive-word check before closing with the trimmed
 * name as the dialog result. The abstract base builds a nested content control and a footer with
 * one or two buttons, and places both in the standard dialog layout; the sealed subclasses only
 * supply texts and the duplicate predicate. Each text edit bumps a revision counter, recomputes
 * validation and notifies the dialog, which re-reads CanConfirm. ConfirmAsync then makes sure the
 * name did not change during the await before it hands the name back.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
using GalvaRia.Business.SensitiveWords;
using GalvaRia.Product.LoginBox;
using GalvaRia.UI;

namespace GalvaRia.Workspace.DiyPage;

internal abstract class DiyPageNameInputModalDialog : GalvaRiaModalDialogWindow
{
    /// <summary>
    /// Caps the text box input and is the denominator of the counter, which shows for example
    /// "7/10" and takes the error brush once the length reaches this value.
    /// </summary>
    protected const int MaxNameLength = 10;
    private const double DialogWidth = 320;
    private const double DialogHeight = 150;
    private const double InputHeight = 34;
    private const double InputContentGap = 12;
    private const double ConfirmButtonHeight = 32;

    protected DiyPageNameInputModalDialog(
        string title,
        string? initialName,
        string watermark,
        Func<string, bool> isDuplicateName,
        string duplicateErrorText,
        string confirmText = "确认修改",
        bool includeCancelButton = false)
        : base(title, null, DialogWidth, DialogHeight, false, GalvaRiaWindowCloseMode.Dispose)
    {
        // These checks run after the base constructor; a null predicate or a blank watermark,
        // error text or confirm label throws.
        ArgumentNullException.ThrowIfNull(isDuplicateName);
        ArgumentException.ThrowIfNullOrWhiteSpace(watermark);
        ArgumentException.ThrowIfNullOrWhiteSpace(duplicateErrorText);
        ArgumentException.ThrowIfNullOrWhiteSpace(confirmText);

        // Minimum and maximum are set to the same values, which pins the window at 320 by 150.
        MinWidth = DialogWidth;
        MaxWidth = DialogWidth;
        MinHeight = DialogHeight;
        MaxHeight = DialogHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // A null initialName becomes empty, so the box starts blank. The callback closes the
        // window with the accepted name as its result.
        var content = new NameInputDialogContent(
            initialName ?? string.Empty,
            watermark,
            isDuplicateName,
            duplicateErrorText,
            acceptedName => Close(acceptedName));
        // With a cancel button, both actions get a fixed width of 84; without one, the single
        // confirm action is marked as the default.
        var footer = includeCancelButton
            ? new GalvaRiaModalDialogFooterConfig(
                [
                    new GalvaRiaModalDialogActionConfig(
                        "取消",
                        GalvaRiaButtonVariant.Secondary,
                        GalvaRiaModalDialogActionBehavior.Cancel,
                        fixedWidth: 84),
                    new GalvaRiaModalDialogActionConfig(
                        confirmText,
                        GalvaRiaButtonVariant.Primary,
                        GalvaRiaModalDialogActionBehavior.Confirm,
                        fixedWidth: 84)
                ],
                GalvaRiaModalDialogFooterStyle.FilledBar,
                false,
                null,
                GalvaRiaControlSize.Small,
                ConfirmButtonHeight,
                FontWeight.Medium)
            : new GalvaRiaModalDialogFooterConfig(
                [
                    new GalvaRiaModalDialogActionConfig(
                        confirmText,
                        GalvaRiaButtonVariant.Primary,
                        GalvaRiaModalDialogActionBehavior.Confirm,
                        isDefault: true)
                ],
                GalvaRiaModalDialogFooterStyle.FilledBar,
                false,
                null,
                GalvaRiaControlSize.Small,
                ConfirmButtonHeight,
                FontWeight.Medium);

        ConfigureStandardDialogContent(content, footer);
    }

    /// <summary>
    /// Owns the text box, the length counter and the bordered shell, and keeps the validation and
    /// in-flight state that CanConfirm and ConfirmAsync read.
    /// </summary>
    private sealed class NameInputDialogContent : GalvaRiaModalDialogContentBase
    {
        private readonly Func<string, bool> _isDuplicateName;
        private readonly string _duplicateErrorText;
        private readonly Action<string> _acceptName;
        private readonly WaterMarkTextBox _nameBox;
        private readonly FxTextBlock _counterText;
        private readonly FxBorder _inputShell;

        /// <summary>
        /// Set in OnDialogOpened; while it is null, the visibility check after the sensitive-word
        /// await is skipped.
        /// </summary>
        private Window? _dialogWindow;
        private string _validationErrorText = string.Empty;
        /// <summary>
        /// True while the sensitive-word request is pending; it forces CanConfirm to false, so a
        /// second confirm cannot start meanwhile.
        /// </summary>
        private bool _isCheckingSensitiveWord;
        /// <summary>
        /// Incremented on every text change so ConfirmAsync can tell whether the user edited during
        /// the await.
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
            // Subscribed before the first RefreshValidationState, so every later edit re-runs
            // validation.
            _nameBox.TxtMain.TextChanged += OnNameBoxTextChanged;

            _counterText = new FxTextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                LineHeight = Themes.Fonts[LineHeightKeys.Height18]
            };
            _counterText.SetFontSizeKey(FontKeys.Smaller);
            _counterText.SetForegroundKey("Brush.TextTertiary");

            // The box fills the star column and the counter sizes to its text in the right column.
            var inputContent = new FxGrid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = InputContentGap
            };
            Grid.SetColumn(_nameBox, 0);
            Grid.SetColumn(_counterText, 1);
            inputContent.Children.Add(_nameBox);
            inputContent.Children.Add(_counterText);

            // Height is pinned to 34 by setting Height, MinHeight and MaxHeight together.
            _inputShell = new FxBorder
            {
                Height = InputHeight,
                MinHeight = InputHeight,
                MaxHeight = InputHeight,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                Child = inputContent,
                BorderThickness = new Thickness(1)
            };
            _inputShell.SetBackgroundKey("Brush.SurfaceQuaternary");
            _inputShell.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
            _inputShell.SetPaddingMetrics(
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingMd);

            var contentRoot = new FxBorder
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Child = _inputShell
            };
            contentRoot.SetPaddingMetrics(
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingSm);

            Content = contentRoot;
            // Runs once so the counter and border match the initial name before any edit; an
            // initial "abc" shows "3/10".
            RefreshValidationState();
        }

        /// <summary>
        /// False while a check is running, while a duplicate error is set, or when the trimmed name
        /// is empty; an input of "   " cannot be confirmed.
        /// </summary>
        public override bool CanConfirm =>
            !_isCheckingSensitiveWord
            && string.IsNullOrEmpty(_validationErrorText)
            && !string.IsNullOrWhiteSpace(GetNormalizedName());

        private void OnNameBoxTextChanged(object? sender, TextChangedEventArgs e)
        {
            // The revision is bumped first and validation refreshed before the notify, so the
            // dialog reads an up-to-date CanConfirm.
            _nameRevision++;
            RefreshValidationState();
            NotifyDialogStateChanged();
        }

        public override void OnDialogOpened()
        {
            // The window is looked up here because the control only has a top level once it is
            // attached. Selecting all lets typing replace the initial name.
            _dialogWindow = TopLevel.GetTopLevel(this) as Window;
            _nameBox.TxtMain.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
            _nameBox.TxtMain.SelectAll();
        }

        public override async Task<bool> ConfirmAsync()
        {
            var normalizedName = GetNormalizedName();
            if (!CanConfirm || string.IsNullOrWhiteSpace(normalizedName))
            {
                return false;
            }

            // The revision is captured and the busy flag raised and announced before the await, so
            // confirm is disabled during the request.
            var checkedRevision = _nameRevision;
            _isCheckingSensitiveWord = true;
            NotifyDialogStateChanged();
            string? warningMessage;
            try
            {
                warningMessage = await SensitiveWordCheckClient.CheckAsync(
                    SensitiveWordCheckAppId.DiyTemplateEditing,
                    normalizedName);
            }
            finally
            {
                // Runs even if CheckAsync throws, so the dialog never stays stuck in the checking
                // state; the exception still reaches the caller.
                _isCheckingSensitiveWord = false;
                NotifyDialogStateChanged();
            }

            // If the window was hidden while the request was pending, the result is dropped
            // instead of closing again.
            if (_dialogWindow is { IsVisible: false })
            {
                return false;
            }

            // A warning or pass would refer to old text if the user edited meanwhile, so nothing
            // is accepted and the user must confirm again. The revision test also catches edits
            // that end on the same text, such as typing a letter and deleting it.
            if (checkedRevision != _nameRevision
                || !string.Equals(normalizedName, GetNormalizedName(), StringComparison.Ordinal))
            {
                return false;
            }

            // A non-empty warning is shown as a toast, and the dialog stays open.
            if (!string.IsNullOrEmpty(warningMessage))
            {
                ToastService.ShowWarning(warningMessage, FigmaIconKeys.CommonWarning24, 3000);
                return false;
            }

            // CanConfirm is read once more as a final gate before the name is handed back.
            if (!CanConfirm)
            {
                return false;
            }

            // Passes the trimmed name, which closes the window with it as the result.
            _acceptName(normalizedName);
            return true;
        }

        private void RefreshValidationState()
        {
            var normalizedName = GetNormalizedName();
            var inputLength = GetInputDisplayLength();

            // The duplicate test uses the trimmed name and is skipped for blank input, while the
            // counter uses the raw length: " ab " shows "4/10" but is tested as "ab".
            var hasDuplicateName = !string.IsNullOrWhiteSpace(normalizedName)
                                   && _isDuplicateName(normalizedName);
            var hasError = hasDuplicateName;
            _validationErrorText = hasDuplicateName ? _duplicateErrorText : string.Empty;

            _counterText.Text = $"{inputLength}/{MaxNameLength}";
            _counterText.SetForegroundKey(inputLength >= MaxNameLength
                ? "Brush.StatusError100"
                : "Brush.TextTertiary");
            // The border turns to the error brush only for a duplicate. A null tip removes the
            // tooltip when the name is valid.
            _inputShell.SetBorderBrushKey(hasError ? "Brush.StatusError100" : "Brush.BorderActive");
            ToolTip.SetTip(_nameBox, string.IsNullOrEmpty(_validationErrorText) ? null : _validationErrorText);
        }

        private string GetNormalizedName()
        {
            return (_nameBox.Text ?? string.Empty).Trim();
        }

        private int GetInputDisplayLength()
        {
            return _nameBox.Text?.Length ?? 0;
        }

        /// <summary>
        /// Clears the inner TextBox's minimum height and padding so it fits inside the 34-high
        /// shell. The selection brush is bound as a dynamic resource so it follows changes to that
        /// resource.
        /// </summary>
        private static WaterMarkTextBox BuildNameInput(string initialName, string watermark)
        {
            var input = new WaterMarkTextBox
            {
                Text = initialName,
                MaxLength = MaxNameLength,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center
            };
            input.SetMarkContent(watermark);

            input.TxtMain.MinHeight = 0;
            input.TxtMain.Padding = new Thickness(0);
            input.TxtMain.VerticalAlignment = VerticalAlignment.Center;
            input.TxtMain.VerticalContentAlignment = VerticalAlignment.Center;
            input.TxtMain.SetBackgroundKey("Brush.Transparent");
            input.TxtMain.SetForegroundKey("Brush.TextPrimary");
            input.TxtMain.Bind(
                TextBox.SelectionBrushProperty,
                new DynamicResourceExtension("Brush.Primary9"));
            input.TxtMain.SetFontSizeKey(FontKeys.Smaller);
            input.TxtAssist.SetForegroundKey("Brush.TextTertiary");
            input.TxtAssist.SetFontSizeKey(FontKeys.Smaller);
            return input;
        }
    }
}

/// <summary>
/// The predicate ignores the current name case-insensitively, so keeping it or changing only its
/// case, "Page" to "page", is never flagged as a duplicate.
/// </summary>
internal sealed class DiyPageRenameDialog : DiyPageNameInputModalDialog
{
    public DiyPageRenameDialog(string currentName, Func<string, bool> isDuplicateName)
        : base(
            "重命名",
            currentName,
            "请输入名称",
            candidate => !string.Equals(candidate, currentName, StringComparison.OrdinalIgnoreCase)
                         && isDuplicateName(candidate),
            "当前名称已存在，请尝试其他名称",
            "确认修改",
            true)
    {
    }
}

/// <summary>
/// The caller's predicate is passed through unchanged, so any match is flagged. A null initialName
/// starts the box empty.
/// </summary>
internal sealed class DiyPageSaveTemplateDialog : DiyPageNameInputModalDialog
{
    public DiyPageSaveTemplateDialog(string? initialName, Func<string, bool> isDuplicateName)
        : base(
            "保存为模板",
            initialName,
            "请输入模板名称",
            isDuplicateName,
            "当前模板名称已存在，请尝试其他名称",
            "保存",
            true)
    {
    }
}

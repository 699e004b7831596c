/*
 * Shows a fixed-width modal dialog for changing a password, with three password fields, a status
 * line and a single confirm button in the footer. The nested content class checks the fields
 * locally, then passes the old and new password to the caller's onConfirm delegate and shows the
 * outcome. While that call runs, _isSubmitting blocks CanConfirm and switches the footer text. Any
 * edit to a field clears all errors and the message. On success the content closes the dialog
 * itself after a short delay, using the close action the outer window hands in.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.UI;
using GalvaRia.Business;

namespace GalvaRia.CompositeControl.TradeLogin;

public sealed class ChangePasswordDialog : GalvaRiaModalDialogWindow
{
    /// <summary>
    /// Width is pinned through MinWidth and MaxWidth. DialogHeight only seeds the base constructor,
    /// because the height is then set to follow the content.
    /// </summary>
    private const double DialogWidth = 320;
    private const double DialogHeight = 347;
    private const double ConfirmButtonHeight = 32;

    public ChangePasswordDialog(
        string title,
        Func<string, string, Task<ResultInfo>> onConfirm,
        string? initialStatusMessage = null)
        : base(
            title,
            null,
            DialogWidth,
            DialogHeight,
            false,
            GalvaRiaWindowCloseMode.Hide)
    {
        // A non-blank title is required because it also sets the placeholder wording and the
        // reported action path. A null onConfirm would only fail at submit time, so it is rejected
        // here instead.
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(onConfirm);

        MinWidth = DialogWidth;
        MaxWidth = DialogWidth;
        // NaN clears the fixed height set by the base constructor, so SizeToContent.Height can
        // grow the window when the wrapping status line needs more lines.
        Height = double.NaN;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = false;

        // CloseByDefault is handed in as the close action because the content returns false from
        // CloseOnConfirmSuccess and closes the window itself after showing success.
        var dialogContent = new ChangePasswordDialogContent(title, onConfirm, initialStatusMessage, CloseByDefault);
        // The footer label is read from the content through the selector, so it shows the
        // submitting text while a request runs. The fallback covers content of any other type.
        ConfigureStandardDialogContent(
            dialogContent,
            GalvaRiaModalDialogFooterConfig.CreatePrimaryOnly(
                "确认修改",
                content => (content as ChangePasswordDialogContent)?.ConfirmButtonText ?? "确认修改",
                buttonSize: GalvaRiaControlSize.Small,
                buttonHeight: ConfirmButtonHeight,
                buttonMinWidth: 84),
            dialogContent);
    }

    /// <summary>
    /// Owns the fields, the status line and the whole confirm flow. The outer window only sizes
    /// itself and hosts this content.
    /// </summary>
    private sealed class ChangePasswordDialogContent : GalvaRiaModalDialogContentBase
    {
        private const double PasswordFieldHeight = 34;
        private const double FormLabelWidth = 48;
        private readonly string _title;
        /// <summary>
        /// Receives the old and new password, in that order. The confirmation value is never passed
        /// on.
        /// </summary>
        private readonly Func<string, string, Task<ResultInfo>> _onConfirm;
        private readonly Action _closeDialog;
        private readonly TradePasswordInputField _oldPwdField;
        private readonly TradePasswordInputField _newPwdField;
        private readonly TradePasswordInputField _confirmPwdField;
        private readonly FxTextBlock _statusText;
        private static IBrush ErrorColor => Themes.Brushes["Brush.StatusError100"];
        private static IBrush SuccessColor => Themes.Brushes["Brush.StatusSuccess100"];
        /// <summary>
        /// True only from successful local validation until the end of the onConfirm call. It is
        /// reset in finally whatever the outcome.
        /// </summary>
        private bool _isSubmitting;

        public ChangePasswordDialogContent(
            string title,
            Func<string, string, Task<ResultInfo>> onConfirm,
            string? initialStatusMessage,
            Action closeDialog)
        {
            _title = title;
            _onConfirm = onConfirm;
            _closeDialog = closeDialog;
            // An ordinal substring test on the title picks the word used in all three
            // placeholders. Any title without that substring, including one in another language,
            // gets the other word.
            var passwordKind = title.Contains("交易", StringComparison.Ordinal) ? "交易" : "资金";
            _oldPwdField = CreateDialogPasswordField($"请输入原{passwordKind}密码");
            _newPwdField = CreateDialogPasswordField($"请输入新{passwordKind}密码");
            _confirmPwdField = CreateDialogPasswordField($"请再次输入新{passwordKind}密码");
            _statusText = CreateStatusText();

            // All three fields share one handler, so typing in any of them clears the error flag
            // on every field.
            _oldPwdField.PasswordChanged += OnPasswordChanged;
            _newPwdField.PasswordChanged += OnPasswordChanged;
            _confirmPwdField.PasswordChanged += OnPasswordChanged;
            Content = BuildContent();

            // Only a non-blank initial message is shown, always in error colour, before the user
            // has typed anything.
            if (!string.IsNullOrWhiteSpace(initialStatusMessage))
            {
                ShowError(initialStatusMessage!);
            }
        }

        /// <summary>
        /// Requires text in all three fields, and whitespace-only input counts as empty.
        /// ConfirmAsync checks the fields again in its own order.
        /// </summary>
        public override bool CanConfirm
            => !_isSubmitting
               && !string.IsNullOrWhiteSpace(_oldPwdField.Password)
               && !string.IsNullOrWhiteSpace(_newPwdField.Password)
               && !string.IsNullOrWhiteSpace(_confirmPwdField.Password);

        public override bool CloseOnConfirmSuccess => false;

        public string ConfirmButtonText => _isSubmitting ? "提交中..." : "确认修改";

        /// <summary>
        /// Returns true only after a successful change and after the dialog has already been
        /// closed. Every other path returns false and leaves the dialog open with a message.
        /// </summary>
        public override async Task<bool> ConfirmAsync()
        {
            // Reported on every press, before validation, so failed attempts are counted too.
            Cbas.ReportAction("账户总览", ["密码管理", _title, "确认修改"]);
            ResetValidationState();

            var oldPassword = _oldPwdField.Password;
            var newPassword = _newPwdField.Password;
            var confirmPassword = _confirmPwdField.Password;

            // Checks run in a fixed order and stop at the first failure, marking just one field.
            // Example: old "a1", new "a1" and an empty confirmation stop at the same-password rule
            // on the new field, not at the empty confirmation.
            if (string.IsNullOrWhiteSpace(oldPassword))
            {
                _oldPwdField.SetError(true);
                ShowError("原密码不能为空");
                return false;
            }

            if (string.IsNullOrWhiteSpace(newPassword))
            {
                _newPwdField.SetError(true);
                ShowError("请输入新密码");
                return false;
            }

            // Uses ordinal string comparison, so passwords that differ only in letter case count
            // as different.
            if (newPassword == oldPassword)
            {
                _newPwdField.SetError(true);
                ShowError("新密码不可与原密码相同");
                return false;
            }

            if (string.IsNullOrWhiteSpace(confirmPassword) || confirmPassword != newPassword)
            {
                _confirmPwdField.SetError(true);
                ShowError("两次输入的密码不一致");
                return false;
            }

            // Set before the await so that a second press during the call is blocked through
            // CanConfirm.
            _isSubmitting = true;
            NotifyDialogStateChanged();
            try
            {
                var result = await _onConfirm(oldPassword, newPassword);
                // A null result counts as failure, and with no ErrorMsg to show it leaves the
                // status line blank.
                if (result != null && !result.IsError)
                {
                    ShowSuccess("密码修改成功");
                    // The 1.2 second pause keeps the success message visible before the window
                    // closes. _isSubmitting stays true during the pause, so the button stays
                    // disabled.
                    await Task.Delay(1200);
                    _closeDialog();
                    return true;
                }

                ShowError(result?.ErrorMsg ?? string.Empty);
                return false;
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("ChangePasswordDialog confirm error: " + ex);
                ShowError("修改失败: " + ex.Message);
                return false;
            }
            finally
            {
                // Runs even after _closeDialog has closed the window, so the submitting state
                // never outlives the call.
                _isSubmitting = false;
                NotifyDialogStateChanged();
            }
        }

        private Control BuildContent()
        {
            var content = new StackPanel();
            content.Children.Add(BuildPasswordFieldGroup("原密码", _oldPwdField));
            content.Children.Add(BuildPasswordFieldGroup("新密码", _newPwdField));
            // The status line goes in the last group so it sits under the confirmation field,
            // aligned with the inputs.
            content.Children.Add(BuildPasswordFieldGroup("确认密码", _confirmPwdField, _statusText));
            content.SetSpacingMetric(ComponentMetricKeys.GapSm);

            var border = new Border
            {
                Child = content,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top
            };
            border.SetPaddingMetrics(
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingSm);
            return border;
        }

        /// <summary>
        /// Unlike ResetValidationState, this also signals a state change, because an edit can
        /// change CanConfirm.
        /// </summary>
        private void OnPasswordChanged()
        {
            _oldPwdField.SetError(false);
            _newPwdField.SetError(false);
            _confirmPwdField.SetError(false);
            ClearAssistiveMessage();
            NotifyDialogStateChanged();
        }

        private void ResetValidationState()
        {
            _oldPwdField.SetError(false);
            _newPwdField.SetError(false);
            _confirmPwdField.SetError(false);
            ClearAssistiveMessage();
        }

        private void ShowError(string message)
        {
            _statusText.Text = message;
            _statusText.Foreground = ErrorColor;
            _statusText.IsVisible = true;
        }

        private void ShowSuccess(string message)
        {
            _statusText.Text = message;
            _statusText.Foreground = SuccessColor;
            _statusText.IsVisible = true;
        }

        /// <summary>
        /// Keeps the block visible with empty text in error colour, so the row keeps its 15-unit
        /// minimum height and the layout does not shift when a message appears.
        /// </summary>
        private void ClearAssistiveMessage()
        {
            _statusText.Text = string.Empty;
            _statusText.Foreground = ErrorColor;
            _statusText.IsVisible = true;
        }

        private static TradePasswordInputField CreateDialogPasswordField(string placeholderText)
        {
            // The field has no knobs for placeholder offset, eye margin, glyph scale/baseline or
            // focus-only background; focus keeps the normal background, which is what was asked.
            return new TradePasswordInputField(
                inputHeight: PasswordFieldHeight,
                placeholderText: placeholderText,
                textFontSize: Themes.Fonts[FontKeys.Smaller],
                backgroundKey: "Brush.SurfaceQuaternary");
        }

        /// <summary>
        /// Places the label in a fixed-width column and the field in a fill column. Optional
        /// assistive text goes in a second grid with the same columns, in column 1, so it lines up
        /// under the field rather than under the label.
        /// </summary>
        private static Control BuildPasswordFieldGroup(string labelText, Control passwordField, Control? assistiveText = null)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions($"{FormLabelWidth},*"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.SetColumnSpacingMetric(ComponentMetricKeys.MarginMd);

            var label = new FxTextBlock
            {
                Text = labelText,
                FontWeight = FontWeight.Normal,
                Width = FormLabelWidth,
                VerticalAlignment = VerticalAlignment.Center,
                LineHeight = Themes.Fonts[LineHeightKeys.Height18]
            };
            label.SetFontSizeKey(FontKeys.Smaller);
            label.SetForegroundKey("Brush.TextSecondary");
            Grid.SetColumn(label, 0);
            Grid.SetColumn(passwordField, 1);
            grid.Children.Add(label);
            grid.Children.Add(passwordField);

            var group = new StackPanel
            {
                Spacing = 0
            };
            group.Children.Add(grid);

            if (assistiveText != null)
            {
                var assistiveGrid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions($"{FormLabelWidth},*"),
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                assistiveGrid.SetColumnSpacingMetric(ComponentMetricKeys.MarginMd);
                Grid.SetColumn(assistiveText, 1);
                assistiveGrid.Children.Add(assistiveText);
                group.Children.Add(assistiveGrid);
            }
            return group;
        }

        /// <summary>
        /// Starts visible with empty text. MinHeight reserves one line, and wrapping lets a longer
        /// server message grow the dialog.
        /// </summary>
        private static FxTextBlock CreateStatusText()
        {
            var statusText = new FxTextBlock
            {
                Text = string.Empty,
                Foreground = ErrorColor,
                IsVisible = true,
                Margin = new Thickness(0, 4, 0, 0),
                MinHeight = 15,
                LineHeight = Themes.Fonts[LineHeightKeys.Height15],
                TextWrapping = TextWrapping.Wrap
            };
            statusText.SetFontSizeKey(FontKeys.Smallest);
            return statusText;
        }
    }
}

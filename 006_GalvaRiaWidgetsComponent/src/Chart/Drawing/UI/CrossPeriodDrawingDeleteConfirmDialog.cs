/*
 * Modal confirmation for deleting a cross-period drawing that reports both the user's choice and
 * the "do not ask again" checkbox. ShowAsync builds a new dialog, awaits ShowDialog and then reads
 * the state left behind. _confirmed becomes true only when the content's ConfirmAsync runs and
 * stays false otherwise.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Component.Chart.Drawing.UI;

internal sealed class CrossPeriodDrawingDeleteConfirmDialog
    : GalvaRiaModalDialogWindow
{
    private readonly DeleteConfirmContent _content;
    private bool _confirmed;

    /// <summary>
    /// Private, so the dialog is only created through ShowAsync.
    /// </summary>
    private CrossPeriodDrawingDeleteConfirmDialog()
        : base(
            "确认删除跨周期画线？",
            content: new Panel(),
            width: 336,
            height: 180,
            canResize: false,
            closeMode: GalvaRiaWindowCloseMode.Hide)
    {
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The callback sets the flag on this dialog instance, which is how the content's
        // confirmation reaches ShowAsync.
        _content = new DeleteConfirmContent(
            () => _confirmed = true);
        ConfigureStandardDialogContent(
            _content,
            new GalvaRiaModalDialogFooterConfig(
            [
                new GalvaRiaModalDialogActionConfig(
                    "取消",
                    GalvaRiaButtonVariant.Secondary,
                    GalvaRiaModalDialogActionBehavior.Cancel),
                new GalvaRiaModalDialogActionConfig(
                    "删除",
                    GalvaRiaButtonVariant.Danger,
                    GalvaRiaModalDialogActionBehavior.Confirm)
            ]),
            _content);
    }

    /// <summary>
    /// Each call builds a fresh dialog. The checkbox state is returned whether or not deletion was
    /// confirmed.
    /// </summary>
    public static async Task<DeleteConfirmResult> ShowAsync(
        Window owner)
    {
        var dialog = new CrossPeriodDrawingDeleteConfirmDialog();
        await dialog.ShowDialog(owner);
        return new DeleteConfirmResult(
            dialog._confirmed,
            dialog._content.DoNotAskAgain);
    }

    internal readonly record struct DeleteConfirmResult(
        bool Confirmed,
        bool DoNotAskAgain);

    private sealed class DeleteConfirmContent
        : GalvaRiaModalDialogContentBase
    {
        private readonly Action _confirm;
        private readonly FxCheckBox _doNotAskAgain;

        public DeleteConfirmContent(Action confirm)
        {
            _doNotAskAgain = new FxCheckBox
            {
                Content = "不再提示"
            };
            _confirm = confirm;

            var message = new FxTextBlock
            {
                Text = "删除跨周期画线后，其他周期也不显示当前画线。",
                TextWrapping = TextWrapping.Wrap
            };
            message.SetForegroundKey("Brush.TextSecondary");
            message.SetFontSizeKey(FontKeys.Small);
            var panel = new FxStackPanel { Spacing = 12 };
            panel.Children.Add(message);
            panel.Children.Add(_doNotAskAgain);
            Content = panel;
        }

        public bool DoNotAskAgain =>
            _doNotAskAgain.IsChecked == true;

        /// <summary>
        /// Records the confirmation and returns true.
        /// </summary>
        public override Task<bool> ConfirmAsync()
        {
            _confirm();
            return Task.FromResult(true);
        }
    }
}

/*
 * Shows a small modal prompt that asks whether to leave the current trading account. ShowAsync
 * reports true only if the confirm button ran. The nested content's ConfirmAsync sets the window's
 * _confirmed flag through a callback; cancel or a title-bar close leave it false.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.Trade.PostLogin;

internal sealed class SettlementExitConfirmWindow : GalvaRiaModalDialogWindow
{
    private const double DialogWidth = 320;
    private const double DialogHeight = 160;

    /// <summary>
    /// Written only by the content callback and read after the dialog closes.
    /// </summary>
    private bool _confirmed;

    public SettlementExitConfirmWindow()
        : base("确认退出当前交易账户？", null, DialogWidth, DialogHeight, false, default, null, true)
    {
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var content = new ExitConfirmDialogContent(() => _confirmed = true);
        ConfigureStandardDialogContent(
            content,
            GalvaRiaModalDialogFooterConfig.CreateCancelConfirm(
                "取消",
                "确认退出",
                buttonMinWidth: 96,
                buttonSize: GalvaRiaControlSize.Small,
                useInsetPadding: false),
            content);
    }

    /// <summary>
    /// With an owner, the dialog is modal and the flag is read after ShowDialog completes. Without
    /// an owner, it is shown modeless and the result comes from the Closed event.
    /// </summary>
    public static async Task<bool> ShowAsync(Window owner)
    {
        var dialog = new SettlementExitConfirmWindow();
        if (owner is not null)
        {
            await dialog.ShowDialog(owner);
            return dialog._confirmed;
        }

        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // Closed event handler.
        var closeTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler? onClosed = null;
        onClosed = (_, _) =>
        {
            // The handler unsubscribes itself, so it runs once and does not keep the dialog
            // referenced.
            dialog.Closed -= onClosed;
            closeTcs.TrySetResult(dialog._confirmed);
        };
        dialog.Closed += onClosed;
        dialog.Show();
        return await closeTcs.Task.ConfigureAwait(true);
    }

    private sealed class ExitConfirmDialogContent : GalvaRiaModalDialogContentBase
    {
        private readonly Action _confirmExit;

        public ExitConfirmDialogContent(Action confirmExit)
        {
            _confirmExit = confirmExit;
            Content = BuildContent();
        }

        /// <summary>
        /// Always succeeds. It records the confirmation; closing is left to the base dialog.
        /// </summary>
        public override Task<bool> ConfirmAsync()
        {
            _confirmExit();
            return Task.FromResult(true);
        }

        private static Control BuildContent()
        {
            var messageText = new FxTextBlock
            {
                Text = "退出后，将无法查看当前账户。",
                HorizontalAlignment = HorizontalAlignment.Left,
                TextAlignment = TextAlignment.Left,
                TextWrapping = TextWrapping.Wrap
            }
            .WithForegroundKey("Brush.TextSecondary")
            .WithFontSizeKey(FontKeys.Small);

            var content = new FxGrid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                Margin = new Thickness(0, 4, 0, 0)
            }.WithBackgroundKey("Brush.SurfaceTertiary");

            Grid.SetRow(messageText, 0);
            content.Children.Add(messageText);

            return content;
        }
    }
}

/*
 * Shows a fixed-size modal that asks the user to confirm deleting a custom template, with a cancel
 * button and a primary confirm button in an inline footer. A nested content class builds the
 * padded, wrapping description text. It also holds a callback, supplied by the window, that closes
 * the window with a true result. The same content instance is passed to the standard dialog setup
 * both as the body and as the last argument.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.Workspace.DiyPage;

internal sealed class DiyPageDeleteTemplateDialog : GalvaRiaModalDialogWindow
{
    private const double DialogWidth = 320;
    private const double DialogHeight = 130;

    public DiyPageDeleteTemplateDialog()
        : base(
            "确定删除自定义模板？",
            null!,
            width: DialogWidth,
            height: DialogHeight,
            canResize: true,
            closeMode: GalvaRiaWindowCloseMode.Dispose)
    {
        // Setting the minimum and maximum to the same constants pins the window at 320 by 130, so
        // it cannot change size even though canResize is true.
        MinWidth = DialogWidth;
        MaxWidth = DialogWidth;
        MinHeight = DialogHeight;
        MaxHeight = DialogHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // The lambda captures this window, so when the content's confirm runs, this dialog closes
        // with true as its result.
        var content = new DeleteTemplateDialogContent(() => Close(true));
        ConfigureStandardDialogContent(
            content,
            new GalvaRiaModalDialogFooterConfig(
                [
                    new GalvaRiaModalDialogActionConfig(
                        "我再想想",
                        variant: GalvaRiaButtonVariant.Default,
                        behavior: GalvaRiaModalDialogActionBehavior.Cancel,
                        minWidth: 84),
                    new GalvaRiaModalDialogActionConfig(
                        "确定删除",
                        variant: GalvaRiaButtonVariant.Primary,
                        behavior: GalvaRiaModalDialogActionBehavior.Confirm,
                        minWidth: 84)
                ],
                GalvaRiaModalDialogFooterStyle.Inline),

            content);
    }

    private sealed class DeleteTemplateDialogContent : GalvaRiaModalDialogContentBase
    {
        /// <summary>
        /// Supplied by the owning dialog. It is called only from ConfirmAsync.
        /// </summary>
        private readonly Action _confirmDelete;

        public DeleteTemplateDialogContent(Action confirmDelete)
        {
            _confirmDelete = confirmDelete;
            Content = BuildContent();
        }

        private static Control BuildContent()
        {
            var descriptionText = new FxTextBlock
            {
                Text = "删除模板后，将无法查看当前模板内容。",
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            descriptionText.SetForegroundKey("Brush.TextPrimary");
            descriptionText.SetFontSizeKey(FontKeys.Small);

            var border = new FxBorder
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Child = descriptionText,
            };
            // The same small padding metric key is used on all four sides, so the text keeps an
            // even inset.
            border.SetPaddingMetrics(
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingSm);
            return border;
        }

        /// <summary>
        /// Runs the close callback synchronously and then returns an already completed true task.
        /// Nothing here is awaited.
        /// </summary>
        public override Task<bool> ConfirmAsync()
        {
            _confirmDelete();
            return Task.FromResult(true);
        }
    }
}

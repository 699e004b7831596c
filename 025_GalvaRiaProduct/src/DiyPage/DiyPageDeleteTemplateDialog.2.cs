/*
 * Shows a fixed-size modal, centred on its owner, that asks the user to confirm deleting a custom
 * template. The footer has a default-styled action that closes with false and a danger-styled
 * action that closes with true. The content object is built with a callback that closes the window
 * with true, and its ConfirmAsync runs that callback.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.Product.DiyPage;

/// <summary>
/// 删除自定义模板前的确认弹窗，警示当前模板将不可再查看。
/// </summary>
internal sealed class DiyPageDeleteTemplateDialog : GalvaRiaModalDialogWindow
{
    private const double DialogWidth = 320;
    private const double DialogHeight = 130;

    public DiyPageDeleteTemplateDialog()
        : base("确定删除自定义模板？", width: DialogWidth, height: DialogHeight)
    {
        // Pinning the minimum and maximum to the same values keeps the window at exactly 320 by
        // 130, so it cannot be resized.
        MinWidth = DialogWidth;
        MaxWidth = DialogWidth;
        MinHeight = DialogHeight;
        MaxHeight = DialogHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // The callback closes with true, which is the same result the danger button gives, so
        // either confirm path reports deletion the same way.
        DeleteTemplateDialogContent content = new(() => Close(true));

        // The same content instance is passed both as the dialog body and as the final argument.
        ConfigureStandardDialogContent(content, new GalvaRiaModalDialogFooterConfig(
            new[]
            {
                new GalvaRiaModalDialogActionConfig("我再想想", GalvaRiaButtonVariant.Default,
                    GalvaRiaModalDialogActionBehavior.CloseWithFalse),
                new GalvaRiaModalDialogActionConfig("确定删除", GalvaRiaButtonVariant.Danger,
                    GalvaRiaModalDialogActionBehavior.CloseWithTrue)
            }), content);
    }

    private sealed class DeleteTemplateDialogContent : GalvaRiaModalDialogContentBase
    {
        private readonly Action _confirmDelete;

        public DeleteTemplateDialogContent(Action confirmDelete)
        {
            _confirmDelete = confirmDelete;
            Content = BuildContent();
        }

        private static Control BuildContent()
        {
            FxTextBlock message = new()
            {
                Text = "删除模板后，将无法查看当前模板内容。",
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            message.SetForegroundKey("Brush.TextPrimary");
            message.SetFontSizeKey(FontKeys.Small);

            FxBorder content = new()
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Child = message
            };
            // Uses equal small padding on all four sides around the wrapped message.
            content.SetPaddingMetrics(ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingSm);
            return content;
        }

        /// <summary>
        /// Calls the close callback synchronously and returns an already completed task with true;
        /// nothing here performs the deletion itself.
        /// </summary>
        public override Task<bool> ConfirmAsync()
        {
            _confirmDelete();
            return Task.FromResult(true);
        }
    }
}

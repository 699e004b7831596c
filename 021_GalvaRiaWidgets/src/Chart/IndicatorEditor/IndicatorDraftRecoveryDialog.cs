/*
 * Shows a modal prompt asking whether to restore an indicator's draft content, and closes with
 * true for the restore button and false for cancel. The window height follows its wrapped message
 * and is centered on its owner.
 */
using Avalonia.Controls;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Chart.IndicatorEditor;

/// <summary>
/// 指标草稿恢复确认弹窗
/// </summary>
internal sealed class IndicatorDraftRecoveryDialog : GalvaRiaModalDialogWindow
{
    #region 属性

    /// <summary>
    /// 仅在所属窗口上显示遮罩
    /// </summary>
    protected override bool UseOwnerOnlyBackdrop => true;
    #endregion

    #region 构造

    /// <summary>
    /// 创建草稿恢复确认弹窗
    /// </summary>
    public IndicatorDraftRecoveryDialog()
        : base("恢复草稿", new Panel())
    {
        // Clearing the fixed height lets SizeToContent.Height size the window to the wrapped
        // message text.
        Height = double.NaN;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        FxTextBlock messageText = new()
        {
            Text = "当前指标存在草稿内容，是否恢复草稿内容？",
            TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
        };
        messageText.SetFontSizeKey(FontKeys.Normal);
        messageText.SetForegroundKey("Brush.TextPrimary");
        // Both actions use custom behavior, so each closes the window through CompleteAsync with
        // its own choice.
        ConfigureStandardDialogContent(
            messageText,
            new GalvaRiaModalDialogFooterConfig(
                new[]
                {
                    new GalvaRiaModalDialogActionConfig(
                        "立即恢复",
                        GalvaRiaButtonVariant.Primary,
                        GalvaRiaModalDialogActionBehavior.Custom,
                        _ => CompleteAsync(true)),
                    new GalvaRiaModalDialogActionConfig(
                        "取消",
                        GalvaRiaButtonVariant.Secondary,
                        GalvaRiaModalDialogActionBehavior.Custom,
                        _ => CompleteAsync(false)),
                }));
    }
    #endregion

    #region 行为

    /// <summary>
    /// 关闭弹窗并返回恢复选择结果
    /// </summary>
    /// <param name="restore">是否恢复</param>
    /// <returns>异步结果</returns>
    private Task<bool> CompleteAsync(bool restore)
    {
        // The user's choice is passed out through Close as the dialog result; the returned task
        // carries true for either choice, so it does not indicate which option was picked.
        Close(restore);
        return Task.FromResult(true);
    }
    #endregion
}

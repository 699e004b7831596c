/*
 * Shows a fixed-size modal dialog, centred on its owner, that asks whether to keep unsaved
 * indicator edits. ShowAsync builds the dialog and awaits ShowDialog. The constructor wires the
 * two footer buttons to CloseWithResultAsync, so the button pressed decides the window's close
 * result. That result becomes the returned decision.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using GalvaRia.UI;

using FxStackPanel = GalvaRia.UI.FxStackPanel;
using FxTextBlock = GalvaRia.UI.FxTextBlock;

namespace GalvaRia.Widgets.Chart.IndicatorEditor;

/// <summary>
/// 指标编辑窗口关闭时的轻量确认弹框。
/// </summary>
internal sealed class IndicatorUnsavedChangesDialog : GalvaRiaModalDialogWindow
{
    /// <summary>
    /// The base constructor and the min/max clamps both use this one height, so the dialog cannot
    /// be resized away from it.
    /// </summary>
    private const double DialogHeight = 190;

    protected override bool UseOwnerOnlyBackdrop => true;

    /// <summary>
    /// 初始化未保存内容的二选一确认弹框。
    /// </summary>
    /// <param name="indicatorName">会被删除或保存的指标名称。</param>
    public IndicatorUnsavedChangesDialog(string indicatorName)
        : base(
            "指标是否保存为草稿？",
            new Panel(),
            width: 320,
            height: DialogHeight)
    {
        // Min and max are set to the same values passed to the base, which fixes the window at 320
        // by DialogHeight however long the wrapped message is.
        MinWidth = 320;
        MaxWidth = 320;
        MinHeight = DialogHeight;
        MaxHeight = DialogHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // This replaces the empty Panel given to the base with the real body and an inline footer.
        // With Custom behavior, each button's callback closes the window with Discard or Save.
        ConfigureStandardDialogContent(
            BuildContent(indicatorName),
            new GalvaRiaModalDialogFooterConfig(
                actions:
                [
                    new GalvaRiaModalDialogActionConfig(
                        "仅关闭",
                        GalvaRiaButtonVariant.Default,
                        GalvaRiaModalDialogActionBehavior.Custom,
                        _ => CloseWithResultAsync(IndicatorUnsavedChangesDecision.Discard),
                        minWidth: 72),
                    new GalvaRiaModalDialogActionConfig(
                        "保存并关闭",
                        GalvaRiaButtonVariant.Primary,
                        GalvaRiaModalDialogActionBehavior.Custom,
                        _ => CloseWithResultAsync(IndicatorUnsavedChangesDecision.Save),
                        minWidth: 100)
                ],
                style: GalvaRiaModalDialogFooterStyle.Inline));
    }

    /// <summary>
    /// 以指标编辑窗口为父窗口展示弹框。
    /// </summary>
    /// <param name="owner">指标编辑窗口。</param>
    /// <param name="indicatorName">会被删除或保存的指标名称。</param>
    /// <returns>用户选择；直接关闭弹框返回 null。</returns>
    public static Task<IndicatorUnsavedChangesDecision?> ShowAsync(Window owner, string indicatorName)
    {
        // ShowDialog needs a parent window, so a null owner fails here, before any dialog is
        // built.
        ArgumentNullException.ThrowIfNull(owner);
        IndicatorUnsavedChangesDialog dialog = new(indicatorName);
        // The result type is nullable, so closing through the window frame gives null rather than
        // being mistaken for Discard.
        return dialog.ShowDialog<IndicatorUnsavedChangesDecision?>(owner);
    }

    /// <summary>
    /// 构建弹框正文。
    /// </summary>
    /// <param name="indicatorName">指标名称。</param>
    /// <returns>正文控件。</returns>
    private static Control BuildContent(string indicatorName)
    {
        // A blank or whitespace name falls back to a generic label; otherwise it is trimmed, so "
        // MA5 " is shown as MA5 inside the quotes.
        string displayName = string.IsNullOrWhiteSpace(indicatorName)
            ? "当前指标"
            : indicatorName.Trim();
        FxStackPanel panel = new FxStackPanel
        {
            Orientation = global::Avalonia.Layout.Orientation.Vertical,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
        };
        // Margins come from theme metric keys rather than fixed numbers, so spacing follows the
        // active theme.
        ThemeMetricExtension.SetMarginMetrics(
            panel,
            ComponentMetricKeys.MarginSm,
            ComponentMetricKeys.MarginSm,
            ComponentMetricKeys.MarginSm,
            ComponentMetricKeys.MarginSm);
        FxTextBlock textBlock = new FxTextBlock
        {
            Text = $"“{displayName}”指标内容未更新，仅关闭将删除修改内容。",
            TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
        };
        // Font size and text colour are resolved through resource keys, so they change with the
        // theme.
        TextBlockExtension.SetFontSizeKey(textBlock, FontKeys.Normal);
        TextBlockExtension.SetForegroundKey(textBlock, "Brush.TextPrimary");
        panel.Children.Add(textBlock);
        return panel;
    }

    /// <summary>
    /// 关闭弹框并返回用户选择。
    /// </summary>
    /// <param name="decision">用户选择。</param>
    /// <returns>已完成任务。</returns>
    private Task<bool> CloseWithResultAsync(IndicatorUnsavedChangesDecision decision)
    {
        // Close(decision) completes the task awaited in ShowAsync with this decision; the handler
        // gets an already completed task and has nothing further to await.
        Close(decision);
        return Task.FromResult(true);
    }
}

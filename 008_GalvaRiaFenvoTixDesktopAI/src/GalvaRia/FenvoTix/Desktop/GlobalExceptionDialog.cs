/*
 * Shows an unhandled exception as a fixed-size modal card with a source-and-message summary, the
 * full exception text in a selectable scrolling box, and copy and acknowledge buttons. ShowAsync
 * is the only entry point: it builds the window and parents it to the desktop main window when
 * there is one. The constructor stores the detail text before BuildContent runs, and both the
 * on-screen box and the copy button read that field. Copy failures are logged to the Trade and
 * Quote logs and swallowed, so the dialog's own copy action cannot raise another unhandled
 * exception.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Logging;
using GalvaRia.UI;

namespace GalvaRia.FenvoTix.Desktop;

/// <summary>
/// 全局异常详情弹窗。仅在 inner user 场景使用；复用 GalvaRia.UI.GalvaRiaDialogWindow 基座。
/// </summary>
internal sealed class GlobalExceptionDialog : GalvaRiaDialogWindow
{
    /// <summary>
    /// Holds exception.ToString() (type, message, stack trace and inner exceptions), so the
    /// displayed text and the copied text are always identical.
    /// </summary>
    private readonly string _detailText;

    private GlobalExceptionDialog(Exception exception, string source)
    {
        _detailText = exception.ToString();

        // Width and height are pinned by equal Min values, CanResize is off and SizeToContent is
        // Manual, so long content cannot grow the window; the stack area scrolls instead.
        Width = 480;
        MinWidth = 480;
        Height = 360;
        MinHeight = 360;
        CanResize = false;
        SizeToContent = SizeToContent.Manual;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Title = string.Empty;
        HeaderText = string.Empty;
        Tone = GalvaRiaOverlayTone.Neutral;
        // The title and header are hidden, and the summary line at the top of the content takes
        // their place.
        IsHeaderVisible = false;
        IsDismissButtonVisible = false;
        Background = GalvaRia.UI.Themes.Brushes["Brush.SurfaceSecondary"];

        // Must follow the _detailText assignment because BuildContent binds that field into the
        // selectable text block.
        DialogContent = BuildContent(exception, source);
    }

    /// <summary>
    /// With a classic desktop lifetime and a main window, the dialog is modal and this task
    /// completes only when the window closes. Otherwise Show returns at once, so awaiting callers
    /// resume while the dialog is still open.
    /// </summary>
    public static async Task ShowAsync(Exception exception, string source)
    {
        var dialog = new GlobalExceptionDialog(exception, source);
        if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
            && desktop.MainWindow != null)
        {
            await dialog.ShowDialog(desktop.MainWindow);
            return;
        }

        dialog.Show();
    }

    private Control BuildContent(Exception exception, string source)
    {
        // The first line is the source label and the second is the message, for example
        // "来源：TaskScheduler.UnobservedTaskException" and then the exception message.
        var summary = new FxTextBlock
        {
            Text = "来源：" + source + "\n" + exception.Message,
            TextWrapping = TextWrapping.Wrap
        };
        TextBlockExtension.SetFontSizeKey(summary, FontKeys.Normal);
        TextBlockExtension.SetForegroundKey(summary, "Brush.TextPrimary");

        var stackLabel = new FxTextBlock
        {
            Text = "完整堆栈（可选中复制）",
            Margin = new Thickness(0, 16, 0, 0)
        };
        TextBlockExtension.SetFontSizeKey(stackLabel, FontKeys.Smaller);
        TextBlockExtension.SetForegroundKey(stackLabel, "Brush.TextSecondary");

        // A selectable block lets the user copy part of the trace by hand even when the clipboard
        // API is unavailable.
        var detailText = new FxSelectableTextBlock
        {
            Text = _detailText,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(12)
        };
        TextBlockExtension.SetForegroundKey(detailText, "Brush.TextPrimary");
        TextBlockExtension.SetFontSizeKey(detailText, FontKeys.Smaller);

        var detailBorder = new FxBorder
        {
            BorderThickness = new Thickness(1),
            Child = detailText
        };
        BorderExtension.SetBackgroundKey(detailBorder, "Brush.SurfaceSecondary");
        BorderExtension.SetBorderBrushKey(detailBorder, "Brush.Border12");

        // MinHeight keeps the stack area visible inside the fixed 360 px window. MaxHeight bounds it
        // so long traces scroll.
        var detailScroll = new FxScrollViewer
        {
            MinHeight = 200,
            MaxHeight = 200,
            Content = detailBorder
        };

        var copyButton = new FxButton
        {
            Content = "复制",
            Variant = GalvaRiaButtonVariant.Secondary,
            Size = GalvaRiaControlSize.Medium,
            Width = 96
        };
        copyButton.Click += OnCopyButtonClick;

        var ackButton = new FxButton
        {
            Content = "我知道了",
            Variant = GalvaRiaButtonVariant.Primary,
            Size = GalvaRiaControlSize.Medium,
            Width = 96
        };
        // Closing the window is what lets a pending ShowDialog in ShowAsync complete.
        ackButton.Click += (_, _) => Close();

        var actionPanel = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 16, 0, 0)
        };
        actionPanel.Children.Add(copyButton);
        actionPanel.Children.Add(ackButton);

        var stackPanel = new FxStackPanel
        {
            Spacing = 0
        };
        stackPanel.Children.Add(summary);
        stackPanel.Children.Add(stackLabel);
        stackPanel.Children.Add(detailScroll);
        stackPanel.Children.Add(actionPanel);

        var rootBorder = new FxBorder
        {
            Padding = new Thickness(20),
            CornerRadius = new CornerRadius(8),
            Child = stackPanel
        };
        BorderExtension.SetBackgroundKey(rootBorder, "Brush.SurfaceSecondary");

        return rootBorder;
    }

    /// <summary>
    /// Does nothing when the window has no top level or the top level exposes no clipboard. A
    /// failed SetTextAsync is only logged as a warning.
    /// </summary>
    private async Task CopyDetailAsync(string detailText)
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard == null)
        {
            return;
        }

        try
        {
            await clipboard.SetTextAsync(detailText);
        }
        catch (Exception clipboardException)
        {
            LogHelper.Trade.LogWarn($"[GlobalExceptionDialog] Copy detail failed: {clipboardException}");
            LogHelper.Quote.LogWarn($"[GlobalExceptionDialog] Copy detail failed: {clipboardException}");
        }
    }

    /// <summary>
    /// async void handler: an exception escaping it would surface as an unhandled UI-thread
    /// exception and re-enter the global handler, so everything is caught and logged here.
    /// </summary>
    private async void OnCopyButtonClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            await CopyDetailAsync(_detailText);
        }
        catch (Exception uiException)
        {
            LogHelper.Trade.LogWarn($"[GlobalExceptionDialog] Copy click failed: {uiException}");
            LogHelper.Quote.LogWarn($"[GlobalExceptionDialog] Copy click failed: {uiException}");
        }
    }
}

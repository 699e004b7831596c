/*
 * A fixed-size error dialog shows where an exception came from and its message. It also shows the
 * exception's full ToString() text in a selectable box that scrolls, with buttons to copy that
 * text or close the dialog. ShowAsync builds the dialog. When a classic desktop lifetime with a
 * main window exists, it shows the dialog modally over that window and awaits it. Otherwise it
 * shows the dialog modeless, and the returned task finishes at once. Clipboard failures never
 * propagate: they are written as warnings to both the Trade and Quote logs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Desktop.ViewModels;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;

namespace GalvaRia.Desktop;

internal sealed class GlobalExceptionDialog : GalvaRiaDialogWindow
{
    /// <summary>
    /// Captured once in the constructor. Both the detail box and the copy button use this same
    /// text, which includes type, message, stack trace and inner exceptions.
    /// </summary>
    private readonly string _detailText;

    private GlobalExceptionDialog(Exception exception, string source)
    {
        // Must be assigned before BuildContent runs, because BuildContent reads this field.
        _detailText = exception.ToString();
        Width = 480;
        MinWidth = 480;
        Height = 360;
        MinHeight = 360;
        // Resize is off and sizing is manual, so the window stays 480x360. Long stack traces
        // scroll inside the fixed-height detail area and do not enlarge the window.
        CanResize = false;
        SizeToContent = SizeToContent.Manual;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Title = string.Empty;
        HeaderText = string.Empty;
        Tone = GalvaRiaOverlayTone.Error;
        IsHeaderVisible = false;
        IsDismissButtonVisible = false;
        Background = Themes.Brushes["Brush.SurfaceSecondary"];
        DialogContent = BuildContent(exception, source);
    }

    public static async Task ShowAsync(Exception exception, string source)
    {
        var dialog = new GlobalExceptionDialog(exception, source);
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime && lifetime.MainWindow is not null)
        {
            // ShowDialog's task completes only when the dialog closes. GlobalExceptionHandler
            // awaits this and clears its "dialog showing" flag afterwards, so only one dialog
            // appears at a time.
            await dialog.ShowDialog(lifetime.MainWindow);
        }
        else
        {
            // Show returns immediately, so the caller's await ends while the dialog is still open.
            dialog.Show();
        }
    }

    private Control BuildContent(Exception exception, string source)
    {
        // The first line is a source label followed by the source string. The exception message
        // goes on the second line.
        var summaryText = new FxTextBlock
        {
            Text = $"来源：{source}\n{exception.Message}",
            TextWrapping = TextWrapping.Wrap
        };
        summaryText.SetFontSizeKey(FontKeys.Normal);
        summaryText.SetForegroundKey("Brush.TextPrimary");

        var detailLabel = new FxTextBlock
        {
            Text = "完整堆栈（可选中复制）",
            Margin = new Thickness(0, 16, 0, 0)
        };
        detailLabel.SetFontSizeKey(FontKeys.Smaller);
        detailLabel.SetForegroundKey("Brush.TextSecondary");

        var detailText = new FxSelectableTextBlock
        {
            Text = _detailText,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(12)
        };
        detailText.SetForegroundKey("Brush.TextPrimary");
        detailText.SetFontSizeKey(FontKeys.Smaller);

        var detailHost = new FxBorder
        {
            BorderThickness = new Thickness(1),
            Child = detailText
        };
        detailHost.SetBackgroundKey("Brush.SurfaceSecondary");
        detailHost.SetBorderBrushKey("Brush.Border12");

        // MinHeight and MaxHeight are both 200, which pins the scroll area's height whatever the
        // stack length.
        var detailScroll = new FxScrollViewer
        {
            MinHeight = 200,
            MaxHeight = 200,
            Content = detailHost
        };

        var copyButton = new FxButton
        {
            Content = "复制",
            Variant = GalvaRiaButtonVariant.Secondary,
            Size = GalvaRiaControlSize.Small,
            Width = 96
        };
        copyButton.Click += OnCopyButtonClick;

        var okButton = new FxButton
        {
            Content = "我知道了",
            Variant = GalvaRiaButtonVariant.Primary,
            Size = GalvaRiaControlSize.Small,
            Width = 96
        };
        // Closing the window is what completes the ShowDialog task awaited in ShowAsync.
        okButton.Click += (_, _) => Close();

        var buttonPanel = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        buttonPanel.Children.Add(copyButton);
        buttonPanel.Children.Add(okButton);

        var rootHost = new FxBorder
        {
            Padding = new Thickness(20),
            CornerRadius = new CornerRadius(8)
        };
        rootHost.SetBackgroundKey("Brush.SurfaceSecondary");

        var stackPanel = new FxStackPanel
        {
            Spacing = 0
        };
        stackPanel.Children.Add(summaryText);
        stackPanel.Children.Add(detailLabel);
        stackPanel.Children.Add(detailScroll);
        stackPanel.Children.Add(buttonPanel);

        rootHost.Child = stackPanel;
        return rootHost;
    }

    private async Task CopyDetailAsync(string detailText)
    {
        // There is no clipboard when the dialog is not attached to a top level. In that case the
        // copy quietly does nothing.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            return;
        }

        try
        {
            await clipboard.SetTextAsync(detailText);
        }
        catch (Exception exception)
        {
            LogHelper.Trade.LogWarn($"[GlobalExceptionDialog] Copy detail failed: {exception}");
            LogHelper.Quote.LogWarn($"[GlobalExceptionDialog] Copy detail failed: {exception}");
        }
    }

    /// <summary>
    /// This handler is async void, so the outer catch logs anything that escapes CopyDetailAsync
    /// instead of letting it surface on the UI thread.
    /// </summary>
    private async void OnCopyButtonClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            await CopyDetailAsync(_detailText);
        }
        catch (Exception exception)
        {
            LogHelper.Trade.LogWarn($"[GlobalExceptionDialog] Copy click failed: {exception}");
            LogHelper.Quote.LogWarn($"[GlobalExceptionDialog] Copy click failed: {exception}");
        }
    }
}

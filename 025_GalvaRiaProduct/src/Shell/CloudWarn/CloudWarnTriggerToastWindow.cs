/*
 * Floating toast that shows one cloud-warning notification, or a summary of a batch, anchored near
 * the top right of a window, and closes itself after five seconds. At most one toast is tracked at
 * a time: Show swaps the new toast into the static ActiveToast under SyncRoot, then dismisses the
 * previous one. Clicking anywhere on the card except a button runs the open callback and then
 * dismisses; the close button only dismisses. Every close path goes through Dismiss, which runs
 * once, cancels the auto-close countdown and starts an animated hide followed by Close. OnClosed
 * releases the countdown and clears ActiveToast if it still points here.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Interface.CloudWarn;
using GalvaRia.Logging;
using GalvaRia.UI;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Product.Shell.CloudWarn;

internal sealed class CloudWarnTriggerToastWindow : GalvaRiaFloatingToastWindow
{
    /// <summary>
    /// Size and margins for the toast, handed to the base window through the property overrides
    /// below.
    /// </summary>
    private const int ToastWindowWidth = 320;
    private const int ToastWindowMinHeight = 72;
    private const int ToastRightMargin = 8;
    private const int ToastTopMargin = 44;
    private const string DefaultNotificationTitle = "预警通知";
    private const string DefaultNotificationMessage = "收到一条预警触发通知。";
    /// <summary>
    /// Auto-close delay, counted from when the window has finished showing, not from construction.
    /// </summary>
    private const int AutoCloseMs = 5000;
    /// <summary>
    /// SyncRoot guards ActiveToast; both the swap in Show and the reset in OnClosed take it.
    /// </summary>
    private static readonly object SyncRoot = new();
    private static CloudWarnTriggerToastWindow? ActiveToast;

    private readonly Window _anchorWindow;
    private readonly Action _openTriggeredResult;
    private CancellationTokenSource? _closeCts;
    /// <summary>
    /// _isClosing is set once by Dismiss and never reset, so later close requests are ignored.
    /// _isClosed is set in OnClosed, so Close is not called on an already closed window.
    /// </summary>
    private bool _isClosing;
    private bool _isClosed;

    private CloudWarnTriggerToastWindow(IReadOnlyList<CloudWarnTriggerNotification> notifications, Action openTriggeredResult, Window anchorWindow)
    {
        _anchorWindow = ResolvePreferredToastAnchor(anchorWindow);
        _openTriggeredResult = openTriggeredResult;
        SetToastContent(BuildContent(notifications));
    }

    protected override int ToastWidth => ToastWindowWidth;

    protected override int MinToastHeight => ToastWindowMinHeight;

    protected override bool AnchorToTop => true;

    protected override bool AnchorToOwnerBounds => true;

    protected override int RightMargin => ToastRightMargin;

    protected override int TopMargin => ToastTopMargin;

    public static void Show(IReadOnlyList<CloudWarnTriggerNotification> notifications, Action openTriggeredResult, Window anchorWindow)
    {
        // A null or empty list shows nothing, which lets BuildContent index the first element
        // without a check.
        if (notifications is null || notifications.Count == 0)
        {
            return;
        }

        // The window is built and shown on the UI thread even when Show is called from elsewhere.
        Dispatcher.UIThread.Post(() =>
        {
            var toast = new CloudWarnTriggerToastWindow(notifications, openTriggeredResult, anchorWindow);
            CloudWarnTriggerToastWindow? previous;
            lock (SyncRoot)
            {
                previous = ActiveToast;
                ActiveToast = toast;
            }

            // The previous toast is dismissed after the swap and outside the lock. When its
            // OnClosed runs, ActiveToast no longer points to it, so the new toast stays
            // registered.
            previous?.Dismiss("superseded");
            // The task is discarded; ShowAndStartAsync catches and logs its own failures.
            _ = toast.ShowAndStartAsync();
        });
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        _isClosed = true;
        // Cancels any pending countdown, so a window closed by other means does not get a late
        // auto-close request.
        _closeCts?.Cancel();
        _closeCts?.Dispose();
        _closeCts = null;

        lock (SyncRoot)
        {
            // A toast superseded earlier closes after its successor was registered, so it must not
            // clear that successor.
            if (ReferenceEquals(ActiveToast, this))
            {
                ActiveToast = null;
            }
        }
    }

    private async Task ShowAndStartAsync()
    {
        try
        {
            await ShowToastWindowAsync(_anchorWindow).ConfigureAwait(true);
            // If the toast was dismissed while the show was still in progress, it is hidden and
            // closed here, and the auto-close timer is never started.
            if (_isClosing)
            {
                await CloseWithAnimationAsync("superseded-before-ready").ConfigureAwait(true);
                return;
            }

            RestartAutoCloseTimer();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError("[CloudWarn] Show trigger toast failed: " + ex);
        }
    }

    private Control BuildContent(IReadOnlyList<CloudWarnTriggerNotification> notifications)
    {
        // Title and message come from the first notification; a batch replaces both with text
        // built from the count.
        var notification = notifications[0];
        var isBatch = notifications.Count > 1;
        var shell = new FxBorder
        {
            MinHeight = ToastWindowMinHeight,
            ClipToBounds = true,
            Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand)
        };
        shell.SetBackgroundKey("Brush.SurfaceTertiary");
        shell.SetBorderBrushKey("Brush.Border04");
        shell.SetBorderThicknessMetric(ComponentMetricKeys.BorderXs);
        shell.SetCornerRadiusMetric(ComponentMetricKeys.RadiusLg);
        shell.SetPaddingMetrics(
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd);
        shell.SetShadowMetrics(
            "ShadowMdColor",
            ComponentMetricKeys.ShadowMdOffsetY,
            ComponentMetricKeys.ShadowMdBlur);
        // The whole card is clickable; OnToastPointerPressed filters out presses that land on
        // buttons.
        shell.PointerPressed += OnToastPointerPressed;

        var root = new FxGrid
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            RowDefinitions = new RowDefinitions("Auto,*")
        };

        // The title takes the remaining width, and a fixed 20-DIP column holds the 20×20 close
        // button.
        var header = new FxGrid
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            ColumnDefinitions = new ColumnDefinitions("*,20")
        };

        var headerShell = new FxBorder
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = header
        };
        headerShell.SetPaddingMetrics(
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm);

        var title = new FxTextBlock
        {
            Text = BuildTitle(notification, isBatch, notifications.Count),
            Variant = FxTextBlockVariant.Heading2,
            IsBold = true,
            BoldFontWeightKey = FontWeightKeys.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        title.SetFontSizeKey(FontKeys.Small);
        title.BindThemeTokens(() =>
        {
            title.LineHeight = Themes.Fonts[LineHeightKeys.Height20];
        }, LineHeightKeys.Height20);
        title.SetForegroundKey("Brush.TextPrimary");
        Grid.SetColumn(title, 0);
        Grid.SetRow(title, 0);

        var closeButton = new FxButton
        {
            Width = 20,
            Height = 20,
            MinWidth = 20,
            MinHeight = 20,
            IconSize = 16,
            Variant = GalvaRiaButtonVariant.Icon,
            IconKey = IconKeys.CommonClose
        };
        closeButton.VerticalAlignment = VerticalAlignment.Top;
        closeButton.HorizontalAlignment = HorizontalAlignment.Right;
        // The close button only dismisses; it does not run the open callback.
        closeButton.Click += (_, _) => Dismiss("close-button");
        Grid.SetColumn(closeButton, 1);
        Grid.SetRow(closeButton, 0);

        header.Children.Add(title);
        header.Children.Add(closeButton);
        Grid.SetRow(headerShell, 0);

        // For three notifications the text gives the count 3 and says the first will be analysed.
        // For one, it shows the message, or the default when blank, followed by a prompt line.
        var summaryText = isBatch
            ? $"本次共有 {notifications.Count} 个预警已触发，点击分析首条预警。"
            : $"{(string.IsNullOrWhiteSpace(notification.Message) ? DefaultNotificationMessage : notification.Message)}\n点击查看 AI 分析。";

        var summary = new FxTextBlock
        {
            Text = summaryText,
            Variant = FxTextBlockVariant.Body,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        summary.SetForegroundKey("Brush.TextSecondary");
        summary.SetPaddingMetrics(
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm);
        Grid.SetRow(summary, 1);

        root.Children.Add(headerShell);
        root.Children.Add(summary);
        shell.Child = root;
        return shell;
    }

    private static string BuildTitle(CloudWarnTriggerNotification notification, bool isBatch, int notificationCount)
    {
        if (isBatch)
        {
            return $"共有{notificationCount}个预警已触发";
        }

        // A blank or whitespace title falls back to the default; otherwise the title is trimmed.
        return string.IsNullOrWhiteSpace(notification.Title) ? DefaultNotificationTitle : notification.Title.Trim();
    }

    private void OnToastPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // e.Source may be a child inside the button, so IsToastButton walks up the visual parents.
        // Presses on or inside a button are left to that button's Click.
        if (e.Source is Visual source && IsToastButton(source))
        {
            return;
        }

        // Marking the press handled stops it from routing further up the tree.
        e.Handled = true;
        OpenTriggeredResult();
    }

    private static bool IsToastButton(Visual visual)
    {
        var current = visual;
        while (current is not null)
        {
            if (current is Button)
            {
                return true;
            }

            current = current.GetVisualParent();
        }

        return false;
    }

    private void OpenTriggeredResult()
    {
        try
        {
            // An exception from the callback is logged, and the toast is still dismissed
            // afterwards.
            _openTriggeredResult();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError("[CloudWarn] Open trigger result from toast failed: " + ex);
        }

        Dismiss("open-trigger-result");
    }

    private void RestartAutoCloseTimer()
    {
        // Any earlier countdown is cancelled and disposed before a new one starts, so only one
        // auto-close is pending.
        _closeCts?.Cancel();
        _closeCts?.Dispose();
        _closeCts = new CancellationTokenSource();
        var token = _closeCts.Token;
        _ = AutoCloseAsync(token);
    }

    private async Task AutoCloseAsync(CancellationToken token)
    {
        try
        {
            // ConfigureAwait(false) resumes off the UI thread, so Dismiss is posted back to the
            // dispatcher. Cancellation during the delay surfaces as TaskCanceledException and is
            // caught below.
            await Task.Delay(AutoCloseMs, token).ConfigureAwait(false);
            if (!token.IsCancellationRequested)
            {
                Dispatcher.UIThread.Post(() => Dismiss("auto-close"));
            }
        }
        catch (TaskCanceledException)
        {
            // Ignore.
        }
    }

    private void Dismiss(string reason)
    {
        // Close button, click, auto-close and supersede can all arrive; only the first of them
        // starts a close.
        if (_isClosing)
        {
            return;
        }

        _isClosing = true;
        // Cancelling the countdown keeps a later auto-close from posting a second Dismiss.
        _closeCts?.Cancel();
        _ = CloseWithAnimationAsync(reason);
    }

    private async Task CloseWithAnimationAsync(string reason)
    {
        try
        {
            await HideToastWindowAsync(reason).ConfigureAwait(true);
            // Closes even when the hide left the window hidden, unless it is already closed, so
            // the window is disposed and OnClosed runs.
            if (!_isClosed)
            {
                Close();
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[CloudWarn] Close trigger toast failed: reason={reason}, error={ex}");
        }
    }
}

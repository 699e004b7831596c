/*
 * Shows a private toast stack in a transparent, fixed-width window that floats over a modal dialog
 * without taking focus. Callers feed it through Enqueue and show it with ShowAboveModal. Once
 * opened, it positions itself over the anchor, and after the last visible toast is gone it closes
 * and disposes itself.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;

namespace GalvaRia.UI;

internal sealed class GalvaRiaToastModalOverlayWindow : GalvaRiaWindow
{
    private const double OverlayWidth = 352.0;
    private readonly GalvaRiaModalDialogWindow _modalDialog;
    private readonly Window _positionAnchor;
    private readonly GalvaRiaToastHost _toastHost;

    public GalvaRiaToastModalOverlayWindow(GalvaRiaModalDialogWindow modalDialog, Window positionAnchor)
        : base(string.Empty, null, OverlayWidth, 1.0)
    {
        _modalDialog = modalDialog;
        _positionAnchor = positionAnchor;
        _toastHost = new GalvaRiaToastHost(registerAsCurrentHost: false);
        _toastHost.ActiveStateChanged += OnToastHostActiveStateChanged;

        WindowContent = _toastHost;
        // Width is pinned to 352 by all three limits, while height follows the toast stack.
        Width = OverlayWidth;
        MinWidth = OverlayWidth;
        MaxWidth = OverlayWidth;
        Height = double.NaN;
        SizeToContent = SizeToContent.Height;
        // Shown without activation and not focusable, so opening it leaves focus with the modal
        // dialog.
        ShowActivated = false;
        Focusable = false;
        HidesOnDeactivateOnMac = true;
        SetWindowBackgroundKey("Brush.Transparent");
        SetWindowBorderBrushKey("Brush.Transparent");
        Opened += OnOverlayOpened;
    }

    internal GalvaRiaToastHost ToastHost => _toastHost;

    protected override bool ReuseDetachedModelessWindow => false;

    protected override bool UseTransparentChromeHost => true;

    protected override bool AlwaysUseCustomTitleBar => true;

    internal void Enqueue(string text, GalvaRiaToastKind kind, int durationMs, string iconKey)
    {
        _toastHost.Enqueue(text, kind, durationMs, iconKey);
    }

    internal void ShowAboveModal()
    {
        // On macOS, Topmost is left untouched; on other systems it is forced on.
        if (!OperatingSystem.IsMacOS())
        {
            Topmost = true;
        }

        ShowDetachedModeless(_modalDialog);
    }

    protected override void PositionFloatingModelessWindow(Window? anchorWindow)
    {
        // Uses the explicit anchor while it is visible and otherwise the window that the caller
        // passes in.
        var anchor = _positionAnchor.IsVisible ? _positionAnchor : anchorWindow;
        // Centered and clamped at 0: an 800-wide anchor gives (800-352)/2 = 224, and a 300-wide
        // one gives 0.
        var x = Math.Max(0.0, (anchor.Bounds.Width - OverlayWidth) / 2.0);
        // Height 500 gives 37, height 20 gives 19, and height 0 gives 0.
        var y = Math.Min(37.0, Math.Max(0.0, anchor.Bounds.Height - 1.0));
        Position = anchor.PointToScreen(new Point(x, y));
    }

    protected override void OnDisposingWindow()
    {
        Opened -= OnOverlayOpened;
        _toastHost.ActiveStateChanged -= OnToastHostActiveStateChanged;
        _toastHost.DismissAllImmediately();
        base.OnDisposingWindow();
    }

    private void OnOverlayOpened(object? sender, EventArgs e)
    {
        // Runs at Loaded priority, after the open has been processed, and is skipped if the window
        // was hidden meanwhile.
        Dispatcher.UIThread.Post(() =>
        {
            if (IsVisible)
            {
                PositionFloatingModelessWindow(_modalDialog);
            }
        }, DispatcherPriority.Loaded);
    }

    private void OnToastHostActiveStateChanged(bool hasVisibleToasts)
    {
        if (hasVisibleToasts)
        {
            return;
        }

        // Rechecked when it runs, so a toast enqueued before the posted callback keeps the window
        // open.
        Dispatcher.UIThread.Post(() =>
        {
            if (!IsVisible || _toastHost.HasVisibleToasts)
            {
                return;
            }

            CloseAndDispose();
        }, DispatcherPriority.Background);
    }
}

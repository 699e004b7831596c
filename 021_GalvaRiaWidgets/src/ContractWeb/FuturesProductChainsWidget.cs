/*
 * Shows a futures product-chains web page for the selected security and, when that page asks,
 * floats a borderless trend chart popup next to the pointer. The page talks to the widget through
 * bridge events. An open event sets the popup's security and shows it, while a close event starts
 * a short debounced hide that a later open or a navigation cancels. The popup's anchor comes from
 * native pointer moves over the browser view, from coordinates sent in the open event, or from the
 * view's centre. That anchor is turned into a screen position kept inside the screen's working
 * area. The popup window and its trend widget are built on first open, reused after that, and torn
 * down on dispose.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.CompositeControl;
using GalvaRia.Http;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;

namespace GalvaRia.Widgets.ContractWeb;

internal sealed class FuturesProductChainsWidget : SecurityLinkedWebWidgetBase
{
    /// <summary>
    /// Fixed popup size and pointer gap in device-independent units; they are multiplied by the
    /// render scaling when the window is placed.
    /// </summary>
    private const int SmallTrendWindowWidth = 560;
    private const int SmallTrendWindowHeight = 390;
    private const int SmallTrendWindowGap = 20;
    /// <summary>
    /// Delay before a close request from the page actually hides the popup, so a close followed
    /// quickly by an open keeps it up.
    /// </summary>
    private const int SmallTrendCloseDebounceMs = 180;
    /// <summary>
    /// A native pointer position older than this counts as stale, and coordinates sent by the page
    /// are used instead.
    /// </summary>
    private static readonly TimeSpan NativePointerFreshWindow = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// Theme resource keys for the popup frame's background and border brushes.
    /// </summary>
    private const string SmallTrendWindowBackgroundKey = "Brush.Menu.Background";
    private const string SmallTrendWindowBorderKey = "Brush.Border12";
    /// <summary>
    /// Created together in EnsureSmallTrendWindowHost; the window is null again after it closes or
    /// after dispose.
    /// </summary>
    private Window? _smallTrendWindow;
    private Widget? _smallTrendWidget;
    /// <summary>
    /// Anchor for the popup in browser-view coordinates; _hasPointerPosition tells whether it has
    /// ever been set.
    /// </summary>
    private Point _lastPointerPosition;
    private Point _lastNativePointerPosition;
    private Point _lastWebPointerPosition;
    /// <summary>
    /// Cancellation source for the single pending debounced hide; replaced on each schedule and
    /// cleared on cancel.
    /// </summary>
    private System.Threading.CancellationTokenSource? _pendingSmallTrendHideCts;
    private DateTime _lastNativePointerTimestampUtc;
    private bool _hasNativePointerPosition;
    private bool _hasWebPointerPosition;
    private bool _hasPointerPosition;

    public FuturesProductChainsWidget()
    {
        // Pointer moves keep the native anchor fresh, navigation hides the popup, and theme
        // changes restyle the page surface; all three handlers are removed in Dispose.
        BrowserView.PointerMoved += OnBrowserPointerMoved;
        BrowserView.NavigationStateChanged += OnBrowserNavigationStateChanged;
        ThemeManager.Current.ThemeChanged += OnThemeChanged;
    }

    protected override string PanelTitle => "关联品种";

    protected override string BrowserScenario => "FuturesProductChains";

    protected override GalvaRiaWebBridgeMode BridgeMode => GalvaRiaWebBridgeMode.FuturesProductChains;

    /// <summary>
    /// The base constructor reads this while creating the browser view, so the override must not
    /// rely on state set in this class's constructor; each read builds a new callback set.
    /// </summary>
    protected override GalvaRiaBrowserBridgeCallbacks? BridgeCallbacks => new(
        OnBrowserBridgeEvent,
        null);

    protected override string BuildNavigateUrl(Security security)
    {
        // Null or bad securities map to the blank page, which the base class treats as nothing to
        // restore.
        if (Security.IsNullOrBad(security))
        {
            return "about:blank";
        }

        // Prefers the code database's display code and falls back to the raw code when that is
        // missing or blank; market and code are both escaped before going into the URL.
        var displayCode = CodeDBManager.GetCodeModel(security.Code.ToString(), security.Market)?.DisplayCode;
        if (string.IsNullOrWhiteSpace(displayCode))
        {
            displayCode = security.Code.ToString();
        }

        return HttpEndpoints.Resolve(
            UrlType.FuturesChainsWeb,
            Uri.EscapeDataString(MarketEx.GetOldIdOrNewMarket(security.Market)),
            Uri.EscapeDataString(displayCode));
    }

    public override void Dispose()
    {
        ThemeManager.Current.ThemeChanged -= OnThemeChanged;
        BrowserView.PointerMoved -= OnBrowserPointerMoved;
        BrowserView.NavigationStateChanged -= OnBrowserNavigationStateChanged;
        // Cancels any pending hide and closes the popup before the base class tears down the
        // browser view.
        CloseAndDisposeSmallTrendWindow();
        base.Dispose();
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        // Deferred to the UI thread at background priority; the browser surface is then restyled
        // from the current theme.
        Dispatcher.UIThread.Post(ApplyThemeChangedToWeb, DispatcherPriority.Background);
    }

    private void ApplyThemeChangedToWeb()
    {
        BrowserView.ApplySurfaceStyle(GetSurfaceStyle());
    }

    /// <summary>
    /// Event names are matched exactly and case-sensitively; unknown names are ignored, and any
    /// exception is logged instead of being thrown back into the bridge.
    /// </summary>
    private void OnBrowserBridgeEvent(GalvaRiaBrowserBridgeEvent bridgeEvent)
    {
        try
        {
            if (string.Equals(
                    bridgeEvent.EventName,
                    "FuturesProductChains.OpenSmallTrend",
                    StringComparison.Ordinal))
            {
                if (bridgeEvent.Payload is GalvaRiaFuturesProductChainsSmallTrendPayload payload)
                {
                    // Page-supplied coordinates are stored only when there was no native pointer
                    // move in the last 300 ms, so a recent native position wins; the page values
                    // are used as browser-view points as given.
                    if (!HasFreshNativePointerPosition()
                        && payload.ClientX is { } clientXHtml
                        && payload.ClientY is { } clientYHtml)
                    {
                        _lastWebPointerPosition = new Point(clientXHtml, clientYHtml);
                        _hasWebPointerPosition = true;
                        _lastPointerPosition = _lastWebPointerPosition;
                        _hasPointerPosition = true;
                    }

                    // Called even when the payload has no coordinates; the last known anchor or
                    // the view's centre is then used.
                    ShowSmallTrendWindow(payload.Security);
                }

                return;
            }

            if (string.Equals(
                    bridgeEvent.EventName,
                    "FuturesProductChains.CloseSmallTrend",
                    StringComparison.Ordinal))
            {
                // The close is debounced: the hide runs only if no open or navigation cancels it
                // within 180 ms.
                ScheduleHideSmallTrendWindow();
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError(
                $"FuturesProductChainsWidget.OnBrowserBridgeEvent failed: eventName={bridgeEvent.EventName}, error={ex}");
        }
    }

    private void OnBrowserPointerMoved(object? sender, PointerEventArgs e)
    {
        _lastNativePointerPosition = e.GetPosition(BrowserView);
        _lastPointerPosition = _lastNativePointerPosition;
        _hasPointerPosition = true;
        _hasNativePointerPosition = true;
        _lastNativePointerTimestampUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// A new page invalidates the popup, so it is hidden at once and any pending delayed hide is
    /// dropped.
    /// </summary>
    private void OnBrowserNavigationStateChanged(object? sender, EventArgs e)
    {
        CancelPendingSmallTrendHide();
        HideSmallTrendWindow();
    }

    private void ShowSmallTrendWindow(Security? security)
    {
        if (Security.IsNullOrBad(security))
        {
            return;
        }

        // Cancelling first keeps a close that arrived just before this open from hiding the window
        // that is about to be shown.
        CancelPendingSmallTrendHide();
        EnsureSmallTrendWindowHost();
        if (_smallTrendWindow == null || _smallTrendWidget == null)
        {
            return;
        }

        // The trend chart comes from the module host by key, so its security can only be set
        // through ISecuritySettable; without that interface the popup is not shown.
        if (_smallTrendWidget is not ISecuritySettable settable)
        {
            LogHelper.Quote.LogError(
                $"FuturesProductChainsWidget.ShowSmallTrendWindow failed: {WidgetKeys.TrendChart} does not implement {nameof(ISecuritySettable)}.");
            return;
        }

        settable.security = security;
        // The resolved anchor is written back so that both position updates below use it.
        var anchorInWebContent = ResolveAnchorInBrowserView();
        _lastPointerPosition = anchorInWebContent;
        // The position is set before Show so the window appears at the anchor, then recomputed
        // from the same anchor and applied again after Show.
        UpdateSmallTrendWindowPosition();
        // The popup is owned by the browser's window when there is one and is unowned otherwise; a
        // popup that is already visible is only moved and given the new security.
        if (TopLevel.GetTopLevel(BrowserView) is Window owner)
        {
            if (!_smallTrendWindow.IsVisible)
            {
                _smallTrendWindow.Show(owner);
            }
        }
        else if (!_smallTrendWindow.IsVisible)
        {
            _smallTrendWindow.Show();
        }
        UpdateSmallTrendWindowPosition();
    }

    private void HideSmallTrendWindow()
    {
        if (_smallTrendWindow?.IsVisible == true)
        {
            _smallTrendWindow.Hide();
        }
    }

    private void ScheduleHideSmallTrendWindow()
    {
        // Only one delayed hide is pending at a time: a new close request restarts the 180 ms
        // wait.
        CancelPendingSmallTrendHide();
        var cts = new System.Threading.CancellationTokenSource();
        _pendingSmallTrendHideCts = cts;
        // Fire-and-forget; the task handles its own cancellation, so its result is discarded.
        _ = HideSmallTrendWindowAsync(cts.Token);
    }

    private async Task HideSmallTrendWindowAsync(System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            // A cancel during the wait ends the task quietly through the catch below.
            await Task.Delay(SmallTrendCloseDebounceMs, cancellationToken);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        // Covers a cancel that arrives after the delay has already completed.
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // Hiding touches the window, so it is marshalled to the UI thread.
        await Dispatcher.UIThread.InvokeAsync(HideSmallTrendWindow, DispatcherPriority.Background);
    }

    private void CancelPendingSmallTrendHide()
    {
        // Cancel runs before Dispose so a pending wait wakes as cancelled before its source goes
        // away.
        _pendingSmallTrendHideCts?.Cancel();
        _pendingSmallTrendHideCts?.Dispose();
        _pendingSmallTrendHideCts = null;
    }

    private bool HasFreshNativePointerPosition()
    {
        // Fresh means a native move was seen within 300 ms; for example, a move at t followed by
        // an open event at t+250 ms uses the native point, but an event at t+400 ms does not.
        return _hasNativePointerPosition
            && _lastNativePointerTimestampUtc != default
            && DateTime.UtcNow - _lastNativePointerTimestampUtc <= NativePointerFreshWindow;
    }

    /// <summary>
    /// Order of preference is a fresh native point, then the last page-supplied point, then any
    /// last point, then the view's centre; for example, an 800x600 view with no pointer history
    /// gives (400, 300).
    /// </summary>
    private Point ResolveAnchorInBrowserView()
    {
        if (HasFreshNativePointerPosition())
        {
            return _lastNativePointerPosition;
        }

        if (_hasWebPointerPosition)
        {
            return _lastWebPointerPosition;
        }

        if (!_hasPointerPosition)
        {
            return new Point(BrowserView.Bounds.Width / 2.0, BrowserView.Bounds.Height / 2.0);
        }

        return _lastPointerPosition;
    }

    private void EnsureSmallTrendWindowHost()
    {
        // Both are rebuilt if either one is missing, for example after the window was closed from
        // outside.
        if (_smallTrendWindow != null && _smallTrendWidget != null)
        {
            return;
        }

        _smallTrendWidget = ModuleHost.CreateWidget(WidgetKeys.TrendChart);
        // Clears the chart's own size limits so it stretches to fill the fixed-size frame.
        _smallTrendWidget.MinWidth = 0;
        _smallTrendWidget.MinHeight = 0;
        _smallTrendWidget.Width = double.NaN;
        _smallTrendWidget.Height = double.NaN;
        _smallTrendWidget.HorizontalAlignment = HorizontalAlignment.Stretch;
        _smallTrendWidget.VerticalAlignment = VerticalAlignment.Stretch;

        var frame = new Border
        {
            Width = SmallTrendWindowWidth,
            Height = SmallTrendWindowHeight,
            BorderThickness = new Thickness(1),
            Child = _smallTrendWidget
        };
        frame.SetBackgroundKey(SmallTrendWindowBackgroundKey);
        frame.SetBorderBrushKey(SmallTrendWindowBorderKey);

        // Equal min and max sizes plus CanResize false keep the popup at 560x390; it stays on top,
        // is not activated when shown, and Manual startup lets Position place it.
        _smallTrendWindow = new Window
        {
            Width = SmallTrendWindowWidth,
            Height = SmallTrendWindowHeight,
            MinWidth = SmallTrendWindowWidth,
            MinHeight = SmallTrendWindowHeight,
            MaxWidth = SmallTrendWindowWidth,
            MaxHeight = SmallTrendWindowHeight,
            CanResize = false,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
            Background = Brushes.Transparent,
            TransparencyLevelHint = [WindowTransparencyLevel.Transparent],
            WindowDecorations = WindowDecorations.None,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Content = frame
        };
        // Lets an external close drop the reference so the next open rebuilds the window.
        _smallTrendWindow.Closed += OnSmallTrendWindowClosed;
    }

    private void OnSmallTrendWindowClosed(object? sender, EventArgs e)
    {
        if (_smallTrendWindow != null)
        {
            _smallTrendWindow.Closed -= OnSmallTrendWindowClosed;
            _smallTrendWindow = null;
        }
    }

    private void UpdateSmallTrendWindowPosition()
    {
        if (_smallTrendWindow == null)
        {
            return;
        }

        // Falls back to the browser view's centre until some pointer position has been recorded.
        var anchor = _hasPointerPosition
            ? _lastPointerPosition
            : new Point(BrowserView.Bounds.Width / 2.0, BrowserView.Bounds.Height / 2.0);
        var position = ResolveSmallTrendWindowPosition(anchor);
        _smallTrendWindow.Position = position;
    }

    private PixelPoint ResolveSmallTrendWindowPosition(Point anchorInBrowserView)
    {
        // Without a top level or a screen at the anchor, the working area becomes a rectangle with
        // its top-left at the anchor and the view's size, so the popup lands at the anchor's X and
        // never above the anchor.
        if (!TryGetPopupScreenContext(anchorInBrowserView, out var anchorOnScreen, out var workingArea))
        {
            anchorOnScreen = BrowserView.PointToScreen(anchorInBrowserView);
            workingArea = new PixelRect(
                anchorOnScreen.X,
                anchorOnScreen.Y,
                Math.Max(0, (int)Math.Ceiling(BrowserView.Bounds.Width)),
                Math.Max(0, (int)Math.Ceiling(BrowserView.Bounds.Height)));
        }

        // All sizes are converted to physical pixels; for example, at scaling 1.5 the popup is
        // 840x585 with a 30-pixel gap.
        var scaling = GetRenderScaling();
        var popupWidth = (int)Math.Ceiling(SmallTrendWindowWidth * scaling);
        var popupHeight = (int)Math.Ceiling(SmallTrendWindowHeight * scaling);
        var popupGap = (int)Math.Ceiling(SmallTrendWindowGap * scaling);

        // Centres horizontally on the anchor and prefers the space above it. Example: anchor
        // (1000, 700) in a 1920x1040 area at scaling 1.5 gives X 580 and, since 700 - 615 = 85 >=
        // 0, Y 85. With anchor Y 400 there is no room above, so Y is 400 + 30 = 430.
        var targetX = anchorOnScreen.X - (popupWidth / 2);
        var hasRoomAbove = anchorOnScreen.Y - (popupHeight + popupGap) >= workingArea.Y;
        var targetY = hasRoomAbove
            ? anchorOnScreen.Y - popupHeight - popupGap
            : anchorOnScreen.Y + popupGap;

        // Keeps the popup inside the working area; when it is pinned at an edge it may cover the
        // anchor.
        var clampedX = ClampAxis(targetX, workingArea.X, workingArea.Right - popupWidth);
        var clampedY = ClampAxis(targetY, workingArea.Y, workingArea.Bottom - popupHeight);
        return new PixelPoint(clampedX, clampedY);
    }

    private bool TryGetPopupScreenContext(Point anchorInBrowserView, out PixelPoint anchorOnScreen, out PixelRect workingArea)
    {
        var topLevel = TopLevel.GetTopLevel(BrowserView);
        if (topLevel != null)
        {
            anchorOnScreen = BrowserView.PointToScreen(anchorInBrowserView);
            var screen = topLevel.Screens?.ScreenFromPoint(anchorOnScreen);
            if (screen != null)
            {
                workingArea = screen.WorkingArea;
                return true;
            }
        }

        anchorOnScreen = default;
        workingArea = default;
        return false;
    }

    private double GetRenderScaling()
    {
        var topLevel = TopLevel.GetTopLevel(BrowserView);
        // A missing or non-positive scaling is treated as 1.0.
        return topLevel is { RenderScaling: > 0 }
            ? topLevel.RenderScaling
            : 1.0;
    }

    private static int ClampAxis(int value, int min, int max)
    {
        // Math.Clamp throws when min exceeds max, so max is first raised to min; a popup larger
        // than the area is pinned at the area's left or top edge, for example ClampAxis(50, 0,
        // -100) returns 0.
        return Math.Clamp(value, min, Math.Max(min, max));
    }

    private void CloseAndDisposeSmallTrendWindow()
    {
        // Stops a pending hide from touching the window after it has been closed.
        CancelPendingSmallTrendHide();
        if (_smallTrendWindow != null)
        {
            // Unhooking Closed first keeps OnSmallTrendWindowClosed from running during this
            // close; Content is cleared so the chart is detached before the widget is disposed.
            _smallTrendWindow.Closed -= OnSmallTrendWindowClosed;
            _smallTrendWindow.Hide();
            _smallTrendWindow.Content = null;
            _smallTrendWindow.Close();
            _smallTrendWindow = null;
        }

        _smallTrendWidget?.Dispose();
        _smallTrendWidget = null;
    }
}

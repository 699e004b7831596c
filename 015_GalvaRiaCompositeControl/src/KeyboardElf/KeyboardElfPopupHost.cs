/*
 * Manages a search-result popup that shows either as an Avalonia popup or, when requested, as a
 * separate owned window that takes over the popup's content. Show creates the popup once from the
 * factory and hooks the owner window's deactivation and pointer presses. It also starts a 150 ms
 * timer that calls the keep-visible callback and re-places the owned window. Hide and Release
 * remove those hooks, stop the timer and move the content back into the popup. The _isHiding flag
 * lets the popup's Closed handler tell an explicit hide apart from a popup that closed on its own,
 * so _onAfterHide runs once either way.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.UI;
using Popup = GalvaRia.UI.FxPopup;

namespace GalvaRia.CompositeControl.KeyboardElf;

internal sealed class KeyboardElfPopupHost : IDisposable
{
    private readonly Func<Popup> _createPopup;
    private readonly Action _onOpened;
    private readonly Action _onOwnerDeactivated;
    private readonly Action _onOwnerPointerDismissRequested;
    private readonly Action _onMaintainVisible;
    private readonly Action _onAfterHide;
    /// <summary>
    /// Created on the first Show and reused afterwards; it ticks only between StartTracking and
    /// StopTracking.
    /// </summary>
    private DispatcherTimer? _placementTimer;
    /// <summary>
    /// True only while Hide or Release close the popup, so the Closed handler skips _onAfterHide;
    /// Hide calls it itself.
    /// </summary>
    private bool _isHiding;
    /// <summary>
    /// Guards against the dismiss callback being entered again while it is still running.
    /// </summary>
    private bool _isClosingFromOwnerPointer;
    /// <summary>
    /// Records whether the routed pointer handler is registered, so it is added once per owner and
    /// removed in DetachOwnerWindow.
    /// </summary>
    private bool _ownerPointerHandlerAttached;
    private Window? _ownerWindow;
    /// <summary>
    /// Non-null while the content lives in a separate window; the popup's Child is null during that
    /// time.
    /// </summary>
    private SearchResultWindow? _ownedWindow;

    public KeyboardElfPopupHost(
        Func<Popup> createPopup,
        Action onOpened,
        Action onOwnerDeactivated,
        Action onOwnerPointerDismissRequested,
        Action onMaintainVisible,
        Action onAfterHide)
    {
        _createPopup = createPopup;
        _onOpened = onOpened;
        _onOwnerDeactivated = onOwnerDeactivated;
        _onOwnerPointerDismissRequested = onOwnerPointerDismissRequested;
        _onMaintainVisible = onMaintainVisible;
        _onAfterHide = onAfterHide;
    }

    public Popup? Popup { get; private set; }
    public Control? PlacementTarget { get; private set; }
    public bool IsVisible => _ownedWindow?.IsVisible == true || Popup?.IsOpen == true;
    public bool IsPointerOver => _ownedWindow?.IsPointerOver == true || Popup?.IsPointerOverPopup == true;

    public void EnsureCreated()
    {
        if (Popup != null)
        {
            return;
        }

        var popup = _createPopup();
        popup.Opened += (_, _) => _onOpened();
        // Runs whenever the popup closes. Outside Hide and Release it also does the cleanup and
        // the after-hide notification that Hide would otherwise do.
        popup.Closed += (_, _) =>
        {
            StopTracking();
            DetachOwnerWindow();

            if (!_isHiding)
            {
                _onAfterHide();
            }
        };

        Popup = popup;
    }

    public void Show(Control placementTarget, Window? ownerWindow, bool takeFocus, bool useOwnedWindow)
    {
        EnsureCreated();
        PlacementTarget = placementTarget;

        var popup = Popup;
        if (popup == null || placementTarget == null)
        {
            return;
        }

        popup.PlacementTarget = placementTarget;
        Avalonia.Controls.Primitives.Popup.SetTakesFocusFromNativeControl(popup, takeFocus);
        // The owner is set before the pointer handler is attached, because
        // AttachOwnerPointerHandler registers on _ownerWindow.
        UpdateOwnerWindow(ownerWindow);
        AttachOwnerPointerHandler();
        StartTracking();
        // Owned-window mode needs an owner. Without one, or when the popup has no content to move,
        // the code falls through and opens the popup normally.
        if (useOwnedWindow && ownerWindow != null)
        {
            // The owned window from an earlier Show already holds the content, so it is kept and
            // only repositioned.
            if (_ownedWindow != null)
            {
                UpdateOwnedWindowPlacement();
                return;
            }

            var content = popup.Child;
            if (content != null)
            {
                // The child is detached from the popup first, because an Avalonia control can have
                // only one visual parent.
                popup.Child = null;
                var window = new SearchResultWindow(content, popup.Width, popup.Height, ownerWindow);
                _ownedWindow = window;
                UpdateOwnedWindowPlacement();
                window.ShowDetachedModeless(ownerWindow);
                // The popup never opens in this mode, so its Opened event does not fire and the
                // callback is raised here instead.
                _onOpened();
                return;
            }
        }

        popup.IsOpen = true;
    }

    /// <summary>
    /// Places the owned window's top-left corner at the bottom-left of the target plus the popup
    /// offsets, in screen pixels, and clamps only X to the working area of the screen containing
    /// that point. Example: working area X 0 to 1920, popup width 300 at scaling 1.5 gives a window
    /// width of 450 and maxX 1470, so a target X of 1600 becomes 1470.
    /// </summary>
    public void UpdateOwnedWindowPlacement()
    {
        if (_ownedWindow == null ||
            _ownerWindow == null ||
            PlacementTarget == null ||
            Popup == null ||
            !PlacementTarget.IsAttachedToVisualTree())
        {
            return;
        }

        var popup = Popup;
        var targetBottomScreenPosition = PlacementTarget.PointToScreen(
            new Point(popup.HorizontalOffset, PlacementTarget.Bounds.Height + popup.VerticalOffset));
        var screen = _ownerWindow.Screens.ScreenFromPoint(targetBottomScreenPosition);
        if (screen != null)
        {
            var desktopScaling = _ownerWindow.DesktopScaling;
            var workingArea = screen.WorkingArea;
            var windowWidth = (int)Math.Ceiling(popup.Width * desktopScaling);
            // Math.Max keeps maxX at or above the working area's X. Math.Clamp throws when min
            // exceeds max, which would happen if the window were wider than the working area.
            var maxX = Math.Max(workingArea.X, workingArea.Right - windowWidth);
            targetBottomScreenPosition = new PixelPoint(
                Math.Clamp(targetBottomScreenPosition.X, workingArea.X, maxX),
                targetBottomScreenPosition.Y);
        }

        _ownedWindow.Width = popup.Width;
        _ownedWindow.Height = popup.Height;
        // Moves the window only when the position changed, since this runs on every timer tick.
        if (_ownedWindow.Position != targetBottomScreenPosition)
        {
            _ownedWindow.Position = targetBottomScreenPosition;
        }
    }

    /// <summary>
    /// Puts the content back into the popup so that a later owned-window Show can take it from
    /// popup.Child again.
    /// </summary>
    private void CloseOwnedWindow()
    {
        var window = _ownedWindow;
        if (window == null)
        {
            return;
        }

        _ownedWindow = null;
        var content = window.WindowContent;
        // The content is cleared from the window before Close so that it is free to be parented by
        // the popup again.
        window.WindowContent = null;
        window.Close();

        if (Popup != null)
        {
            Popup.Child = content;
        }
    }

    public void Hide(bool notifyHidden, Action? hiddenHandler)
    {
        var popup = Popup;
        // Reentrant calls made while a hide is in progress do nothing.
        if (_isHiding)
        {
            return;
        }

        // If nothing is showing, only the tracking and owner hooks are cleared; neither
        // _onAfterHide nor hiddenHandler is called.
        if (popup == null || (_ownedWindow == null && !popup.IsOpen))
        {
            StopTracking();
            DetachOwnerWindow();
            return;
        }

        try
        {
            // The flag is set before IsOpen is cleared, so the Closed handler raised by that
            // change skips _onAfterHide and the call below is the only one.
            _isHiding = true;
            StopTracking();
            DetachOwnerWindow();
            CloseOwnedWindow();
            popup.IsOpen = false;
            _onAfterHide();
        }
        finally
        {
            _isHiding = false;
        }

        // The caller's handler runs only after _isHiding is reset, so a Hide it starts is not
        // ignored.
        if (notifyHidden)
        {
            hiddenHandler?.Invoke();
        }
    }

    /// <summary>
    /// Drops the popup entirely, so the next EnsureCreated builds a fresh one from the factory.
    /// CloseOwnedWindow runs first so the content returns to the old popup before that popup's
    /// Child is cleared.
    /// </summary>
    public void Release()
    {
        StopTracking();
        DetachOwnerWindow();
        PlacementTarget = null;
        CloseOwnedWindow();

        var popup = Popup;
        Popup = null;
        if (popup == null)
        {
            return;
        }

        try
        {
            // Suppresses _onAfterHide from the Closed handler; releasing does not report a hide.
            _isHiding = true;
            popup.IsOpen = false;
            popup.Child = null;
            popup.PlacementTarget = null;
        }
        finally
        {
            _isHiding = false;
        }
    }

    public void Dispose()
    {
        Release();
        // Release has already detached and stopped the timer; here the reference is dropped as
        // well.
        _placementTimer?.Stop();
        _placementTimer = null;
    }

    private void StartTracking()
    {
        _placementTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150.0) };
        // Removing the handler before adding it keeps exactly one subscription across repeated
        // Show calls.
        _placementTimer.Tick -= OnPlacementTimerTick;
        _placementTimer.Tick += OnPlacementTimerTick;
        _placementTimer.Start();
    }

    private void StopTracking()
    {
        if (_placementTimer != null)
        {
            _placementTimer.Tick -= OnPlacementTimerTick;
            _placementTimer.Stop();
        }
    }

    private void OnPlacementTimerTick(object? sender, EventArgs e)
    {
        _onMaintainVisible();
        UpdateOwnedWindowPlacement();
    }

    private void UpdateOwnerWindow(Window? ownerWindow)
    {
        // Showing again for the same owner keeps the existing subscriptions; a different owner has
        // the old hooks removed first.
        if (ReferenceEquals(_ownerWindow, ownerWindow))
        {
            return;
        }

        DetachOwnerWindow();

        _ownerWindow = ownerWindow;
        if (_ownerWindow != null)
        {
            _ownerWindow.Deactivated += HandleOwnerWindowDeactivated;
        }
    }

    private void AttachOwnerPointerHandler()
    {
        if (_ownerWindow == null || _ownerPointerHandlerAttached)
        {
            return;
        }

        // Registered for bubbling presses not already handled, so presses that a control marks as
        // handled never trigger a dismiss.
        _ownerWindow.AddHandler(InputElement.PointerPressedEvent, HandleOwnerPointerPressed,
            RoutingStrategies.Bubble, handledEventsToo: false);
        _ownerPointerHandlerAttached = true;
    }

    private void DetachOwnerWindow()
    {
        if (_ownerWindow == null)
        {
            return;
        }

        if (_ownerPointerHandlerAttached)
        {
            _ownerWindow.RemoveHandler(InputElement.PointerPressedEvent, HandleOwnerPointerPressed);
            _ownerPointerHandlerAttached = false;
        }

        _ownerWindow.Deactivated -= HandleOwnerWindowDeactivated;
        _ownerWindow = null;
    }

    private void HandleOwnerPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses on the placement target or any of its visual descendants do not dismiss the
        // popup.
        if (_isClosingFromOwnerPointer ||
            PlacementTarget == null ||
            IsVisualInside(e.Source, PlacementTarget))
        {
            return;
        }

        try
        {
            _isClosingFromOwnerPointer = true;
            _onOwnerPointerDismissRequested();
        }
        finally
        {
            _isClosingFromOwnerPointer = false;
        }
    }

    private void HandleOwnerWindowDeactivated(object? sender, EventArgs e)
    {
        _onOwnerDeactivated();
    }

    private static bool IsVisualInside(object? source, Control target)
    {
        if (source is not Visual visual)
        {
            return false;
        }

        // Walks up from the pressed visual through its visual parents until it reaches the target
        // or the root.
        for (Visual? current = visual; current != null; current = current.GetVisualParent())
        {
            if (ReferenceEquals(current, target))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Borderless, transparent window that hosts the moved content without taking activation or
    /// focus from the owner.
    /// </summary>
    private sealed class SearchResultWindow : GalvaRiaWindow
    {
        private const string TransparentBrushKey = "Brush.Transparent";

        public SearchResultWindow(Control child, double width, double height, Window owner)
            : base(string.Empty, child, width, height, canResize: false)
        {
            ShowActivated = false;
            Focusable = false;
            HidesOnDeactivateOnMac = true;
            // The theme is copied from the owner once, when the window is created.
            RequestedThemeVariant = owner.ActualThemeVariant;
            SetWindowBackgroundKey(TransparentBrushKey);
            SetWindowBorderBrushKey(TransparentBrushKey);
            SetSystemBarColor(this, new SolidColorBrush(Colors.Transparent, 1.0));
        }

        protected override bool ReuseDetachedModelessWindow => false;

        protected override bool KeepMacChildWindowAboveSiblingWindows => true;

        protected override bool UseTransparentChromeHost => true;

        protected override bool AlwaysUseCustomTitleBar => true;

        protected override void PositionFloatingModelessWindow(Window anchorWindow)
        {
            // 검색 결과의 최종 위치는 입력 대상의 화면 좌표를 기준으로 이미 계산되어 있다.
        }
    }
}

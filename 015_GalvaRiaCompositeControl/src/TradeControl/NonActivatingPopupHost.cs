/*
 * Shows a Child control in its own borderless, transparent, topmost window that opens without
 * taking activation, placed under a PlacementTarget control, or above it when there is no room
 * below. Show resolves the target's owner window and hooks a tunneling pointer-press handler
 * there, sizes and positions the window, and starts a timer that re-places the window every 150
 * ms. It also hides the window once the target leaves its TopLevel or becomes invisible. Hide and
 * Dispose undo these steps, and closing the window any other way resets the same state so the next
 * Show builds a new window.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace GalvaRia.CompositeControl.TradeControl;

public sealed class NonActivatingPopupHost : IDisposable
{
    /// <summary>
    /// Target movement is followed by polling at this interval rather than by layout events.
    /// </summary>
    private const double PlacementTrackingIntervalMs = 150;
    private readonly DispatcherTimer _placementTimer;
    private Window? _hostWindow;
    private Window? _ownerWindow;
    /// <summary>
    /// Guards HandleOwnerPointerPressed against re-entry while its own Hide call runs.
    /// </summary>
    private bool _isClosingFromOwnerPointer;
    /// <summary>
    /// Ensures the owner handler is registered at most once per owner window.
    /// </summary>
    private bool _ownerHandlersAttached;

    public NonActivatingPopupHost()
    {
        _placementTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(PlacementTrackingIntervalMs)
        };
        _placementTimer.Tick += (_, _) => MaintainPlacement();
    }

    public Control? Child { get; set; }
    public Control? PlacementTarget { get; set; }
    public bool MatchPlacementTargetWidth { get; set; } = true;
    public double MinWidth { get; set; } = 1;
    public double VerticalOffset { get; set; } = 4;
    public double HorizontalOffset { get; set; }

    public bool IsOpen
    {
        get => _hostWindow?.IsVisible == true;
        set
        {
            if (value) Show(); else Hide();
        }
    }

    public event EventHandler? Opened;
    public event EventHandler? Closed;

    public void Show()
    {
        if (PlacementTarget == null || Child == null) return;
        EnsureHostWindow();
        if (_hostWindow == null) return;

        var ownerWindow = TopLevel.GetTopLevel(PlacementTarget) as Window;
        // The target may now sit in a different window, so the handler is removed from the old
        // owner before the field is switched.
        if (!ReferenceEquals(_ownerWindow, ownerWindow))
        {
            DetachOwnerHandlers();
            _ownerWindow = ownerWindow;
        }
        AttachOwnerHandlers();
        // Sizing before the window is shown lets it appear at its final place instead of jumping.
        UpdateSizeAndPosition(force: true);
        _placementTimer.Start();
        if (!_hostWindow.IsVisible)
        {
            if (_ownerWindow != null)
                _hostWindow.Show(_ownerWindow);
            else
                _hostWindow.Show();
            // Opened fires only on a hidden-to-visible transition, so repeated Show calls on an
            // open popup raise nothing.
            Opened?.Invoke(this, EventArgs.Empty);
        }
        UpdateSizeAndPosition(force: true);
        // The second sizing runs once the window is visible, and the posted one runs at Loaded
        // priority so layout done after the child loads is picked up.
        Dispatcher.UIThread.Post(() => UpdateSizeAndPosition(force: true), DispatcherPriority.Loaded);
    }

    public void Hide()
    {
        if (_hostWindow == null) return;
        var wasVisible = _hostWindow.IsVisible;
        _placementTimer.Stop();
        // Child is unparented on every hide so it can be placed elsewhere, and EnsureHostWindow
        // puts it back on the next Show.
        DetachChildFromHostWindow(_hostWindow);
        if (wasVisible)
            _hostWindow.Hide();
        DetachOwnerHandlers();
        if (wasVisible)
            Closed?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        _placementTimer.Stop();
        DetachOwnerHandlers();
        var hostWindow = _hostWindow;
        // The field is cleared before Close, so Close's handler sees null and a later Show creates
        // a fresh window.
        _hostWindow = null;
        DetachChildFromHostWindow(hostWindow);
        hostWindow?.Close();
    }

    private void EnsureHostWindow()
    {
        if (_hostWindow != null)
        {
            // Content may have been cleared by Hide, or Child may have been replaced since the
            // last Show.
            if (!ReferenceEquals(_hostWindow.Content, Child))
                _hostWindow.Content = Child;
            return;
        }

        // ShowActivated false keeps keyboard focus in the owner window, and Topmost keeps the
        // popup above it.
        _hostWindow = new Window
        {
            CanResize = false,
            WindowDecorations = WindowDecorations.None,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
            Background = Brushes.Transparent,
            TransparencyLevelHint = [WindowTransparencyLevel.Transparent],
            Content = Child
        };
        // Runs for any close, including Dispose, resetting timer and owner state and raising
        // Closed.
        _hostWindow.Closed += (_, _) =>
        {
            _placementTimer.Stop();
            DetachOwnerHandlers();
            DetachChildFromHostWindow(_hostWindow);
            _hostWindow = null;
            Closed?.Invoke(this, EventArgs.Empty);
        };
    }

    private void DetachChildFromHostWindow(Window? hostWindow)
    {
        // Content is cleared only while it still holds Child, so content set some other way is
        // left in place.
        if (hostWindow == null || !ReferenceEquals(hostWindow.Content, Child)) return;
        hostWindow.Content = null!;
    }

    private void AttachOwnerHandlers()
    {
        if (_ownerWindow == null || _ownerHandlersAttached) return;
        // Tunnel routing lets the popup see a press before the pressed control handles it.
        _ownerWindow.AddHandler(InputElement.PointerPressedEvent, HandleOwnerPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: false);
        _ownerHandlersAttached = true;
    }

    private void DetachOwnerHandlers()
    {
        if (_ownerWindow == null || !_ownerHandlersAttached) return;
        _ownerWindow.RemoveHandler(InputElement.PointerPressedEvent, HandleOwnerPointerPressed);
        _ownerHandlersAttached = false;
        // The owner is forgotten only when handlers were attached; otherwise Show overwrites it.
        _ownerWindow = null;
    }

    private void HandleOwnerPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses on the target itself or its descendants leave the popup open.
        if (_isClosingFromOwnerPointer || IsVisualInside(e.Source, PlacementTarget))
            return;

        try
        {
            _isClosingFromOwnerPointer = true;
            Hide();
        }
        finally
        {
            _isClosingFromOwnerPointer = false;
        }
    }

    private void MaintainPlacement()
    {
        // Any of these means there is nothing valid to anchor to, so the popup closes instead of
        // moving.
        if (_hostWindow == null || !_hostWindow.IsVisible || PlacementTarget == null || TopLevel.GetTopLevel(PlacementTarget) == null || !PlacementTarget.IsVisible)
        {
            Hide();
            return;
        }

        UpdateSizeAndPosition(force: false);
    }

    private void UpdateSizeAndPosition(bool force)
    {
        if (_hostWindow == null || PlacementTarget == null || Child == null) return;

        var width = ResolveWidth();
        Child.Width = width;
        // Measuring with unbounded height yields the child's natural height at the fixed width,
        // rounded up and kept at least 1.
        Child.Measure(new Size(width, double.PositiveInfinity));
        var height = Math.Max(1, Math.Ceiling(Child.DesiredSize.Height));

        _hostWindow.Width = width;
        _hostWindow.Height = height;

        var position = ResolveSafePosition(width, height);
        // On timer ticks (force false) the window is moved only when the computed position
        // differs.
        if (force || _hostWindow.Position != position)
            _hostWindow.Position = position;
    }

    private PixelPoint ResolveSafePosition(double width, double height)
    {
        var topLevel = TopLevel.GetTopLevel(PlacementTarget);
        var targetPoint = PlacementTarget!.PointToScreen(new Point(HorizontalOffset, 0));
        var belowPoint = PlacementTarget.PointToScreen(new Point(HorizontalOffset, PlacementTarget.Bounds.Height + VerticalOffset));
        var abovePoint = PlacementTarget.PointToScreen(new Point(HorizontalOffset, -height - VerticalOffset));
        if (topLevel?.Screens == null) return belowPoint;

        var screen = topLevel.Screens.ScreenFromPoint(targetPoint) ?? topLevel.Screens.Primary;
        if (screen is null) return belowPoint;

        var workArea = screen.WorkingArea;
        var integralWidth = ScaleToPixels(width, topLevel);
        var integralHeight = ScaleToPixels(height, topLevel);
        var x = ResolvePopupX(belowPoint.X, integralWidth, workArea);
        var y = belowPoint.Y;
        // Flips above the target when the popup would cross the work area bottom, e.g. below Y
        // 1000 plus height 60 exceeds Bottom 1040; the above position is not clamped.
        if (y + integralHeight > workArea.Bottom)
            return new PixelPoint(x, abovePoint.Y);
        // Otherwise Y is kept so the whole popup stays inside the work area vertically.
        y = ClampAxis(y, workArea.Y, workArea.Bottom - integralHeight);

        return new PixelPoint(x, y);
    }

    private int ResolvePopupX(int targetX, int hostWidth, PixelRect workingArea)
    {
        if (!MatchPlacementTargetWidth)
            return ClampAxis(targetX, workingArea.X, workingArea.Right - hostWidth);

        // When the popup is intentionally wider than the control, its left edge
        // must stay aligned with the control so its contents remain visible left
        // to right.
        return Math.Max(targetX, workingArea.X);
    }

    private double ResolveWidth()
    {
        // Target width is rounded up, e.g. 120.4 becomes 121, then raised to MinWidth and to at
        // least 1.
        var targetWidth = MatchPlacementTargetWidth && PlacementTarget != null
            ? Math.Ceiling(PlacementTarget.Bounds.Width)
            : 0;
        return Math.Max(1, Math.Max(MinWidth, targetWidth));
    }

    private static int ScaleToPixels(double value, TopLevel? topLevel)
    {
        var scale = topLevel?.RenderScaling ?? 1;
        // Converts device-independent units to pixels, e.g. 121 at scale 1.5 is 181.5, rounded up
        // to 182; a non-positive scale counts as 1.
        if (scale <= 0) scale = 1;
        return Math.Max(0, (int)Math.Ceiling(value * scale));
    }

    private static int ClampAxis(int value, int min, int max)
    {
        // When max is below min, as with a popup larger than the work area, max is raised to min
        // so Clamp doesn't throw and the value pins to min.
        return Math.Clamp(value, min, Math.Max(min, max));
    }

    private static bool IsVisualInside(object? source, Control? target)
    {
        if (source is not Visual visual || target == null) return false;
        // Walks up the visual parents from the press source, so any descendant of target counts as
        // inside.
        for (var current = visual; current != null; current = current.GetVisualParent())
        {
            if (ReferenceEquals(current, target))
                return true;
        }
        return false;
    }
}

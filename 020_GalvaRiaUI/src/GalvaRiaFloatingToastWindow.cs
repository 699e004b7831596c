/*
 * Shows a borderless, topmost window that takes no focus, and animates it near the right edge of a
 * screen working area, or of an owner window's bounds. A subclass passes its content to
 * SetToastContent. ShowToastWindowAsync then either slides the window in from past the right edge
 * while fading it in, or, if it is already visible, glides it to a new target.
 * HideToastWindowAsync slides it right while fading it out. Each show or hide increments a shared
 * version counter. Animation loops check that counter before every frame and stop once a newer
 * call has started.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace GalvaRia.UI;

public abstract class GalvaRiaFloatingToastWindow : Window
{
    private const int DefaultRightMargin = 16;
    private const int DefaultBottomMargin = 16;
    private const int DefaultSlideDistance = 40;
    private const int DefaultMinWindowHeight = 72;
    private const int DefaultFrameCount = 16;

    private static readonly TimeSpan DefaultEnterDuration = TimeSpan.FromMilliseconds(800);
    private static readonly TimeSpan DefaultExitDuration = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan DefaultMoveDuration = TimeSpan.FromMilliseconds(400);

    private Control? _toastContentRoot;
    /// <summary>
    /// Incremented with Interlocked by each show or hide call. Each animation captures its own
    /// value and stops once the field no longer matches.
    /// </summary>
    private int _animationVersion;

    protected GalvaRiaFloatingToastWindow()
    {
        ThemeMetricAutoBinder.EnableFor(this);
        Background = Avalonia.Media.Brushes.Transparent;
        // Only the height follows the content; SetToastContent pins the width.
        SizeToContent = SizeToContent.Height;
        ShowInTaskbar = false;
        // Showing the toast does not take focus away from the window the user is working in.
        ShowActivated = false;
        Topmost = true;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        CanResize = false;
        WindowDecorations = WindowDecorations.None;
        // Manual placement lets the Position values computed below take effect.
        WindowStartupLocation = WindowStartupLocation.Manual;
    }

    protected abstract int ToastWidth { get; }

    protected virtual int MinToastHeight => DefaultMinWindowHeight;

    protected virtual int RightMargin => DefaultRightMargin;

    protected virtual int BottomMargin => DefaultBottomMargin;

    protected virtual bool AnchorToTop => false;

    protected virtual int TopMargin => 64;

    protected virtual bool AnchorToOwnerBounds => false;

    protected virtual int SlideDistance => DefaultSlideDistance;

    protected virtual TimeSpan EnterDuration => DefaultEnterDuration;

    protected virtual TimeSpan ExitDuration => DefaultExitDuration;

    protected virtual TimeSpan MoveDuration => DefaultMoveDuration;

    /// <summary>
    /// Sets Width, MinWidth and MaxWidth all to ToastWidth, so the window can only grow vertically.
    /// Until this runs, GetToastCurrentHeight falls back to MinToastHeight.
    /// </summary>
    protected void SetToastContent(Control contentRoot)
    {
        _toastContentRoot = contentRoot ?? throw new ArgumentNullException(nameof(contentRoot));
        Width = ToastWidth;
        MinWidth = ToastWidth;
        MaxWidth = ToastWidth;
        MinHeight = MinToastHeight;
        Content = contentRoot;
    }

    protected async Task ShowToastWindowAsync(Window anchorWindow)
    {
        var version = Interlocked.Increment(ref _animationVersion);

        if (!IsVisible)
        {
            // The window starts fully transparent, so it does not flash at its default location
            // before it is positioned.
            Opacity = 0;
            Show();
            // Waiting at Loaded priority lets layout run first, so Bounds holds a measured height
            // before positions are resolved.
            await Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Loaded);

            // Another show or hide started during the wait, so this call abandons the entrance.
            if (version != _animationVersion)
            {
                return;
            }

            var targets = ResolvePositionTargets(anchorWindow);
            Position = targets.Start;
            OnToastShowPositionResolved(targets.Start, targets.Target);
            await AnimateWindowAsync(targets.Start, targets.Target, 0, 1, EnterDuration, version);
            return;
        }

        // If the window is already visible, it moves to the new target without a fade. Opacity is
        // then forced to 1, which restores it if a hide was cut short partway through its fade.
        var currentTargets = ResolvePositionTargets(anchorWindow);
        await AnimateWindowMoveAsync(currentTargets.Target, MoveDuration, version);
        Opacity = 1;
    }

    /// <summary>
    /// Jumps straight to the resting position with no animation.
    /// </summary>
    protected void SnapToToastTarget(Window anchorWindow)
    {
        Position = ResolvePositionTargets(anchorWindow).Target;
    }

    /// <summary>
    /// Does nothing when the window is not visible. The exit slides right by the slide distance
    /// from wherever the window currently is.
    /// </summary>
    protected async Task HideToastWindowAsync(string reason)
    {
        if (!IsVisible)
        {
            return;
        }

        var version = Interlocked.Increment(ref _animationVersion);
        var start = Position;
        var target = new PixelPoint(start.X + GetToastScreenSlideDistance(), start.Y);

        await AnimateWindowAsync(start, target, Opacity, 0, ExitDuration, version);

        // A show that starts during the exit bumps the version, so the window stays open and
        // OnToastHidden is not raised.
        if (version != _animationVersion)
        {
            return;
        }

        Hide();
        Opacity = 0;
        OnToastHidden(reason);
    }

    /// <summary>
    /// Called only on a fresh show, after the window has been placed at the start point and before
    /// the entrance animation begins.
    /// </summary>
    protected virtual void OnToastShowPositionResolved(PixelPoint start, PixelPoint target)
    {
    }

    /// <summary>
    /// Raised only when an exit finishes without being superseded, and receives the caller's reason
    /// unchanged.
    /// </summary>
    protected virtual void OnToastHidden(string reason)
    {
    }

    private PositionTargets ResolvePositionTargets(Window? anchorWindow)
    {
        var coordinateReference = ResolvePreferredToastAnchor(anchorWindow) ?? this;
        var workingArea = ResolveToastWorkingArea(anchorWindow);
        var windowHeight = GetToastCurrentHeight(coordinateReference);
        var slideDistance = GetToastScreenSlideDistance(coordinateReference);
        var target = ResolveTargetPosition(workingArea, windowHeight, coordinateReference);
        // The start point shares the target's Y, so the entrance is a purely horizontal slide. For
        // example, a working area at X 0 and 1920 wide with a slide distance of 40 at scale 1
        // starts the slide at X 1960.
        var start = new PixelPoint(workingArea.X + workingArea.Width + slideDistance, target.Y);
        return new PositionTargets(start, target);
    }

    /// <summary>
    /// Example at scale 1: a working area of 0,0,1920x1040, width 360, margins 16 and height 100
    /// gives X = 1920-360-16 = 1544 and, anchored at the bottom, Y = 1040-100-16 = 924.
    /// </summary>
    private PixelPoint ResolveTargetPosition(PixelRect workingArea, int windowHeight, TopLevel coordinateReference)
    {
        var windowWidth = GetToastScreenWidth(coordinateReference);
        var rightMargin = GetToastScreenRightMargin(coordinateReference);
        var bottomMargin = GetToastScreenBottomMargin(coordinateReference);
        var topMargin = GetToastScreenTopMargin(coordinateReference);
        var targetY = AnchorToTop
            ? workingArea.Y + topMargin
            : workingArea.Y + workingArea.Height - windowHeight - bottomMargin;
        var target = new PixelPoint(
            workingArea.X + workingArea.Width - windowWidth - rightMargin,
            targetY);

        // The clamp uses the right margin as the inset on all four edges.
        return ClampToWorkingArea(target, workingArea, windowWidth, windowHeight, rightMargin);
    }

    /// <summary>
    /// Tries each source in turn. With AnchorToOwnerBounds set, it uses the anchor's own screen
    /// rectangle. Next comes the screen under the anchor's centre, or that anchor's primary screen.
    /// Then the passed window's primary screen, then this window's primary screen. Last comes a
    /// rectangle at the origin just large enough for the toast plus its margins.
    /// </summary>
    protected PixelRect ResolveToastWorkingArea(Window? anchorWindow)
    {
        var anchorCandidate = ResolvePreferredToastAnchor(anchorWindow);
        if (AnchorToOwnerBounds && anchorCandidate is not null)
        {
            try
            {
                var ownerOrigin = anchorCandidate.PointToScreen(new Point(0, 0));
                var ownerWidth = ScaleDipToScreenUnits(anchorCandidate.Bounds.Width, anchorCandidate);
                var ownerHeight = ScaleDipToScreenUnits(anchorCandidate.Bounds.Height, anchorCandidate);
                // An owner that has not been laid out yet reports a zero size and falls through to
                // the screen-based rules.
                if (ownerWidth > 0 && ownerHeight > 0)
                {
                    return new PixelRect(ownerOrigin.X, ownerOrigin.Y, ownerWidth, ownerHeight);
                }
            }
            catch (ArgumentException)
            {
                // Owner is no longer valid; fall through to screen-based resolution.
            }
            catch (InvalidOperationException)
            {
                // Owner is not in a state where screen coordinates can be queried.
            }
        }

        if (anchorCandidate?.Screens is not null)
        {
            var anchorPoint = GetWindowScreenSamplePoint(anchorCandidate);
            var screen = anchorCandidate.Screens.ScreenFromPoint(anchorPoint) ?? anchorCandidate.Screens.Primary;
            if (screen is not null)
            {
                return screen.WorkingArea;
            }
        }

        if (anchorWindow?.Screens?.Primary is not null)
        {
            return anchorWindow.Screens.Primary.WorkingArea;
        }

        if (Screens?.Primary is not null)
        {
            return Screens.Primary.WorkingArea;
        }

        var fallbackReference = anchorCandidate ?? (TopLevel)this;
        return new PixelRect(0, 0, GetToastScreenWidth(fallbackReference) + GetToastScreenRightMargin(fallbackReference), GetToastCurrentHeight(fallbackReference) + GetToastScreenBottomMargin(fallbackReference));
    }

    /// <summary>
    /// Order of preference: the passed window if it is eligible, then the first eligible window
    /// that is active, then the main window, then the last eligible window in the lifetime's list.
    /// If none qualifies, the passed window is returned as is, which may be ineligible or null.
    /// </summary>
    protected static Window? ResolvePreferredToastAnchor(Window? anchorWindow)
    {
        if (IsEligibleToastAnchor(anchorWindow))
        {
            return anchorWindow;
        }

        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktopLifetime)
        {
            foreach (var candidate in desktopLifetime.Windows)
            {
                if (IsEligibleToastAnchor(candidate) && candidate.IsActive)
                {
                    return candidate;
                }
            }

            if (IsEligibleToastAnchor(desktopLifetime.MainWindow))
            {
                return desktopLifetime.MainWindow;
            }

            for (var index = desktopLifetime.Windows.Count - 1; index >= 0; index--)
            {
                var candidate = desktopLifetime.Windows[index];
                if (IsEligibleToastAnchor(candidate))
                {
                    return candidate;
                }
            }
        }

        return anchorWindow;
    }

    private static bool IsEligibleToastAnchor(Window? window)
    {
        // Excluding every toast window keeps toasts from anchoring to one another.
        return window is not null && window.IsVisible && window.WindowState != WindowState.Minimized && window is not GalvaRiaFloatingToastWindow;
    }

    /// <summary>
    /// The centre is converted through PointToScreen, with each coordinate kept at 1 DIP or more.
    /// If that throws, it falls back to Position plus the scaled half size.
    /// </summary>
    private static PixelPoint GetWindowScreenSamplePoint(Window window)
    {
        try
        {
            return window.PointToScreen(new Point(
                Math.Max(1, window.Bounds.Width / 2.0),
                Math.Max(1, window.Bounds.Height / 2.0)));
        }
        catch (ArgumentException)
        {
            // Window is no longer valid for coordinate queries; fall through.
        }
        catch (InvalidOperationException)
        {
            // Window is not in a state where screen coordinates can be queried.
        }

        var sampleX = ScaleDipToScreenUnits(window.Bounds.Width / 2.0, window);
        var sampleY = ScaleDipToScreenUnits(window.Bounds.Height / 2.0, window);
        return new PixelPoint(window.Position.X + Math.Max(1, sampleX), window.Position.Y + Math.Max(1, sampleY));
    }

    /// <summary>
    /// Non-positive, NaN or infinite input gives 0. Ceiling rounds up, so 17 DIP at scale 1.25
    /// becomes 22 pixels and 360 DIP becomes 450.
    /// </summary>
    private static int ScaleDipToScreenUnits(double dip, TopLevel topLevel)
    {
        var scale = ResolveScreenCoordinateScale(topLevel);
        if (dip <= 0 || double.IsNaN(dip) || double.IsInfinity(dip))
        {
            return 0;
        }

        return Math.Max(0, (int)Math.Ceiling(dip * scale));
    }

    /// <summary>
    /// Measures the scale by mapping two points 100 DIP apart. At 150% display scaling they land
    /// 150 pixels apart, giving 1.5. A null top level, an exception, or a zero or non-finite result
    /// all give 1.0.
    /// </summary>
    private static double ResolveScreenCoordinateScale(TopLevel? topLevel)
    {
        if (topLevel is null)
        {
            return 1.0;
        }

        try
        {
            var origin = topLevel.PointToScreen(new Point(0, 0));
            var offsetX = topLevel.PointToScreen(new Point(100, 0));
            var scale = Math.Abs(offsetX.X - origin.X) / 100.0;
            if (scale > 0 && !double.IsNaN(scale) && !double.IsInfinity(scale))
            {
                return scale;
            }
        }
        catch (ArgumentException)
        {
            // TopLevel has no attached screen context yet; fall back to DIP == screen pixels.
        }
        catch (InvalidOperationException)
        {
            // TopLevel is not in a state where screen coordinates can be queried.
        }

        return 1.0;
    }

    /// <summary>
    /// When no reference is given, each helper below scales by this window's own screen scale.
    /// </summary>
    protected int GetToastScreenWidth(TopLevel? coordinateReference = null) => ScaleDipToScreenUnits(ToastWidth, coordinateReference ?? this);

    protected int GetToastScreenRightMargin(TopLevel? coordinateReference = null) => ScaleDipToScreenUnits(RightMargin, coordinateReference ?? this);

    protected int GetToastScreenBottomMargin(TopLevel? coordinateReference = null) => ScaleDipToScreenUnits(BottomMargin, coordinateReference ?? this);

    protected int GetToastScreenTopMargin(TopLevel? coordinateReference = null) => ScaleDipToScreenUnits(TopMargin, coordinateReference ?? this);

    protected int GetToastScreenSlideDistance(TopLevel? coordinateReference = null) => ScaleDipToScreenUnits(SlideDistance, coordinateReference ?? this);

    protected int ConvertToastDipToScreenUnits(double dip, TopLevel? coordinateReference = null) => ScaleDipToScreenUnits(dip, coordinateReference ?? this);

    /// <summary>
    /// Returns a height in screen pixels that is never below the scaled MinToastHeight.
    /// </summary>
    protected int GetToastCurrentHeight(TopLevel? coordinateReference = null)
    {
        if (_toastContentRoot is null)
        {
            return ScaleDipToScreenUnits(MinToastHeight, coordinateReference ?? this);
        }

        var measuredHeight = Bounds.Height;
        // A height of 1 or less, or NaN, means this window has not been laid out. The content is
        // then measured at ToastWidth with unbounded height, and 2 DIP are added.
        if (measuredHeight <= 1 || double.IsNaN(measuredHeight))
        {
            _toastContentRoot.Measure(new Size(ToastWidth, double.PositiveInfinity));
            measuredHeight = _toastContentRoot.DesiredSize.Height + 2;
        }

        var measured = ScaleDipToScreenUnits(measuredHeight, coordinateReference ?? this);
        var minimum = ScaleDipToScreenUnits(MinToastHeight, coordinateReference ?? this);
        return Math.Max(minimum, measured);
    }

    /// <summary>
    /// Keeps the toast inset by the margin from each edge. When the toast is larger than the area,
    /// both bounds collapse to the margin. For example, a 300-pixel-tall toast in a 200-pixel area
    /// with margin 16 is pinned at Y + 16.
    /// </summary>
    private static PixelPoint ClampToWorkingArea(PixelPoint target, PixelRect workingArea, int windowWidth, int windowHeight, int margin)
    {
        var minX = workingArea.X + margin;
        // Max with the margin keeps the upper bound at or above the lower bound when the toast is
        // larger than the working area.
        var maxX = workingArea.X + Math.Max(workingArea.Width - windowWidth - margin, margin);
        var minY = workingArea.Y + margin;
        var maxY = workingArea.Y + Math.Max(workingArea.Height - windowHeight - margin, margin);
        return new PixelPoint(Math.Clamp(target.X, minX, maxX), Math.Clamp(target.Y, minY, maxY));
    }

    /// <summary>
    /// Runs 16 frames; an 800 ms duration gives 50 ms per frame. Each frame writes an eased
    /// position and opacity through the dispatcher. The version is checked only between frames, so
    /// a frame that was already dispatched still applies.
    /// </summary>
    private async Task AnimateWindowAsync(
        PixelPoint start,
        PixelPoint target,
        double startOpacity,
        double targetOpacity,
        TimeSpan duration,
        int version)
    {
        for (var frame = 1; frame <= DefaultFrameCount; frame++)
        {
            if (version != _animationVersion)
            {
                return;
            }

            var progress = EaseInOutCubic(frame / (double)DefaultFrameCount);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                Position = new PixelPoint(
                    Lerp(start.X, target.X, progress),
                    Lerp(start.Y, target.Y, progress));
                Opacity = startOpacity + ((targetOpacity - startOpacity) * progress);
            }, DispatcherPriority.Background);

            // ConfigureAwait(false) lets the loop resume off the UI thread, which is why every
            // property write goes through the dispatcher.
            await Task.Delay(duration / DefaultFrameCount).ConfigureAwait(false);
        }

        // The final exact state is written only if no newer call has taken over.
        if (version == _animationVersion)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                Position = target;
                Opacity = targetOpacity;
            }, DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Returns at once if the window is already at the target. Opacity is never touched here.
    /// </summary>
    private async Task AnimateWindowMoveAsync(PixelPoint target, TimeSpan duration, int version)
    {
        var start = Position;
        if (start == target)
        {
            return;
        }

        for (var frame = 1; frame <= DefaultFrameCount; frame++)
        {
            if (version != _animationVersion)
            {
                return;
            }

            var progress = EaseInOutCubic(frame / (double)DefaultFrameCount);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                Position = new PixelPoint(
                    Lerp(start.X, target.X, progress),
                    Lerp(start.Y, target.Y, progress));
            }, DispatcherPriority.Background);

            await Task.Delay(duration / DefaultFrameCount).ConfigureAwait(false);
        }

        if (version == _animationVersion)
        {
            await Dispatcher.UIThread.InvokeAsync(() => Position = target, DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Rounds to the nearest pixel. Moving from 1960 to 1544 at progress 0.5 gives 1752.
    /// </summary>
    private static int Lerp(int from, int to, double progress) => (int)Math.Round(from + ((to - from) * progress));

    /// <summary>
    /// Frame 4 of 16 (0.25) maps to 0.0625, 0.75 maps to 1 - 0.125/2 = 0.9375, and 1 maps to
    /// exactly 1.
    /// </summary>
    private static double EaseInOutCubic(double value)
    {
        return value < 0.5
            ? 4 * value * value * value
            : 1 - (Math.Pow((-2 * value) + 2, 3) / 2);
    }

    private readonly record struct PositionTargets(PixelPoint Start, PixelPoint Target);
}

/*
 * Computes where a floating popout window should sit and how big it may be, then keeps it inside
 * the screen's work area as conditions change. Sizes are worked out in device-independent units
 * (DIPs), and positions are turned into screen pixels by multiplying by the render scaling. The
 * static placement helper makes the first placement from the owner window, and then refits,
 * resizes by key and keeps the window inside later on. The window calls that helper whenever its
 * scaling, position or screens change, or when an arrow key is pressed on its title bar. A guard
 * flag stops those calls from starting themselves again.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Product.Shell.Copilot;
using GalvaRia.UI;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// Position is in screen pixels; Width, Height and MinWidth are in DIPs, ready to assign to a
/// Window.
/// </summary>
public readonly record struct DshPopoutPlacement(
    PixelPoint Position, double Width, double Height, double MinWidth);

public static class DshCopilotPopoutPlacement
{
    public static DshPopoutPlacement Resolve(
        PixelPoint ownerPosition,
        double ownerWidthDip,
        double ownerHeightDip,
        double scaling,
        PixelRect workArea,
        CopilotRect? requested = null)
    {
        // A non-finite or non-positive scaling would make the divisions below NaN or infinite, so
        // 1 is used instead.
        if (!double.IsFinite(scaling) || scaling <= 0) scaling = 1;
        double screenWidth = Math.Max(1, workArea.Width / scaling);
        double screenHeight = Math.Max(1, workArea.Height / scaling);
        // An unusable owner size is replaced by the whole work area, so the layout rules still get
        // positive dimensions.
        if (!double.IsFinite(ownerWidthDip) || ownerWidthDip <= 0) ownerWidthDip = screenWidth;
        if (!double.IsFinite(ownerHeightDip) || ownerHeightDip <= 0) ownerHeightDip = screenHeight;
        var rect = requested ?? CopilotLayoutRules.GetDefaultFloatingRect(ownerWidthDip, ownerHeightDip);
        var clamp = CopilotLayoutRules.ClampFloatingRect(rect, ownerWidthDip, ownerHeightDip);
        // When the rect cannot fit the owner, a fixed 1020x680 rect at the owner origin is used;
        // the clamps below still shrink it to the screen.
        rect = clamp.CanFit ? clamp.Rect : new CopilotRect(0, 0, 1020, 680);
        // Example: owner width 300 gives min(320, 284) = 284; owner width 1200 gives 320. Both are
        // then capped by the screen width and floored at 1.
        double minWidth = Math.Max(1, Math.Min(Math.Min(320, ownerWidthDip - 16), screenWidth));
        double width = Math.Clamp(rect.Width, minWidth, screenWidth);
        double height = Math.Clamp(rect.Height, 1, screenHeight);
        // rect.X and rect.Y are offsets from the owner's top-left, scaled to pixels before they
        // are added to the owner position.
        var point = new PixelPoint(
            ClampPixel(ownerPosition.X + (int)Math.Round(rect.X * scaling), workArea.X, workArea.Right, width * scaling),
            ClampPixel(ownerPosition.Y + (int)Math.Round(rect.Y * scaling), workArea.Y, workArea.Bottom, height * scaling));
        return new DshPopoutPlacement(point, width, height, minWidth);
    }

    public static double ResizeWidth(
        double currentWidth,
        int direction,
        bool shift,
        double minWidth,
        double maxWidth)
    {
        double step = CopilotLayoutRules.GetKeyboardResizeStep(shift);
        // Math.Sign makes the size of the direction irrelevant, and 0 means no change. Raising the
        // upper bound to minWidth stops Math.Clamp from throwing when the screen is narrower than
        // the minimum.
        return Math.Clamp(currentWidth + (Math.Sign(direction) * step), minWidth, Math.Max(minWidth, maxWidth));
    }

    /// <summary>
    /// Unlike Resolve, this keeps the window's current position and size and only shrinks them and
    /// moves them back on screen.
    /// </summary>
    public static DshPopoutPlacement Refit(
        PixelPoint position,
        double widthDip,
        double heightDip,
        double ownerWidthDip,
        double scaling,
        PixelRect workArea)
    {
        if (!double.IsFinite(scaling) || scaling <= 0) scaling = 1;
        double screenWidth = Math.Max(1, workArea.Width / scaling);
        double screenHeight = Math.Max(1, workArea.Height / scaling);
        if (!double.IsFinite(ownerWidthDip) || ownerWidthDip <= 0) ownerWidthDip = screenWidth;
        double minWidth = Math.Max(1, Math.Min(Math.Min(320, ownerWidthDip - 16), screenWidth));
        double width = Math.Clamp(widthDip, minWidth, screenWidth);
        double height = Math.Clamp(heightDip, 1, screenHeight);
        return new DshPopoutPlacement(KeepInside(position, width, height, scaling, workArea), width, height, minWidth);
    }

    public static PixelPoint KeepInside(
        PixelPoint position,
        double widthDip,
        double heightDip,
        double scaling,
        PixelRect workArea)
    {
        if (!double.IsFinite(scaling) || scaling <= 0) scaling = 1;
        return new PixelPoint(
            ClampPixel(position.X, workArea.X, workArea.Right, widthDip * scaling),
            ClampPixel(position.Y, workArea.Y, workArea.Bottom, heightDip * scaling));
    }

    /// <summary>
    /// Returns the largest start coordinate at which a span of sizePixels still ends by high.
    /// Example: high 1920 and size 400.2 give a last start of 1519, so 1600 becomes 1519. If the
    /// span is wider than the area, the window snaps to low.
    /// </summary>
    private static int ClampPixel(int value, int low, int high, double sizePixels)
    {
        int latest = high - (int)Math.Ceiling(sizePixels);
        return latest < low ? low : Math.Clamp(value, low, latest);
    }
}

public class DshCopilotPopoutWindow : Window
{
    private readonly FxBorder _slot = new();
    private readonly FxButton _menuButton = new() { Content = "⋯" };
    private readonly FxBorder _bar = new() { Focusable = true, Height = 32, Padding = new Thickness(12, 0, 4, 0) };
    /// <summary>
    /// Called when the user chooses the embed item in the menu.
    /// </summary>
    private readonly System.Action _requestEmbed;
    /// <summary>
    /// Fallback source of the work area; it is cleared on close.
    /// </summary>
    private Func<PixelRect>? _workArea;
    /// <summary>
    /// Last positive owner width passed to Refit. While it is still 0, the placement helper uses
    /// the screen width.
    /// </summary>
    private double _ownerWidthDip;
    /// <summary>
    /// Setting Width or Position raises events that lead back into Refit, so this flag stops that
    /// recursion.
    /// </summary>
    private bool _refitting;
    private bool _closed;
    /// <summary>
    /// Work area at the last refit, used to skip repeat notifications for an unchanged screen.
    /// </summary>
    private PixelRect _lastArea;
    private Screens? _screens;

    public DshCopilotPopoutWindow(
        DshPopoutPlacement placement,
        Func<PixelRect> workArea,
        System.Action requestEmbed)
    {
        _requestEmbed = requestEmbed;
        _workArea = workArea;
        Title = "Dsh";
        WindowStartupLocation = WindowStartupLocation.Manual;
        Position = placement.Position;
        Width = placement.Width;
        Height = placement.Height;
        MinWidth = placement.MinWidth;

        var title = new FxTextBlock { Text = "Dsh", VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        title.SetForegroundKey("Brush.TextPrimary");
        _menuButton.Click += (_, _) => ShowMenu();
        FxGrid ds = new()
        {
            ColumnDefinitions = new global::Avalonia.Controls.ColumnDefinitions("*,Auto"),
        };
        Grid.SetColumn(_menuButton, 1);
        ds.Children.Add(title);
        ds.Children.Add(_menuButton);
        _bar.Child = ds;
        _bar.SetBackgroundKey("Brush.SurfaceSecondary");
        _bar.PointerPressed += OnBarPointerPressed;
        _bar.KeyDown += OnBarKeyDown;
        FxGrid panel = new()
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
        };
        Grid.SetRow(_slot, 1);
        panel.Children.Add(_bar);
        panel.Children.Add(_slot);
        Content = panel;

        ScalingChanged += (_, _) => Refit();
        // Dragging onto another monitor changes the work area, so each move checks whether a refit
        // is needed.
        PositionChanged += (_, _) => NotifyWorkAreaChanged();
        Opened += (_, _) =>
        {
            // The area is recorded first so that the first PositionChanged does not refit
            // needlessly.
            _lastArea = CurrentWorkArea();
            // Subscribes to screen changes only once, and never after the window has closed.
            if (_closed || _screens is not null) return;
            _screens = Screens;
            if (_screens is null) return;
            _screens.Changed += OnScreensChanged;
            ScreensHandlerCount++;
        };
        Closed += (_, _) =>
        {
            _closed = true;
            // Unsubscribes so the Screens object no longer holds this window, and keeps
            // ScreensHandlerCount balanced.
            if (_screens is not null)
            {
                _screens.Changed -= OnScreensChanged;
                ScreensHandlerCount--;
            }
            _screens = null;
            // Removes the browser control from this window so it can be parented elsewhere after
            // closing.
            _slot.Child = null;
            _workArea = null;
        };
    }

    public Control? Browser => _slot.Child;
    public void AttachBrowser(Control browser) => _slot.Child = browser;

    public static DshPopoutPlacement ResolveFor(Window owner) =>
        DshCopilotPopoutPlacement.Resolve(
            owner.Position, owner.ClientSize.Width, owner.ClientSize.Height,
            owner.RenderScaling, WorkAreaOf(owner));

    public static PixelRect WorkAreaOf(Window window)
    {
        // A window that is not on any screen yields an empty rect, so the window's own pixel
        // bounds are used instead.
        PixelRect working = window.Screens.ScreenFromWindow(window)?.WorkingArea ?? default;
        if (working.Width > 0 && working.Height > 0) return working;
        double scaling = window.RenderScaling;
        return new PixelRect(
            window.Position,
            new PixelSize(Math.Max(1, (int)(window.Bounds.Width * scaling)), Math.Max(1, (int)(window.Bounds.Height * scaling))));
    }

    /// <summary>
    /// Handles only Left and Right with no Ctrl, Meta or Alt held. Returning false lets other keys
    /// keep propagating. Shift selects the step size, and the maximum width is the work area width
    /// in DIPs.
    /// </summary>
    public bool TryResizeByKey(Key key, KeyModifiers modifiers)
    {
        if (key != Key.Left && key != Key.Right) return false;
        if ((modifiers & (KeyModifiers.Control | KeyModifiers.Meta | KeyModifiers.Alt)) != 0) return false;
        var area = CurrentWorkArea();
        double scaling = RenderScaling > 0 ? RenderScaling : 1;
        double width = DshCopilotPopoutPlacement.ResizeWidth(
            Bounds.Width > 0 ? Bounds.Width : Width,
            key == Key.Right ? 1 : -1,
            (modifiers & KeyModifiers.Shift) != 0,
            MinWidth,
            area.Width / scaling);
        Width = width;
        // After a width change, the window is moved left if needed so its right edge stays on
        // screen.
        Position = DshCopilotPopoutPlacement.KeepInside(
            Position, width, Bounds.Height > 0 ? Bounds.Height : Height, scaling, area);
        return true;
    }

    private PixelRect CurrentWorkArea()
    {
        // Lookup order: this window's own screen, then the supplied delegate, then this window's
        // own bounds.
        var probed = ProbeOwnWorkArea();
        if (probed is { Width: > 0, Height: > 0 } area) return area;
        var fallback = _workArea?.Invoke() ?? default;
        return fallback.Width > 0 && fallback.Height > 0 ? fallback : WorkAreaOf(this);
    }

    /// <summary>
    /// Virtual, so a subclass can supply a different work area probe.
    /// </summary>
    protected virtual PixelRect? ProbeOwnWorkArea() => Screens.ScreenFromWindow(this)?.WorkingArea;
    public int ScreensHandlerCount { get; private set; }
    /// <summary>
    /// Screen changes always refit, even when the recorded area looks unchanged.
    /// </summary>
    private void OnScreensChanged(object? sender, EventArgs e) => NotifyWorkAreaChanged(force: true);

    public void NotifyWorkAreaChanged(bool force = false)
    {
        if (_closed) return;
        var area = CurrentWorkArea();
        if (!force && area == _lastArea) return;
        _lastArea = area;
        Refit();
    }

    public void Refit(double? ownerWidthDip = null, bool moveOrigin = true)
    {
        if (_refitting) return;
        // Null or non-positive values keep the previously stored owner width.
        if (ownerWidthDip is > 0) _ownerWidthDip = ownerWidthDip.Value;
        _refitting = true;
        try
        {
            double scaling = RenderScaling > 0 ? RenderScaling : 1;
            var result = DshCopilotPopoutPlacement.Refit(Position,
                Bounds.Width > 0 ? Bounds.Width : Width, Bounds.Height > 0 ? Bounds.Height : Height,
                _ownerWidthDip, scaling, CurrentWorkArea());
            MinWidth = result.MinWidth;
            // Sub-pixel differences of up to 0.5 DIP are ignored, so rounding does not cause
            // repeated size assignments and layout passes.
            if (Math.Abs(Width - result.Width) > 0.5) Width = result.Width;
            if (Math.Abs(Height - result.Height) > 0.5) Height = result.Height;
            // With moveOrigin false, only the size is corrected and the window stays where it is.
            if (moveOrigin && Position != result.Position) Position = result.Position;
        }
        finally { _refitting = false; }
    }

    private void OnBarKeyDown(object? sender, KeyEventArgs e)
    {
        if (TryResizeByKey(e.Key, e.KeyModifiers)) e.Handled = true;
    }

    private void OnBarPointerPressed(object? sender, global::Avalonia.Input.PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(_bar).Properties.IsLeftButtonPressed) return;
        // Focusing the bar routes later arrow keys to OnBarKeyDown for keyboard resizing.
        _bar.Focus();
        BeginMoveDrag(e);
    }

    private void ShowMenu()
    {
        var builder = new FxContextMenuBuilder(FxContextMenuVariant.Transparent);
        // The check item shows the current Topmost value and toggles it; the second item runs the
        // embed request.
        builder.AddCheckItem("始终置顶", Topmost, () => Topmost = !Topmost);
        builder.AddItem("嵌入客户端", _requestEmbed, true);
        builder.Build().Open(_menuButton);
    }
}

/*
 * Computes the layout geometry for the Copilot panel. For a given page width it gives the embedded
 * side panel's default width and its allowed width range. It gives keyboard resize step sizes. For
 * the detached floating panel it gives a default rectangle and keeps a requested rectangle inside
 * the window. GetEmbeddedWidthRange builds a CopilotEmbeddedWidthRange, and its TryClamp applies
 * those bounds to a width the user asks for. A page or window size that is not positive and finite
 * throws ArgumentOutOfRangeException.
 */
namespace GalvaRia.Product.Shell.Copilot;

public readonly record struct CopilotPanelSnapshot(
    CopilotDockSide DockSide,
    bool IsDetached,
    double EmbeddedWidthDip);

public readonly record struct CopilotRect(double X, double Y, double Width, double Height);

public readonly record struct CopilotEmbeddedWidthRange(
    double MinimumDip,
    double MaximumDip,
    bool CanFitBothRegions)
{
    /// <summary>
    /// Returns false and leaves the request unchanged when the page cannot fit both regions or the
    /// request is NaN or infinite. Otherwise it clamps the request, so 700 with a range of 360..640
    /// becomes 640. Math.Clamp throws when the minimum is above the maximum. For a range from
    /// GetEmbeddedWidthRange, a true CanFitBothRegions means MaximumDip is at least MinimumDip.
    /// </summary>
    public bool TryClamp(double requestedWidthDip, out double widthDip)
    {
        widthDip = requestedWidthDip;
        if (!CanFitBothRegions || !double.IsFinite(requestedWidthDip))
        {
            return false;
        }

        widthDip = Math.Clamp(requestedWidthDip, MinimumDip, MaximumDip);
        return true;
    }
}

public readonly record struct CopilotFloatingRectClampResult(bool CanFit, CopilotRect Rect);

/// <summary>
/// Pure geometry rules for the Copilot desktop layout.
/// </summary>
public static class CopilotLayoutRules
{
    public const double MinimumEmbeddedWidthDip = 360;

    public const double MaximumEmbeddedWidthDip = 640;

    public const double DefaultEmbeddedWidthRatio = 0.285d;

    public const double DefaultEmbeddedMaximumWidthDip = 488;

    public const double PageGutterWidthDip = 12;

    public const double MinimumBusinessWidthDip = 640;

    public const double KeyboardResizeStepDip = 10;

    public const double ShiftKeyboardResizeStepDip = 40;

    public const double DefaultFloatingWidthDip = 1020;

    public const double DefaultFloatingMaximumHeightDip = 680;

    public const double CardCornerRadiusDip = 12;

    public const double ContentCardRightMarginDip = 10;

    public const double HomeContentCardRightMarginDip = 8;

    public const double ContentCardTopMarginDip = 0;

    public const double ContentCardBottomMarginDip = 8;

    public const double CardWorkspaceGapDip = 8;

    public const double CardBottomGapDip = 12;

    /// <summary>
    /// Takes 28.5% of the page width and clamps it to 360..488. A 1400 page gives 399, a 1000 page
    /// gives 360 and a 2000 page gives 488. It does not check the business-region limit that
    /// GetEmbeddedWidthRange applies.
    /// </summary>
    public static double GetDefaultEmbeddedWidth(double pageWidthDip)
    {
        ValidatePositiveFinite(pageWidthDip, nameof(pageWidthDip));
        return Math.Clamp(pageWidthDip * DefaultEmbeddedWidthRatio,
            MinimumEmbeddedWidthDip,
            DefaultEmbeddedMaximumWidthDip);
    }

    /// <summary>
    /// The maximum is whatever is left after the gutter and the 640 business minimum, capped at
    /// 640. A 1400 page gives 640 and a 1200 page gives 548. A 1000 page gives 348, below the 360
    /// minimum, so the range reports that both regions cannot fit; 1012 is the narrowest page that
    /// fits.
    /// </summary>
    public static CopilotEmbeddedWidthRange GetEmbeddedWidthRange(double pageWidthDip)
    {
        ValidatePositiveFinite(pageWidthDip, nameof(pageWidthDip));
        var maximum = Math.Min(MaximumEmbeddedWidthDip,
            pageWidthDip - PageGutterWidthDip - MinimumBusinessWidthDip);
        return new CopilotEmbeddedWidthRange(
            MinimumEmbeddedWidthDip,
            maximum,
            maximum >= MinimumEmbeddedWidthDip);
    }

    public static double GetKeyboardResizeStep(bool shiftPressed) =>
        shiftPressed ? ShiftKeyboardResizeStepDip : KeyboardResizeStepDip;

    /// <summary>
    /// The panel is centred horizontally at a fixed top of 64. Its width is capped at 1020 with 16
    /// left free, and its height is capped at 680 with 80 left free. A 1280x800 window gives (130,
    /// 64, 1020, 680).
    /// </summary>
    public static CopilotRect GetDefaultFloatingRect(double windowWidthDip, double windowHeightDip)
    {
        ValidatePositiveFinite(windowWidthDip, nameof(windowWidthDip));
        ValidatePositiveFinite(windowHeightDip, nameof(windowHeightDip));

        var width = Math.Min(DefaultFloatingWidthDip, Math.Max(0, windowWidthDip - 16));
        var height = Math.Min(DefaultFloatingMaximumHeightDip, Math.Max(0, windowHeightDip - 80));
        return new CopilotRect(Math.Max(0, (windowWidthDip - width) / 2), 64, width, height);
    }

    /// <summary>
    /// The 8 margin per side limits only the size; the position may still touch the window edges.
    /// Width is at least 320 unless the window is narrower, and height is at least 1. For example,
    /// a window of 1000x700 with rect (900, -20, 400, 900) gives width 400, height 684 and position
    /// (600, 0).
    /// </summary>
    public static CopilotFloatingRectClampResult ClampFloatingRect(CopilotRect rect,
        double windowWidthDip,
        double windowHeightDip)
    {
        ValidatePositiveFinite(windowWidthDip, nameof(windowWidthDip));
        ValidatePositiveFinite(windowHeightDip, nameof(windowHeightDip));
        // Each component is checked on its own, but any failure names the whole rect parameter.
        ValidateFinite(rect.X, nameof(rect));
        ValidateFinite(rect.Y, nameof(rect));
        ValidateFinite(rect.Width, nameof(rect));
        ValidateFinite(rect.Height, nameof(rect));

        var margin = 8.0;
        var maximumWidth = windowWidthDip - 2 * margin;
        var maximumHeight = windowHeightDip - 2 * margin;
        // A window 16 or smaller in either dimension has no room, so it returns CanFit false with
        // a default rect.
        if (maximumWidth <= 0 || maximumHeight <= 0)
        {
            return new CopilotFloatingRectClampResult(false, default);
        }

        var minimumWidth = Math.Min(320, maximumWidth);
        var width = Math.Clamp(rect.Width, minimumWidth, maximumWidth);
        var height = Math.Clamp(rect.Height, 1, maximumHeight);
        var x = Math.Clamp(rect.X, 0, windowWidthDip - width);
        var y = Math.Clamp(rect.Y, 0, windowHeightDip - height);
        return new CopilotFloatingRectClampResult(true, new CopilotRect(x, y, width, height));
    }

    private static void ValidatePositiveFinite(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value <= 0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }

    private static void ValidateFinite(double value, string parameterName)
    {
        if (!double.IsFinite(value))
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}

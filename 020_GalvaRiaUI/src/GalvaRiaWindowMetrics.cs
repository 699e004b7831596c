namespace GalvaRia.UI;

/// <summary>
/// Shared layout metrics for GalvaRia standard windows and main-panels.
/// </summary>
public static class GalvaRiaWindowMetrics
{
    /// <summary>
    /// Full height of the custom title bar.
    /// </summary>
    public const double TitleBarHeight = 37;

    /// <summary>
    /// Visibility width of the fixed-size left icon navigation. The wider hit area
    /// is positioned by FxMainPanel when the panel is closed.
    /// </summary>
    public const double LeftNavigationWidth = 56;

    /// <summary>
    /// Width reserved on macOS so the native traffic lights do not overlap titlebar actions.
    /// </summary>
    public const double MacTrafficLightReservedWidth = 78;

    /// <summary>
    /// Width reserved on Windows/Linux for system caption buttons when native caption areas are retained.
    /// </summary>
    public const double WindowsCaptionControlsReservedWidth = 170;

    /// <summary>
    /// Demo-standard window corner radius.
    /// </summary>
    public const double WindowCornerRadius = 8;
}

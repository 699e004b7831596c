/*
 * Holds the sizing, font key and visibility settings for a security header layout, and picks one
 * of three presets by available width. The presets differ in padding, detail font size key, detail
 * label width, detail column count (1, 2 or 3) and watch-list size. All three share the same
 * visibility flags, with the watch-list button turned off.
 */
using Avalonia;
using Avalonia.Media;

namespace GalvaRia.Widgets;

internal readonly record struct SecurityHeaderLayoutStyle(
    Thickness Padding,
    Thickness TagPadding,
    Thickness WatchListPadding,
    string CodeFontSizeKey,
    string NameFontSizeKey,
    string LatestFontSizeKey,
    string ChangeFontSizeKey,
    double QuoteLineHeightPadding,
    string TagFontSizeKey,
    string DetailFontSizeKey,
    double DetailLineHeightPadding,
    double DetailLabelWidth,
    int DetailColumnCount,
    double DetailRowSpacing,
    double DetailColumnSpacing,
    double ExpandButtonHeight,
    double TagHeight,
    double WatchListMinWidth,
    double WatchListHeight,
    bool ShowMarketTag,
    bool ShowWatchListButton,
    bool ShowAuxiliaryTags,
    bool ShowExtendedTags,
    bool ShowRiseDetails,
    bool ShowDetailGrid)
{
    /// <summary>
    /// All three presets pass this value as their ExpandButtonHeight.
    /// </summary>
    private const double ExpandOverlayReservedHeight = 16d;

    private static SecurityHeaderLayoutStyle Compact { get; } = new(
        new Thickness(6, 4, 6, 4),
        new Thickness(4, 0, 4, 0),
        new Thickness(6, 0, 6, 0),
        "font-size.md",
        "font-size.md",
        "font-size.display",
        "font-size.sm",
        4,
        "font-size.xs",
        "font-size.xs",
        4,
        42,
        1,
        6,
        12,
        ExpandOverlayReservedHeight,
        17,
        44,
        18,
        true,
        false,
        true,
        true,
        true,
        true);

    private static SecurityHeaderLayoutStyle Medium { get; } = new(
        new Thickness(6, 4, 6, 4),
        new Thickness(4, 0, 4, 0),
        new Thickness(6, 0, 6, 0),
        "font-size.md",
        "font-size.md",
        "font-size.display",
        "font-size.sm",
        4,
        "font-size.xs",
        "font-size.sm",
        4,
        48,
        2,
        6,
        12,
        ExpandOverlayReservedHeight,
        17,
        46,
        20,
        true,
        false,
        true,
        true,
        true,
        true);

    private static SecurityHeaderLayoutStyle Expanded { get; } = new(
        new Thickness(8, 4, 8, 4),
        new Thickness(6, 1, 6, 1),
        new Thickness(8, 0, 8, 0),
        "font-size.md",
        "font-size.md",
        "font-size.display",
        "font-size.sm",
        4,
        "font-size.xs",
        "font-size.sm",
        4,
        50,
        3,
        6,
        12,
        ExpandOverlayReservedHeight,
        17,
        48,
        22,
        true,
        false,
        true,
        true,
        true,
        true);

    /// <summary>
    /// Always the widest preset, whatever the size. ApplySectionStyle in the detail cell uses it.
    /// </summary>
    public static SecurityHeaderLayoutStyle Standard => Expanded;

    /// <summary>
    /// The thresholds are exclusive upper bounds: a width of 279 gives Compact, 280 to 419 gives
    /// Medium, and 420 or more gives Expanded. A NaN width fails both comparisons and also yields
    /// Expanded.
    /// </summary>
    public static SecurityHeaderLayoutStyle Resolve(Size size)
    {
        if (size.Width < 280)
            return Compact;

        if (size.Width < 420)
            return Medium;

        return Expanded;
    }
}

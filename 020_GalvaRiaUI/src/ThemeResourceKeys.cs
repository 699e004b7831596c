namespace GalvaRia.UI;

/// <summary>
/// Central registry of Avalonia resource/brush keys that reference semantic color tokens.
/// The keys are color-role names, not palette names.
/// </summary>
public static class ThemeResourceKeys
{
    public const string PrimaryColor = "Color.BrandPrimary";
    /// <summary>
    /// Each role has a Color key and a Brush key with a different naming scheme: Color keys are
    /// dotted semantic names, while Brush keys are bare names.
    /// </summary>
    public const string PrimaryBrush = "PrimaryBrush";

    /// <summary>
    /// Background maps to SurfaceBase and Surface to SurfaceElevated, so the constant names and
    /// their tokens differ.
    /// </summary>
    public const string BackgroundColor = "Color.SurfaceBase";
    public const string BackgroundBrush = "BackgroundBrush";

    public const string SurfaceColor = "Color.SurfaceElevated";
    public const string SurfaceBrush = "SurfaceBrush";

    public const string BorderColor = "Color.BorderDefault";
    public const string BorderBrush = "BorderBrush";

    public const string TextPrimaryColor = "Color.TextPrimary";
    public const string TextPrimaryBrush = "TextPrimaryBrush";

    public const string TextSecondaryColor = "Color.TextSecondary";
    public const string TextSecondaryBrush = "TextSecondaryBrush";

    public const string FocusRingColor = "Color.FocusRing";
    public const string FocusRingBrush = "FocusRingBrush";

    /// <summary>Shadow colors must be sourced from the shadow semantics, never a raw palette token.</summary>
    public const string ShadowSmColor = "ShadowSmColor";
    /// <summary>
    /// Shadow keys are plain names with no Color prefix, unlike the roles above.
    /// </summary>
    public const string ShadowSmBrush = "ShadowSmBrush";

    public const string ShadowMdColor = "ShadowMdColor";
    public const string ShadowMdBrush = "ShadowMdBrush";

    public const string ShadowLgColor = "ShadowLgColor";
    public const string ShadowLgBrush = "ShadowLgBrush";
}

/*
 * Holds the string keys that button styling values are looked up under, so components name a key
 * instead of holding a color or size. Each key starts with Component.button, then may add a
 * variant or size segment, then names the property, often with a suffix such as Brush. Brush keys
 * are split by variant and state, and metric keys by four sizes: small, medium, large and
 * extra-large. Because these are const, callers get a copy of each value at build time, so
 * renaming a key means rebuilding every assembly that uses it.
 */
namespace GalvaRia.UI;

/// <summary>
/// Button component-level token keys.
/// Components reference these keys, not raw color values or semantic Tailwind classes.
/// </summary>
public static class ComponentButtonTokenKeys
{
    // ― Component button background / foreground / border ― 
    public const string DefaultBackgroundBrush = "Component.button.background.Brush";
    /// <summary>
    /// Default-variant keys have no variant segment, while primary and secondary keys insert theirs
    /// right after button.
    /// </summary>
    public const string DefaultForegroundBrush = "Component.button.foreground.Brush";
    public const string DefaultBorderBrush = "Component.button.border.Brush";
    public const string DefaultHoverBackgroundBrush = "Component.button.hoverBackground.Brush";
    public const string DefaultPressedBackgroundBrush = "Component.button.pressedBackground.Brush";

    /// <summary>
    /// Primary has the same five keys as the default set: background, foreground and border at
    /// rest, plus separate hover and pressed backgrounds.
    /// </summary>
    public const string PrimaryBackgroundBrush = "Component.button.primary.background.Brush";
    public const string PrimaryForegroundBrush = "Component.button.primary.foreground.Brush";
    public const string PrimaryBorderBrush = "Component.button.primary.border.Brush";
    public const string PrimaryHoverBackgroundBrush = "Component.button.primary.hoverBackground.Brush";
    public const string PrimaryPressedBackgroundBrush = "Component.button.primary.pressedBackground.Brush";

    public const string SecondaryBackgroundBrush = "Component.button.secondary.background.Brush";
    public const string SecondaryForegroundBrush = "Component.button.secondary.foreground.Brush";
    public const string SecondaryBorderBrush = "Component.button.secondary.border.Brush";
    public const string SecondaryHoverBackgroundBrush = "Component.button.secondary.hoverBackground.Brush";
    public const string SecondaryPressedBackgroundBrush = "Component.button.secondary.pressedBackground.Brush";

    /// <summary>
    /// The disabled set has only background, foreground and border keys, with no hover or pressed
    /// entries.
    /// </summary>
    public const string DisabledBackgroundBrush = "Component.button.disabled.background.Brush";
    public const string DisabledForegroundBrush = "Component.button.disabled.foreground.Brush";
    public const string DisabledBorderBrush = "Component.button.disabled.border.Brush";

    /// <summary>
    /// There is one focus border key for every variant, with no per-variant focus brush.
    /// </summary>
    public const string FocusBorderBrush = "Component.button.focusBorder.Brush";

    // ― Border radius ― 
    public const string RadiusSmall = "Component.button.small.Radius.Medium";
    /// <summary>
    /// Every radius key ends in Radius.Medium, including the small, large and extra-large ones, so
    /// only the size segment tells them apart.
    /// </summary>
    public const string RadiusMedium = "Component.button.medium.Radius.Medium";
    public const string RadiusLarge = "Component.button.large.Radius.Medium";
    public const string RadiusExtraLarge = "Component.button.extra-large.Radius.Medium";

    // ― Padding ― 
    public const string PaddingXSmall = "Component.button.small.Padding.X";
    /// <summary>
    /// Each size has separate X and Y padding keys plus a combined key with no axis suffix, three
    /// keys in all.
    /// </summary>
    public const string PaddingYSmall = "Component.button.small.Padding.Y";
    public const string PaddingSmall = "Component.button.small.Padding";

    public const string PaddingXMedium = "Component.button.medium.Padding.X";
    public const string PaddingYMedium = "Component.button.medium.Padding.Y";
    public const string PaddingMedium = "Component.button.medium.Padding";

    public const string PaddingXLarge = "Component.button.large.Padding.X";
    public const string PaddingYLarge = "Component.button.large.Padding.Y";
    public const string PaddingLarge = "Component.button.large.Padding";

    public const string PaddingXExtraLarge = "Component.button.extra-large.Padding.X";
    /// <summary>
    /// Only extra-large has this additional Wide horizontal padding key.
    /// </summary>
    public const string PaddingXExtraLargeWide = "Component.button.extra-large.Padding.X.Wide";
    public const string PaddingYExtraLarge = "Component.button.extra-large.Padding.Y";
    public const string PaddingExtraLarge = "Component.button.extra-large.Padding";

    // ― Height ― 
    public const string HeightSmall = "Component.button.small.Height";
    /// <summary>
    /// Height, font size and icon size keys each cover the same four size segments as radius and
    /// padding.
    /// </summary>
    public const string HeightMedium = "Component.button.medium.Height";
    public const string HeightLarge = "Component.button.large.Height";
    public const string HeightExtraLarge = "Component.button.extra-large.Height";

    // ― Font size ― 
    public const string FontSizeSmall = "Component.button.small.FontSize";
    public const string FontSizeMedium = "Component.button.medium.FontSize";
    public const string FontSizeLarge = "Component.button.large.FontSize";
    public const string FontSizeExtraLarge = "Component.button.extra-large.FontSize";

    // ― Icon size (leading/trailing icon when present) ― 
    public const string IconSizeSmall = "Component.button.small.IconSize";
    /// <summary>
    /// Icon size keys are set per size, while the icon-to-text gap below is a single key shared by
    /// all sizes.
    /// </summary>
    public const string IconSizeMedium = "Component.button.medium.IconSize";
    public const string IconSizeLarge = "Component.button.large.IconSize";
    public const string IconSizeExtraLarge = "Component.button.extra-large.IconSize";

    // ― Icon gap between icon and text ― 
    public const string IconGap = "Component.button.Gap";
    
    // ― Text appearance tokens (used by FxButton.Text.*.css variants) ―
    // Text base
    public const string TextPrimaryForegroundBrush = "Component.button.text.primary.foreground.Brush";
    /// <summary>
    /// The text primary set has foregrounds for rest, hover and pressed, but it defines no
    /// background or border key.
    /// </summary>
    public const string TextPrimaryHoverForegroundBrush = "Component.button.text.primary.hoverForeground.Brush";
    public const string TextPrimaryPressedForegroundBrush = "Component.button.text.primary.pressedForeground.Brush";

    // Leading icon
    public const string TextSecondaryIconForegroundBrush = "Component.button.text.secondary.iconForeground.Brush";

    // Trailing icon
    public const string TextTrailingIconForegroundBrush = "Component.button.text.trailingIcon.iconForeground.Brush";
    /// <summary>
    /// The trailing and leading icon sets have the same shape: rest, active and disabled
    /// foregrounds, with no hover key.
    /// </summary>
    public const string TextTrailingIconActiveForegroundBrush = "Component.button.text.trailingIcon.activeForeground.Brush";
    public const string TextTrailingIconDisabledForegroundBrush = "Component.button.text.trailingIcon.disabledForeground.Brush";

    // Leading icon variant
    public const string TextLeadingIconForegroundBrush = "Component.button.text.leadingIcon.iconForeground.Brush";
    /// <summary>
    /// These paths differ from the trailing set only in their leadingIcon segment.
    /// </summary>
    public const string TextLeadingIconActiveForegroundBrush = "Component.button.text.leadingIcon.activeForeground.Brush";
    public const string TextLeadingIconDisabledForegroundBrush = "Component.button.text.leadingIcon.disabledForeground.Brush";

    // ― Icon-only button tokens (used by FxButton.Icon.css variant) ―
    public const string IconForegroundBrush = "Component.button.icon.iconForeground.Brush";
    /// <summary>
    /// The icon-only set has a hover background but no resting background and no border key.
    /// </summary>
    public const string IconHoverBackgroundBrush = "Component.button.icon.hoverBackground.Brush";
    public const string IconActiveForegroundBrush = "Component.button.icon.activeForeground.Brush";
    public const string IconDisabledForegroundBrush = "Component.button.icon.disabledForeground.Brush";
}

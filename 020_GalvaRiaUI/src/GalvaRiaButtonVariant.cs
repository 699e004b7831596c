namespace GalvaRia.UI;
public enum GalvaRiaButtonVariant
{
    /// <summary>
    /// Default is -1, so Primary is 0; casting 0 to this enum yields Primary, not Default.
    /// </summary>
    Default = -1,
    Primary,// Primary action: main CTA, filled brand emphasis.
    Secondary,// Secondary action: neutral/alternative action with bordered emphasis.
    Danger,// Destructive action: delete, reset, irreversible operation.

    TextPrimary, // Text low-emphasis action: a disabled state is not required yet.
    TextSecondary, // Text action with a leading functional icon, label, and no background.
    TextTrailingIcon,// Text action with a trailing functional icon, label, and no background.
    TextLeadingIcon,// Text low-emphasis action with a leading icon: a disabled state is not required yet.
    Icon,// Icon-only action; do not add text, background, border, or extra padding.
    Ghost,// Quiet action with text: no background or border until hovered.
}

namespace GalvaRia.UI;

/// <summary>
/// Named icon-size presets.
/// <para>
/// Fixed px values for tokens used by widget templates; <see cref="Adaptive"/> follows the host font size via <c>1em</c> or <c>0.875em</c>.
/// </para>
/// </summary>
public enum IconSizePattern
{
    /// <summary>8 px</summary>
    Tiny,
    /// <summary>10 px</summary>
    Mini,
    /// <summary>12 px</summary>
    Middle,
    /// <summary>14 px</summary>
    Control,
    /// <summary>16 px</summary>
    Large,
    /// <summary>20 px</summary>
    Standard,
    /// <summary>24 px</summary>
    DialogPrompt,
    /// <summary>32 px</summary>
    Bigger,
    /// <summary>40 px</summary>
    Big,
    /// <summary>48 px</summary>
    Huge,
    /// <summary>64 px. Brand login / welcome logo</summary>
    LargeLogo,
    /// <summary>Relative to host font-size with nominal 16px font-size equivalents.</summary>
    Adaptive,
}

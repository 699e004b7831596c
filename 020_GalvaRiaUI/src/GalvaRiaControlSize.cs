namespace GalvaRia.UI;

/// <summary>
/// Button size variants aligned with GalvaRia.UI.Button.
/// Small = 24px, Medium = 32px, Large = 40px, ExtraLarge = 48px.
/// </summary>
public enum GalvaRiaControlSize
{
    /// <summary>
    /// Order runs smallest to largest.
    /// </summary>
    Small,
    Medium,
    Large,
    ExtraLarge,
}

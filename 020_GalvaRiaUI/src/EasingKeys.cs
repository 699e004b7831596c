namespace GalvaRia.UI;

/// <summary>
/// Animation easing token keys.
/// Tailwind <c>--ease-*</c> use cubic-bezier values.
/// </summary>
public static class EasingKeys
{
    /// <summary>
    /// Keys name easing resources; the curves are defined in the theme.
    /// </summary>
    public const string Linear = "easing.linear";
    public const string EaseOut = "easing.ease-out";
    public const string EaseInOut = "easing.ease-in-out";
}

namespace GalvaRia.UI;

/// <summary>
/// Animation / transition duration tokens.
/// Used by Tailwind <c>--duration-*</c> CSS variables (directly numeric, not rem).
/// </summary>
public static class DurationKeys
{
    /// <summary>
    /// Values are resource keys, not milliseconds; the numbers live in the theme resources.
    /// </summary>
    public const string Fast = "duration.fast";
    public const string Normal = "duration.normal";
    public const string Moderate = "duration.moderate";
    public const string Overlay = "duration.overlay";
    public const string Slow = "duration.slow";
    public const string Pulse = "duration.pulse";

    /// <summary>
    /// These role aliases share keys with the scale above, so Enter resolves to the same resource
    /// as Normal and Exit to Fast.
    /// </summary>
    public const string Enter = "duration.normal";
    public const string Exit = "duration.fast";
    public const string Emphasis = "duration.moderate";
    public const string Loading = "duration.pulse";
}

/*
 * Converts between a single color string and a split of color plus opacity. The string is either a
 * '#' hex value or a theme brush key. GetColorOpacity and GetOpaqueColor read alpha only from
 * '#'-prefixed strings that parse, and pass anything else through. ApplyColorOpacity folds an
 * opacity back into an ARGB hex and resolves brush keys through Themes.Brushes. For example,
 * "#80FF0000" gives opacity 128/255 ≈ 0.502 and the opaque color "#FF0000".
 */
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.Settings.Sections.Chart
{
    internal static class ChartSettingsColorConverter
    {
        internal static double GetColorOpacity(string? colorKeyOrHex)
        {
            return !string.IsNullOrWhiteSpace(colorKeyOrHex)
                && colorKeyOrHex.StartsWith('#')
                && Avalonia.Media.Color.TryParse(colorKeyOrHex, out var color)
                    ? color.A / 255.0
                    : 1;
        }

        internal static string? GetOpaqueColor(string? colorKeyOrHex)
        {
            // A color that is already fully opaque is returned as written, so a six-digit hex
            // stays six digits.
            return string.IsNullOrWhiteSpace(colorKeyOrHex) || !colorKeyOrHex.StartsWith('#')
                || !Avalonia.Media.Color.TryParse(colorKeyOrHex, out var color) || color.A == byte.MaxValue
                    ? colorKeyOrHex
                    : $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        internal static string ApplyColorOpacity(string colorKeyOrHex, double opacity, bool preserveOpaqueColorKey)
        {
            // At full opacity the input is returned unchanged, so theme keys survive without being
            // resolved to hex.
            if (opacity >= 1)
            {
                return colorKeyOrHex;
            }

            // When the string does not parse as a color, it is treated as a brush key and the
            // solid brush's color is used.
            if (!Avalonia.Media.Color.TryParse(colorKeyOrHex, out var color)
                && Themes.Brushes[colorKeyOrHex] is ISolidColorBrush brush)
            {
                color = brush.Color;
            }

            // Scales the existing alpha rather than replacing it: "#FF0000" at 0.5 gives 255 × 0.5
            // = 127.5, Math.Round makes that 128, and the result is "#80FF0000".
            var alpha = (byte)Math.Clamp(Math.Round(color.A * Math.Clamp(opacity, 0, 1)), 0, byte.MaxValue);
            // Opacity just under 1 can still round to 255. For example, 0.999 × 255 = 254.7 rounds
            // to 255. The caller may then ask to keep the original key.
            if (preserveOpaqueColorKey && alpha == byte.MaxValue)
            {
                return colorKeyOrHex;
            }

            return $"#{alpha:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
        }
    }
}

/*
 * Creates Avalonia FormattedText for a string in the current culture, always laid out left to
 * right, with the given typeface, size and brush.
 */
using Avalonia.Media;
using System.Globalization;

namespace GalvaRia.Util
{
    public static class FormattedTextHelpers
    {
        public static FormattedText MakeFormattedText(string text, IBrush brush, double size, Typeface typeface)
        {
            return new FormattedText(
                text,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                size,
                brush);
        }
    }
}

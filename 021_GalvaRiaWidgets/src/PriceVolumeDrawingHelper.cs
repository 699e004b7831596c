/*
 * Builds left-to-right formatted text in the current culture with a theme font size, and derives a
 * translucent copy of a themed solid brush.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.Widgets
{
    /// <summary>
    /// 价格成交量专用绘制辅助类。
    /// </summary>
    internal static class PriceVolumeDrawingHelper
    {
        internal static FormattedText CreateText(string text, IBrush brush, string fontKey, bool useFinancialTypeface = false, FontWeight? fontWeight = null)
        {
            // The financial typeface is used only when requested, and the weight defaults to
            // Normal.
            var typeface = new Typeface(useFinancialTypeface ? Themes.Fonts.JALSAVANJinRongTi : Themes.Fonts.DefaultFontFamily, FontStyle.Normal, fontWeight ?? FontWeight.Normal, FontStretch.Normal);
            return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, Themes.Fonts[fontKey], brush);
        }

        internal static IBrush CreateOpacityBrush(string brushKey, double opacity)
        {
            // Only solid brushes are copied with the new opacity; any other brush is returned as
            // it is and the opacity is ignored.
            if (Themes.Brushes[brushKey] is ISolidColorBrush solidColorBrush)
            {
                return new SolidColorBrush(solidColorBrush.Color, opacity);
            }
            return Themes.Brushes[brushKey];
        }
    }
}

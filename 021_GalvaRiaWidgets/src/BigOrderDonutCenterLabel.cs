/*
 * Draws a large value string centred in the control with a smaller title below it. The value is
 * positioned by the bounds of its actual glyph outlines rather than its line box, so the visible
 * characters sit on the centre regardless of font ascent and descent. The title is then hung a
 * fixed gap below the lowest drawn pixel of the value. Fonts and brushes are read from the theme
 * on each render.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.Widgets
{
    /// <summary>
    /// 中心区域大单参与比例显示。
    /// </summary>
    internal sealed class BigOrderDonutCenterLabel : Control
    {
        private const double ValueTitleGap = 4;
        public static readonly StyledProperty<string> ValueTextProperty =
            AvaloniaProperty.Register<BigOrderDonutCenterLabel, string>(nameof(ValueText), string.Empty);

        public static readonly StyledProperty<string> TitleTextProperty =
            AvaloniaProperty.Register<BigOrderDonutCenterLabel, string>(nameof(TitleText), string.Empty);

        public string ValueText
        {
            get => GetValue(ValueTextProperty);
            set => SetValue(ValueTextProperty, value);
        }

        public string TitleText
        {
            get => GetValue(TitleTextProperty);
            set => SetValue(TitleTextProperty, value);
        }

        static BigOrderDonutCenterLabel()
        {
            AffectsRender<BigOrderDonutCenterLabel>(ValueTextProperty, TitleTextProperty);
        }

        public BigOrderDonutCenterLabel()
        {
            // Pointer input passes through to the chart underneath.
            IsHitTestVisible = false;
            this.BindThemeTokens(InvalidateVisual);
        }

        public override void Render(DrawingContext context)
        {
            base.Render(context);
            if (Bounds.Width <= 1 || Bounds.Height <= 1)
                return;

            var valueText = CreateValueText(ValueText);
            var titleText = CreateTitleText(TitleText);
            // The ink bounds come back as well, because the title's vertical position depends on
            // where the value's glyphs actually end.
            var valueOrigin = ResolveInkCenteredOrigin(valueText, Bounds.Center, out var inkBounds);
            context.DrawText(valueText, valueOrigin);

            // The title is centred by its layout width, not its ink.
            var titleX = Bounds.Center.X - titleText.Width / 2;
            // The ink bottom is relative to the text origin, so adding it to the origin gives the
            // absolute lowest drawn point.
            var titleY = valueOrigin.Y + inkBounds.Bottom + ValueTitleGap;
            context.DrawText(titleText, new Point(titleX, titleY));
        }

        /// <summary>
        /// Builds the outline at the origin, so the ink rectangle is an offset from the text
        /// origin. Subtracting its centre from the target point places the visible glyphs' middle
        /// exactly on that point. If no geometry is returned, the plain layout box is used instead.
        /// </summary>
        static Point ResolveInkCenteredOrigin(FormattedText text, Point center, out Rect ink)
        {
            var geometry = text.BuildGeometry(default);
            ink = geometry?.Bounds ?? new Rect(0, 0, text.Width, text.Height);
            return new Point(center.X - ink.Center.X, center.Y - ink.Center.Y);
        }

        static FormattedText CreateValueText(string text)
        {
            return new FormattedText(
                text ?? string.Empty,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(Themes.Fonts.JALSAVANJinRongTi, weight: FontWeight.Medium),
                Themes.Fonts[FontKeys.Biggest],
                Themes.Brushes["Brush.TextPrimary"]);
        }

        static FormattedText CreateTitleText(string text)
        {
            return new FormattedText(
                text ?? string.Empty,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(Themes.Fonts.DefaultFontFamily),
                Themes.Fonts[FontKeys.Smaller],
                Themes.Brushes["Brush.TextSecondary"]);
        }
    }
}

/*
 * Draws a string letter by letter along a circle just outside the donut's thick ring, centred
 * slightly left of straight up. The circle's centre and radius come from DonutVisualSize using the
 * same margins as the chart's radius formula. Each character is measured as its own FormattedText,
 * and the total arc those widths cover decides where the first letter starts. Every glyph is then
 * rotated to lie tangent to the circle and advanced by its own width plus spacing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using GalvaRia.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GalvaRia.Widgets
{
    /// <summary>
    /// 顺着大圆环上半部分沿轨弯曲显示文字。
    /// </summary>
    internal sealed class BigOrderDonutArcLabel : Control
    {
        private const double DonutHostPadding = 6;
        private const double BigSegmentThickness = 32;
        /// <summary>
        /// Angles are degrees with Y pointing down, so -90 is straight up; -92 centres the label
        /// two degrees counter-clockwise of that.
        /// </summary>
        private const double LabelArcCenterAngle = -92;
        private const double CharacterSpacing = 1.5;
        /// <summary>
        /// Extra distance beyond the thick ring's outer edge, so the letters clear the ring.
        /// </summary>
        private const double RadiusOffset = 11;
        public static readonly StyledProperty<string> TextProperty =
            AvaloniaProperty.Register<BigOrderDonutArcLabel, string>(nameof(Text), string.Empty);

        public static readonly StyledProperty<double> DonutVisualSizeProperty =
            AvaloniaProperty.Register<BigOrderDonutArcLabel, double>(nameof(DonutVisualSize), 188d);

        public string Text
        {
            get => GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public double DonutVisualSize
        {
            get => GetValue(DonutVisualSizeProperty);
            set => SetValue(DonutVisualSizeProperty, value);
        }

        static BigOrderDonutArcLabel()
        {
            AffectsRender<BigOrderDonutArcLabel>(TextProperty, DonutVisualSizeProperty);
        }

        public BigOrderDonutArcLabel()
        {
            // Pointer input passes through the label to whatever lies underneath it.
            IsHitTestVisible = false;
            this.BindThemeTokens(InvalidateVisual);
        }

        public override void Render(DrawingContext context)
        {
            base.Render(context);
            var text = Text ?? string.Empty;
            if (text.Length == 0 || Bounds.Width <= 1 || Bounds.Height <= 1)
                return;

            // The donut is taken to sit in a square host of DonutVisualSize plus padding on both
            // sides, aligned with this control's bottom edge, so the ring centre lies half that
            // host height above the bottom.
            var center = new Point(Bounds.Width / 2d, Bounds.Height - ((DonutVisualSize + DonutHostPadding * 2d) / 2d));
            // Example with the default 188: 94 - 16 - 12 = 66 (above the 48 floor), plus 16 to the
            // ring's outer edge and 11 more, gives a radius of 93.
            var radius = Math.Max(48d, DonutVisualSize / 2d - BigSegmentThickness / 2d - 12d) + BigSegmentThickness / 2d + RadiusOffset;
            var glyphs = text.Select(CreateGlyph).ToArray();
            var totalArcSweep = CalculateTotalArcDegrees(glyphs, radius);
            // Starting half the total sweep before the centre angle centres the whole word on it.
            var currentArc = LabelArcCenterAngle - totalArcSweep / 2d;

            foreach (var glyph in glyphs)
            {
                // Arc length over radius gives the angle each letter takes: a 12-pixel letter plus
                // 1.5 spacing at radius 93 covers about 8.3 degrees.
                var glyphArc = ToDegrees((glyph.WidthIncludingTrailingWhitespace + CharacterSpacing) / radius);
                var centerArc = currentArc + glyphArc / 2d;
                var glyphCenter = Polar(center, radius, centerArc);
                // The glyph is first moved so its middle is at the origin, then rotated by its
                // angle plus 90 so its baseline is tangent with its top facing outward, then moved
                // onto the circle.
                var transform = Matrix.CreateTranslation(-glyph.Width / 2, -glyph.Height / 2)
                    * Matrix.CreateRotation((centerArc + 90d) * Math.PI / 180d)
                    * Matrix.CreateTranslation(glyphCenter.X, glyphCenter.Y);

                using (context.PushTransform(transform))
                    context.DrawText(glyph, default);

                currentArc += glyphArc;
            }
        }

        static FormattedText CreateGlyph(char character)
        {
            return new FormattedText(
                character.ToString(),
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(Themes.Fonts.DefaultFontFamily, weight: FontWeight.Medium),
                Themes.Fonts[FontKeys.Smaller],
                Themes.Brushes["Brush.TextSecondary"]);
        }

        static double CalculateTotalArcDegrees(IEnumerable<FormattedText> glyphs, double radius)
        {
            return ToDegrees(glyphs.Sum(glyph => glyph.WidthIncludingTrailingWhitespace + CharacterSpacing) / Math.Max(1, radius));
        }

        static double ToDegrees(double radians) => radians * 180d / Math.PI;

        static Point Polar(Point center, double radius, double angle)
        {
            var radians = angle * Math.PI / 180;
            return new Point(
                center.X + Math.Cos(radians) * radius,
                center.Y + Math.Sin(radians) * radius);
        }
    }
}

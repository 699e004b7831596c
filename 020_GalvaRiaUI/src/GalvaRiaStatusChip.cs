/*
 * Shows a status label whose colors all come from one theme resource named by AccentColorKey. The
 * key is looked up first as a Color and then as a SolidColorBrush. The result feeds three
 * read-only brush properties for the template: a faint background, a stronger border and a
 * foreground in the resolved color. The brushes are rebuilt when AccentColorKey changes and
 * through the callback handed to ThemeMetricExtension.BindThemeTokens, while Text sets the
 * accessibility name.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace GalvaRia.UI
{
    /// <summary>
    /// GalvaRia 标签。
    /// 
    /// 提供带有强调色背景的状态标签。
    /// </summary>
    public class GalvaRiaStatusChip : GalvaRiaTemplatedControl
    {
        #region 属性
        /// <summary>
        /// Resource key for the accent; by default it points at the brand primary color entry.
        /// </summary>
        public static readonly StyledProperty<string> AccentColorKeyProperty =
            AvaloniaProperty.Register<GalvaRiaStatusChip, string>(nameof(AccentColorKey), "Color.BrandPrimary");

        public static readonly StyledProperty<string> TextProperty =
            AvaloniaProperty.Register<GalvaRiaStatusChip, string>(nameof(Text), string.Empty);

        public static readonly StyledProperty<IBrush> ChipBackgroundProperty =
            AvaloniaProperty.Register<GalvaRiaStatusChip, IBrush>(nameof(ChipBackground));

        public static readonly StyledProperty<IBrush> ChipBorderBrushProperty =
            AvaloniaProperty.Register<GalvaRiaStatusChip, IBrush>(nameof(ChipBorderBrush));

        public static readonly StyledProperty<IBrush> ChipForegroundProperty =
            AvaloniaProperty.Register<GalvaRiaStatusChip, IBrush>(nameof(ChipForeground));

        public string AccentColorKey
        {
            get => GetValue(AccentColorKeyProperty);
            set => SetValue(AccentColorKeyProperty, value);
        }

        public string Text
        {
            get => GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        /// <summary>
        /// Computed by ApplyAccentBrushes; the private setter keeps callers from assigning it,
        /// while templates can still bind to it.
        /// </summary>
        public IBrush ChipBackground
        {
            get => GetValue(ChipBackgroundProperty);
            private set => SetValue(ChipBackgroundProperty, value);
        }

        public IBrush ChipBorderBrush
        {
            get => GetValue(ChipBorderBrushProperty);
            private set => SetValue(ChipBorderBrushProperty, value);
        }

        public IBrush ChipForeground
        {
            get => GetValue(ChipForegroundProperty);
            private set => SetValue(ChipForegroundProperty, value);
        }
        #endregion

        static GalvaRiaStatusChip()
        {
            // Class handlers fire only on later changes, so the constructor builds the initial
            // state itself.
            AccentColorKeyProperty.Changed.AddClassHandler<GalvaRiaStatusChip>((chip, _) =>
                chip.ApplyAccentBrushes());
            TextProperty.Changed.AddClassHandler<GalvaRiaStatusChip>((chip, _) =>
                chip.UpdateAutomationMetadata());
        }

        public GalvaRiaStatusChip()
        {
            Classes.Set("galvaria-status-chip", true);
            // Sets the initial automation name and brushes, since no Changed handler has run for
            // the default values.
            UpdateAutomationMetadata();
            ApplyAccentBrushes();
            // Hands ApplyAccentBrushes to BindThemeTokens as a callback, so theme token updates
            // can rebuild the brushes.
            ThemeMetricExtension.BindThemeTokens(this, ApplyAccentBrushes);
        }

        private void UpdateAutomationMetadata()
        {
            AutomationProperties.SetName(this, Text);
            AutomationProperties.SetHelpText(this, "状态标签");
        }

        /// <summary>
        /// The background keeps the accent's RGB at alpha 32 of 255 (about 13%) and the border at
        /// 96 (about 38%). For example, a resolved ARGB(255,200,40,40) gives background
        /// ARGB(32,200,40,40), border ARGB(96,200,40,40) and the full color as foreground.
        /// </summary>
        private void ApplyAccentBrushes()
        {
            var accent = ResolveAccentColor();
            // default(Color) is transparent black and is what an unresolved key returns; a
            // resource that really is #00000000 also lands here and becomes white.
            if (accent == default)
                accent = Colors.White;

            ChipBackground = CreateAccentBrush(accent, 32);
            ChipBorderBrush = CreateAccentBrush(accent, 96);
            ChipForeground = new SolidColorBrush { Color = accent };
        }

        private Color ResolveAccentColor()
        {
            // A Color resource wins; a SolidColorBrush under the same key is the fallback, and its
            // Color is used.
            if (ResourceMap.TryFindResourceQuiet(AccentColorKey, out Color color))
                return color;

            return ResourceMap.TryFindResourceQuiet(AccentColorKey, out SolidColorBrush brush) && brush is not null
                ? brush.Color
                : default;
        }

        /// <summary>
        /// The accent's own alpha is replaced, so even a half-transparent accent gets exactly the
        /// given alpha.
        /// </summary>
        private static SolidColorBrush CreateAccentBrush(Color accent, byte alpha)
        {
            return new SolidColorBrush
            {
                Color = new Color(alpha, accent.R, accent.G, accent.B)
            };
        }

        private const byte BackgroundAlpha = 32;
        private const byte BorderAlpha = 96;
    }
}

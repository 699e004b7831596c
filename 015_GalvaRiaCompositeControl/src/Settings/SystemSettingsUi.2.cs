/*
 * Shared factory helpers that give settings pages a consistent look: padded body panels, titles,
 * check rows, footer and small action buttons, and combo boxes. Brush properties look up theme
 * keys in Themes.Brushes each time they are read. Each control gets the brush object returned at
 * creation time. The padding constants double as spacing values, so changing one shifts several
 * layouts. CreateComboBox combines fixed sizing with per-instance styles added by
 * ApplyComboBoxTheme, so other ComboBoxes in the app keep their default theme.
 */
using System;
using System.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.Settings
{
    public static class SystemSettingsUi
    {
        /// <summary>
        /// Used as the horizontal body margin.
        /// </summary>
        private const double BodyPaddingLeftRight = 16;
        /// <summary>
        /// Also reused as the horizontal spacing between items in a check line.
        /// </summary>
        private const double BodyPaddingTop = 10;
        /// <summary>
        /// Also reused as the top margin of each check line, which separates stacked rows.
        /// </summary>
        private const double BodyPaddingBottom = 14;

        /// <summary>
        /// Expression-bodied, so each read does a fresh key lookup rather than returning a cached
        /// brush.
        /// </summary>
        public static IBrush SurfaceBackgroundBrush => Themes.Brushes["Brush.SurfacePrimary"];
        public static IBrush DividerBrush => Themes.Brushes["Brush.Border04"];
        public static IBrush PrimaryTextBrush => Themes.Brushes["Brush.TextPrimary"];
        public static IBrush SecondaryTextBrush => Themes.Brushes["Brush.TextSecondary"];
        public static IBrush TertiaryTextBrush => Themes.Brushes["Brush.TextTertiary"];
        /// <summary>
        /// SelectedTabBrush and ComboItemHoverBrush resolve the same key, so they always match.
        /// </summary>
        public static IBrush SelectedTabBrush => Themes.Brushes["Brush.SurfaceHover"];
        public static IBrush ComboItemHoverBrush => Themes.Brushes["Brush.SurfaceHover"];
        public static IBrush ComboItemSelectedBrush => Themes.Brushes["Brush.SurfaceBrand"];

        /// <summary>
        /// Gives margins of 16 left and right, 10 on top and 14 on the bottom around a page's
        /// content.
        /// </summary>
        public static StackPanel CreateBodyPanel()
        {
            return new FxStackPanel
            {
                Margin = new Avalonia.Thickness(BodyPaddingLeftRight, BodyPaddingTop, BodyPaddingLeftRight, BodyPaddingBottom)
            };
        }

        public static TextBlock CreateSectionTitle(string text)
        {
            return new FxTextBlock
            {
                Text = text,
                Foreground = PrimaryTextBrush,
                FontWeight = FontWeight.Medium
            };
        }

        /// <summary>
        /// Horizontal row with 10 between children and 14 above it, vertically centred, meant to
        /// hold a check control and its CreateCheckText label.
        /// </summary>
        public static StackPanel CreateCheckLinePanel()
        {
            return new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = BodyPaddingTop,
                Margin = new Avalonia.Thickness(0, BodyPaddingBottom, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        public static TextBlock CreateCheckText(string text)
        {
            var textBlock = new FxTextBlock
            {
                Text = text,
                Foreground = PrimaryTextBrush,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Font size comes from a theme font key rather than a fixed number, unlike the
            // hard-coded widths elsewhere here.
            textBlock.SetFontSizeKey(FontKeys.Medium);
            return textBlock;
        }

        /// <summary>
        /// Fixed 84 width, so long captions are not widened. The handler is attached here, and a
        /// caller can only detach it if it keeps a reference to the same delegate.
        /// </summary>
        public static FxButton CreateFooterButton(string text, bool primary, EventHandler<Avalonia.Interactivity.RoutedEventArgs> onClick)
        {
            var button = new FxButton
            {
                Content = text,
                Variant = primary ? GalvaRiaButtonVariant.Primary : GalvaRiaButtonVariant.Secondary,
                Size = GalvaRiaControlSize.Default,
                Width = 84,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            button.Click += onClick;
            return button;
        }

        /// <summary>
        /// No Variant and no Click handler are set: the button uses FxButton's default variant, and
        /// the caller wires its action.
        /// </summary>
        public static FxButton CreateLightActionButton(string text)
        {
            return new FxButton
            {
                Content = text,
                Size = GalvaRiaControlSize.Small,
                MinWidth = 72,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// The array is used directly as ItemsSource via its non-generic IEnumerable. selectedItem
        /// should be one of its elements for an initial selection to show.
        /// </summary>
        public static ComboBox CreateComboBox(Array items, object selectedItem)
        {
            var comboBox = new FxComboBox
            {
                ItemsSource = (IEnumerable)items,
                SelectedItem = selectedItem,
                Width = 172,
                Height = 28,
                Padding = new Avalonia.Thickness(8, 0, 8, 0),
                Background = SurfaceBackgroundBrush,
                Foreground = PrimaryTextBrush,
                BorderBrush = Themes.Brushes["Brush.Border04"],
                BorderThickness = new Avalonia.Thickness(1)
            };
            // Styles go on this instance, so only this combo box and its contents are restyled.
            ApplyComboBoxTheme(comboBox);
            return comboBox;
        }

        /// <summary>
        /// Adds four styles to the combo box's own Styles collection, in order: template borders,
        /// items, hovered items, then selected items. Avalonia lets a later matching style override
        /// an earlier one, so an item that is both hovered and selected shows the brand background
        /// with white text.
        /// </summary>
        private static void ApplyComboBoxTheme(ComboBox comboBox)
        {
            // Targets every Border inside the ComboBox's own template and forces its background to
            // the primary surface.
            comboBox.Styles.Add(new Style(x => x.OfType<ComboBox>().Template().OfType<Border>())
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Themes.Brushes["Brush.SurfacePrimary"])
                }
            });

            // Base item look. The transparent border brush removes any item border colour from the
            // default theme.
            comboBox.Styles.Add(new Style(x => x.OfType<ComboBoxItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Themes.Brushes["Brush.SurfacePrimary"]),
                    new Setter(TemplatedControl.ForegroundProperty, PrimaryTextBrush),
                    new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent)
                }
            });

            comboBox.Styles.Add(new Style(x => x.OfType<ComboBoxItem>().Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, ComboItemHoverBrush),
                    new Setter(TemplatedControl.ForegroundProperty, PrimaryTextBrush)
                }
            });

            comboBox.Styles.Add(new Style(x => x.OfType<ComboBoxItem>().Class(":selected"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, ComboItemSelectedBrush),
                    new Setter(TemplatedControl.ForegroundProperty, Brushes.White)
                }
            });
        }
    }
}

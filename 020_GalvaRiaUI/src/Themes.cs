/*
 * Static access point to the current Source* caches. NotifyResourcesChanged resets every cache and
 * then raises NewThemeColorChanged. MakePath builds a Path whose geometry and fill follow resource
 * keys through dynamic bindings, so the shape updates when the resources change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
using System;

namespace GalvaRia.UI
{
    public class Themes
    {
        public static SourceBrush Brushes => SourceBrush.Current;

        public static SourcePen Pens => SourcePen.Current;

        public static SourceFont Fonts => SourceFont.Current;

        public static SourceDouble Doubles => SourceDouble.Current;

        public static SourceDrawingImage DrawingImages => SourceDrawingImage.Current;

        public static SourceGeometry Geometries => SourceGeometry.Current;

        public static SourceLinearGradientBrush LinearGradientBrushes => SourceLinearGradientBrush.Current;

        public static SourceSolidColorBrush SolidColorBrushes => SourceSolidColorBrush.Current;

        internal static event ThemeColorChangedEventHandler? NewThemeColorChanged;

        public delegate void ThemeColorChangedEventHandler(object? sender, EventArgs e);

        public static Path MakePath(string geometry_key, string brushKey)
        {
            var path = new Path()
            {
                Stretch = Stretch.Fill,
            };

            // Dynamic resource bindings re-resolve when the resource under the key changes, as
            // happens after a theme switch.
            path.Bind(Path.DataProperty, new DynamicResourceExtension(geometry_key));
            path.Bind(Shape.FillProperty, new DynamicResourceExtension(brushKey));

            return path;
        }

        /// <summary>
        /// Returns the first direct merged dictionary of the application resources that can resolve
        /// the key. It returns null when there is no application or no dictionary matches, and
        /// skips merged providers that are not ResourceDictionary.
        /// </summary>
        internal static ResourceDictionary? FindResourceDictionary(string SourceKey)
        {
            var mds = Application.Current?.Resources?.MergedDictionaries;
            if (mds is null) return null;
            foreach (var item in mds)
            {
                if (item is ResourceDictionary rd)
                {
                    if (rd.TryGetResource(SourceKey, null, out var key))
                        return rd;
                }
            }
            return null;
        }

        internal static void NotifyResourcesChanged()
        {
            // The caches are reset before the event is raised, so handlers that read them do so
            // after the reset.
            SolidColorBrushes.Reset();
            Brushes.Reset();
            Pens.Reset();
            Fonts.Reset();
            Doubles.Reset();
            DrawingImages.Reset();
            Geometries.Reset();
            LinearGradientBrushes.Reset();

            // When no application exists, the Themes type is used as the sender, so handlers never
            // receive null.
            object? sender = (object?)Application.Current ?? typeof(Themes);
            NewThemeColorChanged?.Invoke(sender, EventArgs.Empty);
        }
    }
}

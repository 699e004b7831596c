/*
 * Menu item built from a header, an optional icon key and a tag. A non-empty key creates a
 * centered GalvaRiaIcon with an 8-pixel right margin, set both on this type's Icon and on the base
 * menu item's Icon.
 */
using Avalonia;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl
{

    public class IconMenuItem : FxMenuItem
    {
        public string IconKey
        {
            get { return GetValue(IconKeyProperty); }
            set { SetValue(IconKeyProperty, value); }
        }

        public static readonly StyledProperty<string> IconKeyProperty =
        AvaloniaProperty.Register<IconMenuItem, string>(
            nameof(IconKey),
            defaultValue: string.Empty);

        /// <summary>
        /// Hides the base Icon; it stays null when no key is given.
        /// </summary>
        public new GalvaRiaIcon Icon { get; private set; }

        public IconMenuItem(string header, string geometry_key, object tag)
        {
            Header = header;
            Tag = tag;

            if (!string.IsNullOrEmpty(geometry_key))
            {
                var icon = new GalvaRiaIcon(geometry_key)
                {
                    Margin = new Avalonia.Thickness(0, 0, 8, 0),
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                };

                Icon = icon;
                base.Icon = Icon;
            }

        }

    }

}

/*
 * Binds a Panel's Background to a dynamic resource key.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace GalvaRia.UI;

public static class PanelExtension
{
    public static void SetBackgroundKey(this Panel panel, string background_key)
    {
        panel.Bind(Panel.BackgroundProperty, new DynamicResourceExtension(background_key));
    }
}

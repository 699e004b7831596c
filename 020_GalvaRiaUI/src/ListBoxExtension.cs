/*
 * Binds a ListBox's Background to a dynamic resource key, so it follows resource changes.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace GalvaRia.UI;

public static class ListBoxExtension
{
    public static void SetBackgroundKey(this ListBox list_box, string background_key)
    {
        list_box.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension(background_key));
    }
}

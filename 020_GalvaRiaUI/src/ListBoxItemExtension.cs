/*
 * Binds a ListBoxItem's Background to a dynamic resource key, so it updates when the resource
 * changes.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace GalvaRia.UI;

public static class ListBoxItemExtension
{
    public static void SetBackgroundKey(this ListBoxItem list_box_item, string background_key)
    {
        list_box_item.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension(background_key));
    }
}

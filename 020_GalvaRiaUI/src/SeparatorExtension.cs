/*
 * Binds a Separator's Background to a dynamic resource key, so it follows resource changes.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace GalvaRia.UI;

public static class SeparatorExtension
{
    public static void SetBackgroundKey(this Separator separator, string background_key)
    {
        separator.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension(background_key));
    }
}

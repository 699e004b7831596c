/*
 * Binds a ScrollViewer's Background to a dynamic resource key, so it follows resource changes.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace GalvaRia.UI;

public static class ScrollViewerExtension
{
    public static void SetBackgroundKey(this ScrollViewer scroll_viewer, string background_key)
    {
        scroll_viewer.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension(background_key));
    }
}

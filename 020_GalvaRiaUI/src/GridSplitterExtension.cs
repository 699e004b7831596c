/*
 * Binds a GridSplitter's TemplatedControl background to a resource key through
 * DynamicResourceExtension, so it follows changes to that resource.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace GalvaRia.UI;

public static class GridSplitterExtension
{
    public static void SetBackgroundKey(this GridSplitter grid_splitter, string background_key)
    {
        grid_splitter.Bind(
            TemplatedControl.BackgroundProperty,
            new DynamicResourceExtension(background_key)
        );
    }
}

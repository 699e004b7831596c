/*
 * Picks the clip rectangle for drawing a plugin: its own rectangle when it has positive width and
 * height, otherwise the context's plot area.
 */
using Avalonia;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart;

internal static class ChartPluginClipResolver
{
    public static Rect Resolve(IChartPlugin plugin, ChartRenderContext context)
    {
        if (plugin is IChartCustomClipProvider provider)
        {
            var customClip = provider.GetClipRect(context);
            if (customClip.Width > 0 && customClip.Height > 0)
            {
                return customClip;
            }
        }

        return context.PlotArea;
    }
}

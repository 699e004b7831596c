/*
 * Maps a widget key or a stored panel title to the name shown for a panel, using the widget
 * capability catalog.
 */
using GalvaRia.Business.AI;

namespace GalvaRia.Workspace.DiyPage;

public static class DiyWidgetCatalog
{
    public static string GetDisplayName(string widgetKey) => WidgetCapabilityCatalog.GetDisplayName(widgetKey);

    public static string ResolveDisplayTitle(string? storedTitle, string? widgetKey = null)
    {
        // The widget key wins over the stored title. A stored title that is itself a known key is
        // still shown by its catalog name.
        if (!string.IsNullOrEmpty(widgetKey))
        {
            var metadata = WidgetCapabilityCatalog.Find(widgetKey);
            if (metadata is not null)
            {
                return metadata.DisplayName;
            }
        }

        if (!string.IsNullOrEmpty(storedTitle))
        {
            var metadata = WidgetCapabilityCatalog.Find(storedTitle!);
            if (metadata is not null)
            {
                return metadata.DisplayName;
            }
        }

        // An unknown title is returned as is. An empty title stays empty, since only null takes
        // the default.
        return storedTitle ?? "面板";
    }
}

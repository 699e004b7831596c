/*
 * Narrows available indicator ids to the shortcut list after removing blank and duplicate ids;
 * with a registered catalog and a resolvable user, catalog shortcut order decides.
 */
using GalvaRia.Business.Authentication;
using GalvaRia.Interface.Chart;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.Widgets.Chart;

internal static class IndicatorShortcutListResolver
{
    public static IReadOnlyList<string> Resolve(IEnumerable<string> availableIndicatorIds)
    {
        var availableIds = availableIndicatorIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        var catalog = ServiceLocator.TryGetService<IIndicatorCatalogService>();
        // Without a catalog service or a resolvable user, every available id is returned in input
        // order.
        if (catalog is null
            || !CurrentUserStorageIdentity.TryResolve(out _))
        {
            return availableIds;
        }

        var availableIdSet = availableIds.ToHashSet(StringComparer.Ordinal);
        // Shortcut ids that are not available are dropped.
        return catalog.GetShortcutIndicatorIds()
            .Where(availableIdSet.Contains)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }
}

/*
 * Builds alias groups of system candle indicators that share a trimmed, case-insensitive name and
 * main or sub placement. ExpandStoredOrder uses these groups to map a visible order back onto
 * stored ids. Each grouped id maps to the same ordered array, whose first entry acts as the group
 * key.
 */
using GalvaRia.Model.Indicator;

namespace GalvaRia.Widgets.Chart;

internal static class IndicatorSystemCatalogProjection
{
    internal static IReadOnlyDictionary<string, IReadOnlyList<string>> BuildGroups(
        IEnumerable<IndicatorCatalogItem> items)
    {
        var result = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        // Catalog entries repeating an id keep only the last one, so each id lands in at most one
        // group and result.Add never meets a duplicate.
        var groups = items
            .GroupBy(item => item.IndicatorId, StringComparer.Ordinal)
            .Select(group => group.Last())
            .Where(item => item.Source == IndicatorCatalogSource.System
                           && item.Kind == IndicatorCatalogKind.Indicator
                           && !string.IsNullOrWhiteSpace(item.Name)
                           && !string.IsNullOrWhiteSpace(item.IndicatorId)
                           && !IndicatorCatalogScope.IsNonCandleIndicator(item.IndicatorId)
                           && !IndicatorSourceCodeLanguages.IsPython(item.SourceCodeLanguage))
            .GroupBy(item => (Name: item.Name.Trim().ToUpperInvariant(), item.IsMain));

        foreach (var group in groups)
        {
            // Remote catalog entries come first, then cloud-synced ones, then ordinal id order;
            // single-member groups are skipped.
            var ids = group
                .OrderByDescending(item => item.IsRemoteCatalog)
                .ThenByDescending(item => item.IsCloudSynced)
                .ThenBy(item => item.IndicatorId, StringComparer.Ordinal)
                .Select(item => item.IndicatorId)
                .ToArray();
            if (ids.Length < 2)
            {
                continue;
            }

            foreach (var id in ids)
            {
                result.Add(id, ids);
            }
        }

        return result;
    }

    internal static IReadOnlyList<string> ExpandStoredOrder(
        IEnumerable<string> visibleIds,
        IReadOnlyList<string> storedIds,
        IReadOnlyDictionary<string, IReadOnlyList<string>> groups)
    {
        // Example: with groups A and B mapping to [A, B], stored [B, C] and visible [A, C] give
        // [B, C]. A visible id with nothing stored in its group contributes nothing.
        var storedByGroup = storedIds.ToLookup(id => groups.TryGetValue(id, out var group) ? group[0] : id,
            StringComparer.Ordinal);
        return visibleIds
            .SelectMany(id => storedByGroup[groups.TryGetValue(id, out var group) ? group[0] : id])
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }
}

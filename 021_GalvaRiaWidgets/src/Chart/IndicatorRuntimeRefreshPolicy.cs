/*
 * Decides which indicator cloud-sync changes force a profile refresh, and rewrites ordered
 * indicator id lists when one id is replaced by another.
 */
using GalvaRia.Model.Events.Chart;

namespace GalvaRia.Widgets.Chart;

internal static class IndicatorRuntimeRefreshPolicy
{
    internal static bool RequiresProfileRefresh(IndicatorCloudSyncChangeKind changeKind)
    {
        return changeKind
            is IndicatorCloudSyncChangeKind.AvailableCatalogChanged
            or IndicatorCloudSyncChangeKind.SystemUnavailable
            or IndicatorCloudSyncChangeKind.SquareInstalled
            or IndicatorCloudSyncChangeKind.SquareUninstalled;
    }

    /// <summary>
    /// A change carrying a non-blank previous id is an id migration, so it needs a refresh whatever
    /// its kind.
    /// </summary>
    internal static bool RequiresProfileRefresh(IndicatorCloudSyncChangedEvent change)
    {
        ArgumentNullException.ThrowIfNull(change);
        return !string.IsNullOrWhiteSpace(change.PreviousIndicatorId)
            || RequiresProfileRefresh(change.ChangeKind);
    }

    /// <summary>
    /// Replaces every occurrence of previousIndicatorId and drops blank and repeated ids, keeping
    /// the first position. Example: ["a","b","c"] with b→c gives ["a","c"], because the migrated c
    /// comes before the original one.
    /// </summary>
    internal static IReadOnlyList<string> MigrateOrderedIds(
        IEnumerable<string> indicatorIds,
        string previousIndicatorId,
        string indicatorId)
    {
        ArgumentNullException.ThrowIfNull(indicatorIds);
        var migrated = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in indicatorIds)
        {
            var next = string.Equals(id, previousIndicatorId, StringComparison.Ordinal)
                ? indicatorId
                : id;
            if (string.IsNullOrWhiteSpace(next) || !seen.Add(next))
            {
                continue;
            }

            migrated.Add(next);
        }

        return migrated;
    }

    /// <summary>
    /// Returns false and leaves the list untouched when neither count nor order changed; otherwise
    /// it rewrites the caller's list in place and returns true.
    /// </summary>
    internal static bool TryMigrateOrderedIds(
        List<string> indicatorIds,
        string previousIndicatorId,
        string indicatorId)
    {
        ArgumentNullException.ThrowIfNull(indicatorIds);
        var migrated = MigrateOrderedIds(indicatorIds, previousIndicatorId, indicatorId);
        if (indicatorIds.Count == migrated.Count)
        {
            var sameOrder = true;
            for (var index = 0; sameOrder && index < indicatorIds.Count; index++)
            {
                sameOrder = string.Equals(indicatorIds[index], migrated[index], StringComparison.Ordinal);
            }

            if (sameOrder)
            {
                return false;
            }
        }

        indicatorIds.Clear();
        indicatorIds.AddRange(migrated);
        return true;
    }
}

/*
 * Orders chart indicator items and id lists. Items are compared by display name, with names
 * holding Chinese characters first and equal names settled by id. The explicit-order sorts rank
 * items by their position in a supplied id list before falling back to that name comparison.
 * NormalizeIndicatorOrder and MergeVisibleIndicatorOrder build order lists from preferred,
 * previous, available and visible ids. SortIndicatorIdsByDisplayName wraps bare ids in a small
 * record so they use the same comparator.
 */
using System.Globalization;
using SkiaSharp;

namespace GalvaRia.Widgets.Chart;

internal static class IndicatorOrderingPolicy
{
    private static readonly CompareInfo ChineseIndicatorNameCompareInfo = CultureInfo.GetCultureInfo("zh-CN").CompareInfo;

    internal static void SortIndicatorItems<TItem>(List<TItem> items) where TItem : IIndicatorOrderingItem
    {
        if (items.Count <= 1)
        {
            return;
        }

        items.Sort(CompareIndicatorItems);
    }

    /// <summary>
    /// Names containing a Chinese character sort before names without one. Two Chinese names are
    /// compared by the zh-CN culture, ignoring case and width; other names are compared ordinally,
    /// ignoring case. For example "均线", "MACD" and "kdj" sort as "均线", "kdj", "MACD".
    /// </summary>
    private static int CompareIndicatorItems<TItem>(TItem left, TItem right) where TItem : IIndicatorOrderingItem
    {
        var leftHasChinese = HasChineseText(left.DisplayName);
        var rightHasChinese = HasChineseText(right.DisplayName);
        if (leftHasChinese != rightHasChinese)
        {
            return leftHasChinese ? -1 : 1;
        }

        var compare = leftHasChinese
            ? ChineseIndicatorNameCompareInfo.Compare(
                left.DisplayName,
                right.DisplayName,
                CompareOptions.IgnoreCase | CompareOptions.IgnoreWidth)
            : string.Compare(left.DisplayName, right.DisplayName, StringComparison.OrdinalIgnoreCase);
        if (compare != 0)
        {
            return compare;
        }

        // Equal names are ordered by id so the result does not depend on input order, because
        // List.Sort is not stable.
        return string.Compare(left.IndicatorId, right.IndicatorId, StringComparison.Ordinal);
    }

    private static bool HasChineseText(string text)
    {
        foreach (var character in text)
        {
            // Only the CJK Unified Ideographs block U+4E00 to U+9FFF counts; characters outside it
            // leave a name in the non-Chinese group.
            if (character is >= '\u4E00' and <= '\u9FFF')
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Ranks each item by the smallest index in orderIds among its own id and its related ids. An
    /// item with no listed id ranks last at int.MaxValue, and ties fall back to name order.
    /// </summary>
    internal static void SortIndicatorItemsByExplicitOrder<TItem>(
        List<TItem> items,
        IReadOnlyList<string> orderIds)
        where TItem : IIndicatorOrderingItem
    {
        if (items.Count <= 1)
        {
            return;
        }

        // orderIds must not repeat an id, since ToDictionary throws on a duplicate key.
        var orderLookup = orderIds
            .Select((indicatorId, index) => (indicatorId, index))
            .ToDictionary(item => item.indicatorId, item => item.index, StringComparer.Ordinal);

        var itemOrder = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            // Example: with orderIds [A, B, C], an item X with related ids [C, A] gets
            // min(MaxValue, 2, 0) = 0, so it ties with A and is then ordered by name.
            var order = orderLookup.GetValueOrDefault(item.IndicatorId, int.MaxValue);
            if (item.RelatedIndicatorIds is not null)
            {
                foreach (var relatedId in item.RelatedIndicatorIds)
                {
                    order = Math.Min(order, orderLookup.GetValueOrDefault(relatedId, int.MaxValue));
                }
            }

            // Ranks are keyed by id, so items sharing an id all use the rank computed for the last
            // of them.
            itemOrder[item.IndicatorId] = order;
        }

        items.Sort((left, right) =>
        {
            var compare = itemOrder[left.IndicatorId].CompareTo(itemOrder[right.IndicatorId]);
            return compare != 0 ? compare : CompareIndicatorItems(left, right);
        });
    }

    /// <summary>
    /// Keeps only available ids: preferred ones first, then previous ones not yet added, then the
    /// rest by display name. Example: available [A, B, C, D], preferred [C, X] and previous [A, C]
    /// give [C, A], then B and D in name order; X is dropped.
    /// </summary>
    internal static IReadOnlyList<string> NormalizeIndicatorOrder(
        IEnumerable<string> preferredOrder,
        IEnumerable<string> previousOrder,
        IEnumerable<string> availableIds)
    {
        var availableList = availableIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        var availableSet = availableList.ToHashSet(StringComparer.Ordinal);
        var normalized = new List<string>();
        var added = new HashSet<string>(StringComparer.Ordinal);

        AppendExistingIds(preferredOrder, availableSet, added, normalized);
        AppendExistingIds(previousOrder, availableSet, added, normalized);
        var missing = availableList.Where(id => !added.Contains(id)).ToList();
        normalized.AddRange(SortIndicatorIdsByDisplayName(missing));
        return normalized;
    }

    /// <summary>
    /// Reorders the visible ids within currentOrder without moving hidden ones, filling each slot
    /// that held a visible id with the next id from visibleOrderedIds. Example: current [A, H, B,
    /// C] and visible [C, A] give [C, H, B, A].
    /// </summary>
    internal static IReadOnlyList<string> MergeVisibleIndicatorOrder(
        IEnumerable<string> currentOrder,
        IEnumerable<string> visibleOrderedIds)
    {
        var merged = currentOrder
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        var visibleOrdered = visibleOrderedIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (visibleOrdered.Count == 0)
        {
            return merged;
        }

        var visibleSet = visibleOrdered.ToHashSet(StringComparer.Ordinal);
        var remainingSet = merged.ToHashSet(StringComparer.Ordinal);
        var visibleIndex = 0;
        for (var i = 0; i < merged.Count && visibleIndex < visibleOrdered.Count; i++)
        {
            if (!visibleSet.Contains(merged[i]))
            {
                continue;
            }

            // remainingSet tracks which ids the merged list holds after each swap, so the tail
            // loop appends only ids not yet present.
            remainingSet.Remove(merged[i]);
            merged[i] = visibleOrdered[visibleIndex++];
            remainingSet.Add(merged[i]);
        }

        // Visible ids beyond the filled slots are appended in visible order. Example: current [A,
        // B] and visible [X, A] put X in slot 0 and append A, giving [X, B, A].
        while (visibleIndex < visibleOrdered.Count)
        {
            var id = visibleOrdered[visibleIndex++];
            if (remainingSet.Add(id))
            {
                merged.Add(id);
            }
        }

        return merged;
    }

    private static void AppendExistingIds(
        IEnumerable<string>? source,
        IReadOnlySet<string> availableSet,
        HashSet<string> added,
        List<string> result)
    {
        if (source is null)
        {
            return;
        }

        foreach (var id in source)
        {
            // An id is added only when it is available and was not already added by an earlier
            // source or earlier in this one.
            if (availableSet.Contains(id) && added.Add(id))
            {
                result.Add(id);
            }
        }
    }

    internal static IReadOnlyList<string> SortIndicatorIdsByDisplayName(IEnumerable<string> indicatorIds)
    {
        var indicatorItems = indicatorIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .Select(indicatorId =>
            {
                // An id without a model, or whose model has no name, sorts by the id text.
                var indicatorModel = IndicatorConfig.GetIndicatorById(indicatorId);
                return new IndicatorOrderItem(indicatorId, indicatorModel?.Name ?? indicatorId);
            })
            .ToList();

        SortIndicatorItems(indicatorItems);
        return indicatorItems.Select(item => item.IndicatorId).ToList();
    }

    /// <summary>
    /// Same ranking as SortIndicatorItemsByExplicitOrder, but it uses only each item's own id and
    /// ignores related ids.
    /// </summary>
    internal static void SortChartOrderItems<TItem>(List<TItem> items, IReadOnlyList<string> orderIds)
        where TItem : IIndicatorOrderingItem
    {
        if (items.Count <= 1)
        {
            return;
        }

        var order = orderIds
            .Select((indicatorId, index) => (indicatorId, index))
            .ToDictionary(item => item.indicatorId, item => item.index, StringComparer.Ordinal);

        items.Sort((left, right) =>
        {
            var leftOrder = order.TryGetValue(left.IndicatorId, out var matchedLeft) ? matchedLeft : int.MaxValue;
            var rightOrder = order.TryGetValue(right.IndicatorId, out var matchedRight) ? matchedRight : int.MaxValue;
            var compare = leftOrder.CompareTo(rightOrder);
            return compare != 0 ? compare : CompareIndicatorItems(left, right);
        });
    }

    private sealed record IndicatorOrderItem(string IndicatorId, string DisplayName) : IIndicatorOrderingItem
    {
        public IReadOnlyList<string>? RelatedIndicatorIds => null;
    }
}

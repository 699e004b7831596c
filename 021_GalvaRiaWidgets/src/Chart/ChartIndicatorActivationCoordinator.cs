/*
 * Keeps the live indicator runtimes keyed by id, with a separate list that records their display
 * order, and per-id model overrides. Runtimes are split into a main category and a secondary
 * category by their IsMain flag. Both categories share one order list. The "PreservingOrder"
 * variants change a runtime without moving its place in the order list. ReorderCategory rearranges
 * one category inside the slots that category already holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvaRia.Model;

namespace GalvaRia.Widgets.Chart;

/// <summary>Tracks active chart indicator runtimes and category ordering.</summary>
internal sealed class ChartIndicatorActivationCoordinator
{
    private readonly Dictionary<string, IndicatorModel> _indicatorOverrides = new();
    private readonly Dictionary<string, IChartIndicatorRuntime> _indicatorRuntimes = new(StringComparer.Ordinal);
    private readonly List<string> _activeIndicatorOrder = new();

    public int RuntimeCount => _indicatorRuntimes.Count;

    public IReadOnlyList<string> GetRuntimeIds() => _indicatorRuntimes.Keys.ToList();

    public HashSet<string> GetRuntimeIdSet() => _indicatorRuntimes.Keys.ToHashSet(StringComparer.Ordinal);

    public bool ContainsRuntime(string indicatorId) => _indicatorRuntimes.ContainsKey(indicatorId);

    public bool TryGetRuntime(string indicatorId, out IChartIndicatorRuntime? runtime) =>
        _indicatorRuntimes.TryGetValue(indicatorId, out runtime);

    public void SetRuntime(string indicatorId, IChartIndicatorRuntime runtime)
    {
        // Adding or re-adding an id moves it to the end of the order.
        _indicatorRuntimes[indicatorId] = runtime;
        _activeIndicatorOrder.Remove(indicatorId);
        _activeIndicatorOrder.Add(indicatorId);
    }

    public void ReplaceRuntimePreservingOrder(string indicatorId, IChartIndicatorRuntime runtime)
    {
        _indicatorRuntimes[indicatorId] = runtime;
        // The id keeps its existing position, and is appended only if it is new.
        if (!_activeIndicatorOrder.Contains(indicatorId))
            _activeIndicatorOrder.Add(indicatorId);
    }

    public bool RemoveRuntime(string indicatorId)
    {
        var removed = _indicatorRuntimes.Remove(indicatorId);
        _activeIndicatorOrder.Remove(indicatorId);
        return removed;
    }

    /// <summary>
    /// The id stays in the order list, so a later ReplaceRuntimePreservingOrder puts it back in the
    /// same place. Until then it belongs to no category.
    /// </summary>
    public bool RemoveRuntimePreservingOrder(string indicatorId) => _indicatorRuntimes.Remove(indicatorId);

    public List<string> GetOrderedRuntimeIds() => _activeIndicatorOrder.ToList();

    public void ReorderCategory(bool isMain, IReadOnlyList<string> orderedIds)
    {
        ArgumentNullException.ThrowIfNull(orderedIds);
        var currentIds = _activeIndicatorOrder
            .Where(id => IsRuntimeInCategory(id, isMain))
            .ToList();
        // With zero or one runtime in the category there is nothing to reorder.
        if (currentIds.Count <= 1)
            return;

        var currentIdSet = currentIds.ToHashSet(StringComparer.Ordinal);
        var normalizedIds = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Requested ids that are not in this category, or that repeat, are skipped.
        foreach (var id in orderedIds)
        {
            if (!currentIdSet.Contains(id) || !seen.Add(id))
                continue;
            normalizedIds.Add(id);
        }

        // Current ids that the caller left out are appended in their existing order, so none is
        // lost.
        foreach (var id in currentIds)
        {
            if (seen.Add(id))
                normalizedIds.Add(id);
        }

        // Example with order [A(main), X(vice), B(main), C(main)] and request [C, Z, C, A] for
        // main. The normalized list is [C, A, B], and the main slots 0, 2 and 3 are refilled,
        // giving [C, X, A, B].
        var normalizedIndex = 0;
        for (var i = 0; i < _activeIndicatorOrder.Count; i++)
        {
            if (!IsRuntimeInCategory(_activeIndicatorOrder[i], isMain)) continue;
            _activeIndicatorOrder[i] = normalizedIds[normalizedIndex++];
        }
    }

    public IChartIndicatorRuntime[] SnapshotRuntimes() => _indicatorRuntimes.Values.ToArray();

    private bool IsRuntimeInCategory(string indicatorId, bool isMain)
    {
        return _indicatorRuntimes.TryGetValue(indicatorId, out var runtime) && runtime.IsMain == isMain;
    }

    public bool TryGetOverride(string indicatorId, out IndicatorModel? model) =>
        _indicatorOverrides.TryGetValue(indicatorId, out model);

    public void SetOverride(string indicatorId, IndicatorModel model) => _indicatorOverrides[indicatorId] = model;

    public void RemoveOverride(string indicatorId) => _indicatorOverrides.Remove(indicatorId);

    public void ClearOverrides() => _indicatorOverrides.Clear();
}

/*
 * Holds one market's indicator list. The available ids are deduplicated and split into main and
 * secondary lists, and the active ids are kept as a set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.Widgets.Chart;

/// <summary>Market-scoped indicator visibility profile.</summary>
public sealed class ChartIndicatorProfile
{
    public ChartIndicatorProfile(
        string marketType,
        IEnumerable<string> availableIndicatorIds,
        IEnumerable<string> activeIndicatorIds)
    {
        MarketType = marketType;
        // Duplicates are dropped and first occurrences keep their order. Both category lists
        // follow this order.
        AvailableIndicatorIds = availableIndicatorIds.Distinct(StringComparer.Ordinal).ToList();
        MainIndicatorIds = AvailableIndicatorIds.Where(IndicatorConfig.IsMainIndicator).ToList();
        ViceIndicatorIds = AvailableIndicatorIds.Where(id => !IndicatorConfig.IsMainIndicator(id)).ToList();
        // Active ids are not checked against the available list.
        ActiveIndicatorIds = new HashSet<string>(activeIndicatorIds, StringComparer.Ordinal);
    }

    public string MarketType { get; }

    public IReadOnlyList<string> AvailableIndicatorIds { get; }

    public IReadOnlyList<string> MainIndicatorIds { get; }

    public IReadOnlyList<string> ViceIndicatorIds { get; }

    public HashSet<string> ActiveIndicatorIds { get; }
}

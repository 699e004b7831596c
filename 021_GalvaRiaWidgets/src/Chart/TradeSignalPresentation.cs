/*
 * Reads trade-signal drawings from a RenderIrState, meaning drawings whose type is "trade" and
 * whose upper-cased action is one of seven codes with a title. It lists the distinct actions,
 * picks the latest valid price for an action at a bar, and spans the high/low of visible bars that
 * carry signals. Every read of the state happens under its SyncRoot.
 */
using System.Text.Json;

namespace GalvaRia.Widgets.Chart;

internal static class TradeSignalPresentation
{
    /// <summary>
    /// Unknown codes map to an empty string, which TryGetAction uses to reject the drawing.
    /// </summary>
    internal static string GetTitle(string action)
    {
        return action switch
        {
            "BK" => "多头开仓",
            "BP" => "空头平仓",
            "SK" => "空头开仓",
            "SP" => "多头平仓",
            "BPK" => "空单反手",
            "SPK" => "多单反手",
            "CLOSEOUT" => "清仓",
            _ => string.Empty,
        };
    }

    internal static List<string> GetActions(RenderIrState state)
    {
        lock (state.SyncRoot)
        {
            // Keeps each action's smallest source order. Ids with no recorded order get
            // int.MaxValue and sort last, and equal orders are broken by the ordinal action text.
            var firstSourceOrder = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var (id, drawing) in state.ObjectsById)
            {
                if (!TryGetAction(drawing, out string action)) continue;
                int sourceOrder = state.ObjectSourceOrderById.GetValueOrDefault(id, int.MaxValue);
                if (!firstSourceOrder.TryGetValue(action, out int current) || sourceOrder < current)
                    firstSourceOrder[action] = sourceOrder;
            }

            return firstSourceOrder.OrderBy(pair => pair.Value).ThenBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => pair.Key).ToList();
        }
    }

    internal static double? GetPrice(RenderIrState state, string action, int index)
    {
        if (state == null || index < 0) return null;
        lock (state.SyncRoot)
        {
            // The winner has the highest source order, then the highest insertion order, then the
            // ordinal-greater id, with missing orders read as 0. For BK drawings with source
            // orders 3 and 5, the price from order 5 is returned.
            if (!state.ObjectIdsByAnchorIndex.TryGetValue(index, out HashSet<string> ids)) return null;
            double? latestPrice = null;
            int latestSource = int.MinValue;
            int latestInsertion = int.MinValue;
            string latestId = string.Empty;
            foreach (string id in ids)
            {
                if (!state.ObjectsById.TryGetValue(id, out JsonElement drawing)) continue;
                if (!TryGetAction(drawing, out string drawingAction) || action != drawingAction) continue;
                // Drawings whose price is missing, non-numeric or invalid are skipped, so an older
                // drawing with a valid price can win.
                if (!drawing.TryGetProperty("price", out JsonElement price) ||
                    price.ValueKind != JsonValueKind.Number ||
                    !price.TryGetDouble(out double value) || !IndicatorLine.IsValidValue(value)) continue;

                int sourceOrder = state.ObjectSourceOrderById.GetValueOrDefault(id);
                int insertionOrder = state.ObjectInsertionOrderById.GetValueOrDefault(id);
                if (sourceOrder > latestSource ||
                    sourceOrder == latestSource && (insertionOrder > latestInsertion ||
                        insertionOrder == latestInsertion && string.CompareOrdinal(id, latestId) > 0))
                {
                    latestPrice = value;
                    latestSource = sourceOrder;
                    latestInsertion = insertionOrder;
                    latestId = id;
                }
            }
            return latestPrice;
        }
    }

    internal static bool TryGetVisiblePriceRange(RenderIrState state, int startIndex, int count,
        Func<int, (double High, double Low)?> getBarPriceRange, out double min, out double max)
    {
        min = double.PositiveInfinity;
        max = double.NegativeInfinity;
        if (state == null || getBarPriceRange == null || count <= 0) return false;

        lock (state.SyncRoot)
        {
            // The long sum avoids overflow of startIndex + count. The end is clamped to RowCount
            // and a negative start to 0.
            long end = Math.Min((long)startIndex + count, state.RowCount);
            for (int index = Math.Max(0, startIndex); index < end; index++)
            {
                if (!state.ObjectIdsByAnchorIndex.TryGetValue(index, out HashSet<string> ids)) continue;
                bool hasTradeSignals = false;
                foreach (string id in ids)
                {
                    if (!state.ObjectsById.TryGetValue(id, out JsonElement drawing)) continue;
                    if (!TryGetAction(drawing, out _)) continue;
                    hasTradeSignals = true;
                    break;
                }
                // The range comes from the bar's own high and low, not from the signal prices, and
                // only for bars with at least one trade drawing.
                if (!hasTradeSignals) continue;
                (double High, double Low)? range = getBarPriceRange(index);
                if (!range.HasValue || !IndicatorLine.IsValidValue(range.Value.High) || !IndicatorLine.IsValidValue(range.Value.Low)) continue;
                min = Math.Min(min, range.Value.Low);
                max = Math.Max(max, range.Value.High);
            }
        }
        // Returns true only if some bar contributed. Otherwise min and max stay at the infinities.
        return min <= max;
    }

    private static bool TryGetAction(JsonElement drawing, out string action)
    {
        action = string.Empty;
        if (drawing.ValueKind != JsonValueKind.Object ||
            !drawing.TryGetProperty("type", out JsonElement type) ||
            type.ValueKind != JsonValueKind.String ||
            type.GetString() != "trade" ||
            !drawing.TryGetProperty("action", out JsonElement actionElement) ||
            actionElement.ValueKind != JsonValueKind.String)
            return false;
        // The action is upper-cased so "bk" matches "BK", while the "trade" type comparison stays
        // case-sensitive.
        action = (actionElement.GetString() ?? string.Empty).ToUpperInvariant();
        return GetTitle(action).Length > 0;
    }
}

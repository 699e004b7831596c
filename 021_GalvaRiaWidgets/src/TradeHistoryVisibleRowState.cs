/*
 * Ties one shown row to its source index, key, optional data and display; Empty uses index -1 and
 * no data.
 */
using System;

namespace GalvaRia.Widgets;

internal readonly record struct TradeHistoryVisibleRowState(
    int SourceIndex,
    DateTime SourceKey,
    TradeHistoryRowData? SourceData,
    TradeHistoryRowDisplay Display)
{
    public static TradeHistoryVisibleRowState Empty { get; } = new(
        SourceIndex: -1,
        SourceKey: default,
        SourceData: null,
        Display: TradeHistoryRowDisplay.Empty);
}

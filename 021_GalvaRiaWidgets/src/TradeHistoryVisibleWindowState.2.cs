/*
 * An immutable snapshot of the rows currently shown: the first source index, the source size at
 * capture time and one state for each visible row.
 */
using System;
using System.Collections.Generic;

namespace GalvaRia.Widgets
{
    internal readonly record struct TradeHistoryVisibleRowState(
        int SourceIndex,
        DateTime SourceKey,
        TradeHistoryRowData? SourceData,
        TradeHistoryRowDisplay Display)
    {
        /// <summary>
        /// This placeholder row has source index -1, a default key, no data and the Empty display.
        /// </summary>
        public static TradeHistoryVisibleRowState Empty { get; } = new(
            -1,
            default,
            null,
            TradeHistoryRowDisplay.Empty);
    }

    internal sealed class TradeHistoryVisibleWindowState
    {
        /// <summary>
        /// This represents no window yet, with first index -1, zero sources and no rows.
        /// </summary>
        public static TradeHistoryVisibleWindowState Empty { get; } = new(
            -1,
            0,
            Array.Empty<TradeHistoryVisibleRowState>());

        public int FirstIndex { get; }

        public int SourceCount { get; }

        public IReadOnlyList<TradeHistoryVisibleRowState> Rows { get; }

        /// <summary>
        /// The count is derived from Rows, so it always matches the list passed in.
        /// </summary>
        public int VisibleRowCount => Rows.Count;

        public TradeHistoryVisibleWindowState(
            int firstIndex,
            int sourceCount,
            IReadOnlyList<TradeHistoryVisibleRowState> rows)
        {
            FirstIndex = firstIndex;
            SourceCount = sourceCount;
            Rows = rows;
        }
    }
}

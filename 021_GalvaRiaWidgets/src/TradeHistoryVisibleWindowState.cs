/*
 * Snapshot of the rows currently shown: the first source index, the source count and the row
 * states; Empty has index -1 and no rows.
 */
using System.Collections.Generic;

namespace GalvaRia.Widgets;

internal sealed class TradeHistoryVisibleWindowState
{
    public static TradeHistoryVisibleWindowState Empty { get; } = new(-1, 0, []);

    public TradeHistoryVisibleWindowState(
        int firstIndex,
        int sourceCount,
        IReadOnlyList<TradeHistoryVisibleRowState> rows)
    {
        FirstIndex = firstIndex;
        SourceCount = sourceCount;
        Rows = rows;
    }

    public int FirstIndex { get; }

    public int SourceCount { get; }

    public IReadOnlyList<TradeHistoryVisibleRowState> Rows { get; }

    /// <summary>
    /// Derived from the row list, so it always matches the number of rows stored.
    /// </summary>
    public int VisibleRowCount => Rows.Count;
}

/*
 * Holds an immutable snapshot of the visible part of the security list. It records the source
 * index of the first shown row, the total size of the source, and the row states being shown.
 */
using System.Collections.Generic;
using System;


namespace GalvaRia.Widgets.FutureSecurityList
{
    internal sealed class SecurityListVisibleWindowState
    {
        public SecurityListVisibleWindowState(int firstIndex, int sourceCount, IReadOnlyList<SecurityRowState> rows)
        {
            FirstIndex = firstIndex;
            SourceCount = sourceCount;
            Rows = rows;
        }

        /// <summary>
        /// With FirstIndex -1, SourceCount 0 and no rows, this shared instance stands for a window
        /// that shows nothing.
        /// </summary>
        public static SecurityListVisibleWindowState Empty { get; } = new(-1, 0, Array.Empty<SecurityRowState>());

        public int FirstIndex { get; }

        public int SourceCount { get; }

        public IReadOnlyList<SecurityRowState> Rows { get; }

        public int VisibleRowCount => Rows.Count;
    }
}

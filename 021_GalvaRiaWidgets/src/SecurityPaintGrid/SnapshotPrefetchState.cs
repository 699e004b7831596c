/*
 * Immutable prefetch settings consumed by SnapshotRequestPlanner.
 */
using System;

namespace GalvaRia.Widgets.SecurityPaintGrid
{
    /// <summary>
    /// 快照预取状态：起始序号、方向和额外预取页数
    /// </summary>
    internal readonly struct SnapshotPrefetchState
    {
        /// <summary>
        /// Any direction below zero becomes -1 and every other value, including 0, becomes 1. Extra
        /// pages are clamped to 1..2, so 0 becomes 1 and 5 becomes 2.
        /// </summary>
        internal SnapshotPrefetchState(int orderBegin, int direction, int extraPageCount)
        {
            OrderBegin = orderBegin;
            Direction = direction < 0 ? -1 : 1;
            ExtraPageCount = Math.Clamp(extraPageCount, 1, SnapshotRequestPlanner.MaximumExtraPageCount);
        }

        internal int OrderBegin { get; }

        internal int Direction { get; }

        internal int ExtraPageCount { get; }
    }
}

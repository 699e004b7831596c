/*
 * Plans which securities go into a one-off snapshot request: the visible rows plus a prefetch
 * window in the scroll direction. ResolveState turns the previous state and the new first visible
 * position into a direction and page count. BuildRequestSecurities applies that state to the
 * ordered source, and ShouldRequestCompleteSnapshot decides when the complete snapshot is asked
 * for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvaRia.Model;

namespace GalvaRia.Widgets.SecurityPaintGrid
{
    /// <summary>
    /// 报价表一次性快照请求规划
    /// </summary>
    internal static class SnapshotRequestPlanner
    {
        /// <summary>
        /// Upper bound on prefetch pages, also used by SnapshotPrefetchState's clamp.
        /// </summary>
        internal const int MaximumExtraPageCount = 2;

        internal static SnapshotPrefetchState ResolveState(SnapshotPrefetchState previousState, int currentOrderBegin, int pageSize, bool isScrollRequest)
        {
            int effectivePageSize = Math.Max(1, pageSize);
            // A negative previous begin, or a non-scroll move to a new position, starts over with
            // one forward page.
            if (previousState.OrderBegin < 0 || (!isScrollRequest && currentOrderBegin != previousState.OrderBegin))
            {
                return new SnapshotPrefetchState(currentOrderBegin, 1, 1);
            }

            // Reached when the position is unchanged; the previous state is returned as is,
            // keeping its direction and page count.
            if (!isScrollRequest || currentOrderBegin == previousState.OrderBegin)
            {
                return previousState;
            }

            // 滚动距离超过一页时扩展为两页预取
            int extraPageCount = Math.Abs((long)currentOrderBegin - previousState.OrderBegin) > effectivePageSize
                ? MaximumExtraPageCount
                : 1;
            // Example: moving from 200 to 231 with page size 30 covers 31 rows, more than a page,
            // so two forward pages; 200 to 165 gives two backward pages. The long cast keeps the
            // subtraction from overflowing.
            int direction = currentOrderBegin < previousState.OrderBegin ? -1 : 1;
            return new SnapshotPrefetchState(currentOrderBegin, direction, extraPageCount);
        }

        internal static List<Security> BuildRequestSecurities(
            IReadOnlyList<Security> visibleSecurities,
            IReadOnlyList<Security> orderedSource,
            int orderBegin,
            int pageSize,
            SnapshotPrefetchState state)
        {
            // The visible list is copied and then de-duplicated in order, and that list alone is
            // returned whenever prefetching is not possible.
            List<Security> visible = visibleSecurities?.ToList() ?? new List<Security>();
            HashSet<Security> added = new HashSet<Security>();
            List<Security> result = new List<Security>(visible.Count);

            foreach (Security security in visible)
            {
                if (added.Add(security))
                {
                    result.Add(security);
                }
            }

            // Prefetching only happens when the visible rows are distinct, fit inside the source
            // starting at orderBegin, and match it row for row.
            bool hasDuplicates = result.Count != visible.Count;
            if (visible.Count == 0 || hasDuplicates || orderedSource == null || pageSize <= 0 ||
                orderBegin < 0 || orderBegin > orderedSource.Count - visible.Count)
            {
                return result;
            }

            // 可见行必须与有序源在 orderBegin 处一一对应
            for (int i = 0; i < visible.Count; i++)
            {
                if (!EqualityComparer<Security>.Default.Equals(visible[i], orderedSource[orderBegin + i]))
                {
                    return result;
                }
            }

            // Computed as long so that page size times page count cannot overflow int.
            long prefetchCount = (long)pageSize * state.ExtraPageCount;
            int prefetchStart;
            int prefetchLength;
            if (state.Direction < 0)
            {
                // Backward window: up to prefetchCount rows ending just before orderBegin, clamped
                // at 0, and appended after the visible rows in ascending order.
                prefetchStart = (int)Math.Max(0L, orderBegin - prefetchCount);
                prefetchLength = orderBegin - prefetchStart;
            }
            else
            {
                // Forward window starts after the last visible row and is cut off at the end of
                // the source.
                prefetchStart = orderBegin + visible.Count;
                prefetchLength = (int)Math.Min(prefetchCount, (long)(orderedSource.Count - prefetchStart));
            }

            for (int i = 0; i < prefetchLength; i++)
            {
                Security security = orderedSource[prefetchStart + i];
                // The added set also guards prefetched rows, so a security repeated in the source
                // is requested once.
                if (added.Add(security))
                {
                    result.Add(security);
                }
            }

            return result;
        }

        /// <summary>
        /// A complete snapshot is requested when it is forced or when the request comes from
        /// scrolling.
        /// </summary>
        internal static bool ShouldRequestCompleteSnapshot(bool forceRealtimeRequest, bool isScrollRequest)
        {
            return forceRealtimeRequest || isScrollRequest;
        }
    }
}

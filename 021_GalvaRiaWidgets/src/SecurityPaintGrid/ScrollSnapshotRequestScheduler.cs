/*
 * Computes how long to wait before the next scroll snapshot request so that requests stay at least
 * the minimum interval apart, comparing tick values directly with that interval.
 */
using System;

namespace GalvaRia.Widgets.SecurityPaintGrid
{
    /// <summary>
    /// 报价表滚动一次性快照请求调度
    /// </summary>
    internal static class ScrollSnapshotRequestScheduler
    {
        internal static int CalculateDelayMilliseconds(long? lastRequestTick, long currentTick, int minimumIntervalMilliseconds)
        {
            int minimumInterval = Math.Max(1, minimumIntervalMilliseconds);
            if (!lastRequestTick.HasValue || currentTick < lastRequestTick.Value)
            {
                return minimumInterval;
            }

            // Example: last 1000, now 1070 and interval 220 give 150; once 220 or more has passed,
            // it returns 0.
            long elapsed = currentTick - lastRequestTick.Value;
            if (elapsed < minimumInterval)
            {
                return minimumInterval - (int)elapsed;
            }

            return 0;
        }
    }
}

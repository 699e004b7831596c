using System;
using System.Collections.Generic;

namespace GalvaRia.Widgets
{
    /// <summary>
    /// Decides which bottom-index items stay visible in a row of the given width. Items are kept
    /// from the left while they fit. A row that grows shows an extra item only when it fits with
    /// the hysteresis margin to spare, so a width wobbling around an edge does not flicker.
    /// </summary>
    internal static class BottomIndexOverflowLayout
    {
        public static IReadOnlyList<bool> Compute(
            double availableWidth,
            IReadOnlyList<double> itemWidths,
            double itemGap,
            IReadOnlyList<bool>? previousVisible,
            double hysteresis)
        {
            int fitCount = CountFitting(availableWidth, itemWidths, itemGap);
            int count = fitCount;
            if (previousVisible != null && previousVisible.Count == itemWidths.Count)
            {
                int previousCount = 0;
                while (previousCount < previousVisible.Count && previousVisible[previousCount])
                    previousCount++;

                // Growing needs the margin; shrinking never waits, so nothing is drawn clipped.
                if (fitCount > previousCount)
                    count = Math.Max(previousCount, CountFitting(availableWidth - hysteresis, itemWidths, itemGap));
            }

            var visible = new bool[itemWidths.Count];
            for (int i = 0; i < count; i++)
                visible[i] = true;
            return visible;
        }

        private static int CountFitting(double availableWidth, IReadOnlyList<double> itemWidths, double itemGap)
        {
            double used = 0;
            for (int i = 0; i < itemWidths.Count; i++)
            {
                used += (i > 0 ? itemGap : 0) + itemWidths[i];
                if (used > availableWidth)
                    return i;
            }

            return itemWidths.Count;
        }
    }
}

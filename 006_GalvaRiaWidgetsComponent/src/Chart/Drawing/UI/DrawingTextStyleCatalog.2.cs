/*
 * Keeps the fixed font-size choices offered for drawing text and maps any requested size to the
 * index of the nearest choice.
 */
using System;
using System.Collections.Generic;

namespace GalvaRia.Widgets.Component.Chart.Drawing.UI;

internal static class DrawingTextStyleCatalog
{
    internal static IReadOnlyList<double> FontSizes { get; } = Array.AsReadOnly(
        new double[] { 10, 12, 14, 16, 20, 24, 28, 32 });

    internal static int FindNearestFontSizeIndex(double fontSize)
    {
        int bestIdx = 0;
        double bestDiff = double.MaxValue;
        for (int i = 0; i < FontSizes.Count; i++)
        {
            double diff = Math.Abs(FontSizes[i] - fontSize);
            // Strict less-than keeps the first, smaller size on a tie: 15 is 1 away from both 14
            // and 16, so index 2 is returned.
            if (diff < bestDiff)
            {
                bestDiff = diff;
                bestIdx = i;
            }
        }
        return bestIdx;
    }
}

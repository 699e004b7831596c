/*
 * Holds a fixed ascending list of text font sizes and maps any requested size to the index of the
 * closest entry, so a stored size can be snapped onto the list.
 */
namespace GalvaRia.Widgets.Component.Chart.Drawing.UI;

internal static class DrawingTextStyleCatalog
{
    internal static IReadOnlyList<double> FontSizes { get; } =
        Array.AsReadOnly<double>(new[] { 10.0, 12.0, 14.0, 16.0, 20.0, 24.0, 28.0, 32.0 });

    /// <summary>根据当前值查找最接近的档位索引。</summary>
    internal static int FindNearestFontSizeIndex(double fontSize)
    {
        int bestIndex = 0;
        double bestDist = double.MaxValue;
        for (int i = 0; i < FontSizes.Count; i++)
        {
            double dist = Math.Abs(FontSizes[i] - fontSize);
            // Strict less-than keeps the earlier index on a tie: 11 is 1 away from both 10 and 12,
            // so index 0 wins.
            if (dist < bestDist)
            {
                bestDist = dist;
                bestIndex = i;
            }
        }
        return bestIndex;
    }
}

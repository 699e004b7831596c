/*
 * Marks runs of up to nine bars in a close series. A bar qualifies when its close beats the close
 * four bars earlier, with "beats" meaning higher or lower depending on the comparison passed in.
 * CalcRiseData and CalcFallData hand their comparison to CalcData. CalcData returns an array as
 * long as the input, holding counts 1..9 on marked bars and 0 everywhere else.
 */
namespace GalvaRia.Widgets.Component.Chart.SpecialIndicators.Algorithms;

public static class NineReversalAlgorithm
{
    private const int LookBack = 4;
    private const int MaxCount = 9;

    private const int CandleMinStartIndex = 15;
    private const int TrendMinStartIndex = 8;
    private const int TailMinVisibleLength = 6;

    public static int[] CalcRiseData(ReadOnlySpan<double> closes, bool isTrend = false)
        => CalcData(closes, isTrend, (current, previous) => current > previous);

    public static int[] CalcFallData(ReadOnlySpan<double> closes, bool isTrend = false)
        => CalcData(closes, isTrend, (current, previous) => current < previous);

    private static int[] CalcData(ReadOnlySpan<double> closes, bool isTrend, Func<double, double, bool> predicate)
    {
        int[] result = new int[closes.Length];
        // Scanning starts at index 8 for trend data and at 15 otherwise. With 15 or fewer closes
        // (8 or fewer for trend) every entry stays 0.
        int start = isTrend ? TrendMinStartIndex : CandleMinStartIndex;
        if (closes.Length <= start)
            return result;

        for (int i = start; i < closes.Length; i++)
        {
            bool allMatch = true;

            int limit = Math.Min(i + MaxCount, closes.Length);
            // Near the end the nine-bar window is cut to the closes that remain. The reverse scan
            // tests the same bars, i through Length-1, just in the other order.
            if (i + MaxCount - 1 >= closes.Length)
            {
                for (int j = closes.Length - 1; j >= i; j--)
                    if (!predicate(closes[j], closes[j - LookBack])) { allMatch = false; break; }
            }
            else
            {
                for (int j = i; j < limit; j++)
                    if (!predicate(closes[j], closes[j - LookBack])) { allMatch = false; break; }
            }

            // A run is marked only if every bar in it matches and at least six bars remain from i.
            // With 30 closes, a run starting at 24 is numbered 1..6, but one starting at 25 is not
            // marked.
            if (allMatch && i + TailMinVisibleLength - 1 < closes.Length)
            {
                for (int j = i; j < limit; j++)
                    result[j] = j - i + 1;
                // Together with the loop's i++, scanning resumes at i+9, just past a full window.
                // For example, a run at 15 fills 15..23 and the next test is at 24.
                i += TrendMinStartIndex;
            }
        }

        return result;
    }
}

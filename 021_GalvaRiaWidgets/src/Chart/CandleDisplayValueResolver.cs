/*
 * Builds the candle shown for a hovered index. An index outside the list yields null, Average
 * display yields a smoothed candle, and every other display type returns the stored candle
 * unchanged. The smoothed close is the mean of open, high, low and close, and the smoothed open is
 * the midpoint of the previous smoothed open and the previous mean.
 */
using System;
using System.Collections.Generic;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart
{
    internal static class CandleDisplayValueResolver
    {
        internal static CandleItem? Resolve(
            IReadOnlyList<CandleItem> candles,
            int index,
            int visibleStartIndex,
            CandleDisplayType displayType)
        {
            if (index < 0 || index >= candles.Count) return null;

            // The clamp keeps the start between 0 and index; for example, a visible start of 50
            // with index 10 gives 10.
            int startIndex = Math.Clamp(visibleStartIndex, 0, index);
            return displayType switch
            {
                CandleDisplayType.Average => ResolveAverage(candles, startIndex, index),
                _ => candles[index]
            };
        }

        private static CandleItem ResolveAverage(IReadOnlyList<CandleItem> candles, int startIndex, int index)
        {
            double smoothedOpen = 0d;
            double lastAveragePrice = 0d;
            var result = candles[index];

            // Smoothing depends on every earlier candle, so the loop restarts from candle 0 on
            // each call and its cost grows with the index.
            for (int i = 0; i <= index; i++)
            {
                var candle = candles[i];
                double average = (candle.Open + candle.Close + candle.High + candle.Low) / 4d;
                // The first candle keeps its raw open. Example: candle 0 (O 10, H 14, L 8, C 12)
                // gives mean 11 and open 10; candle 1 (O 12, H 15, L 11, C 13) gives mean 12.75
                // and open (10 + 11) / 2 = 10.5.
                double open = lastAveragePrice == 0d
                    ? candle.Open
                    : (smoothedOpen + lastAveragePrice) / 2d;

                smoothedOpen = open;
                lastAveragePrice = average;

                if (i != index) continue;

                // High and low are widened so the displayed open and close always lie within the wick.
                bool bullish = average > open;
                double high = candle.High;
                double low = candle.Low;
                if (bullish)
                {
                    if (high < average) high = average;
                    // In the example, candle 1 is bullish and its low of 11 is above the open of
                    // 10.5, so the low becomes 10.5.
                    if (low > open) low = open;
                }
                else
                {
                    if (high < open) high = open;
                    if (low > average) low = average;
                }

                // The with expression copies every other member of the candle, such as Time, and
                // replaces only the four prices.
                result = candle with
                {
                    Open = open,
                    High = high,
                    Low = low,
                    Close = average
                };
            }

            return result;
        }
    }
}

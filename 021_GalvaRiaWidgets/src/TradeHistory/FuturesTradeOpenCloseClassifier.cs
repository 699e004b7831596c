/*
 * Picks an open/close label and a brush key for a futures trade from its volume and its position
 * change.
 */
using System;

namespace GalvaRia.Widgets.TradeHistory;

internal readonly record struct FuturesTradeOpenClose(string Text, string BrushKey);

internal static class FuturesTradeOpenCloseClassifier
{
    public static FuturesTradeOpenClose Resolve(double volume, double positionIncrease, int volumeClass)
    {
        // NaN means there is no position data, so the result is a blank label with the primary
        // text brush.
        if (double.IsNaN(positionIncrease))
        {
            return new FuturesTradeOpenClose(string.Empty, "Brush.TextPrimary");
        }

        bool isGoodsFutures = volumeClass == 5;

        if (positionIncrease > 0)
        {
            // This case covers the whole volume being opened, within a 0.000001 tolerance. Volume
            // 10 with increase 10 gives the first label in the primary colour, while increase 4
            // gives a rise or fall label chosen by volumeClass.
            if (Math.Abs(volume - positionIncrease) < 0.000001)
            {
                return new FuturesTradeOpenClose("双开", "Brush.TextPrimary");
            }

            return isGoodsFutures
                ? new FuturesTradeOpenClose("多开", "Brush.DataRise")
                : new FuturesTradeOpenClose("空开", "Brush.DataFall");
        }

        if (positionIncrease < 0)
        {
            if (Math.Abs(volume + positionIncrease) < 0.000001)
            {
                return new FuturesTradeOpenClose("双平", "Brush.TextPrimary");
            }

            return isGoodsFutures
                ? new FuturesTradeOpenClose("空平", "Brush.DataRise")
                : new FuturesTradeOpenClose("多平", "Brush.DataFall");
        }

        // A zero change lands here, and the label depends only on whether volumeClass is 5.
        return isGoodsFutures
            ? new FuturesTradeOpenClose("多换", "Brush.TextPrimary")
            : new FuturesTradeOpenClose("空换", "Brush.TextPrimary");
    }
}

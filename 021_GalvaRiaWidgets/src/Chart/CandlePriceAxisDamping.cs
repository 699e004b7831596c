using System;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// One frame of the candle price-axis damping used while wheel-zooming: the shown range eases
/// from the previous range toward the auto-scaled target, never cutting off the visible candles,
/// and lands exactly on the target once it is within half a pixel.
/// </summary>
internal static class CandlePriceAxisDamping
{
    /// <summary>Time constant of the easing, in milliseconds.</summary>
    private const double TimeConstantMs = 80;

    public static (double Min, double Max) Step(
        double previousMin,
        double previousMax,
        double targetMin,
        double targetMax,
        double visibleLow,
        double visibleHigh,
        double plotHeight,
        double elapsedMs)
    {
        // Without a usable previous range there is nothing to ease from.
        if (!double.IsFinite(previousMin) || !double.IsFinite(previousMax) || previousMax <= previousMin ||
            plotHeight <= 0)
        {
            return (targetMin, targetMax);
        }

        double factor = 1 - Math.Exp(-Math.Max(0, elapsedMs) / TimeConstantMs);
        double min = previousMin + (targetMin - previousMin) * factor;
        double max = previousMax + (targetMax - previousMax) * factor;

        // The visible candles always stay inside the shown range.
        if (double.IsFinite(visibleLow)) min = Math.Min(min, visibleLow);
        if (double.IsFinite(visibleHigh)) max = Math.Max(max, visibleHigh);

        double halfPixel = (targetMax - targetMin) / plotHeight * 0.5;
        if (Math.Abs(min - targetMin) <= halfPixel && Math.Abs(max - targetMax) <= halfPixel)
        {
            return (targetMin, targetMax);
        }

        return (min, max);
    }
}

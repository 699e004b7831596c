namespace GalvaRia.Util;

/// <summary>
/// Price arithmetic on tick sizes.
/// </summary>
public static class MathHelper
{
    /// <summary>
    /// Rounds a price to the nearest whole multiple of <paramref name="priceStep"/>, in decimal so
    /// that 3.3 at step 0.1 stays 3.3; a non-positive step leaves the price as it is.
    /// </summary>
    public static double CustomRound(double price, double priceStep)
    {
        if (priceStep <= 0 || double.IsNaN(price) || double.IsInfinity(price))
        {
            return price;
        }
        var step = (decimal)priceStep;
        return (double)(Math.Round((decimal)price / step, MidpointRounding.AwayFromZero) * step);
    }

    /// <summary>
    /// The number of decimal places of <paramref name="priceStep"/>: 1 gives 0, 0.2 gives 1,
    /// 0.05 gives 2.
    /// </summary>
    public static int GetFormat(double priceStep)
    {
        if (priceStep <= 0 || double.IsNaN(priceStep) || double.IsInfinity(priceStep))
        {
            return 0;
        }
        var step = (decimal)priceStep;
        var digits = 0;
        while (step != decimal.Truncate(step) && digits < 10)
        {
            step *= 10;
            digits++;
        }
        return digits;
    }

    public static bool ApproximatelyEqualTo(double a, double b, double epsilon = 1e-6)
    {
        return Math.Abs(a - b) < epsilon;
    }
}

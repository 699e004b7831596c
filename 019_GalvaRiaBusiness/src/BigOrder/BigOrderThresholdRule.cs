/*
 * Keeps a positive volume threshold and reports whether a volume is big; the constructor and
 * SetThreshold both pass input through NormalizeThreshold, so NaN, zero or negative values become
 * 5.
 */
namespace GalvaRia.Business.BigOrder;

public sealed class BigOrderThresholdRule
{
    public const double DefaultGlobalRatio = 5d;
    public const double DefaultThreshold = 5d;

    public double Threshold { get; private set; }

    public BigOrderThresholdRule(double threshold = DefaultThreshold)
    {
        Threshold = NormalizeThreshold(threshold);
    }

    public void SetThreshold(double threshold)
    {
        Threshold = NormalizeThreshold(threshold);
    }

    /// <summary>
    /// A NaN volume is never big, and a volume equal to the threshold counts as big.
    /// </summary>
    public bool IsBig(double volume)
    {
        return !double.IsNaN(volume) && volume >= Threshold;
    }

    public static double NormalizeThreshold(double threshold)
    {
        if (double.IsNaN(threshold) || threshold <= 0)
            return DefaultThreshold;

        return threshold;
    }
}

/*
 * Optional lower and upper price limits; Unbounded sets both to null.
 */
namespace GalvaRia.Interface.CloudWarn;

public sealed record CloudWarnPriceBounds(double? Minimum, double? Maximum)
{
    public static CloudWarnPriceBounds Unbounded { get; } = new((double?)null, (double?)null);
}

/*
 * Provides four fixed window widths and snaps an arbitrary width to one of them.
 */
namespace GalvaRia.UI;

public static class GalvaRiaWindowWidthPresets
{
    public const double Small = 320;
    public const double Medium = 480;
    public const double SemiLarge = 600;
    public const double Large = 800;

    /// <summary>
    /// Bounds are checked in ascending order. For example, 400 gives 320, 600 gives 600, 650 gives
    /// 600, and 700 or more gives 800.
    /// </summary>
    public static double Normalize(double originalWidth)
    {
        if (originalWidth <= 400)
            return Small;
        if (originalWidth < 600)
            return Medium;
        if (originalWidth < 700)
            return SemiLarge;
        return Large;
    }
}

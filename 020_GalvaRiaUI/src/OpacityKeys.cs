/*
 * Ten fixed opacity values from 0 to 0.9 in steps of 0.1, exposed as doubles rather than as
 * resource keys.
 */
namespace GalvaRia.UI;

public sealed class OpacityKeys
{
    /// <summary>
    /// Blocks instantiation, so only the static properties are usable.
    /// </summary>
    private OpacityKeys()
    {
        
    }

    public static double Opacity0 { get; } = 0D;

    public static double Opacity1 { get; } = 0.1;

    public static double Opacity2 { get; } = 0.2;

    public static double Opacity3 { get; } = 0.3;

    public static double Opacity4 { get; } = 0.4;

    public static double Opacity5 { get; } = 0.5;

    public static double Opacity6 { get; } = 0.6;

    public static double Opacity7 { get; } = 0.7;

    public static double Opacity8 { get; } = 0.8;

    public static double Opacity9 { get; } = 0.9;
}

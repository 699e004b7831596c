/*
 * Builds SolidColorBrush values that keep the red, green and blue channels of a Color,
 * SolidColorBrush or Brush and replace alpha with a strength. The strength is either a fraction
 * from 0.0 to 1.0 or an integer from 0 to 255. Each public overload checks its range and then
 * passes the bytes to one private method. That method hands out a cached brush keyed by all four
 * channels, so equal inputs get the same instance.
 */
using System;
using System.Collections.Concurrent;
using Avalonia.Media;

namespace GalvaRia.UI;

public static class ColorExtension
{
    /// <summary>
    /// Entries are added here and never removed, one per distinct RGBA tuple; ConcurrentDictionary
    /// lets any thread read and add.
    /// </summary>
    private static readonly ConcurrentDictionary<(byte Red, byte Green, byte Blue, byte Alpha), SolidColorBrush> _brushCache = new();

    public static SolidColorBrush OfStrength(this SolidColorBrush brush, double strength = 0.75)
    {
        if (strength < 0.0 || strength > 1.0)
            throw new ArgumentOutOfRangeException(nameof(strength), "strength must be a value between 0.0 and 1.0");

        // The fraction is scaled and truncated to a byte: 0.75 * 255 = 191.25 becomes 191, 1.0
        // becomes 255 and 0.0 becomes 0.
        return brush.OfStrength((int)((byte)(strength * 255.0)));
    }

    public static SolidColorBrush OfStrength(this SolidColorBrush brush, int strength)
    {
        if (strength < 0 || strength > 255)
            throw new ArgumentOutOfRangeException(nameof(strength), "strength must be a value between 0 and 255");

        return OfStrength(brush.Color.R, brush.Color.G, brush.Color.B, (byte)strength);
    }

    public static SolidColorBrush OfStrength(this Color color, double strength = 0.75)
    {
        if (strength < 0.0 || strength > 1.0)
            throw new ArgumentOutOfRangeException(nameof(strength), "strength must be a value between 0.0 and 1.0");

        return OfStrength(
            color.R,
            color.G,
            color.B,
            (byte)(strength * 255.0)
        );
    }

    public static SolidColorBrush OfStrength(this Color color, int strength)
    {
        if (strength < 0 || strength > 255)
            throw new ArgumentOutOfRangeException(nameof(strength), "strength must be a value between 0 and 255");

        return OfStrength(
            color.R,
            color.G,
            color.B,
            (byte)strength
        );
    }

    /// <summary>
    /// GetOrAdd may run the factory more than once when threads race, but only one brush is stored
    /// and returned for a key; brush opacity stays 1, so translucency comes only from alpha.
    /// </summary>
    private static SolidColorBrush OfStrength(byte red, byte green, byte blue, byte alpha)
    {
        return _brushCache.GetOrAdd(
            (red, green, blue, alpha),
            _ => new SolidColorBrush(Color.FromArgb(alpha, red, green, blue), 1)
        );
    }

    public static SolidColorBrush OfStrength(
        this Brush brush,
        double strength = 0.75
    )
    {
        if (strength < 0.0 || strength > 1.0)
            throw new ArgumentOutOfRangeException(nameof(strength), "strength must be a value between 0.0 and 1.0");

        // The cast to SolidColorBrush throws InvalidCastException for any other kind of Brush.
        return OfStrength((SolidColorBrush)brush, (int)((byte)(strength * 255.0)));
    }

    public static SolidColorBrush OfStrength(
        this Brush brush,
        int strength
    )
    {
        if (strength < 0 || strength > 255)
            throw new ArgumentOutOfRangeException(nameof(strength), "strength must be a value between 0 and 255");

        return OfStrength((SolidColorBrush)brush, strength);
    }
}

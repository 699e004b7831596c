/*
 * Holds a fixed palette of brush keys paired by index with hex colors, parses them once into an
 * ordinal lookup, and maps any color to its nearest palette key.
 */
using System;
using System.Collections.Generic;
using Avalonia.Media;

namespace GalvaRia.CompositeControl;

public static class ChartProtocolPalette
{
    private static readonly string[] HexColors = ChartProtocolBrushKeyConverter.CreateDrawLinePaletteHexColors();

    public static IReadOnlyList<string> BrushKeys { get; } =
        Array.AsReadOnly(ChartProtocolBrushKeyConverter.CreateDrawLinePaletteBrushKeys());

    /// <summary>
    /// Declared after HexColors and BrushKeys because static initializers run in text order and
    /// CreateColorsByKey reads both.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Color> ColorsByKey = CreateColorsByKey();

    public static bool TryGetColor(string key, out Color color)
    {
        return ColorsByKey.TryGetValue(key, out color);
    }

    /// <summary>
    /// Uses squared RGB distance and ignores alpha; the strict comparison keeps the earlier key on
    /// ties, so if two keys are both 4 away the first one is returned.
    /// </summary>
    public static string FindNearestToken(Color color)
    {
        var bestKey = BrushKeys[0];
        var bestDistance = int.MaxValue;

        foreach (var key in BrushKeys)
        {
            var candidate = ColorsByKey[key];
            var deltaR = color.R - candidate.R;
            var deltaG = color.G - candidate.G;
            var deltaB = color.B - candidate.B;
            var distance = deltaR * deltaR + deltaG * deltaG + deltaB * deltaB;
            if (distance >= bestDistance)
            {
                continue;
            }

            bestDistance = distance;
            bestKey = key;
        }

        return bestKey;
    }

    private static IReadOnlyDictionary<string, Color> CreateColorsByKey()
    {
        var colorsByKey = new Dictionary<string, Color>(StringComparer.Ordinal);
        for (var i = 0; i < BrushKeys.Count; i++)
        {
            // HexColors must be at least as long as BrushKeys; a repeated key keeps its first
            // color.
            colorsByKey.TryAdd(BrushKeys[i], Color.Parse(HexColors[i]));
        }

        return colorsByKey;
    }
}

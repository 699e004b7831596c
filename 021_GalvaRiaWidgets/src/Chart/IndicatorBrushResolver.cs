/*
 * Turns indicator color keys into Avalonia brushes by trying a fixed chain of key formats in
 * order, falling back to a per-line default brush when none matches. ResolveBrushCore holds the
 * chain. It calls itself whenever it rewrites a key (first comma segment, palette index, bare
 * number or fallback key), so each rewritten key goes through every step again from the top.
 * ResolveLineBrush and ResolveRenderColorKey add optional opacity on top of that result by
 * rebuilding solid brushes with a new alpha.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Media;
using GalvaRia.CompositeControl;
using static GalvaRia.UI.Themes;

namespace GalvaRia.Widgets.Chart
{
public static class IndicatorBrushResolver
{
    /// <summary>
    /// Highest index accepted in PaletteN keys, matching the last numbered entry (19) of the
    /// IndexToBrushKey table; larger indexes are mapped to 1.
    /// </summary>
    private const int MaxIndexedPaletteIndex = 19;

    /// <summary>
    /// Named keys match case-insensitively, so COLORRED and colorred give the same entry; this
    /// table is checked before the COLOR-plus-hex form.
    /// </summary>
    private static readonly Dictionary<string, string> TalvorioSDKColorMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["colorred"] = "#CC3030",
        ["colorlired"] = "#FF7575",
        ["colorgreen"] = "#0C993F",
        ["colorligreen"] = "#5BE58E",
        ["colorblue"] = "#19A0FF",
        ["colorliblue"] = "#75C6FF",
        ["colormagenta"] = "#EF39B2",
        ["coloryellow"] = "#FFD933",
        ["colorgrey"] = "#434448",
        ["colorligrey"] = "#B4B6B8",
        ["colorgray"] = "#434448",
        ["colorligray"] = "#B4B6B8",
        ["colorblack"] = "#000000",
        ["colorwhite"] = "#FFFFFF",
        ["colorcyan"] = "#00C6D1",
        ["colorbrown"] = "#A62A2A",
        ["colorlicyan"] = "#008080",
        ["colorlimagenta"] = "#FF0080",
    };

    public static IBrush ResolveLineBrush(string? colorKey, int lineIndex, double? opacity = null)
    {
        var baseBrush = ResolveBrushCore(colorKey, lineIndex);
        // Opacity applies only to solid brushes; other brush types, and calls with no opacity, get
        // the base brush unchanged.
        if (!opacity.HasValue || baseBrush is not ISolidColorBrush solidBrush)
        {
            return baseBrush;
        }

        var color = solidBrush.Color;
        // The resolved opacity is scaled to 0–255 and truncated by the byte cast, e.g. 0.5 gives
        // 127; the base RGB channels are kept.
        var alpha = (byte)(IndicatorLineStyle.ResolveOpacity(colorKey, opacity) * 255.0);
        return SolidColorBrushes.CreateSolidColorBrushByColor(Color.FromArgb(alpha, color.R, color.G, color.B));
    }

    internal static string? ResolveRenderColorKey(string? colorKey, int lineIndex, double? opacity)
    {
        // When an opacity is given, the key becomes the text form of the alpha-adjusted color so
        // string-keyed callers see the opacity; otherwise the original key is passed through, null
        // included.
        if (opacity.HasValue && ResolveLineBrush(colorKey, lineIndex, opacity.Value) is ISolidColorBrush solidBrush)
        {
            return solidBrush.Color.ToString();
        }

        return colorKey;
    }

    internal static IBrush ResolveRenderIrBrush(string? colorKey, int lineIndex)
    {
        return ResolveBrushCore(colorKey, lineIndex);
    }

    private static IBrush ResolveBrushCore(string? colorKey, int lineIndex)
    {
        if (string.IsNullOrWhiteSpace(colorKey))
        {
            return GetFallbackBrush(lineIndex);
        }

        colorKey = colorKey.Trim();

        // Compound keys keep only their first segment, e.g. "a, b" resolves exactly as "a" would.
        if (colorKey.Contains(','))
        {
            return ResolveBrushCore(colorKey.Split(',')[0].Trim(), lineIndex);
        }

        // Conversion runs before every check below, so all later prefix tests see the converted
        // key.
        colorKey = ChartProtocolBrushKeyConverter.ToRuntime(colorKey);

        if (ChartProtocolPalette.TryGetColor(colorKey, out var protocolColor))
        {
            return SolidColorBrushes.CreateSolidColorBrushByColor(protocolColor);
        }

        if (colorKey.StartsWith("Brush.", StringComparison.Ordinal))
        {
            return GalvaRia.UI.Themes.Brushes[colorKey];
        }

        if (colorKey.StartsWith("TempBrushKey.", StringComparison.Ordinal))
        {
            // The text after the prefix may lack its leading #, which TryParseHexColor adds.
            var hex = colorKey.Substring("TempBrushKey.".Length);
            if (TryParseHexColor(hex, out var tempBrushColor))
            {
                return SolidColorBrushes.CreateSolidColorBrushByColor(tempBrushColor);
            }

            return GetFallbackBrush(lineIndex);
        }

        if (colorKey.StartsWith("#", StringComparison.Ordinal))
        {
            if (TryParseHexColor(colorKey, out var hexColor))
            {
                return SolidColorBrushes.CreateSolidColorBrushByColor(hexColor);
            }

            return GetFallbackBrush(lineIndex);
        }

        if (TalvorioSDKColorMap.TryGetValue(colorKey, out var sdkHex) && TryParseHexColor(sdkHex, out var sdkColor))
        {
            return SolidColorBrushes.CreateSolidColorBrushByColor(sdkColor);
        }

        // Accepts COLOR followed by exactly 6 or 8 hex digits (total length 11 or 13), e.g.
        // COLORFF8000 becomes #FF8000; the uint parse rejects non-hex text before color parsing.
        if ((colorKey.Length == 11 || colorKey.Length == 13) &&
            colorKey.StartsWith("COLOR", StringComparison.OrdinalIgnoreCase) &&
            uint.TryParse(colorKey.AsSpan(5), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out _) &&
            TryParseHexColor(colorKey.Substring(5), out var colorHex))
        {
            return SolidColorBrushes.CreateSolidColorBrushByColor(colorHex);
        }

        // PaletteN is rewritten to a Brush.* key and resolved again, e.g. Palette3 becomes "3" and
        // then Brush.Orange8.
        if (TryParseIndexedPaletteKey(colorKey, out var indexedPaletteBrushKey))
        {
            return ResolveBrushCore(indexedPaletteBrushKey, lineIndex);
        }

        // Bare integers use the same table, matched on exact text, so negatives, values above 19
        // and forms such as "07" all map to Brush.Gray10.
        if (int.TryParse(colorKey, out _))
        {
            return ResolveBrushCore(IndexToBrushKey(colorKey), lineIndex);
        }

        return GetFallbackBrush(lineIndex);
    }

    private static bool TryParseIndexedPaletteKey(string colorKey, out string brushKey)
    {
        brushKey = string.Empty;
        if (!colorKey.StartsWith("Palette", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // NumberStyles.None allows digits only, so signs, spaces or an empty suffix (plain
        // "Palette") fail and the key moves on to later checks.
        if (!int.TryParse(colorKey.Substring("Palette".Length), NumberStyles.None, CultureInfo.InvariantCulture, out var index))
        {
            return false;
        }

        // Too-large indexes become 1, not 19; e.g. Palette25 resolves like Palette1.
        if (index < 0 || index > MaxIndexedPaletteIndex)
        {
            index = 1;
        }

        brushKey = IndexToBrushKey(index.ToString(CultureInfo.InvariantCulture));
        return true;
    }

    private static IBrush GetFallbackBrush(int lineIndex)
    {
        // The fallback key goes through the same chain as any other key.
        return ResolveBrushCore(ResolveFallbackBrushKey(lineIndex), lineIndex);
    }

    public static string ResolveFallbackBrushKey(int lineIndex)
    {
        return ChartProtocolBrushKeyConverter.GetFallbackBrushKey(lineIndex);
    }

    private static string IndexToBrushKey(string colorKey)
    {
        return colorKey switch
        {
            "0" => "Brush.Red6",
            "1" => "Brush.Red8",
            "2" => "Brush.Orange6",
            "3" => "Brush.Orange8",
            "4" => "Brush.Yellow6",
            "5" => "Brush.Yellow8",
            "6" => "Brush.Green6",
            "7" => "Brush.Green8",
            "8" => "Brush.Cyan6",
            "9" => "Brush.Cyan8",
            "10" => "Brush.Blue6",
            "11" => "Brush.Blue8",
            "12" => "Brush.DarkBlue6",
            "13" => "Brush.DarkBlue8",
            "14" => "Brush.Gray7",
            "15" => "Brush.Gray9",
            "16" => "Brush.Purple6",
            "17" => "Brush.Purple8",
            "18" => "Brush.Pink6",
            "19" => "Brush.Pink8",
            _ => "Brush.Gray10",
        };
    }

    private static bool TryParseHexColor(string? hex, out Color color)
    {
        color = default;
        if (string.IsNullOrWhiteSpace(hex))
        {
            return false;
        }

        // Adds the # that Color.TryParse needs, so "FF8000" and "#FF8000" parse alike.
        hex = hex.Trim();
        if (!hex.StartsWith("#", StringComparison.Ordinal))
        {
            hex = "#" + hex;
        }

        return Color.TryParse(hex, out color);
    }
}
}

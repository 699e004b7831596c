/*
 * Converts color and brush keys between a local runtime form, a cloud form and a draw-line palette
 * form, using static lookup tables that are all built once, when the type is first used. ToRuntime
 * trims the key, expands a bare family name to level 6, maps display tokens, keeps protocol values
 * and passes anything else to LegacyBrushKeyNormalizer. ToCloud runs each comma-separated part
 * through ToRuntime, maps semantic keys to stable palette keys and otherwise picks a fallback key
 * from the line index. The draw-line path tries an 80-cell hex grid first, then semantic and
 * family-plus-level keys, and defaults to Brush.Yellow6.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl;

public static class ChartProtocolBrushKeyConverter
{
    /// <summary>
    /// Result of ToDrawLineCloud when nothing resolves; it is also entry 04 of the indicator
    /// palette.
    /// </summary>
    private const string DefaultDrawLineBrushKey = "Brush.Yellow6";

    /// <summary>
    /// TryResolveDrawLinePaletteKey checks this map before SemanticToCloudMap, so draw lines get
    /// these levels (CandleFall gives Green5 here, not Green6).
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> WindowsDrawLineSemanticMap =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Brush.DataRise"] = "Brush.Red6",
            ["Brush.DataFall"] = "Brush.Green6",
            ["Brush.CandleRise"] = "Brush.Red6",
            ["Brush.CandleFall"] = "Brush.Green5",
            ["Brush.DataUnchanged"] = "Brush.Gray9",
            ["Brush.DataFieldValue"] = "Brush.Cyan6",
            ["Brush.SelfSecurityName"] = "Brush.Gray9",
            ["Brush.SecurityName"] = "Brush.Gold8",
            ["Brush.DataTrendLine"] = "Brush.Blue7",
            ["Brush.DataAveLine"] = "Brush.Gold7",
            ["Brush.NewTrend1"] = "Brush.Purple7",
            ["Brush.NewTrend2"] = "Brush.Orange7",
            ["Brush.NewTrend3"] = "Brush.Pink7",
            ["Brush.PositionLine"] = "Brush.Yellow7",
            ["Brush.ControlRise"] = "Brush.Red6",
        };

    /// <summary>
    /// ToCloud looks keys up only after ToRuntime has run, so keys produced by the legacy
    /// normalizer can also match here; draw-line resolution uses it as its last resort.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> SemanticToCloudMap =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // Market semantic
            ["Brush.DataRise"] = "Brush.Red6",
            ["Brush.CandleRise"] = "Brush.Red6",
            ["Brush.StatusError100"] = "Brush.Red6",
            ["Brush.ControlRise"] = "Brush.Red6",

            ["Brush.DataFall"] = "Brush.Green6",
            ["Brush.CandleFall"] = "Brush.Green6",
            ["Brush.StatusSuccess100"] = "Brush.Green6",

            // Chart/UI semantic
            ["Brush.DataTrendLine"] = "Brush.Blue6",
            ["Brush.Link"] = "Brush.Blue6",
            ["Brush.StatusInfo100"] = "Brush.Blue6",

            ["Brush.DataAveLine"] = "Brush.Yellow6",
            ["Brush.SecurityName"] = "Brush.Yellow6",
            ["Brush.StatusWarning100"] = "Brush.Yellow6",
            ["Brush.PositionLine"] = "Brush.Yellow6",

            ["Brush.DataFieldValue"] = "Brush.Cyan6",

            ["Brush.NewTrend1"] = "Brush.Purple6",
            ["Brush.NewTrend2"] = "Brush.DarkBlue6",
            ["Brush.NewTrend3"] = "Brush.Red6",

            // Opacity-10 and neutral mapping
            ["Brush.DataRise10"] = "Brush.Red10",
            ["Brush.StatusError10"] = "Brush.Red10",

            ["Brush.DataFall10"] = "Brush.Green10",
            ["Brush.StatusSuccess10"] = "Brush.Green10",

            ["Brush.DataUnchanged"] = "Brush.Gray8",
            ["Brush.DataUnchanged10"] = "Brush.Gray7",
            ["Brush.SelfSecurityName"] = "Brush.Gray8",

            ["Brush.StatusInfo10"] = "Brush.Blue10",
            ["Brush.StatusWarning10"] = "Brush.Yellow10",

            // Common window semantic -> base stable palette
            ["Brush.BrandPrimary"] = "Brush.Blue6",

            ["Brush.TextPrimary"] = "Brush.Gray10",
            ["Brush.TextSecondary"] = "Brush.Gray8",
            ["Brush.TextTertiary"] = "Brush.Gray7",
            ["Brush.TextDisable"] = "Brush.Gray7",
            ["Brush.TextHover"] = "Brush.Gray10",
            ["Brush.TextActive"] = "Brush.Blue6",
            ["Brush.TextBrand"] = "Brush.Blue6",

            ["Brush.IconPrimary"] = "Brush.Gray10",
            ["Brush.IconSecondary"] = "Brush.Gray8",
            ["Brush.IconDisable"] = "Brush.Gray7",
            ["Brush.IconActive"] = "Brush.Blue6",

            ["Brush.SurfacePrimary"] = "Brush.Gray10",
            ["Brush.SurfaceSecondary"] = "Brush.Gray10",
            ["Brush.SurfaceTertiary"] = "Brush.Gray9",
            ["Brush.SurfaceQuaternary"] = "Brush.Gray8",
            ["Brush.SurfaceQuinary"] = "Brush.Gray7",
            ["Brush.SurfaceInverse"] = "Brush.Gray10",
            ["Brush.SurfaceBrand"] = "Brush.Blue6",
            ["Brush.SurfaceHover"] = "Brush.Gray9",
            ["Brush.SurfaceActive"] = "Brush.Gray7",

            ["Brush.BorderBrand"] = "Brush.Blue6",
            ["Brush.Border04"] = "Brush.Gray7",
            ["Brush.Border12"] = "Brush.Gray9",
            ["Brush.BorderActive"] = "Brush.Blue6",
            ["Brush.Divider04"] = "Brush.Gray7",

            ["Brush.SurfaceButtonBrand"] = "Brush.Blue6",
            ["Brush.SurfaceButtonBrand10"] = "Brush.Blue10",
            ["Brush.SurfaceButtonBrandDisable"] = "Brush.Blue6",
            ["Brush.SurfaceButtonBrandActive"] = "Brush.Blue7",
            ["Brush.SurfaceButtonBase"] = "Brush.Gray7",

            ["Brush.SurfaceButtonOnColor"] = "Brush.Gray10",
            ["Brush.IconOnColor"] = "Brush.Gray10",

            ["Brush.MaskNeutralPrimary"] = "Brush.Gray0",
            ["Brush.MaskSecondary"] = "Brush.Gray0",
            ["Brush.Drop"] = "Brush.Gray10",
        };

    /// <summary>
    /// Covers the four color.price tokens plus color.chart.indicator.palette.00 through .19.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> DisplayTokenToRuntimeMap =
        CreateDisplayTokenToRuntimeMap();

    /// <summary>
    /// Case-insensitive map from each draw-line hex color to the palette key in the same grid cell.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> DrawLinePaletteHexToWindowsKey =
        CreateDrawLinePaletteHexToWindowsKey();

    /// <summary>
    /// Families that get levels 1 to 10 and bare-name expansion; Gray is left out because it has
    /// levels 0 to 10 and is added separately.
    /// </summary>
    private static readonly string[] StablePalettePrefixes =
    {
        "Red", "Green", "Blue", "DarkBlue", "Cyan", "Yellow", "Gold", "Orange", "Pink", "Purple"
    };

    /// <summary>
    /// Ten families with ten levels each plus Gray0 to Gray10 gives 111 keys.
    /// </summary>
    public static IReadOnlyList<string> StablePaletteBrushKeys { get; } = CreateStablePaletteBrushKeys();

    /// <summary>
    /// Static initializers run in textual order, so this must stay below StablePaletteBrushKeys or
    /// it would be built from null. The comparer is ordinal, so "brush.red6" is not a member.
    /// </summary>
    private static readonly HashSet<string> StablePaletteBrushKeySet =
        new(StablePaletteBrushKeys, StringComparer.Ordinal);

    /// <summary>
    /// Cycled by line index so that unresolved lines still get different colors.
    /// </summary>
    private static readonly string[] FallbackBrushKeys =
    {
        "Brush.Cyan7",
        "Brush.Green7",
        "Brush.Orange7",
        "Brush.Pink7",
        "Brush.Blue7",
        "Brush.Red10"
    };

    /// <summary>
    /// An identity map whose lookup is case-insensitive, so "blue" resolves to canonical "Blue";
    /// unlike StablePalettePrefixes it includes Gray.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> WindowsDrawLinePaletteFamilyMap =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Red"] = "Red",
            ["Green"] = "Green",
            ["Blue"] = "Blue",
            ["DarkBlue"] = "DarkBlue",
            ["Cyan"] = "Cyan",
            ["Yellow"] = "Yellow",
            ["Gold"] = "Gold",
            ["Orange"] = "Orange",
            ["Pink"] = "Pink",
            ["Purple"] = "Purple",
            ["Gray"] = "Gray",
        };

    public static string ToRuntime(string colorKey)
    {
        // Null or whitespace input gives an empty string, not a fallback.
        if (string.IsNullOrWhiteSpace(colorKey)) return string.Empty;

        string runtimeKey = colorKey.Trim();

        // Base palette color without level -> default level
        if (TryAddDefaultPaletteLevel(runtimeKey, out string defaultPalette))
            return defaultPalette;

        // Explicit semantic bridge only
        if (DisplayTokenToRuntimeMap.TryGetValue(runtimeKey, out string displayRuntimeKey))
            return displayRuntimeKey;

        // Legacy numeric/hex/temp are preserved at runtime-token level.
        if (ShouldKeepProtocolValue(runtimeKey))
            return runtimeKey;

        // Local window semantic -> stable palette
        return LegacyBrushKeyNormalizer.Normalize(
            runtimeKey,
            LegacyBrushUsageContext.Default);
    }

    public static string ToCloud(string colorKey, int lineIndex = 0)
    {
        // Blank input takes the fallback for this line index rather than ToRuntime's empty string.
        if (string.IsNullOrWhiteSpace(colorKey))
            return GetFallbackBrushKey(lineIndex);

        string cloudKey = colorKey.Trim();

        // Each non-empty trimmed part is converted on its own with its position as the line index;
        // for example "Brush.DataRise, ,#FF0000" becomes "Brush.Red6,#FF0000".
        if (cloudKey.Contains(',', StringComparison.Ordinal))
        {
            string[] parts = cloudKey.Split(
                ',',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            // Input such as ",,," splits into no parts and gets a single fallback key.
            if (parts.Length == 0) return GetFallbackBrushKey(lineIndex);

            return string.Join(",", ConvertPartsToCloud(parts));
        }

        // For example "color.price.up.100" becomes Brush.DataRise here and then Brush.Red6 on the
        // next lookup.
        string runtimeKey = ToRuntime(cloudKey);

        if (SemanticToCloudMap.TryGetValue(runtimeKey, out string mappedStableKey))
            return mappedStableKey;

        // ToRuntime rewrote the key, through a display token, the default level or the normalizer,
        // so only a stable palette result is accepted; "color.chart.indicator.palette.04" yields
        // Brush.Yellow6 this way.
        if (!string.Equals(runtimeKey, cloudKey, StringComparison.OrdinalIgnoreCase))
        {
            return IsStablePaletteBrushKey(runtimeKey) ? runtimeKey : GetFallbackBrushKey(lineIndex);
        }

        // Unchanged protocol values, including stable palette keys, pass through to the cloud as
        // they are.
        if (ShouldKeepProtocolValue(cloudKey))
            return cloudKey;

        // An unchanged key that is neither semantic nor a protocol value gets the line's fallback.
        return IsStablePaletteBrushKey(runtimeKey) ? runtimeKey : GetFallbackBrushKey(lineIndex);
    }

    public static string ToDrawLineCloud(string colorKey, int lineIndex = 0)
    {
        // Always returns a palette key, never an empty string.
        return TryResolveDrawLinePaletteKey(colorKey, out string paletteKey)
            ? paletteKey
            : DefaultDrawLineBrushKey;
    }

    /// <summary>
    /// Tries, in order: the hex grid, the Windows semantic map, a family-plus-level key, then the
    /// cloud semantic map followed by normalization; the first match wins.
    /// </summary>
    internal static bool TryResolveDrawLinePaletteKey(string? colorKey, out string paletteKey)
    {
        paletteKey = string.Empty;
        if (string.IsNullOrWhiteSpace(colorKey)) return false;

        string source = colorKey.Trim();
        // Hex is tried before ToRuntime, so "#FF2435" and "TempBrushKey.#FF2435" both resolve to
        // Brush.Red6 instead of being kept as protocol values.
        if (TryMapDrawLineHexColor(source, out paletteKey))
            return true;

        string runtimeKey = ToRuntime(source);
        if (WindowsDrawLineSemanticMap.TryGetValue(runtimeKey, out string mappedWindowsKey))
        {
            paletteKey = mappedWindowsKey;
            return true;
        }

        if (TryNormalizeWindowsDrawLinePaletteKey(runtimeKey, out paletteKey))
            return true;

        // Catches semantic keys missing from the Windows map, such as Brush.Link, which gives
        // Brush.Blue6.
        if (SemanticToCloudMap.TryGetValue(runtimeKey, out string mappedCloudKey)
            && TryNormalizeWindowsDrawLinePaletteKey(mappedCloudKey, out paletteKey))
        {
            return true;
        }

        // Guarantees an empty out value whenever the method returns false.
        paletteKey = string.Empty;
        return false;
    }

    /// <summary>
    /// Eight rows of ten colors read row by row; each cell lines up with the same index in
    /// CreateDrawLinePaletteBrushKeys. Some values repeat, such as the first row and the sixth.
    /// </summary>
    internal static string[] CreateDrawLinePaletteHexColors()
    {
        return [
            "#FF2435", "#FF551A", "#FF9500", "#0AAB4B", "#00C6D1", "#1A9FFF", "#4433FF", "#B341D9", "#EF39B2", "#9899A0",
            "#FFE5E8", "#FFECE5", "#FEEACC", "#99E5B9", "#9EFAFF", "#B3DFFF", "#E7E5FF", "#F6EAFB", "#FDE7F6", "#FFFFFF",
            "#FFBDC2", "#FFC7B2", "#FFD599", "#68E49B", "#6BF7FF", "#81C9FF", "#D0CCFF", "#E5BFF2", "#FAC6E9", "#CED0D9",
            "#FF8A93", "#FFA180", "#FFBF65", "#35E27E", "#37F5FF", "#4CB4FF", "#A199FF", "#D495EA", "#F798D7", "#9899A0",
            "#FF5765", "#FF7C4D", "#FFAA33", "#15CF63", "#08F2FF", "#4CB4FF", "#7365FF", "#C36BE1", "#F369C4", "#65666B",
            "#FF2435", "#FF551A", "#FF9500", "#0AAB4B", "#00C6D1", "#1A9FFF", "#4433FF", "#B341D9", "#EF39B2", "#303237",
            "#F00014", "#E53D01", "#CC7700", "#057C35", "#00969E", "#0086E5", "#1500FF", "#9926BF", "#E2129D", "#101115",
            "#BD0010", "#B22F00", "#995901", "#024B20", "#01656B", "#0068B2", "#1200CC", "#771E95", "#B30E7C", "#000000"
        ];
    }

    internal static string[] CreateDrawLinePaletteBrushKeys()
    {
        string[] families =
        [
            "Red",
            "Orange",
            "Yellow",
            "Green",
            "Cyan",
            "Blue",
            "DarkBlue",
            "Purple",
            "Pink",
            "Gray"
        ];
        // Row levels for the grid: row 0 is level 6, and rows 1 to 7 run from 10 down to 4.
        int[] levels = [6, 10, 9, 8, 7, 6, 5, 4];
        string[] keys = new string[families.Length * levels.Length];

        for (int index = 0; index < keys.Length; index++)
        {
            // The index modulo 10 picks the family column and the index divided by 10 picks the
            // level row; index 13 gives Green and levels[1], which is Brush.Green10, matching
            // "#99E5B9".
            keys[index] = $"Brush.{families[index % families.Length]}{levels[index / families.Length]}";
        }

        return keys;
    }

    public static string GetFallbackBrushKey(int lineIndex)
    {
        int length = FallbackBrushKeys.Length;
        // The double modulo keeps negative indexes in range: -1 gives (-1 + 6) % 6 = 5, which is
        // Brush.Red10, and 7 gives 1, which is Brush.Green7.
        int safeIndex = ((lineIndex % length) + length) % length;
        return FallbackBrushKeys[safeIndex];
    }

    private static IReadOnlyDictionary<string, string> CreateDisplayTokenToRuntimeMap()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["color.price.up.100"] = "Brush.DataRise",
            ["color.price.down.100"] = "Brush.DataFall",
            ["color.price.up.10"] = "Brush.DataRise10",
            ["color.price.down.10"] = "Brush.DataFall10",
        };

        string[] defaultPalette =
        [
            "Brush.Red6", "Brush.Red8", "Brush.Orange6", "Brush.Orange8", DefaultDrawLineBrushKey,
            "Brush.Yellow8", "Brush.Green6", "Brush.Green8", "Brush.Cyan6", "Brush.Cyan8",
            "Brush.Blue6", "Brush.Blue8", "Brush.DarkBlue6", "Brush.DarkBlue8",
            "Brush.Gray7", "Brush.Gray9", "Brush.Purple6", "Brush.Purple8",
            "Brush.Pink6", "Brush.Pink8",
        ];

        for (int i = 0; i < defaultPalette.Length; i++)
            map[$"color.chart.indicator.palette.{i:00}"] = defaultPalette[i];

        return map;
    }

    private static IReadOnlyDictionary<string, string> CreateDrawLinePaletteHexToWindowsKey()
    {
        string[] hexColors = CreateDrawLinePaletteHexColors();
        string[] paletteKeys = CreateDrawLinePaletteBrushKeys();
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        for (int index = 0; index < hexColors.Length; index++)
        {
            // TryAdd keeps the first cell when a hex value repeats, so "#9899A0" (cells 9 and 39)
            // maps to Brush.Gray6 and "#4CB4FF" (cells 35 and 45) maps to Brush.Blue8.
            map.TryAdd(hexColors[index], paletteKeys[index]);
        }

        return map;
    }

    private static bool TryMapDrawLineHexColor(string value, out string paletteKey)
    {
        // The prefix is stripped case-insensitively; the hex match that follows is also
        // case-insensitive.
        string hex = value.StartsWith("TempBrushKey.", StringComparison.OrdinalIgnoreCase)
            ? value["TempBrushKey.".Length..]
            : value;
        return DrawLinePaletteHexToWindowsKey.TryGetValue(hex, out paletteKey!);
    }

    private static bool TryNormalizeWindowsDrawLinePaletteKey(string value, out string paletteKey)
    {
        paletteKey = string.Empty;
        if (!value.StartsWith("Brush.", StringComparison.OrdinalIgnoreCase)) return false;

        // Peels digits off the end, so "brush.darkblue7" splits into family "darkblue" and level 7
        // and becomes "Brush.DarkBlue7".
        string payload = value["Brush.".Length..];
        int digitStart = payload.Length;
        while (digitStart > 0 && char.IsDigit(payload[digitStart - 1]))
            digitStart--;

        // Rejects keys with no trailing number, such as "Brush.Red". It also rejects digits that
        // int.TryParse cannot read with NumberStyles.None, including values too large for an int.
        if (digitStart == payload.Length
            || !int.TryParse(payload.AsSpan(digitStart), NumberStyles.None, CultureInfo.InvariantCulture, out int level))
        {
            return false;
        }

        string rawFamily = payload[..digitStart];
        if (!WindowsDrawLinePaletteFamilyMap.TryGetValue(rawFamily, out string? normalizedFamily))
        {
            return false;
        }

        // Only Gray allows level 0, so "Brush.Gray0" is accepted and "Brush.Red0" is not.
        bool validLevel = normalizedFamily == "Gray"
            ? level is >= 0 and <= 10
            : level is >= 1 and <= 10;
        if (!validLevel) return false;

        paletteKey = $"Brush.{normalizedFamily}{level}";
        return true;
    }

    private static IEnumerable<string> ConvertPartsToCloud(IEnumerable<string> parts)
    {
        // The index counts only the parts that survived the split, because iteration is lazy and
        // runs in order.
        int index = 0;
        foreach (string part in parts)
            yield return ToCloud(part, index++);
    }

    private static bool ShouldKeepProtocolValue(string value)
    {
        // Matches values that start with "color" but are not followed by a dot, such as "Color" or
        // "color3"; dotted tokens are kept only if they are known display tokens.
        bool hasLegacyColorPrefix = value.StartsWith("color", StringComparison.OrdinalIgnoreCase)
                                    && (value.Length <= 5
                                        || value[5] != '.');

        return value.StartsWith("TempBrushKey.", StringComparison.Ordinal)
               || value.StartsWith("#", StringComparison.Ordinal)
               || int.TryParse(value, out _)
               || hasLegacyColorPrefix
               || DisplayTokenToRuntimeMap.ContainsKey(value)
               || IsStablePaletteBrushKey(value);
    }

    private static bool IsStablePaletteBrushKey(string value)
        => StablePaletteBrushKeySet.Contains(value);

    private static bool TryAddDefaultPaletteLevel(string value, out string paletteKey)
    {
        // The "Brush." prefix must match exactly, while the family name matches in any case and
        // comes out in canonical casing, so "Brush.red" becomes "Brush.Red6". "Brush.Gray" is not
        // expanded.
        if (value.StartsWith("Brush.", StringComparison.Ordinal))
        {
            string afterBrush = value["Brush.".Length..];

            foreach (string prefix in StablePalettePrefixes)
            {
                if (string.Equals(afterBrush, prefix, StringComparison.OrdinalIgnoreCase))
                {
                    // Base color with no number means level 6.
                    paletteKey = $"Brush.{prefix}6";
                    return true;
                }
            }
        }

        paletteKey = string.Empty;
        return false;
    }

    private static IReadOnlyList<string> CreateStablePaletteBrushKeys()
    {
        var keys = new List<string>();

        // Lists the families first, each from level 1 to 10, then appends Gray0 to Gray10.
        foreach (string prefix in StablePalettePrefixes)
        {
            for (int level = 1; level <= 10; level++)
                keys.Add($"Brush.{prefix}{level}");
        }

        for (int level = 0; level <= 10; level++)
            keys.Add($"Brush.Gray{level}");

        return keys.AsReadOnly();
    }
}

/*
 * Turns one base color into a ladder of alpha variants. Two fixed tables pair a percent suffix
 * with an alpha byte, and ComposeColorWithAlpha swaps that byte into a parsed color. The two
 * builders emit one token per brand-table row, named "{base}.{percent}". The neutral table serves
 * only color.black.* and color.white.* tokens, which IsNeutralOpacityToken recognises.
 */
using System;
using System.Linq;

namespace GalvaRia.CompositeControl.ComponentLibrary;

public sealed class ComponentLibraryColorDerivationService
{
    /// <summary>
    /// Row order matters: BuildEditableOpacityScale drops the first generated entry and relies on
    /// it being the 100 row.
    /// </summary>
    public static readonly (string Percent, string LabelKey, string AlphaHex)[] OpacityDefinitions =
    [
        ("100", "ComponentLibrary.Derived.Opacity100", "FF"),
        ("90", "ComponentLibrary.Derived.Opacity90", "E6"),
        ("80", "ComponentLibrary.Derived.Opacity80", "CC"),
        ("70", "ComponentLibrary.Derived.Opacity70", "B2"),
        ("60", "ComponentLibrary.Derived.Opacity60", "99"),
        ("50", "ComponentLibrary.Derived.Opacity50", "80"),
        ("40", "ComponentLibrary.Derived.Opacity40", "66"),
        ("30", "ComponentLibrary.Derived.Opacity30", "4C"),
        ("20", "ComponentLibrary.Derived.Opacity20", "33"),
        ("10", "ComponentLibrary.Derived.Opacity10", "1A")
    ];

    public static readonly (string Percent, string LabelKey, string AlphaHex)[] NeutralOpacityDefinitions =
    [
        ("100", "ComponentLibrary.Derived.NeutralOpacity100", "FF"),
        ("84", "ComponentLibrary.Derived.NeutralOpacity84", "D6"),
        ("60", "ComponentLibrary.Derived.NeutralOpacity60", "99"),
        ("40", "ComponentLibrary.Derived.NeutralOpacity40", "66"),
        ("24", "ComponentLibrary.Derived.NeutralOpacity24", "3D"),
        ("12", "ComponentLibrary.Derived.NeutralOpacity12", "1F"),
        ("8", "ComponentLibrary.Derived.NeutralOpacity8", "14"),
        ("4", "ComponentLibrary.Derived.NeutralOpacity4", "0A"),
        ("2", "ComponentLibrary.Derived.NeutralOpacity2", "05"),
        ("0", "ComponentLibrary.Derived.NeutralOpacity0", "00")
    ];

    /// <summary>
    /// Parses baseColor and prints "#" + alphaHex + RR GG BB in uppercase hex, discarding any alpha
    /// baseColor had; e.g. "#112233" with "80" gives "#80112233". Color.Parse throws on text it
    /// cannot read.
    /// </summary>
    public string ComposeColorWithAlpha(string baseColor, string alphaHex)
    {
        var color = Avalonia.Media.Color.Parse(baseColor);
        return $"#{alphaHex}{color.R:X2}{color.G:X2}{color.B:X2}";
    }

    /// <summary>
    /// The prefix match ignores case, so "Color.White.24" counts too.
    /// </summary>
    public static bool IsNeutralOpacityToken(string tokenName)
    {
        return tokenName.StartsWith("color.black.", StringComparison.OrdinalIgnoreCase)
               || tokenName.StartsWith("color.white.", StringComparison.OrdinalIgnoreCase);
    }

    public System.Collections.Generic.IReadOnlyList<ComponentLibraryTokenDefinition> BuildOpacityScale(string baseTokenName, string baseColor)
    {
        return OpacityDefinitions
            .Select(definition => new ComponentLibraryTokenDefinition(
                $"{baseTokenName}.{definition.Percent}",
                ResolveOpacityLabel(definition.Percent),
                ComposeColorWithAlpha(baseColor, definition.AlphaHex)))
            .ToArray();
    }

    /// <summary>
    /// The first entry is the base token itself, flagged editable, holding baseColor as given and
    /// with "{base}.100" as its last argument; Skip(1) removes the generated 100 row so that level
    /// appears once.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<ComponentLibraryTokenDefinition> BuildEditableOpacityScale(string baseTokenName, string baseColor)
    {
        return
        [
            new ComponentLibraryTokenDefinition(
                baseTokenName,
                ResolveOpacityLabel("100"),
                baseColor,
                true,
                $"{baseTokenName}.100"),
            ..BuildOpacityScale(baseTokenName, baseColor).Skip(1)
        ];
    }

    /// <summary>
    /// Builds the label straight from the percent text, e.g. "40" becomes "40% 透明度".
    /// </summary>
    private static string ResolveOpacityLabel(string suffix)
    {
        return $"{suffix}% 透明度";
    }
}

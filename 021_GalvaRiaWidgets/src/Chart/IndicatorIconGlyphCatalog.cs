/*
 * Maps icon names of the form ICO plus a number to text glyphs in a fixed table, counting from 1.
 */
using System;
using System.Collections.Generic;

namespace GalvaRia.Widgets.Chart;

internal static class IndicatorIconGlyphCatalog
{
    private const string IconNamePrefix = "ICO";

    internal static IReadOnlyList<string> Glyphs { get; } =
    [
        "↑", "↓", "B", "S", "买", "卖", "多", "空",
        "✔", "❌", "✈", "⚡", "❤", "❄", "✌",
        "😀", "😀", "😊", "😂", "🤣", "😍", "😒", "👌", "😘", "💕",
        "😁", "👍", "🤞", "😉", "😎", "🔥", "💢", "💯"
    ];

    internal static bool TryResolve(string iconName, out string glyph)
    {
        glyph = string.Empty;
        // Prefix match ignores case. Example: "ico3" parses 3 and yields Glyphs[2], "B"; "ICO0",
        // numbers past the table or non-numeric text return false with glyph empty.
        if (
            !iconName.StartsWith(IconNamePrefix, StringComparison.OrdinalIgnoreCase) ||
            !int.TryParse(iconName.AsSpan(IconNamePrefix.Length), out var index) ||
            index < 1 ||
            index > Glyphs.Count)
        {
            return false;
        }

        glyph = Glyphs[index - 1];
        return true;
    }
}

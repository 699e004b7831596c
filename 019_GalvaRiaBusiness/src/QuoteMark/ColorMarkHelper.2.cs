/*
 * Maps a zero-based mark index to a brush resource key, using one table for a mark's number and a
 * parallel table for its text. Both tables hold nine keys, so only indexes 0 to 8 get a colour,
 * and any other index falls back to the tertiary text brush.
 */
namespace GalvaRia.Business.QuoteMark;

public static class ColorMarkHelper
{
    private static readonly string[] NumberBrushKeysByIndex =
    [
        "Brush.Red4",
        "Brush.Orange3",
        "Brush.Yellow3",
        "Brush.Cyan3",
        "Brush.Primary3",
        "Brush.DarkBlue4",
        "Brush.Purple4",
        "Brush.Green5",
        "Brush.Emerald3"
    ];

    private static readonly string[] TextBrushKeysByIndex =
    [
        "Brush.Red2",
        "Brush.Orange2",
        "Brush.Yellow2",
        "Brush.Cyan2",
        "Brush.Primary1",
        "Brush.DarkBlue1",
        "Brush.Purple2",
        "Brush.Green2",
        "Brush.Emerald1"
    ];

    public static string GetNumberBrushKey(int index)
    {
        return GetBrushKey(index, NumberBrushKeysByIndex, "Brush.TextTertiary");
    }

    public static string GetTextBrushKey(int index)
    {
        return GetBrushKey(index, TextBrushKeysByIndex, "Brush.TextTertiary");
    }

    /// <summary>
    /// Gives the same result as GetTextBrushKey for every index.
    /// </summary>
    public static string GetBrushKey(int index)
    {
        return GetTextBrushKey(index);
    }

    private static string GetBrushKey(int index, string[] brushKeys, string fallbackBrushKey)
    {
        // Example: index 4 gives Brush.Primary3 for numbers and Brush.Primary1 for text, while
        // index 9 equals Length and gets the fallback.
        if (index < 0 || index >= brushKeys.Length)
            return fallbackBrushKey;
        return brushKeys[index];
    }
}

/*
 * Holds the display text and brush keys for one trade history row as an immutable value.
 */
namespace GalvaRia.Widgets;

internal readonly record struct TradeHistoryRowDisplay(
    string TimeText,
    string TimeBrushKey,
    string PriceText,
    string PriceBrushKey,
    string CountText,
    string CountBrushKey,
    string CountImageKey,
    string BidText,
    string BidBrushKey,
    string ExtraText,
    string ExtraBrushKey)
{
    /// <summary>
    /// Every text is empty and every brush key is the secondary text brush; the count image key is
    /// also empty.
    /// </summary>
    public static TradeHistoryRowDisplay Empty { get; } = new(
        string.Empty,
        "Brush.TextSecondary",
        string.Empty,
        "Brush.TextSecondary",
        string.Empty,
        "Brush.TextSecondary",
        string.Empty,
        string.Empty,
        "Brush.TextSecondary",
        string.Empty,
        "Brush.TextSecondary");
}

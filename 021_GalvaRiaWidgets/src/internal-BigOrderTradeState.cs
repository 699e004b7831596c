/*
 * Immutable records for one classified trade, for its cache key, and for an aggregated bucket of
 * trades.
 */
namespace GalvaRia.Widgets;

internal sealed record BigOrderTradeItem(
    DateTime Time,
    double Price,
    double Volume,
    double PositionIncrease,
    BigOrderDirection Direction);

/// <summary>
/// The generated equality compares doubles with double.Equals, so two NaN position increases still
/// match and the keys collide as intended.
/// </summary>
internal readonly record struct BigOrderTradeKey(
    DateTime Time,
    double Price,
    double Volume,
    double PositionIncrease,
    BigOrderDirection Direction)
{
    public static BigOrderTradeKey FromTrade(BigOrderTradeItem item)
    {
        return new BigOrderTradeKey(
            item.Time,
            item.Price,
            item.Volume,
            item.PositionIncrease,
            item.Direction);
    }
}

internal sealed record BigOrderBucket(
    string Title,
    string BrushKey,
    int Count,
    double Volume,
    double Percent)
{
    public static BigOrderBucket Empty(string title, string brushKey)
    {
        return new BigOrderBucket(title, brushKey, 0, 0, 0);
    }
}

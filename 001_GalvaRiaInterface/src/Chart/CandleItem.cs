/*
 * Immutable candlestick bar holding one period's time, prices and volume, plus optional per-field
 * extra values, with derived properties for drawing the candle body.
 */
namespace GalvaRia.Interface.Chart;

/// <summary>
/// K线item
/// </summary>
public record CandleItem(
    DateTime Time,
    double Open,
    double High,
    double Low,
    double Close,
    double Volume,
    double Position = 0,
    double Amount = 0,
    double QzxVolume = 0,
    IReadOnlyDictionary<uint, double>? ExtraValues = null
    //  图层数据
    ) : ITimeSeriesItem
{
    /// <summary>
    /// Returns NaN, not zero, when there is no dictionary or the id is missing, so a missing value
    /// can be told apart from a real 0.
    /// </summary>
    public double GetExtraValue(uint fieldId) =>
        ExtraValues is not null && ExtraValues.TryGetValue(fieldId, out double v) ? v : double.NaN;

    /// <summary>
    /// 是否为阳线（收盘价 >= 开盘价）
    /// </summary>
    public bool IsUp => Close >= Open;

    /// <summary>
    /// 实体顶部价格
    /// </summary>
    public double BodyTop => Math.Max(Open, Close);

    /// <summary>
    /// 实体底部价格
    /// </summary>
    public double BodyBottom => Math.Min(Open, Close);

    /// <summary>
    /// 实体高度
    /// </summary>
    public double BodyHeight => Math.Abs(Close - Open);
}

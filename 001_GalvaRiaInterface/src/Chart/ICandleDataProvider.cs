/*
 * Adds candle access to the chart data provider: the full list, lookup by index, the hovered
 * candle, the display style and the previous close.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Chart;

/// <summary>
/// K线多图表数据提供者的强类型特征接口
/// </summary>
public interface ICandleDataProvider : IChartDataProvider
{
    IReadOnlyList<CandleItem> Candles { get; }

    /// <summary>
    /// Returns null rather than throwing when no candle exists at the index.
    /// </summary>
    CandleItem? GetCandleAtIndex(int index);

    CandleItem? HoveredCandle { get; }

    CandleDisplayType DisplayType { get; }

    double PreClose { get; }
}

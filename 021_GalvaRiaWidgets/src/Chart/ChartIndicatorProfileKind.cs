/*
 * Two indicator profiles; Candle is first, so it is the default.
 */
namespace GalvaRia.Widgets.Chart;

public enum ChartIndicatorProfileKind
{
    Candle,
    Trend
}

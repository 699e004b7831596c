/*
 * Chart preference choice; Trend is first, so it is the default.
 */
namespace GalvaRia.Widgets.Chart;

public enum ChartPreferenceKind
{
    Trend,
    Candle
}

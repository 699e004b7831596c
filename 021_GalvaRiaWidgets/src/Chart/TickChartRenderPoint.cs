/*
 * Pairs a chart point with its screen positions for price, average and volume top.
 */
using Avalonia;

namespace GalvaRia.Widgets.Chart;

internal readonly record struct TickChartRenderPoint(
    TickChartPoint Point,
    Point PriceScreenPoint,
    double AverageY,
    double VolumeTopY);

/*
 * Read access a crosshair overlay needs, with an event raised when crosshair state changes.
 */
using Avalonia;

namespace GalvaRia.Widgets.Chart;

public interface ICrosshairOverlayHost
{
    event EventHandler CrosshairStateChanged;

    /// <summary>
    /// Null when no candle is hovered.
    /// </summary>
    int? HoveredCandleIndex { get; }
    Point CrosshairPosition { get; }
    bool IsCrosshairVisible { get; }

    YAxis YPriceAxis { get; }
    PlotArea PlotArea { get; }
    SubChartManager SubChartManager { get; }
    CandleDataSource DataSource { get; }
    ChartThemeAdapter Theme { get; }
}

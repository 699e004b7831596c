/*
 * Read-only chart state for a crosshair overlay, with an event raised when the crosshair state
 * changes.
 */
using System;
using Avalonia;
using Avalonia.Media;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 十字光标叠加层需要读取的上下文公开契约。
/// </summary>
public interface ICrosshairOverlayHost
{
    event EventHandler CrosshairStateChanged;
    Point CrosshairPosition { get; }
    bool IsCrosshairVisible { get; }
    YAxis YPriceAxis { get; }
    PlotArea PlotArea { get; }
    SubChartManager SubChartManager { get; }
    /// <summary>
    /// Null when no candle is hovered.
    /// </summary>
    int? HoveredCandleIndex { get; }
    CandleDataSource DataSource { get; }
    ChartThemeAdapter Theme { get; }
}

/*
 * Holds the rectangles for the main and volume plots, their headers and axes, and the time axis.
 */
using Avalonia;

namespace GalvaRia.Widgets.Chart;

internal readonly record struct TickChartLayout(
    Rect MainHeader,
    Rect MainPlot,
    Rect LeftPriceAxis,
    Rect RightPriceAxis,
    Rect VolumeHeader,
    Rect VolumePlot,
    Rect LeftVolumeAxis,
    Rect RightVolumeAxis,
    Rect TimeAxis);

/*
 * Immutable tick-chart data: raw ticks, source points that add change, brush keys and open/close
 * text, and display points that also carry an average price; a snapshot wraps a read-only list of
 * source points.
 */
using System;
using System.Collections.Generic;

namespace GalvaRia.Widgets.Chart;

internal readonly record struct TickRawPoint(DateTime Time, double Price, double Volume, double PositionIncrease, int VolumeClass);

internal readonly record struct TickChartSourcePoint(
    DateTime Time,
    double Price,
    double Volume,
    double PositionIncrease,
    double Change,
    string DirectionBrushKey,
    string VolumeBrushKey,
    string OpenCloseText,
    string OpenCloseBrushKey);

internal readonly record struct TickChartPoint(
    DateTime Time,
    double Price,
    double AveragePrice,
    double Volume,
    double PositionIncrease,
    double Change,
    string DirectionBrushKey,
    string VolumeBrushKey,
    string OpenCloseText,
    string OpenCloseBrushKey);

internal sealed record TickChartSnapshot(
    IReadOnlyList<TickChartSourcePoint> Points)
{
    /// <summary>
    /// One shared zero-point snapshot backed by an empty array, so no new list is allocated.
    /// </summary>
    public static TickChartSnapshot Empty { get; } = new(Array.Empty<TickChartSourcePoint>());
}

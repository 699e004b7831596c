/*
 * Declares the immutable value types the chart renderer passes around: drawing order, JSON
 * drawings tagged with that order, bar styles and bar items, single points and series render
 * items. Being readonly record structs, each compares by value across all its fields.
 */
using Avalonia;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using Path = Avalonia.Controls.Shapes.Path;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using Avalonia.Collections;
using SkiaSharp;

namespace GalvaRia.Widgets.Chart;

internal sealed partial class RenderIrRenderer
{
    private readonly partial record struct RenderMapping;

    /// <summary>
    /// Pairs the position a drawing came from with its z-index, so two orders are equal only when
    /// both numbers match.
    /// </summary>
    internal readonly record struct RenderIrDrawingOrder(
        int SourceIndex,
        int ZIndex);

    /// <summary>
    /// Keeps a raw JSON drawing element together with its order as one value.
    /// </summary>
    private readonly record struct OrderedDrawing(
        JsonElement Drawing,
        RenderIrDrawingOrder Order);

    /// <summary>
    /// HasExplicitWidth is kept apart from Width, so the width number alone does not show whether a
    /// width was given.
    /// </summary>
    internal readonly record struct RenderIrBarStyle(
        string ColorKey,
        double Width,
        bool HasExplicitWidth,
        bool IsFilled,
        string BarStyle,
        bool IsColorStick);

    /// <summary>
    /// A bar at one index spanning Y0 to Y1, carrying its full style.
    /// </summary>
    private readonly record struct BarItem(
        int Index,
        double Y0,
        double Y1,
        RenderIrBarStyle Style);

    private readonly record struct RenderIrPoint(int Index, double YValue);

    private readonly partial record struct SeriesRenderItem(
        string PlotId,
        double?[] Values,
        int ValueCount,
        int StartIndex,
        int SourceIndex,
        int FieldIndex,
        IndicatorDrawType DrawType,
        string ColorKey,
        bool IsDashed,
        int LineWidth,
        int ValueOffset = 0,
        SeriesHistorySignature? HistorySignature = null,
        SeriesHistoryCache? HistoryCache = null);
}

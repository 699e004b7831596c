/*
 * Declares the data behind a per-series drawing cache: a signature holding the inputs that shape a
 * rendered series history, a cached DrawingGroup paired with its signature, and a context bundling
 * owner, scope, mapping, axis and plot area.
 */
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using SkiaSharp;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart;

internal sealed partial class RenderIrRenderer
{
    /// <summary>
    /// As a record struct it gets member-wise equality, so a change in revision, index range,
    /// brushes, viewport or axis values gives a non-equal signature.
    /// </summary>
    private readonly record struct SeriesHistorySignature(
        object Owner,
        string Scope,
        string PlotId,
        object SeriesIdentity,
        long Revision,
        int RowCount,
        int ValueCount,
        int Start,
        int End,
        int SourceIndex,
        int FieldIndex,
        IndicatorDrawType DrawType,
        int LineWidth,
        IImmutableBrush Brush,
        IImmutableBrush RiseBrush,
        IImmutableBrush FallBrush,
        double ViewStart,
        double UnitWidth,
        double BodyWidth,
        Rect Plot,
        double Min,
        double Max,
        double Height,
        bool Inverted,
        YAxisCoordinateType CoordinateType);

    /// <summary>
    /// Keeps the built DrawingGroup together with the signature it was built from, plus a
    /// HasContent flag.
    /// </summary>
    private sealed record SeriesHistoryCache(
        SeriesHistorySignature Signature,
        DrawingGroup Drawing,
        bool HasContent);

    private readonly partial record struct SeriesCacheContext(
        object Owner,
        string Scope,
        RenderMapping Mapping,
        YAxis Axis,
        Rect Plot);
}

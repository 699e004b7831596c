/*
 * Describes one filled area between upper and lower value series at the listed bar indexes, with
 * fill and edge colors, layering order, source order and an index span, all set only at
 * initialization.
 */
using System;

namespace GalvaRia.Widgets.Chart;

public sealed class RenderIrAreaState
{
    public string ObjectId { get; init; } = string.Empty;

    public int[] Indexes { get; init; } = Array.Empty<int>();

    public double[] UpperValues { get; init; } = Array.Empty<double>();

    public double[] LowerValues { get; init; } = Array.Empty<double>();

    public string FillColor { get; init; } = string.Empty;

    public string UpperColor { get; init; } = string.Empty;

    public string LowerColor { get; init; } = string.Empty;

    public int ZIndex { get; init; }

    public int SourceOrder { get; init; }

    public int StartIndex { get; init; }

    public int EndIndex { get; init; }

    /// <summary>区分未填写填充色和显式给出的填充色。</summary>
    public bool HasExplicitFillColor { get; init; }
}

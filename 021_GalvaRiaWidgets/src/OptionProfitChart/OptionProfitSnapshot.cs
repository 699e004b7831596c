/*
 * Holds one immutable, display-ready state of the option profit chart. It carries formatted header
 * texts, numeric contract values, plot points and markers, and a fixed Y range. Empty builds a
 * placeholder state that carries only a message. Text properties default to "--" and arrays to
 * empty, so unset parts render as placeholders rather than nulls.
 */
using System;
using System.Collections.Generic;
using GalvaRia.CompositeControl.Plotting;
using GalvaRia.Model;

namespace GalvaRia.Widgets.OptionProfitChart;

public sealed class OptionProfitSnapshot
{
    /// <summary>
    /// Only IsEmpty, the message and the security are set; every other property keeps its default.
    /// </summary>
    public static OptionProfitSnapshot Empty(Security security, string message)
    {
        return new OptionProfitSnapshot
        {
                Security     = security,
                IsEmpty      = true,
                EmptyMessage = message,
        };
    }

    public bool IsEmpty { get; init; }
    public string EmptyMessage { get; init; } = string.Empty;
    public Security Security { get; init; } = Security.BadSecurity;
    public OptionSide Side { get; init; }
    public string Title { get; init; } = string.Empty;
    public string LatestText { get; init; } = "--";
    public string ExpiryDateText { get; init; } = "--";
    public string IntrinsicValueText { get; init; } = "--";
    public string ImpliedVolatilityText { get; init; } = "--";
    public string TheoreticalPriceText { get; init; } = "--";
    public string TimeValueText { get; init; } = "--";
    public string StrikePriceText { get; init; } = "--";
    public string RemainingDaysText { get; init; } = "--";
    public double StrikePrice { get; init; }
    public double OptionPrice { get; init; }
    public double Royalty { get; init; }
    public double UnderlyingPrice { get; init; }
    public double BreakEvenPrice { get; init; }
    /// <summary>
    /// Paired by index as X and Y coordinates of the profit line; YMin and YMax give the fixed
    /// vertical range.
    /// </summary>
    public double[] XValues { get; init; } = Array.Empty<double>();
    public double[] YValues { get; init; } = Array.Empty<double>();
    public IReadOnlyList<PlotMarker> Markers { get; init; } = Array.Empty<PlotMarker>();
    public double YMin { get; init; }
    public double YMax { get; init; }
}

/*
 * Immutable drawing style for a trade line, enabled unless stated otherwise.
 */
namespace GalvaRia.Interface.TradeLines;

using GalvaRia.Interface.Chart;

public sealed record TradeLineStyle(
    string Color,
    double Opacity,
    double Width,
    DrawingDashStyle DashStyle,
    bool Enabled = true);

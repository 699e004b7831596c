using GalvaRia.Interface.Chart;

namespace GalvaRia.Interface.TradeLines;

public sealed record TradeLineStyle(
    string Color,
    double Opacity,
    double Width,
    DrawingDashStyle DashStyle,
    bool Enabled = true);

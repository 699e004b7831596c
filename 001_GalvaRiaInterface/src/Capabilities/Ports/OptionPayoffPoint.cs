namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// ペイオフ図の 1 点を表します。
/// </summary>
public sealed record OptionPayoffPoint(double UnderlyingPrice, double Profit);

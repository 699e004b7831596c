using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;

namespace GalvaRia.CompositeControl.Trade.StopOrders;

/// <summary>
/// A position frozen at the moment the stop-order window opens, so the window does not follow
/// later position updates.
/// </summary>
/// <param name="Account">The account holding the position.</param>
/// <param name="Code">The contract.</param>
/// <param name="Symbol">The contract symbol as the counter reports it.</param>
/// <param name="IsLong">True for a long position.</param>
/// <param name="AvailableVolume">Volume that can still be closed (position minus frozen, not negative).</param>
/// <param name="HoldAvgPrice">Average holding price.</param>
/// <param name="Offset">The offset a closing order uses (close or close-today).</param>
/// <param name="TotalVolume">The whole position volume.</param>
/// <param name="FloatProfit">Floating profit of the position.</param>
/// <param name="OpenAvgPrice">Average opening price.</param>
/// <param name="Margin">Margin held by the position.</param>
public sealed record StopOrderPositionSnapshot(
    BrokerAccount Account,
    Code_F Code,
    string Symbol,
    bool IsLong,
    int AvailableVolume,
    double HoldAvgPrice,
    Offset Offset,
    int TotalVolume,
    double FloatProfit,
    double OpenAvgPrice,
    double Margin);

/*
 * Enums for trade packet kind and result status. Pending is the zero default.
 */
namespace GalvaRia.Interface.Diagnostics;

public enum TradePacketKind
{
    Request,
    Push,
}

public enum TradePacketStatus
{
    Pending,
    Ok,
    Bad,
}

/*
 * Enums that classify captured quote packets by protocol version, kind, status and payload
 * structure.
 */
namespace GalvaRia.Interface.Diagnostics;

public enum QuotePacketProtocol
{
    V2,
    V3,
}

public enum QuotePacketKind
{
    Request,
    Push,
    Register,
}

public enum QuotePacketStatus
{
    /// <summary>
    /// As the first member, Pending is the enum's default value.
    /// </summary>
    Pending,
    Ok,
    Bad,
    Timeout,
}

public enum QuotePacketStructure
{
    Unknown,
    Table,
    Xml,
    String,
    Binary,
}

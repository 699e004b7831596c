/*
 * Classifies captured quote packets by kind, protocol, status and payload structure, and declares
 * the capture service. That service starts, pauses and clears capture, hands out record snapshots
 * and a business catalog, and looks up a payload by sequence with a Try call that returns false on
 * a miss. Events report new packets, updated packets, and capture being turned on or off.
 */
using System;
using System.Collections.Generic;

namespace GalvaRia.Interface.Diagnostics;

public enum QuotePacketKind
{
    Request,
    Push,
    Register,
}

public enum QuotePacketProtocol
{
    V2,
    V3,
}

public enum QuotePacketStatus
{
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

public interface IQuotePacketCaptureService
{
    bool IsCapturing { get; }
    int Capacity { get; }

    void Start();
    void Pause();
    void Clear();

    IReadOnlyList<QuotePacketRecord> Snapshot();
    IReadOnlyList<QuoteBusinessDescriptor> GetBusinessCatalog();
    bool TryGetPayload(long sequence, out QuotePacketPayload payload);

    event Action<QuotePacketRecord>? PacketCaptured;
    event Action<QuotePacketRecord>? PacketUpdated;
    event Action<bool>? CaptureStateChanged;
}

/*
 * Capture service for quote packets, with start, pause and clear controls. It offers list
 * snapshots, a business catalog, payload lookup by sequence, and events for new packets, updated
 * packets and capture-state changes.
 */
namespace GalvaRia.Interface.Diagnostics;

public interface IQuotePacketCaptureService
{
    bool IsCapturing { get; }

    int Capacity { get; }

    void Start();

    void Pause();

    void Clear();

    IReadOnlyList<QuotePacketRecord> Snapshot();

    IReadOnlyList<QuoteBusinessDescriptor> GetBusinessCatalog();

    /// <summary>
    /// Follows the Try pattern: a false return means no payload is available for that sequence.
    /// </summary>
    bool TryGetPayload(long sequence, out QuotePacketPayload payload);

    event Action<QuotePacketRecord>? PacketCaptured;

    event Action<QuotePacketRecord>? PacketUpdated;

    event Action<bool>? CaptureStateChanged;
}

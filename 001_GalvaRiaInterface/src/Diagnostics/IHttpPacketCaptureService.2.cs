/*
 * Captures HTTP packets and lets callers start, pause and clear capture. TrySnapshot returns
 * records together with a revision that can be compared with Revision, and GetDetailAsync looks up
 * one record by sequence, possibly returning null.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using GalvaRia.Model.Diagnostics;

namespace GalvaRia.Interface.Diagnostics;

public interface IHttpPacketCaptureService
{
    bool IsCapturing { get; }

    long Revision { get; }

    int Capacity { get; }

    void Start();

    void Pause();

    void Clear();

    IReadOnlyList<HttpPacketRecord> Snapshot();

    bool TrySnapshot(out long revision, out IReadOnlyList<HttpPacketRecord> records);

    Task<HttpPacketDetail?> GetDetailAsync(long sequence);
}

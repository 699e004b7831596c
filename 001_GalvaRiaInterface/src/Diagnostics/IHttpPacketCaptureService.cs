/*
 * Capture switch and record window for HTTP traffic. Start and Pause toggle capturing and Clear
 * empties the window. Readers either take a snapshot directly, or poll Revision through
 * TrySnapshot, then ask for details by sequence.
 */
using GalvaRia.Model.Diagnostics;

namespace GalvaRia.Interface.Diagnostics;

/// <summary>
/// HTTP 协议收包服务抽象。
/// 消费者（数据层状态栏、交易面板等）只依赖此接口，不感知具体实现。
/// </summary>
public interface IHttpPacketCaptureService
{
    /// <summary>
    /// Reflects the state set by Start and Pause.
    /// </summary>
    bool IsCapturing { get; }

    /// <summary>每次记录变化后递增；可用作低成本轮询信号。</summary>
    long Revision { get; }

    /// <summary>主请求窗口容量。</summary>
    int Capacity { get; }

    void Start();

    void Pause();

    void Clear();

    /// <summary>按当前筛选和顺序返回一次稳定快照。</summary>
    IReadOnlyList<HttpPacketRecord> Snapshot();

    /// <summary>只有需要读取当前记录时才返回快照；空闲轮询不分配记录列表。</summary>
    bool TrySnapshot(out long revision, out IReadOnlyList<HttpPacketRecord> records);

    /// <summary>按选中请求的 sequence 查找对应的响应记录。</summary>
    Task<HttpPacketDetail> GetDetailAsync(long sequence);
}

/*
 * The capture switch that decides whether trade sampling keeps records, plus a snapshot of the
 * request window and capture events.
 */
namespace GalvaRia.Interface.Diagnostics;

/// <summary>
/// 交易协议收包的运行开关（抓包开关）。
/// <see cref="ITradeCaptureSink"/> 的采样埋点在其为开启时才保留记录。
/// </summary>
public interface ITradePacketCaptureService
{
    bool IsCapturing { get; }

    void Start();

    void Pause();

    void Clear();

    /// <summary>主请求窗口顺序快照。</summary>
    IReadOnlyList<TradePacketRecord> Snapshot();

    /// <summary>新记录产生或已有请求记录更新时触发。</summary>
    event Action<TradePacketRecord>? PacketCaptured;
    /// <summary>
    /// Carries a record already in the window whose settable result fields changed after it was
    /// first captured.
    /// </summary>
    event Action<TradePacketRecord>? PacketUpdated;
}

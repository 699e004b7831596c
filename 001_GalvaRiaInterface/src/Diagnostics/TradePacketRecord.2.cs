/*
 * Holds one trade protocol entry as init-only values that are fixed once the object is built.
 * String fields default to empty, and the nullable ones stay null unless set.
 */
namespace GalvaRia.Interface.Diagnostics;

/// <summary>快照里的一条协议记录。</summary>
public sealed class TradePacketRecord
{
    public long Token { get; init; }
    public long Sequence { get; init; }
    public DateTime Time { get; init; }
    public TradePacketKind Kind { get; init; }
    public TradePacketStatus Status { get; init; }
    public string BusinessName { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    public string? Account { get; init; }
    public string? Broker { get; init; }
    public string? Server { get; init; }
    /// <summary>
    /// Null when no latency was recorded; ResponseDropped below defaults to false.
    /// </summary>
    public long? LatencyMilliseconds { get; init; }
    public bool ResponseDropped { get; init; }
    /// <summary>无终态请求的秒级经过时长。</summary>
    public double? ElapsedSeconds { get; init; }

    /// <summary>请求体与响应体。</summary>
    public string? RequestBody { get; init; }
    public string? ResponseBody { get; init; }
}

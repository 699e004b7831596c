/*
 * Splits trade traffic capture into a sink that records traffic and a service that exposes the
 * records. A request is recorded in two calls: BeginRequest returns a long token, and EndRequest
 * takes that token with the outcome, optional error and response text, and elapsed milliseconds.
 * Pushes need only one call because they have no reply.
 */
using System;
using System.Collections.Generic;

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

public interface ITradeCaptureSink
{
    long BeginRequest(
        string businessName,
        string requestJson,
        string accountId,
        string brokerName,
        string serverAddress);

    void EndRequest(
        long token,
        bool isOk,
        string? errorMessage,
        string? responseJson,
        long elapsedMs);

    void RecordPush(
        string businessName,
        string pushJson,
        string accountId,
        string brokerName,
        string serverAddress);
}

public interface ITradePacketCaptureService
{
    bool IsCapturing { get; }

    void Start();
    void Pause();
    void Clear();

    IReadOnlyList<TradePacketRecord> Snapshot();

    event Action<TradePacketRecord>? PacketCaptured;
    event Action<TradePacketRecord>? PacketUpdated;
}

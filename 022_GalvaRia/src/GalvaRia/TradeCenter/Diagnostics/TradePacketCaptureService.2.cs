/*
 * Captures trade request and push packets into a bounded in-memory list and raises events as they
 * arrive or complete. BeginRequest stores a pending record both in the buffer and in an in-flight
 * map keyed by a separate token, and returns that token. EndRequest removes the entry by token and
 * fills in status, timing and response on the same object that sits in the buffer, so later
 * snapshots show the result. RecordPush adds already-finished records. Start and Pause flip a
 * volatile flag that gates only new captures.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using GalvaRia.Interface.Diagnostics;

namespace GalvaRia.TradeCenter.Diagnostics;

/// <summary>交易报文捕获服务：通过 <see cref="ITradeCaptureSink"/> 接收桥接层上报的记录。</summary>
public sealed class TradePacketCaptureService : ITradePacketCaptureService, ITradeCaptureSink
{
    /// <summary>环形缓冲最大条数，超出按入队先后顺序丢弃最旧记录。</summary>
    private const int MaxBuffered = 5000;

    // 环形缓冲：供 Snapshot 返回快照。
    // 注意：List 自身非线程安全，所有读写一律经 _recordsBufferLock 保护；Snapshot 返回副本而非 SyncRoot。
    private readonly List<TradePacketRecord> _recordsBuffer = new List<TradePacketRecord>();
    private readonly object _recordsBufferLock = new object();

    // 进行中：Sequence -> 记录（请求阶段的报文）。
    private readonly ConcurrentDictionary<long, TradePacketRecord> _inflight = new ConcurrentDictionary<long, TradePacketRecord>();

    // IsCapturing / _sequence / _inflightSequence 共用且访问频繁，使用 volatile + Interlocked，避免每个交易请求都获取锁。
    private long _sequence;
    /// <summary>
    /// Pushes advance _sequence but not this counter, so tokens count only requests. Both counters
    /// yield 1 on their first increment, which leaves -1 free to mean not captured.
    /// </summary>
    private long _inflightSequence;
    private volatile bool _isCapturing = true; // 软件开启默认捕获。

    /// <summary>是否正在捕获报文。</summary>
    public bool IsCapturing => _isCapturing;

    /// <inheritdoc />
    public void Start()
    {
        _isCapturing = true;
    }

    /// <inheritdoc />
    public void Pause()
    {
        _isCapturing = false;
    }

    /// <inheritdoc />
    public void Clear()
    {
        // With in-flight entries dropped, an EndRequest for a token issued before Clear finds
        // nothing and returns without raising PacketUpdated.
        _inflight.Clear();
        lock (_recordsBufferLock)
        {
            _recordsBuffer.Clear();
        }
    }

    /// <inheritdoc />
    /// <remarks>返回列表副本：调用方拿到的是快照，遍历期间清空或新记录进入都不会抛 <see cref="InvalidOperationException"/>，也不会数组越界。写权限仅限 <see cref="BeginRequest"/>/<see cref="RecordPush"/>/<see cref="Clear"/>。</remarks>
    public IReadOnlyList<TradePacketRecord> Snapshot()
    {
        lock (_recordsBufferLock)
        {
            // Only the list is copied; its records are the same objects that EndRequest later
            // updates.
            return new List<TradePacketRecord>(_recordsBuffer);
        }
    }

    /// <inheritdoc />
    public event Action<TradePacketRecord>? PacketCaptured;

    /// <inheritdoc />
    public event Action<TradePacketRecord>? PacketUpdated;

    /// <inheritdoc />
    public long BeginRequest(
        string businessName,
        string requestJson,
        string accountId,
        string brokerName,
        string serverAddress)
    {
        if (!_isCapturing)
        {
            // -1 tells the caller nothing was captured; EndRequest ignores any negative token.
            return -1;
        }

        // Interlocked 保证并发请求下 Sequence 原子自增且全局唯一；_inflight 的 key 也必须全局唯一。
        // _recordsBuffer 非线程安全，写入集中在下方 AppendBuffered 里加锁。
        long sequence = Interlocked.Increment(ref _sequence);
        long inflightToken = Interlocked.Increment(ref _inflightSequence);
        TradePacketRecord record = new TradePacketRecord
        {
            Sequence = sequence,
            Kind = TradePacketKind.Request,
            BusinessName = businessName,
            Timestamp = DateTime.Now,
            AccountId = accountId,
            BrokerName = brokerName,
            ServerAddress = serverAddress,
            RequestJson = requestJson,
            Status = TradePacketStatus.Pending
        };

        _inflight[inflightToken] = record;
        AppendBuffered(record);
        PacketCaptured?.Invoke(record.Clone());
        return inflightToken;
    }

    /// <inheritdoc />
    public void EndRequest(long token, bool isOk, string? errorMessage, string? responseJson, long elapsedMs)
    {
        if (token < 0)
        {
            return;
        }

        // EndRequest does not check IsCapturing, so a request begun before Pause is still
        // completed; an unknown or already-removed token returns silently.
        if (!_inflight.TryRemove(token, out TradePacketRecord? record))
        {
            return;
        }

        record.Status = isOk ? TradePacketStatus.Success : TradePacketStatus.Failed;
        record.ElapsedMs = elapsedMs;
        record.ResponseJson = responseJson;
        record.ErrorMessage = errorMessage;
        PacketUpdated?.Invoke(record.Clone());
    }

    /// <inheritdoc />
    public void RecordPush(string businessName, string pushJson, string accountId, string brokerName, string serverAddress)
    {
        if (!_isCapturing)
        {
            return;
        }

        long sequence = Interlocked.Increment(ref _sequence);
        // Push records are complete on arrival: Status is Success, the payload goes in
        // ResponseJson, and no in-flight entry or token is created.
        TradePacketRecord record = new TradePacketRecord
        {
            Sequence = sequence,
            Kind = TradePacketKind.Push,
            BusinessName = businessName,
            Timestamp = DateTime.Now,
            AccountId = accountId,
            BrokerName = brokerName,
            ServerAddress = serverAddress,
            RequestJson = string.Empty,
            Status = TradePacketStatus.Success,
            ResponseJson = pushJson
        };
        AppendBuffered(record);
        PacketCaptured?.Invoke(record.Clone());
    }

    /// <summary>把记录按环形缓冲策略写入 <see cref="_recordsBuffer"/>：超出 <see cref="MaxBuffered"/> 时移除最早加入的那条。</summary>
    private void AppendBuffered(TradePacketRecord record)
    {
        lock (_recordsBufferLock)
        {
            // Once the list holds 5000 records, each append first removes index 0, so the count
            // stays at 5000 and the 5001st record evicts the first.
            if (_recordsBuffer.Count >= MaxBuffered)
            {
                _recordsBuffer.RemoveAt(0);
            }
            _recordsBuffer.Add(record);
        }
    }
}

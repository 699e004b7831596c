/*
 * Keeps an in-memory log of trade requests and pushes for a capture view. The most recent 5000
 * records sit in a locked list, and requests still awaiting a reply sit in a token-keyed map.
 * BeginRequest stores a pending record and returns a token, which EndRequest later uses to fill in
 * status, timing and response; pushes are complete on arrival. Listeners receive clones, while the
 * buffer holds the live records, so an ended request shows its result in later snapshots.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using GalvaRia.Interface.Diagnostics;

namespace GalvaRia.TradeCenter.Diagnostics;

public sealed class TradePacketCaptureService : ITradePacketCaptureService, ITradeCaptureSink
{
    private const int Capacity = 5000;

    /// <summary>
    /// Oldest first; AddToBuffer trims from the front.
    /// </summary>
    private readonly List<TradePacketRecord> _buffer = new List<TradePacketRecord>();
    private readonly object _lock = new object();
    /// <summary>
    /// Holds requests begun but not yet ended; each record here is the same object that sits in the
    /// buffer.
    /// </summary>
    private readonly ConcurrentDictionary<long, TradePacketRecord> _pending =
        new ConcurrentDictionary<long, TradePacketRecord>();

    private volatile bool _capturing = true;
    /// <summary>
    /// Requests and pushes share sequence numbers, which order them. Tokens count only requests and
    /// key _pending.
    /// </summary>
    private long _sequence;
    private long _tokenCounter;

    public bool IsCapturing => _capturing;

    public void Start() { _capturing = true; }
    public void Pause() { _capturing = false; }

    public void Clear()
    {
        // A request cleared here is gone from _pending, so its later EndRequest does nothing.
        _pending.Clear();
        lock (_lock) { _buffer.Clear(); }
    }

    public IReadOnlyList<TradePacketRecord> Snapshot()
    {
        // Copies the list under the lock, but the records themselves are shared with the buffer.
        lock (_lock) { return new List<TradePacketRecord>(_buffer); }
    }

    public event Action<TradePacketRecord> PacketCaptured;
    public event Action<TradePacketRecord> PacketUpdated;

    public long BeginRequest(string businessName, string requestJson,
        string accountId, string brokerName, string serverAddress)
    {
        // Returns -1 while paused, and EndRequest ignores negative tokens.
        if (!_capturing) return -1L;

        long seq = Interlocked.Increment(ref _sequence);
        long token = Interlocked.Increment(ref _tokenCounter);

        TradePacketRecord record = new TradePacketRecord
        {
            Sequence = seq,
            Kind = TradePacketKind.Request,
            BusinessName = businessName,
            Timestamp = DateTime.Now,
            AccountId = accountId,
            BrokerName = brokerName,
            ServerAddress = serverAddress,
            RequestJson = requestJson,
            Status = TradePacketStatus.Pending
        };

        _pending[token] = record;
        AddToBuffer(record);

        PacketCaptured?.Invoke(record.Clone());

        return token;
    }

    public void EndRequest(long token, bool isOk, string errorMessage,
        string responseJson, long elapsedMs)
    {
        if (token < 0) return;
        // An unknown, already ended or cleared token does nothing, so each request is updated at
        // most once.
        if (!_pending.TryRemove(token, out TradePacketRecord record)) return;

        // Updates the record in place, so the buffered copy changes too.
        record.Status = isOk ? TradePacketStatus.Ok : TradePacketStatus.Bad;
        record.ElapsedMs = elapsedMs;
        record.ResponseJson = responseJson;
        record.ErrorMessage = errorMessage;

        PacketUpdated?.Invoke(record.Clone());
    }

    public void RecordPush(string businessName, string pushJson,
        string accountId, string brokerName, string serverAddress)
    {
        // Pushes skip _pending and are stored as Ok straight away.
        if (!_capturing) return;

        long seq = Interlocked.Increment(ref _sequence);

        TradePacketRecord record = new TradePacketRecord
        {
            Sequence = seq,
            Kind = TradePacketKind.Push,
            BusinessName = businessName,
            Timestamp = DateTime.Now,
            AccountId = accountId,
            BrokerName = brokerName,
            ServerAddress = serverAddress,
            RequestJson = string.Empty,
            Status = TradePacketStatus.Ok,
            ResponseJson = pushJson
        };

        AddToBuffer(record);

        PacketCaptured?.Invoke(record.Clone());
    }

    private void AddToBuffer(TradePacketRecord record)
    {
        lock (_lock)
        {
            // At 5000 records the oldest is dropped before the new one is added.
            if (_buffer.Count >= Capacity)
            {
                _buffer.RemoveAt(0);
            }
            _buffer.Add(record);
        }
    }
}

/*
 * Mirrors a capture service's trade packets into a UI-bound row collection. Service events are not
 * applied directly: each one is cloned into a concurrent queue, and a DispatcherTimer drains that
 * queue every 80 ms in Flush, so rows and counters change only on the timer's dispatcher thread.
 * ApplyCaptured is the single path that counts traffic, filters by kind and adds rows, and the
 * constructor, Flush and Rebuild all use it. _bySequence indexes the shown rows so that updates
 * and duplicate captures can find them. Toggling a filter rebuilds the rows from a fresh service
 * snapshot and leaves the counters alone.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Avalonia.Threading;
using GalvaRia.Interface.Diagnostics;

namespace GalvaRia.CompositeControl.Diagnostics.TradePacketCapture;

/// <summary>
/// 报文监视视图模型：后台线程的抓取事件先入无锁队列，
/// 由 UI 线程每 80ms 批量消化后再改集合，保证一次爆发只触发一次布局。
/// 上限为 5000 条，超出后丢弃最旧一条。
/// </summary>
public sealed class TradePacketCaptureViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Once this limit is reached, each new row pushes out Rows[0]. The request and push counters
    /// still count packets that are evicted or hidden.
    /// </summary>
    private const int RowCapacity = 5_000;
    private const int FlushIntervalMs = 80;

    private readonly record struct PendingOp(OpKind Kind, TradePacketRecord Record);
    private enum OpKind { Captured, Updated }

    private readonly ITradePacketCaptureService _service;
    private readonly DispatcherTimer _flushTimer;
    private readonly Dictionary<long, TradePacketRow> _bySequence = new();
    private readonly ConcurrentQueue<PendingOp> _ops = new();
    private bool _showRequest = true;
    private bool _showPush = true;
    private long _requestCount;
    private long _pushCount;
    private bool _disposed;

    public TradePacketCaptureViewModel(ITradePacketCaptureService service)
    {
        _service = service;
        Rows = new ObservableCollection<TradePacketRow>();

        // Live events are subscribed before the snapshot, so an update raised meanwhile is not
        // missed. A snapshot record whose Captured event is already queued is counted by Flush.
        _service.PacketCaptured += OnPacketCaptured;
        _service.PacketUpdated += OnPacketUpdated;

        var snapshot = service.Snapshot();
        // These are the sequences whose Captured op is already waiting in the queue. Those
        // snapshot records are added here but not counted, because Flush counts them when it
        // dequeues the op and then skips the add as a duplicate; without this set they would be
        // counted twice.
        var queuedCaptures = _ops.Where(op => op.Kind == OpKind.Captured).Select(op => op.Record.Sequence).ToHashSet();
        foreach (var record in snapshot)
        {
            ApplyCaptured(record, countTraffic: !queuedCaptures.Contains(record.Sequence));
        }

        _flushTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(FlushIntervalMs) };
        _flushTimer.Tick += (_, _) => Flush();
        _flushTimer.Start();
    }

    public ObservableCollection<TradePacketRow> Rows { get; }

    public bool ShowRequest
    {
        get => _showRequest;
        set
        {
            if (_showRequest == value)
            {
                return;
            }

            _showRequest = value;
            Raise(nameof(ShowRequest));
            Rebuild();
        }
    }

    public bool ShowPush
    {
        get => _showPush;
        set
        {
            if (_showPush == value)
            {
                return;
            }

            _showPush = value;
            Raise(nameof(ShowPush));
            Rebuild();
        }
    }

    /// <summary>
    /// Reads straight through to the service. Setting it starts or pauses capture, and it raises a
    /// change only when the value differs from the service's current state.
    /// </summary>
    public bool IsCapturing
    {
        get => _service.IsCapturing;
        set
        {
            if (value == _service.IsCapturing)
            {
                return;
            }

            if (value)
            {
                _service.Start();
            }
            else
            {
                _service.Pause();
            }

            Raise(nameof(IsCapturing));
        }
    }

    /// <summary>
    /// Not raised on every increment; Flush raises it once per batch that counted something, and
    /// Clear raises it after resetting.
    /// </summary>
    public string TrafficText => $"请求: {_requestCount} 条    推送: {_pushCount} 条    共 {_requestCount + _pushCount} 条";

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action<TradePacketRow>? RowUpdated;

    public void Clear()
    {
        _service.Clear();
        // Pending ops are drained so that events queued before the clear cannot bring rows or
        // counts back on the next tick.
        while (_ops.TryDequeue(out _))
        {
        }
        Rows.Clear();
        _bySequence.Clear();
        _requestCount = _pushCount = 0;
        Raise(nameof(TrafficText));
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Any ops still in the queue at this point are never applied.
        _flushTimer.Stop();
        _service.PacketCaptured -= OnPacketCaptured;
        _service.PacketUpdated -= OnPacketUpdated;
    }

    /// <summary>
    /// Only enqueues a Clone() of the record. Counting and row changes happen later in Flush, on
    /// the timer tick.
    /// </summary>
    private void OnPacketCaptured(TradePacketRecord record)
        => _ops.Enqueue(new PendingOp(OpKind.Captured, record.Clone()));

    private void OnPacketUpdated(TradePacketRecord record)
        => _ops.Enqueue(new PendingOp(OpKind.Updated, record.Clone()));

    private void Flush()
    {
        var trafficDirty = false;
        // Ops are applied in arrival order, so an Updated that follows its Captured in the same
        // batch finds the new row.
        while (_ops.TryDequeue(out var op))
        {
            if (op.Kind == OpKind.Captured)
            {
                if (ApplyCaptured(op.Record, countTraffic: true))
                {
                    trafficDirty = true;
                }
            }
            else
            {
                ApplyUpdated(op.Record);
            }
        }

        if (trafficDirty)
        {
            Raise(nameof(TrafficText));
        }
    }

    private bool ApplyCaptured(TradePacketRecord record, bool countTraffic)
    {
        var visible = record.Kind == TradePacketKind.Request ? _showRequest : _showPush;
        if (countTraffic)
        {
            if (record.Kind == TradePacketKind.Request) _requestCount++; else _pushCount++;
        }

        // A record already shown by Rebuild from the snapshot is counted but not added again.
        if (!visible || _bySequence.ContainsKey(record.Sequence))
        {
            // Returns countTraffic even when no row is added, so Flush still refreshes TrafficText
            // for hidden or duplicate packets.
            return countTraffic;
        }

        // Example: with 5,000 rows, the oldest is dropped from both Rows and _bySequence, and the
        // new row gets Index 4,999, its position at insertion time.
        if (Rows.Count >= RowCapacity)
        {
            var oldest = Rows[0];
            _bySequence.Remove(oldest.Sequence);
            Rows.RemoveAt(0);
        }

        var row = new TradePacketRow { Source = record, Index = Rows.Count };
        _bySequence[record.Sequence] = row;
        Rows.Add(row);
        return countTraffic;
    }

    private void ApplyUpdated(TradePacketRecord record)
    {
        // Updates for rows that are not shown are dropped here: rows hidden by a filter, evicted
        // by the cap, or not yet flushed.
        if (!_bySequence.TryGetValue(record.Sequence, out var row))
        {
            return;
        }

        // The four fields are written onto the existing row's Source, so the row keeps its
        // identity, Index and position. Refresh is then called on it, and RowUpdated is raised
        // with that row.
        row.Source.Status = record.Status;
        row.Source.ElapsedMs = record.ElapsedMs;
        row.Source.ResponseJson = record.ResponseJson;
        row.Source.ErrorMessage = record.ErrorMessage;
        row.Refresh();
        RowUpdated?.Invoke(row);
    }

    private void Rebuild()
    {
        // Counters stay as they are because countTraffic is false. Queued Captured ops for records
        // already restored here are later skipped as duplicates in Flush but still counted.
        Rows.Clear();
        _bySequence.Clear();
        foreach (var record in _service.Snapshot())
        {
            ApplyCaptured(record, countTraffic: false);
        }
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

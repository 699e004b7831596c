/*
 * Feeds a packet capture grid from a capture service whose events arrive on a capture thread. The
 * event handlers only enqueue cloned records. An 80 ms dispatcher timer drains the queue: it
 * appends new rows, patches existing rows with completion data, and raises at most one
 * traffic-text change per batch. _bySequence maps sequence numbers to rows, including rows hidden
 * by the filter, so later updates can still find them. Changing any filter discards all rows and
 * rebuilds them from the service snapshot. The request and push counters grow as completed records
 * arrive and are reset only by Clear.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Threading;
using GalvaRia.Interface.Diagnostics;
using GalvaRia.Logging;

namespace GalvaRia.CompositeControl.Diagnostics.QuotePacketCapture
{
    /// <summary>
    /// 抓包窗口的视图模型。
    /// 
    /// 抓取线程会以极高频率触发 PacketCaptured 事件，
    /// 直接在每个事件上 dispatch 会把 UI 线程打爆。
    /// 这里采用"事件入队 + 定时器批量消费"模式：
    ///   1. 事件回调只把记录的副本入队
    ///   2. 一个固定 80ms 的 DispatcherTimer 负责把队列中积压的记录批量追加
    ///      进 ObservableCollection 并触发一次统计刷新
    ///   3. 初始化与筛选重建都走 Snapshot 一次性快照
    ///
    /// 维护一个 ObservableCollection 作为 DataGrid 的数据源，
    /// Status / Structure / Size / RoundTrip 这几列在记录创建时只是占位
    /// （"—" / 0），等 <see cref="IQuotePacketCaptureService.PacketUpdated"/> 带着
    /// 真实值回来才填进去。
    /// </summary>
    public sealed class QuotePacketCaptureViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>可见行数上限</summary>
        private const int RowCapacity = 5000;

        /// <summary>批量刷新节奏（毫秒）</summary>
        private const int FlushIntervalMs = 80;

        private readonly IQuotePacketCaptureService _service;
        /// <summary>
        /// Holds a row for every tracked record, whether visible or filtered out. Captured
        /// operations add entries and Updated operations look rows up here.
        /// </summary>
        private readonly Dictionary<long, PacketRow> _bySequence = new Dictionary<long, PacketRow>();
        /// <summary>
        /// The capture-thread event handlers touch only this queue. Flush drains it in the timer's
        /// Tick callback.
        /// </summary>
        private readonly ConcurrentQueue<PendingOp> _ops = new ConcurrentQueue<PendingOp>();
        private readonly DispatcherTimer _flushTimer;
        private bool _showRequest = true;
        private bool _showPush = true;
        /// <summary>
        /// Never null. It starts as BusinessOptions[0], and the setter rejects null.
        /// </summary>
        private BusinessFilterOption _selectedBusiness;
        /// <summary>
        /// Running totals shown in TrafficText. Register packets count toward the request side.
        /// </summary>
        private long _requestBytes;
        private long _pushBytes;
        private int _requestCount;
        private int _pushCount;
        private bool _disposed;

        /// <summary>抓取线程 → UI 线程的消息</summary>
        private readonly struct PendingOp
        {
            /// <summary>
            /// Pairs an operation kind with a cloned record, so later changes the service makes to
            /// its own record do not alter queued data.
            /// </summary>
            public PendingOp(OpKind kind, QuotePacketRecord record)
            {
                Kind = kind;
                Record = record;
            }

            public OpKind Kind { get; }
            public QuotePacketRecord Record { get; }
        }

        private enum OpKind
        {
            Captured,  // 新条目（请求被抓到）
            Updated,   // 状态变化（响应回来 / 超时 / 出错）
        }

        public QuotePacketCaptureViewModel(IQuotePacketCaptureService service)
        {
            _service = service;
            Rows = new ObservableCollection<PacketRow>();
            // BuildOptions always puts the "all" option first, so the default filter shows every
            // packet.
            BusinessOptions = BuildOptions(service.GetBusinessCatalog());
            _selectedBusiness = BusinessOptions[0];

            // Subscribed before the snapshot. A Captured event for a sequence already loaded is
            // dropped by the duplicate check in ApplyCaptured.
            _service.PacketCaptured += OnPacketCaptured;
            _service.PacketUpdated += OnPacketUpdated;
            _service.CaptureStateChanged += OnCaptureStateChanged;

            // 初始快照：窗口打开前已经抓下来的包也要显示
            var snapshot = service.Snapshot();
            // Events raised between subscribing and taking the snapshot are already sitting in
            // _ops. A queued Updated adds its traffic in the first Flush, so counting the same
            // snapshot record here as well would count it twice.
            var queuedUpdates = new HashSet<long>();
            foreach (PendingOp op in _ops)
            {
                if (op.Kind == OpKind.Updated)
                {
                    queuedUpdates.Add(op.Record.Sequence);
                }
            }

            // Any queued Captured for a sequence loaded here is dropped later by the duplicate
            // check.
            foreach (QuotePacketRecord record in snapshot)
            {
                // Completed snapshot records are counted here unless an update for them is already
                // queued. Pending ones are counted when their PacketUpdated is applied.
                ApplyCaptured(record, recountTraffic: !queuedUpdates.Contains(record.Sequence));
            }

            // The timer starts only after the snapshot is loaded, so the first Flush sees the rows
            // already built.
            _flushTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(FlushIntervalMs),
            };
            _flushTimer.Tick += OnFlushTimerTick;
            _flushTimer.Start();
        }

        public ObservableCollection<PacketRow> Rows { get; }
        public IReadOnlyList<BusinessFilterOption> BusinessOptions { get; }

        /// <summary>
        /// Every change rebuilds the whole visible set from a fresh service snapshot.
        /// </summary>
        public bool ShowRequest
        {
            get
            {
                return _showRequest;
            }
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
            get
            {
                return _showPush;
            }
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

        public BusinessFilterOption SelectedBusiness
        {
            get
            {
                return _selectedBusiness;
            }
            set
            {
                // Compares by identity, because options are the instances held in BusinessOptions.
                if (ReferenceEquals(_selectedBusiness, value))
                {
                    return;
                }

                // A null selection, such as a cleared combo box, is ignored, so the current filter
                // stays in effect.
                if (value == null)
                {
                    return;
                }

                _selectedBusiness = value;
                Raise(nameof(SelectedBusiness));
                Rebuild();
            }
        }

        /// <summary>
        /// The value comes live from the service. Change notification comes from
        /// CaptureStateChanged, not from this setter.
        /// </summary>
        public bool IsCapturing
        {
            get
            {
                return _service.IsCapturing;
            }

            set
            {
                SetCapturing(value);
            }
        }

        /// <summary>状态栏显示的流量统计文本</summary>
        public string TrafficText => $"请求: {_requestCount} 条 / {FormatBytes(_requestBytes)}    推送: {_pushCount} 条 / {FormatBytes(_pushBytes)}";

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>详情面板拉取报文内容的入口，直接透传给服务</summary>
        public bool TryGetPayload(long sequence, out QuotePacketPayload payload)
        {
            return _service.TryGetPayload(sequence, out payload);
        }

        /// <summary>清空可见行 + 抓取缓冲</summary>
        public void Clear()
        {
            // The service is cleared first and the queue drained afterwards, so operations already
            // queued cannot re-add rows. Events that arrive after the drain are still shown.
            _service.Clear();

            // 把已入队但还没消费的也丢掉
            while (_ops.TryDequeue(out _))
            {
            }

            Rows.Clear();
            _bySequence.Clear();
            _requestBytes = 0;
            _pushBytes = 0;
            _requestCount = 0;
            _pushCount = 0;
            Raise(nameof(TrafficText));
        }

        /// <summary>继续抓取</summary>
        public void ResumeCapturing()
        {
            SetCapturing(true);
        }

        /// <summary>暂停抓取</summary>
        public void PauseCapturing()
        {
            SetCapturing(false);
        }

        /// <summary>取消事件订阅并停止定时器，避免事件泄漏</summary>
        public void Dispose()
        {
            // Safe to call more than once. Only the first call stops the timer and unsubscribes.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _flushTimer.Stop();
            _service.PacketCaptured -= OnPacketCaptured;
            _service.PacketUpdated -= OnPacketUpdated;
            _service.CaptureStateChanged -= OnCaptureStateChanged;
        }

        private void OnPacketCaptured(QuotePacketRecord record)
        {
            // The record is cloned at enqueue time, so the queued copy reflects the packet as it
            // was when the event fired.
            _ops.Enqueue(new PendingOp(OpKind.Captured, record.Clone()));
        }

        private void OnPacketUpdated(QuotePacketRecord record)
        {
            _ops.Enqueue(new PendingOp(OpKind.Updated, record.Clone()));
        }

        private void OnCaptureStateChanged(bool isCapturing)
        {
            // No state is kept here. Raising the change makes bindings re-read IsCapturing from
            // the service.
            Raise(nameof(IsCapturing));
        }

        private void OnFlushTimerTick(object? sender, EventArgs e)
        {
            try
            {
                Flush();
            }
            catch (Exception ex)
            {
                // The exception is logged here so it does not escape the timer callback.
                LogHelper.Quote.LogError("QuotePacketCaptureViewModel.OnFlushTimerTick error: " + ex);
            }
        }

        /// <summary>把队列里积压的操作批量刷到 UI，一次定时器 tick 内只触发一次统计重算通知</summary>
        private void Flush()
        {
            // Tracks only whether the traffic counters changed. Rows and cells raise their own
            // notifications.
            bool any = false;

            while (_ops.TryDequeue(out PendingOp op))
            {
                // Each operation has its own try block, so one failing record does not stop the
                // rest of the batch. The failed operation is already dequeued and is not retried.
                try
                {
                    switch (op.Kind)
                    {
                        case OpKind.Captured:
                            if (ApplyCaptured(op.Record, recountTraffic: true))
                            {
                                any = true;
                            }

                            break;

                        // Updated is the only other kind.
                        default:
                            if (ApplyUpdated(op.Record))
                            {
                                any = true;
                            }

                            break;
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Quote.LogError($"QuotePacketCaptureViewModel.Flush op error: kind={op.Kind}, sequence={op.Record.Sequence}, business={op.Record.BusinessName}, ex={ex}");
                }
            }

            if (any)
            {
                Raise(nameof(TrafficText));
            }
        }

        /// <summary>新条目进入 UI；recountTraffic=true 时把已完成的条目计入请求/推送统计</summary>
        private bool ApplyCaptured(QuotePacketRecord record, bool recountTraffic)
        {
            // 同一序列已经在 UI 中（用 Update 更新即可），忽略第二次 Captured。
            if (_bySequence.ContainsKey(record.Sequence))
            {
                // A second Captured for a sequence that is already tracked is dropped and does not
                // change the counters.
                return false;
            }

            // The row is tracked even when the filter hides it, so a later update can still reach
            // it and count its traffic.
            var row = new PacketRow
            {
                Source = record,
            };
            _bySequence[record.Sequence] = row;

            bool statsChanged = false;
            // Pending records are counted later, when ApplyUpdated runs. For example, a push
            // captured already Ok with 300 bytes adds 300 to _pushBytes and 1 to _pushCount right
            // here.
            if (recountTraffic && record.Status != QuotePacketStatus.Pending)
            {
                // 已经是完成态的条目不会再收到 PacketUpdated，这里直接计入统计
                AccumulateTraffic(record);
                statsChanged = true;
            }

            if (PassFilter(row))
            {
                // The index is assigned before the add, so it equals the row's zero-based
                // position.
                row.Index = Rows.Count;
                Rows.Add(row);
            }

            // Runs after every insert, so Rows never stays above 5000.
            TrimToCapacity();
            return statsChanged;
        }

        /// <summary>响应回来 / 超时 / 出错，把带着真实值的记录灌进已有行</summary>
        private bool ApplyUpdated(QuotePacketRecord record)
        {
            // The sequence may be untracked because it was trimmed, cleared, or never seen.
            if (!_bySequence.TryGetValue(record.Sequence, out PacketRow? row))
            {
                // 行已经不在跟踪范围内，忽略
                return false;
            }

            // Only the completion fields are copied. Kind, protocol, business, sequence and
            // timestamp keep their captured values.
            row.Source.Status = record.Status;
            row.Source.Structure = record.Structure;
            row.Source.IsCompressed = record.IsCompressed;
            row.Source.SizeBytes = record.SizeBytes;
            row.Source.RoundTrip = record.RoundTrip;
            row.Source.Error = record.Error;
            row.Refresh();

            // 流量统计按 SizeBytes 累加，只在 Updated 时算一次
            AccumulateTraffic(record);
            return true;
        }

        /// <summary>推送包累加到推送统计，其余（请求、注册）累加到请求统计</summary>
        private void AccumulateTraffic(QuotePacketRecord record)
        {
            if (record.Kind == QuotePacketKind.Push)
            {
                _pushBytes += record.SizeBytes;
                _pushCount++;
                return;
            }

            _requestBytes += record.SizeBytes;
            _requestCount++;
        }

        private void TrimToCapacity()
        {
            // Removes the oldest visible rows first. For example, at 5001 rows, Rows[0] is removed
            // and its map entry dropped.
            while (Rows.Count > RowCapacity)
            {
                PacketRow removed = Rows[0];
                Rows.RemoveAt(0);
                _bySequence.Remove(removed.Sequence);
            }

            // _bySequence 也要随之裁剪，避免长期运行扩张过大
            if (_bySequence.Count > RowCapacity * 2)
            {
                var alive = new HashSet<long>(Rows.Count);
                foreach (PacketRow r in Rows)
                {
                    alive.Add(r.Sequence);
                }

                // Keys to remove are collected first, because removing entries while enumerating
                // Keys would throw.
                var victims = new List<long>();
                foreach (long seq in _bySequence.Keys)
                {
                    if (!alive.Contains(seq))
                    {
                        victims.Add(seq);
                    }
                }

                foreach (long seq in victims)
                {
                    _bySequence.Remove(seq);
                }
            }
        }

        /// <summary>
        /// A row is shown only if it passes both the direction check and the business check.
        /// </summary>
        private bool PassFilter(PacketRow row)
        {
            // 方向筛选独立于业务筛选：注册包归入请求方向
            bool directionOk = row.Source.Kind switch
            {
                QuotePacketKind.Request => _showRequest,
                QuotePacketKind.Register => _showRequest,
                QuotePacketKind.Push => _showPush,
                _ => true,
            };
            if (!directionOk)
            {
                return false;
            }

            // SpecificV2 matches the record's BusinessId against the option's Id. V3Only ignores
            // the business entirely.
            return _selectedBusiness.Kind switch
            {
                BusinessFilterKind.All => true,
                BusinessFilterKind.AllRequests => row.Source.Kind == QuotePacketKind.Request
                    || row.Source.Kind == QuotePacketKind.Register,
                BusinessFilterKind.AllPushes => row.Source.Kind == QuotePacketKind.Push,
                BusinessFilterKind.SpecificV2 => row.Source.Protocol == QuotePacketProtocol.V2
                    && row.Source.BusinessId == _selectedBusiness.Id,
                BusinessFilterKind.V3Only => row.Source.Protocol == QuotePacketProtocol.V3,
                _ => true,
            };
        }

        /// <summary>过滤条件变化时清空当前显示集合然后按 Snapshot 重建，让筛选立刻生效。</summary>
        private void Rebuild()
        {
            // Operations still in _ops stay queued, and Captured operations for reloaded sequences
            // are later dropped as duplicates. The traffic counters are left unchanged.
            Rows.Clear();
            _bySequence.Clear();

            foreach (QuotePacketRecord record in _service.Snapshot())
            {
                var row = new PacketRow { Source = record };
                // Every snapshot record is tracked, whether it ends up visible or not.
                _bySequence[record.Sequence] = row;
                if (PassFilter(row))
                {
                    row.Index = Rows.Count;
                    Rows.Add(row);
                }
            }
        }

        /// <summary>
        /// The four fixed options always come first, which keeps index 0 as "all". One SpecificV2
        /// option follows for each catalog entry, in catalog order.
        /// </summary>
        private static IReadOnlyList<BusinessFilterOption> BuildOptions(IReadOnlyList<QuoteBusinessDescriptor> catalog)
        {
            var list = new List<BusinessFilterOption>
            {
                new BusinessFilterOption { DisplayText = "全部", Kind = BusinessFilterKind.All },
                new BusinessFilterOption { DisplayText = "全部请求", Kind = BusinessFilterKind.AllRequests },
                new BusinessFilterOption { DisplayText = "全部推送", Kind = BusinessFilterKind.AllPushes },
                new BusinessFilterOption { DisplayText = "V3 协议（全部）", Kind = BusinessFilterKind.V3Only },
            };

            foreach (QuoteBusinessDescriptor descriptor in catalog)
            {
                // Remarks 是业务 Id 的描述文字，为空时回退到业务键名
                string displayName = string.IsNullOrEmpty(descriptor.Remarks)
                    ? descriptor.Key
                    : descriptor.Remarks;

                // The entry reads as "V2 [Id] name", where name is the Remarks text or the key
                // when Remarks is empty.
                list.Add(new BusinessFilterOption
                {
                    DisplayText = $"V2 [{descriptor.Id}] {displayName}",
                    Kind = BusinessFilterKind.SpecificV2,
                    Id = descriptor.Id,
                });
            }

            return list;
        }

        /// <summary>
        /// For example, 1536 gives "1.50 KB" and 3145728 gives "3.00 MB".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024)
            {
                return $"{bytes} B";
            }

            if (bytes < 1024 * 1024)
            {
                return $"{bytes / 1024.0:F2} KB";
            }

            return $"{bytes / 1024.0 / 1024.0:F2} MB";
        }

        private void Raise(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>开始 / 暂停抓取（只是切状态，已抓下来的包保留）</summary>
        private void SetCapturing(bool isCapturing)
        {
            // A request for the current state is a no-op. Otherwise the service changes state and
            // its CaptureStateChanged event refreshes IsCapturing.
            if (isCapturing == _service.IsCapturing)
            {
                return;
            }

            if (isCapturing)
            {
                _service.Start();
            }
            else
            {
                _service.Pause();
            }
        }
    }
}

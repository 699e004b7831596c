/*
 * Supplies fixed sample implementations of the message center, quote and trade packet capture,
 * update and update-flow interfaces, built from hard-coded records; none of them touches a network
 * or the file system. Each static factory call returns a new instance, so two created services
 * never share state. The message center is the only one that edits its sample data, and it raises
 * an event after each edit. The capture services keep a record list that only Clear changes. The
 * update service and coordinator return constant answers built from the same sample package.
 */
using GalvaRia.Interface.Diagnostics;
using GalvaRia.Interface.MessageCenter;
using GalvaRia.Interface.Update;
using GalvaRia.Model.MessageCenter;
using GalvaRia.Model.Models;

namespace GalvaRia.Product.Diagnostics;

internal static class DiagnosticsPreviewServices
{
    /// <summary>
    /// Each call builds a fresh service with the three sample messages, so read marks and removals
    /// in one instance never carry over to another.
    /// </summary>
    public static IMessageCenterService CreateMessageCenterService() => new PreviewMessageCenterService();

    public static IQuotePacketCaptureService CreateQuotePacketCaptureService() => new PreviewQuotePacketCaptureService();

    public static ITradePacketCaptureService CreateTradePacketCaptureService() => new PreviewTradePacketCaptureService();

    public static IUpdateService CreateUpdateService() => new PreviewUpdateService();

    public static IUpdateFlowCoordinator CreateUpdateFlowCoordinator() => new PreviewUpdateFlowCoordinator();

    private sealed class PreviewMessageCenterService : IMessageCenterService
    {
        /// <summary>
        /// Kept in insertion order; GetSnapshot sorts a copy by time, so this list itself is never
        /// reordered.
        /// </summary>
        private readonly List<MessageCenterMessage> _messages;
        /// <summary>
        /// Read state is tracked by id apart from the messages. An id stays marked after its
        /// message is removed or replaced through AddMessage, and MarkAsRead accepts ids that match
        /// no message.
        /// </summary>
        private readonly HashSet<string> _readIds = [];

        public PreviewMessageCenterService()
        {
            // One captured time anchors the sample ages at five minutes, one hour and one day
            // before construction.
            var now = DateTimeOffset.Now;
            _messages =
            [
                new MessageCenterMessage
                {
                    Id = "preview-msg-1",
                    Title = "夜盘交易时间调整通知",
                    Content = "根据交易所安排，本周五夜盘交易时间调整为 21:00 - 23:00，请合理安排交易计划。",
                    Source = "系统公告",
                    ReceivedAt = now.AddMinutes(-5)
                },
                new MessageCenterMessage
                {
                    Id = "preview-msg-2",
                    Title = "行情源切换完成",
                    Content = "主行情源已自动切换至备用节点，行情推送恢复正常。",
                    Source = "运行状态",
                    ReceivedAt = now.AddHours(-1)
                },
                new MessageCenterMessage
                {
                    Id = "preview-msg-3",
                    Title = "版本更新提示",
                    Content = "新版本已发布：优化多主题视觉体验，修复若干交易设置显示问题。",
                    Source = "版本更新",
                    ReceivedAt = now.AddDays(-1)
                }
            ];
            // The third sample starts as read, so a fresh snapshot reports an unread count of 2.
            _readIds.Add("preview-msg-3");
        }

        public event EventHandler? StateChanged;

        public MessageCenterSnapshot GetSnapshot()
        {
            // Sorts newest first, which for the samples gives msg-1 (5 minutes), msg-2 (1 hour),
            // msg-3 (1 day). The result is a new list, so later edits do not alter a snapshot
            // already handed out.
            var orderedMessages = _messages.OrderByDescending(message => message.ReceivedAt).ToList();
            // The unread count covers only messages still in the list, so read ids whose messages
            // are gone do not lower it.
            return new MessageCenterSnapshot
            {
                Messages = orderedMessages,
                UnreadCount = orderedMessages.Count(message => !_readIds.Contains(message.Id))
            };
        }

        public void AddMessage(MessageCenterMessage message)
        {
            // Removing any message with the same id first makes this an upsert. Adding msg-2 again
            // leaves one msg-2, which snapshots place by its new ReceivedAt, and its read mark is
            // kept because _readIds is not touched.
            _messages.RemoveAll(existing => existing.Id == message.Id);
            _messages.Add(message);
            RaiseStateChanged();
        }

        public void MarkAllAsRead()
        {
            // Marks only the messages present now; a message added later starts unread unless its
            // id was marked before.
            foreach (var message in _messages)
            {
                _readIds.Add(message.Id);
            }
            RaiseStateChanged();
        }

        public void MarkAsRead(string messageId)
        {
            _readIds.Add(messageId);
            RaiseStateChanged();
        }

        public void RemoveMessage(string messageId)
        {
            // Removes every message with this id; an unknown id removes nothing but still raises
            // StateChanged.
            _messages.RemoveAll(message => message.Id == messageId);
            RaiseStateChanged();
        }

        public void Clear()
        {
            // Read ids survive the clear, so re-adding a message with a formerly read id shows it
            // as read.
            _messages.Clear();
            RaiseStateChanged();
        }

        /// <summary>
        /// Runs synchronously after every mutation, even one that changed nothing; the event
        /// carries no data, so handlers read the new state through GetSnapshot.
        /// </summary>
        private void RaiseStateChanged() => StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private sealed class PreviewQuotePacketCaptureService : IQuotePacketCaptureService
    {
        /// <summary>
        /// Nothing in this class adds records, so once Clear empties the list every later snapshot
        /// stays empty.
        /// </summary>
        private readonly List<QuotePacketRecord> _records;
        /// <summary>
        /// Starts true so capture reports as running; the flag has no effect on the records.
        /// </summary>
        private bool _isCapturing = true;

        public PreviewQuotePacketCaptureService()
        {
            var now = DateTime.Now;
            _records =
            [
                new QuotePacketRecord
                {
                    // The three samples are an OK V2 request with a round-trip time, a compressed
                    // binary V2 push with no request string, and a V3 request that timed out with
                    // zero bytes and an error text.
                    Sequence = 1,
                    Kind = QuotePacketKind.Request,
                    Protocol = QuotePacketProtocol.V2,
                    InstanceId = 1,
                    BusinessId = 1001,
                    BusinessKey = "snapshot",
                    BusinessName = "盘口快照",
                    Timestamp = now.AddSeconds(-9),
                    Signature = "snapshot/rb2510",
                    RequestString = "market=FSHF&code=rb2510",
                    Status = QuotePacketStatus.Ok,
                    Structure = QuotePacketStructure.String,
                    SizeBytes = 428,
                    RoundTrip = TimeSpan.FromMilliseconds(18)
                },
                new QuotePacketRecord
                {
                    Sequence = 2,
                    Kind = QuotePacketKind.Push,
                    Protocol = QuotePacketProtocol.V2,
                    InstanceId = 1,
                    BusinessId = 1002,
                    BusinessKey = "tick",
                    BusinessName = "逐笔推送",
                    Timestamp = now.AddSeconds(-6),
                    Signature = "tick/rb2510",
                    RequestString = string.Empty,
                    Status = QuotePacketStatus.Ok,
                    Structure = QuotePacketStructure.Binary,
                    IsCompressed = true,
                    SizeBytes = 96
                },
                new QuotePacketRecord
                {
                    Sequence = 3,
                    Kind = QuotePacketKind.Request,
                    Protocol = QuotePacketProtocol.V3,
                    InstanceId = 2,
                    BusinessId = 1003,
                    BusinessKey = "kline",
                    BusinessName = "K线查询",
                    Timestamp = now.AddSeconds(-2),
                    Signature = "kline/m2509",
                    RequestString = "market=FDCE&code=m2509&period=day",
                    Status = QuotePacketStatus.Timeout,
                    Structure = QuotePacketStructure.Unknown,
                    SizeBytes = 0,
                    Error = "预览样本：等待响应超时"
                }
            ];
        }

        /// <summary>
        /// The empty accessors store no handler, so subscribers get no packet callbacks and see
        /// records only through Snapshot.
        /// </summary>
        public event Action<QuotePacketRecord>? PacketCaptured { add { } remove { } }
        public event Action<QuotePacketRecord>? PacketUpdated { add { } remove { } }
        /// <summary>
        /// Unlike the two events above, this one keeps its handlers; Start and Pause invoke it with
        /// the new state even when the state is unchanged.
        /// </summary>
        public event Action<bool>? CaptureStateChanged;

        public bool IsCapturing => _isCapturing;
        /// <summary>
        /// A fixed figure; nothing here checks the three-record list against it.
        /// </summary>
        public int Capacity => 500;

        public void Start()
        {
            _isCapturing = true;
            CaptureStateChanged?.Invoke(true);
        }

        public void Pause()
        {
            _isCapturing = false;
            CaptureStateChanged?.Invoke(false);
        }

        /// <summary>
        /// Raises no event, so a view must call Snapshot again to see the empty list.
        /// </summary>
        public void Clear() => _records.Clear();

        /// <summary>
        /// Returns a copy, so a list already handed out is not emptied by a later Clear.
        /// </summary>
        public IReadOnlyList<QuotePacketRecord> Snapshot() => _records.ToList();

        /// <summary>
        /// Builds a new list on each call; its three entries match the business ids, keys and names
        /// used in the sample records.
        /// </summary>
        public IReadOnlyList<QuoteBusinessDescriptor> GetBusinessCatalog() =>
        [
            new QuoteBusinessDescriptor { Protocol = QuotePacketProtocol.V2, Id = 1001, Key = "snapshot", Remarks = "盘口快照" },
            new QuoteBusinessDescriptor { Protocol = QuotePacketProtocol.V2, Id = 1002, Key = "tick", Remarks = "逐笔推送" },
            new QuoteBusinessDescriptor { Protocol = QuotePacketProtocol.V3, Id = 1003, Key = "kline", Remarks = "K线查询" }
        ];

        /// <summary>
        /// No payload is kept for any sequence, so this always sets null and returns false.
        /// </summary>
        public bool TryGetPayload(long sequence, out QuotePacketPayload? payload)
        {
            payload = null;
            return false;
        }
    }

    private sealed class PreviewTradePacketCaptureService : ITradePacketCaptureService
    {
        /// <summary>
        /// Like the quote list, only Clear ever changes it.
        /// </summary>
        private readonly List<TradePacketRecord> _records;
        private bool _isCapturing = true;

        public PreviewTradePacketCaptureService()
        {
            var now = DateTime.Now;
            _records =
            [
                new TradePacketRecord
                {
                    // The three samples are a finished asset query with its response, an order
                    // push with no request and zero elapsed time, and a position query left
                    // Pending with no response.
                    Sequence = 1,
                    Kind = TradePacketKind.Request,
                    BusinessName = "查询资金",
                    Timestamp = now.AddSeconds(-8),
                    AccountId = "888888",
                    BrokerName = "预览期货",
                    ServerAddress = "127.0.0.11:17990",
                    RequestJson = "{\"func\":\"qry_asset\"}",
                    Status = TradePacketStatus.Ok,
                    ElapsedMs = 21,
                    ResponseJson = "{\"balance\":1000000.00,\"available\":835200.50}"
                },
                new TradePacketRecord
                {
                    Sequence = 2,
                    Kind = TradePacketKind.Push,
                    BusinessName = "委托回报",
                    Timestamp = now.AddSeconds(-4),
                    AccountId = "888888",
                    BrokerName = "预览期货",
                    ServerAddress = "127.0.0.11:17990",
                    RequestJson = string.Empty,
                    Status = TradePacketStatus.Ok,
                    ElapsedMs = 0,
                    ResponseJson = "{\"order_id\":\"20260703-0001\",\"status\":\"已报\"}"
                },
                new TradePacketRecord
                {
                    Sequence = 3,
                    Kind = TradePacketKind.Request,
                    BusinessName = "查询持仓",
                    Timestamp = now.AddSeconds(-1),
                    AccountId = "888888",
                    BrokerName = "预览期货",
                    ServerAddress = "127.0.0.11:17990",
                    RequestJson = "{\"func\":\"qry_position\"}",
                    Status = TradePacketStatus.Pending,
                    ElapsedMs = 0
                }
            ];
        }

        /// <summary>
        /// The empty accessors keep no handler, so no capture or update notification ever reaches a
        /// subscriber.
        /// </summary>
        public event Action<TradePacketRecord>? PacketCaptured { add { } remove { } }
        public event Action<TradePacketRecord>? PacketUpdated { add { } remove { } }

        public bool IsCapturing => _isCapturing;

        /// <summary>
        /// Only flips the flag; this class has no capture-state event to raise.
        /// </summary>
        public void Start()
        {
            _isCapturing = true;
        }

        public void Pause()
        {
            _isCapturing = false;
        }

        public void Clear() => _records.Clear();

        /// <summary>
        /// Returns a copy, so a later Clear leaves earlier snapshots intact.
        /// </summary>
        public IReadOnlyList<TradePacketRecord> Snapshot() => _records.ToList();
    }

    private sealed class PreviewUpdateService : IUpdateService
    {
        /// <summary>
        /// Reports support, yet the download and install calls below always refuse with code -1.
        /// </summary>
        public bool IsSupported => true;

        /// <summary>
        /// Fixed at a lower version than the sample package, which offers 5.2.0.3.
        /// </summary>
        public string GetLocalVersion() => "5.2.0.1";

        /// <summary>
        /// Ignores the raw text, so every input, including null or empty, maps to Normal.
        /// </summary>
        public UpdatePackageStrategy ParseStrategy(string rawStrategy) => UpdatePackageStrategy.Normal;

        /// <summary>
        /// Returns code 0 with an empty message and the sample package for every trigger; the token
        /// is never observed.
        /// </summary>
        public Task<Model.ResultInfo<UpdatePackageInfo>> CheckForUpdateAsync(UpdateTriggerType trigger, CancellationToken cancellationToken = default) =>
            Task.FromResult(new Model.ResultInfo<UpdatePackageInfo>(0, string.Empty, CreatePreviewPackage()));

        /// <summary>
        /// Fails with code -1 and a null path, and reports no progress.
        /// </summary>
        public Task<Model.ResultInfo<string>> DownloadPackageAsync(UpdatePackageInfo packageInfo, IProgress<UpdateDownloadProgress>? progress = null, CancellationToken cancellationToken = default) =>
            Task.FromResult(new Model.ResultInfo<string>(-1, "预览环境不执行真实下载。", null));

        public void ReportPendingInstallResult() { }

        /// <summary>The preview never downloads, so nothing waits to be installed.</summary>
        public UpdatePendingInstall? GetPendingInstall() => null;

        /// <summary>
        /// Returns -1 for both true and false.
        /// </summary>
        public Model.ResultInfo SetPendingInstallOnExit(bool installOnExit) =>
            new Model.ResultInfo(-1, "预览环境不执行真实安装。");

        public void DiscardPendingInstall() { }

        /// <summary>
        /// Null because no install ever runs.
        /// </summary>
        public UpdateInstallResult? ConsumePendingInstallResult() => null;

        /// <summary>
        /// Internal so the flow coordinator can return the same package data; each call builds a
        /// new instance, so callers may modify theirs freely.
        /// </summary>
        internal static UpdatePackageInfo CreatePreviewPackage() => new()
        {
            package_version = "5.2.0.3",
            package_desc = "1. 优化多主题视觉体验。\r\n2. 提升终端启动稳定性。\r\n3. 修复若干交易设置显示问题。",
            company_site_url = "https://www.example.com"
        };
    }

    private sealed class PreviewUpdateFlowCoordinator : IUpdateFlowCoordinator
    {
        /// <summary>
        /// Both events drop their handlers; with a constant Snapshot there is no change to
        /// announce.
        /// </summary>
        public event EventHandler? AvailabilityChanged { add { } remove { } }

        public event EventHandler? StateChanged { add { } remove { } }

        /// <summary>Always the available sample version; the state never changes in the preview.</summary>
        public UpdateFlowSnapshot Snapshot { get; } = new(UpdateFlowState.Available, "5.2.0.3");

        /// <summary>Nothing is ever downloaded in the preview, so there is nothing to install.</summary>
        public Task InstallPendingAsync() => Task.CompletedTask;

        public bool IsSupported => true;

        public bool HasAvailableUpdate => true;

        /// <summary>
        /// Matches the Snapshot version and the sample package version, so a change here must be
        /// made in all three places to keep them consistent.
        /// </summary>
        public string AvailableVersion => "5.2.0.3";

        /// <summary>
        /// Reuses the update service's package builder, so this returns the same result as
        /// CheckForUpdateAsync.
        /// </summary>
        public Task<Model.ResultInfo<UpdatePackageInfo>> CheckAvailabilityAsync(UpdateTriggerType trigger) =>
            Task.FromResult(new Model.ResultInfo<UpdatePackageInfo>(0, string.Empty, PreviewUpdateService.CreatePreviewPackage()));

        /// <summary>
        /// Completes at once without checking or prompting.
        /// </summary>
        public Task CheckAndPromptAsync(UpdateTriggerType trigger) => Task.CompletedTask;

        /// <summary>
        /// Starts no background work, so nothing is checked or shown.
        /// </summary>
        public void CheckAndPromptInBackground(UpdateTriggerType trigger) { }
    }
}

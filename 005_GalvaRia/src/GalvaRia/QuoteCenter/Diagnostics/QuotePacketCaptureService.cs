/*
 * Records quote requests, subscription registrations, responses and pushes raised by a diagnostics
 * source into a bounded in-memory buffer, and lets a viewer read snapshots and decoded payloads.
 * Each event handler builds one QuotePacketRecord; a request with a positive instance id that is
 * not a registration waits in a pending map keyed by that id, and its later response fills in the
 * same record instead of adding a new one. Records sit in a linked list in arrival order plus a
 * dictionary by sequence number, both guarded by one lock, and an append past 5000 evicts the
 * oldest entry. Payloads are decoded only when TryGetPayload first asks for a sequence, then
 * cached on the entry. One capture flag gates all three handlers, and Start/Pause raise a change
 * event only when the flag actually flips.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using GalvaRia.Interface.Diagnostics;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Metadata;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.QuoteCore.Protocols;
using GalvaRia.QuoteCore.Snappy;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.QuoteCenter.Diagnostics
{
    /// <summary>报价报文获取/解析服务实现。</summary>
    public sealed class QuotePacketCaptureService : IQuotePacketCaptureService
    {
        /// <summary>报文记录环形缓冲上限。</summary>
        private const int MaxRecords = 5000;

        /// <summary>内存中的一条报文（记录 + 可惰性解析的载荷）。</summary>
        private sealed class CaptureEntry
        {
            /// <summary>
            /// Request records are built with a null source, which OnResponsed sets once the reply
            /// is paired; response and push records get their response here.
            /// </summary>
            public CaptureEntry(QuotePacketRecord record, DataResponse source)
            {
                Record = record;
                Source = source;
            }

            /// <summary>
            /// The same record object is passed to PacketCaptured and later mutated in place by
            /// OnResponsed, so subscribers holding it see the filled-in fields; Snapshot hands out
            /// clones instead.
            /// </summary>
            public QuotePacketRecord Record { get; }

            /// <summary>原始响应对象（请求型记录为空）；供 <see cref="TryGetPayload"/> 惰性提取。</summary>
            public DataResponse Source { get; set; }

            /// <summary>已提取的载荷（缓存，提取只发生一次）。</summary>
            public QuotePacketPayload Payload { get; set; }
        }

        /// <summary>
        /// One lock covers both the list and the sequence index so they always hold the same
        /// entries; the pending map is a concurrent dictionary and is used outside this lock.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Oldest entry first; Append adds at the tail and evicts from the head.
        /// </summary>
        private readonly LinkedList<CaptureEntry> _records = new LinkedList<CaptureEntry>();
        /// <summary>
        /// Lets TryGetPayload find an entry without walking the list; Append adds and removes keys
        /// together with list nodes.
        /// </summary>
        private readonly Dictionary<long, CaptureEntry> _recordsBySequence = new Dictionary<long, CaptureEntry>();
        /// <summary>
        /// Holds only non-Register requests with a positive instance id; assigning by indexer means
        /// a second request with the same id replaces the first, which then never gets paired.
        /// </summary>
        private readonly ConcurrentDictionary<int, CaptureEntry> _pendingRequests = new ConcurrentDictionary<int, CaptureEntry>();
        /// <summary>
        /// An int rather than a bool so Interlocked.Exchange and Volatile.Read can be used on it;
        /// starting at 1 means capture is on from construction.
        /// </summary>
        private int _captureState = 1; // 1=获取中 0=暂停
        /// <summary>
        /// Incremented with Interlocked.Increment, so the first record gets sequence 1; a request
        /// record keeps the sequence it got at request time after its reply fills it in.
        /// </summary>
        private long _sequence;

        /// <summary>
        /// 构造报价报文获取/解析服务，订阅 <paramref name="diagnosticsSource"/> 的请求、应答与推送事件；默认处于获取中。
        /// 事件可能在网络/响应线程上触发，故 <see cref="_records"/>/<see cref="_recordsBySequence"/>
        /// 的访问经锁串行化；处理过程容错，不向上抛异常。
        /// </summary>
        public QuotePacketCaptureService(IQuoteDiagnosticsSource diagnosticsSource)
        {
            // Subscribing here starts capture at once; no unsubscription is shown, so the source
            // keeps a reference to this service for its own lifetime.
            diagnosticsSource.Requested += OnRequested;
            diagnosticsSource.Responsed += OnResponsed;
            diagnosticsSource.Pushed += OnPushed;
        }

        /// <summary>获取开关，原子读写。</summary>
        public bool IsCapturing => Volatile.Read(ref _captureState) == 1;

        /// <summary>独立获取缓冲上限。</summary>
        public int Capacity => MaxRecords;

        /// <summary>新报文捕获事件（请求型 + 订阅型 + 应答型 + 推送型）。</summary>
        public event Action<QuotePacketRecord> PacketCaptured;

        /// <summary>请求记录被其应答补全时触发。</summary>
        public event Action<QuotePacketRecord> PacketUpdated;

        /// <summary>获取开关状态变更事件。</summary>
        public event Action<bool> CaptureStateChanged;

        /// <summary>开始/恢复获取；幂等，仅状态变更时触发 <see cref="CaptureStateChanged"/>。</summary>
        public void Start()
        {
            SetCaptureState(true, nameof(Start));
        }

        /// <summary>暂停获取；幂等，仅状态变更时触发 <see cref="CaptureStateChanged"/>。</summary>
        public void Pause()
        {
            SetCaptureState(false, nameof(Pause));
        }

        /// <summary>清空缓冲。</summary>
        public void Clear()
        {
            // The list and the index are cleared under one lock so TryGetPayload never finds an
            // index key for a vanished list node.
            lock (_gate)
            {
                _records.Clear();
                _recordsBySequence.Clear();
            }
            // With the pending map empty, replies to requests issued before Clear no longer pair
            // and are recorded as standalone records by OnResponsed.
            _pendingRequests.Clear();
        }

        /// <summary>返回当前缓冲内全部记录的快照（含型）。</summary>
        public IReadOnlyList<QuotePacketRecord> Snapshot()
        {
            lock (_gate)
            {
                // The array is sized inside the lock, so the count matches the enumeration that
                // follows.
                QuotePacketRecord[] snapshots = new QuotePacketRecord[_records.Count];
                int index = 0;
                foreach (CaptureEntry entry in _records)
                {
                    // Records are cloned rather than handed out directly, because OnResponsed
                    // mutates live records in place.
                    snapshots[index++] = entry.Record.Clone();
                }
                return snapshots;
            }
        }

        /// <summary>按序号取载荷：首次调用做一次解析并缓存。</summary>
        public bool TryGetPayload(long sequence, out QuotePacketPayload payload)
        {
            // Only the index lookup is locked; decoding runs outside the lock so a slow
            // ExtractPayload does not block Append on the event threads.
            CaptureEntry entry;
            lock (_gate)
            {
                _recordsBySequence.TryGetValue(sequence, out entry);
            }
            // A sequence that was never issued, was evicted, or was removed by Clear yields false.
            if (entry == null)
            {
                payload = null;
                return false;
            }

            // A payload cached by an earlier call is returned as is; OnResponsed nulls it when a
            // reply arrives so the reply can be decoded.
            QuotePacketPayload cached = entry.Payload;
            if (cached != null)
            {
                payload = cached;
                return true;
            }

            DataResponse source = entry.Source;
            // Still returns true although nothing was decoded; the payload carries only the
            // record's Error.
            if (source == null)
            {
                payload = new QuotePacketPayload { Error = entry.Record.Error };
                entry.Payload = payload;
                return true;
            }

            // ExtractPayload catches its own failures, so the result, possibly holding only an
            // Error, is cached and true is returned.
            payload = ExtractPayload(source);
            entry.Payload = payload;
            return true;
        }

        /// <summary>
        /// 返回 HQ 业务目录：读取 <c>Constants.RequestTypeV2Dictionary</c>，按请求号升序。
        /// </summary>
        public IReadOnlyList<QuoteBusinessDescriptor> GetBusinessCatalog()
        {
            // Lists only V2 request types; entries whose info is null are skipped.
            var descriptors = new List<QuoteBusinessDescriptor>();
            foreach (KeyValuePair<RequestTypeV2, RequestTypeV2Info> pair in Constants.RequestTypeV2Dictionary)
            {
                RequestTypeV2Info info = pair.Value;
                if (info == null)
                {
                    continue;
                }
                descriptors.Add(new QuoteBusinessDescriptor
                {
                    Protocol = QuotePacketProtocol.V2,
                    Id = pair.Key.RequestID,
                    Key = info.Key ?? string.Empty,
                    Remarks = info.Remarks ?? string.Empty,
                    IsSubscription = info.IsSubscription,
                    IsSharedPush = info.IsSharedPush
                });
            }
            // Sorted by request id ascending, e.g. ids 3, 1, 2 come back as 1, 2, 3.
            descriptors.Sort((left, right) => left.Id.CompareTo(right.Id));
            return descriptors;
        }

        /// <summary>请求型记录：记下待关闭的响应（订阅型不入 pending 表）。</summary>
        private void OnRequested(DataRequest request)
        {
            // Nothing is recorded while paused or for a null request.
            if (!IsCapturing || request == null) { return; }
            try
            {
                QuotePacketRecord record = BuildRequestRecord(request);
                // Null means the request was neither DataRequestV2 nor DataRequestV3, so no record
                // and no event.
                if (record == null) { return; }

                var entry = new CaptureEntry(record, null);
                // Registrations and requests with instance id 0 are never paired, so any reply to
                // them arrives as a standalone record; e.g. a plain request with id 42 is stored
                // as pending[42].
                if (record.InstanceId > 0 && record.Kind != QuotePacketKind.Register)
                {
                    _pendingRequests[record.InstanceId] = entry;
                }
                // Append may evict the oldest buffered entry to stay within 5000.
                Append(entry);

                // Copying the delegate to a local first keeps a concurrent unsubscribe between the
                // null check and the call from causing a null reference.
                Action<QuotePacketRecord> captured = PacketCaptured;
                captured?.Invoke(record);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so they never reach the diagnostics source's
                // thread.
                LogHelper.Quote.LogError("QuotePacketCaptureService.OnRequested error: " + ex);
            }
        }

        /// <summary>应答型记录：配对 pending 请求原地关闭；配对不到则独立记录。</summary>
        private void OnResponsed(DataResponse response)
        {
            // Nothing is recorded while paused or for a null response.
            if (!IsCapturing || response == null) { return; }
            try
            {
                int instanceId = response.InstanceID;
                // Timeout takes priority over Bad: a response that is both timed out and bad is
                // marked Timeout.
                QuotePacketStatus status = response.IsTimeOutResponse
                    ? QuotePacketStatus.Timeout
                    : (response.IsBad ? QuotePacketStatus.Bad : QuotePacketStatus.Ok);
                (QuotePacketStructure structure, bool isCompressed, int size) = PeekSummary(response);

                CaptureEntry entry;
                // TryRemove claims the pending entry atomically, so a reply fills in a request
                // record at most once.
                if (instanceId > 0 && _pendingRequests.TryRemove(instanceId, out entry))
                {
                    QuotePacketRecord record = entry.Record;
                    record.Status = status;
                    record.Structure = structure;
                    record.IsCompressed = isCompressed;
                    record.SizeBytes = size;
                    // A send time equal to DateTime.MinValue counts as unset; e.g. sent at
                    // 10:00:00.100 and received at 10:00:00.350 gives a round trip of 250 ms.
                    if (response.Request?.Status?.AfterSendDateTime is DateTime sendTime
                        && sendTime != DateTime.MinValue)
                    {
                        record.RoundTrip = response.ReceiveTime - sendTime;
                    }
                    // Setting Source only now means TryGetPayload on a request record returns a
                    // payload carrying just the record's Error until the reply arrives; a payload
                    // cached before that is dropped so the reply is decoded on the next call.
                    entry.Source = response;
                    entry.Payload = null;

                    // PacketUpdated carries the same record instance that PacketCaptured reported
                    // for the request.
                    Action<QuotePacketRecord> updated = PacketUpdated;
                    updated?.Invoke(record);
                    return;
                }

                // Only DataResponseV3 maps to the V3 protocol; every other response type,
                // including unknown ones, is labelled V2.
                QuotePacketProtocol protocol = response is DataResponseV3
                    ? QuotePacketProtocol.V3
                    : QuotePacketProtocol.V2;
                (uint businessId, string businessKey, string businessName, string signature)
                    = ResolveResponseBusiness(response, protocol);
                // An unpaired reply gets a new sequence number and a record of its own; a
                // ReceiveTime of DateTime.MinValue is replaced by the local current time.
                var orphan = new QuotePacketRecord
                {
                    Sequence = Interlocked.Increment(ref _sequence),
                    Kind = QuotePacketKind.Request,
                    Protocol = protocol,
                    InstanceId = instanceId,
                    BusinessId = businessId,
                    BusinessKey = businessKey,
                    BusinessName = businessName,
                    Timestamp = response.ReceiveTime == DateTime.MinValue ? DateTime.Now : response.ReceiveTime,
                    Signature = signature,
                    RequestString = response.Request?.RequestString ?? string.Empty,
                    Status = status,
                    Structure = structure,
                    IsCompressed = isCompressed,
                    SizeBytes = size
                };
                // The response is attached at once, so TryGetPayload can decode this record
                // immediately.
                var orphanEntry = new CaptureEntry(orphan, response);
                Append(orphanEntry);

                Action<QuotePacketRecord> captured = PacketCaptured;
                captured?.Invoke(orphan);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError("QuotePacketCaptureService.OnResponsed error: " + ex);
            }
        }

        /// <summary>推送记录：每帧推送生成一条推送型记录。</summary>
        private void OnPushed(DataResponse response)
        {
            // Pushes are never paired; their instance id is 0, so Append never touches the pending
            // map for them.
            if (!IsCapturing || response == null) { return; }
            try
            {
                QuotePacketProtocol protocol = response is DataResponseV3
                    ? QuotePacketProtocol.V3
                    : QuotePacketProtocol.V2;
                (uint businessId, string businessKey, string businessName, string signature)
                    = ResolvePushBusiness(response, protocol);
                (QuotePacketStructure structure, bool isCompressed, int size) = PeekSummary(response);
                // Pushes have no timeout state, only Bad or Ok.
                QuotePacketStatus status = response.IsBad ? QuotePacketStatus.Bad : QuotePacketStatus.Ok;

                var record = new QuotePacketRecord
                {
                    Sequence = Interlocked.Increment(ref _sequence),
                    Kind = QuotePacketKind.Push,
                    Protocol = protocol,
                    InstanceId = 0,
                    BusinessId = businessId,
                    BusinessKey = businessKey,
                    BusinessName = businessName,
                    Timestamp = response.ReceiveTime == DateTime.MinValue ? DateTime.Now : response.ReceiveTime,
                    Signature = signature,
                    Status = status,
                    Structure = structure,
                    IsCompressed = isCompressed,
                    SizeBytes = size
                };
                // Append may evict the oldest entry to stay within capacity.
                Append(new CaptureEntry(record, response));

                Action<QuotePacketRecord> captured = PacketCaptured;
                captured?.Invoke(record);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError("QuotePacketCaptureService.OnPushed error: " + ex);
            }
        }

        /// <summary>Requested 事件的入参校验与业务元数据展开；形态不识别返回 null。</summary>
        private QuotePacketRecord BuildRequestRecord(DataRequest request)
        {
            // Business id stays 0 and key and name stay empty unless the request type supplies
            // them.
            QuotePacketProtocol protocol;
            uint businessId = 0;
            string businessKey = string.Empty;
            string businessName = string.Empty;
            string urlKey;
            bool isSubscription = false;

            // For V2 the id comes from the request type, and the signature is built from it, e.g.
            // request id 1500 gives "v2_req_1500"; a null info leaves key and name empty and the
            // record a plain request.
            if (request is DataRequestV2 v2)
            {
                protocol = QuotePacketProtocol.V2;
                RequestTypeV2 requestType = v2.RequestType;
                businessId = requestType.RequestID;
                RequestTypeV2Info info = requestType.Info;
                if (info != null)
                {
                    businessKey = info.Key ?? string.Empty;
                    businessName = info.Remarks ?? string.Empty;
                    isSubscription = info.IsSubscription;
                }
                urlKey = "v2_req_" + businessId;
            }
            else if (request is DataRequestV3 v3)
            {
                // For V3 the method name serves as both key and name, the business id stays 0, and
                // the signature is e.g. "v3_req_foo" for method "foo".
                protocol = QuotePacketProtocol.V3;
                businessName = v3.method_name;
                businessKey = businessName;
                urlKey = "v3_req_" + businessName;
                // The V3 info lookup only decides whether the record is a Register or a Request.
                RequestTypeV3Info info = new RequestTypeV3(businessName).Info;
                if (info != null)
                {
                    isSubscription = info.IsSubscription;
                }
            }
            else
            {
                // Null tells OnRequested to skip this request entirely.
                return null;
            }

            // Status stays Pending and Structure Unknown until a paired reply fills them; when the
            // before-send time is unset, the local current time is used.
            return new QuotePacketRecord
            {
                Sequence = Interlocked.Increment(ref _sequence),
                Kind = isSubscription ? QuotePacketKind.Register : QuotePacketKind.Request,
                Protocol = protocol,
                InstanceId = request.InstanceID,
                BusinessId = businessId,
                BusinessKey = businessKey,
                BusinessName = businessName,
                Timestamp = request.Status.BeforeSendDateTime == DateTime.MinValue
                    ? DateTime.Now
                    : request.Status.BeforeSendDateTime,
                Signature = urlKey,
                RequestString = MaskRequestStringForDisplay(request.RequestString ?? string.Empty),
                Status = QuotePacketStatus.Pending,
                Structure = QuotePacketStructure.Unknown,
                SizeBytes = 0
            };
        }

        /// <summary>
        /// 将 HQCache 会话请求串（请求号 1500–1510，1504 除外）中 snappy 压缩后 base64 的
        /// <c>data</c> 参数解码为明文以便展示；不符合条件或解码失败时返回原串。
        /// </summary>
        private static string MaskRequestStringForDisplay(string requestString)
        {
            // Blank input returns an empty string rather than the original whitespace.
            if (string.IsNullOrWhiteSpace(requestString))
            {
                return string.Empty;
            }
            string id;
            // The id must parse into 1500–1510, e.g. "id=1502&data=..." qualifies while
            // "id=99&..." is returned unchanged.
            if (!TryGetValue(requestString, "id", out id) || !IsHqRequestId(id))
            {
                return requestString;
            }
            // 1504 lies inside the range but is deliberately left undecoded.
            if (string.Equals(id, "1504", StringComparison.Ordinal))
            {
                return requestString;
            }

            string data;
            // Without a non-blank data value there is nothing to decode.
            if (!TryGetValue(requestString, "data", out data) || string.IsNullOrWhiteSpace(data))
            {
                return requestString;
            }
            // DecodeCbasPayload returns an empty string on failure, which here falls back to the
            // original string.
            string decoded = DecodeCbasPayload(data);
            if (string.IsNullOrEmpty(decoded))
            {
                return requestString;
            }

            // Only the first data= part is replaced and the other parameters keep their order,
            // e.g. "id=1501&data=XYZ&t=1" becomes "id=1501&data=<decoded text>&t=1"; the decoded
            // text is inserted without any escaping.
            string[] parts = requestString.Split('&');
            for (int index = 0; index < parts.Length; index++)
            {
                if (parts[index].StartsWith("data=", StringComparison.Ordinal))
                {
                    parts[index] = "data=" + decoded;
                    return string.Join("&", parts);
                }
            }
            return requestString;
        }

        /// <summary>判断请求号是否属于需解码展示的 HQCache 会话请求族（1500–1510）。</summary>
        private static bool IsHqRequestId(string id)
        {
            // Non-numeric or out-of-range ids are not part of the family.
            if (!int.TryParse(id, out int requestId))
            {
                return false;
            }
            return requestId >= 1500
                && requestId <= 1510;
        }

        /// <summary>从请求参数串里取指定键的原始值（未解码）；键名大小写敏感。</summary>
        private static bool TryGetValue(string requestString, string key, out string value)
        {
            // The prefix includes "=", so key "id" does not match "idx=1"; the first matching part
            // wins and everything after the first "=" is kept, e.g. "data=a=b" yields "a=b".
            string prefix = key + "=";
            string[] parts = requestString.Split('&');
            foreach (string part in parts)
            {
                if (part.StartsWith(prefix, StringComparison.Ordinal))
                {
                    value = part.Substring(prefix.Length);
                    return true;
                }
            }
            value = null;
            return false;
        }

        /// <summary>snappy 解压 base64 载荷得 GBK 文本；解码失败返回空字符串（容错不向上抛）。</summary>
        private static string DecodeCbasPayload(string value)
        {
            try
            {
                // Invalid base64 throws here and ends up in the catch, returning an empty string.
                byte[] compressedBytes = Convert.FromBase64String(value);
                byte[] plainBytes = Snappy.PublicSnappyDecompressor.Decompress(compressedBytes, 0, compressedBytes.Length);
                // The decompressed bytes are read as GBK text via EncodingHelper.
                return EncodingHelper.GbkEncoding.GetString(plainBytes);
            }
            catch (Exception ex)
            {
                // Each failed decode is logged, so malformed requests log once per request event.
                LogHelper.Quote.LogError($"{nameof(QuotePacketCaptureService)}.DecodeCbasPayload error: {ex}");
                return string.Empty;
            }
        }

        /// <summary>应答型记录的业务元数据：按应答所属请求反查。</summary>
        private static (uint businessId, string businessKey, string businessName, string signature) ResolveResponseBusiness(
            DataResponse response,
            QuotePacketProtocol protocol)
        {
            // V2 needs the originating request to be a DataRequestV2, e.g. request id 7 gives
            // signature "v2_resp_7" with key and name from its info when present.
            if (protocol == QuotePacketProtocol.V2
                && response.Request is DataRequestV2 v2Request)
            {
                RequestTypeV2 requestType = v2Request.RequestType;
                RequestTypeV2Info info = requestType.Info;
                return (
                    requestType.RequestID,
                    info?.Key ?? string.Empty,
                    info?.Remarks ?? string.Empty,
                    "v2_resp_" + requestType.RequestID);
            }
            if (protocol == QuotePacketProtocol.V3
                && response.Request is DataRequestV3 v3Request)
            {
                // A null method name falls back to "v3" for key, name and signature.
                string method = v3Request.method_name ?? "v3";
                return (0, method, method, "v3_resp_" + method);
            }
            // A missing or mismatched request yields id 0 and empty strings.
            return (0, string.Empty, string.Empty, string.Empty);
        }

        /// <summary>推送型帧的业务元数据：v2 由 <c>v2_push_{RequestID}_...</c> 反查业务名；业务名缺省时回退推送键。</summary>
        private static (uint businessId, string businessKey, string businessName, string signature) ResolvePushBusiness(
            DataResponse response,
            QuotePacketProtocol protocol)
        {
            try
            {
                // A null push key leaves both the shared key and the name empty.
                DataPushKey pushKey = response.PushKey;
                string sharedKey = pushKey?.SharedKey ?? string.Empty;
                string businessName = pushKey?.Remarks ?? string.Empty;
                uint businessId = 0;
                string businessKey = string.Empty;
                // V2 push keys are split on underscores and the third segment is the request id,
                // e.g. "v2_push_1234_x" gives 1234, which is then looked up for key and, when the
                // push key gave no Remarks, name.
                if (protocol == QuotePacketProtocol.V2 && sharedKey.StartsWith("v2_push_", StringComparison.Ordinal))
                {
                    string[] segments = sharedKey.Split('_');
                    if (segments.Length >= 3 && uint.TryParse(segments[2], out uint requestId))
                    {
                        businessId = requestId;
                        if (Constants.RequestTypeV2Dictionary.TryGetValue(new RequestTypeV2(businessId), out RequestTypeV2Info info) && info != null)
                        {
                            businessKey = info.Key ?? string.Empty;
                            if (string.IsNullOrEmpty(businessName))
                            {
                                businessName = info.Remarks ?? string.Empty;
                            }
                        }
                    }
                }
                else if (protocol == QuotePacketProtocol.V3)
                {
                    // For V3 the shared key doubles as business key and as name when Remarks is
                    // empty.
                    businessKey = sharedKey;
                    if (string.IsNullOrEmpty(businessName))
                    {
                        businessName = sharedKey;
                    }
                }

                // Whatever the protocol, an empty name falls back to the shared key; the signature
                // is always the shared key.
                if (string.IsNullOrEmpty(businessName))
                {
                    businessName = sharedKey;
                }
                return (businessId, businessKey, businessName, sharedKey);
            }
            catch (Exception ex)
            {
                // Any failure yields id 0 and empty strings rather than stopping the push record.
                LogHelper.Quote.LogError($"{nameof(QuotePacketCaptureService)}.ResolvePushBusiness error: {ex}");
                return (0, string.Empty, string.Empty, string.Empty);
            }
        }

        /// <summary>页内分类与大小摘要（只取判定与 size 所需的最小解析量，不清空 data）。</summary>
        private static (QuotePacketStructure structure, bool isCompressed, int size) PeekSummary(DataResponse response)
        {
            try
            {
                // A bad V2 response stays Unknown; otherwise the flags are checked in order
                // HxFile, String, Binary and the first one set wins, and size and compression are
                // reported even for bad responses.
                if (response is DataResponseV2 v2)
                {
                    QuotePacketStructure structure = QuotePacketStructure.Unknown;
                    if (!v2.IsBad)
                    {
                        if (v2.IsHxFile) { structure = QuotePacketStructure.Table; }
                        else if (v2.IsString) { structure = QuotePacketStructure.String; }
                        else if (v2.IsBinary) { structure = QuotePacketStructure.Binary; }
                    }
                    return (structure, v2.IsCompress, v2.Size);
                }
                if (response is DataResponseV3 v3)
                {
                    // V3 responses are always classed as Table and uncompressed.
                    return (QuotePacketStructure.Table, false, v3.Size);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"{nameof(QuotePacketCaptureService)}.PeekSummary error: {ex}");
            }
            // Other response types, and any exception above, give Unknown, uncompressed and size
            // 0.
            return (QuotePacketStructure.Unknown, false, 0);
        }

        /// <summary>从应答对象惰性提取各种表达；每步容错，提取失败进 Error 字段而非抛异常。</summary>
        private static QuotePacketPayload ExtractPayload(DataResponse response)
        {
            // Every representation starts empty or null, so a partial failure still returns
            // whatever steps succeeded.
            string plainText = string.Empty;
            string xml = string.Empty;
            QuotePacketTablePayload table = null;
            byte[] rawBytes = null;
            string error = null;

            try
            {
                if (response is DataResponseV2 v2)
                {
                    if (!v2.IsBad)
                    {
                        // Each step runs through TryExtract independently, so one failing step
                        // does not stop the others and error keeps the first failure message.
                        TryExtract(() => plainText = v2.AsString(), ref error);
                        TryExtract(() => xml = v2.ToXml(), ref error);
                        if (v2.IsHxFile)
                        {
                            TryExtract(() => table = ToTablePayload(v2), ref error);
                        }
                        // Compressed responses get no raw bytes; the fixed message is used only
                        // when no earlier step has already set an error.
                        if (v2.IsCompress)
                        {
                            if (error == null)
                            {
                                error = "当前压缩响应暂不支持原始字节详情展示";
                            }
                        }
                        else
                        {
                            TryExtract(() => rawBytes = v2.AsBytes(), ref error);
                        }
                    }
                }
                else if (response is DataResponseV3 v3)
                {
                    // V3 responses provide XML and a table only; plain text and raw bytes stay
                    // empty.
                    if (!v3.IsBad)
                    {
                        TryExtract(() => xml = v3.ToXml(), ref error);
                        TryExtract(() => table = ToTablePayload(v3.GetQuoteTable()), ref error);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures outside the individual steps overwrite any step error collected so far.
                error = ex.Message;
                LogHelper.Quote.LogError($"{nameof(QuotePacketCaptureService)}.ExtractPayload error: {ex}");
            }

            return new QuotePacketPayload
            {
                PlainText = plainText,
                Xml = xml,
                Table = table,
                RawBytes = rawBytes,
                Error = error
            };
        }

        /// <summary>将 v2 .hx 行数据组装为表格载荷（列按首次出现顺序，缺失值为 null）。</summary>
        private static QuotePacketTablePayload ToTablePayload(DataResponseV2 response)
        {
            // Columns are the union of row keys in first-seen order, then extra-field keys not yet
            // seen, e.g. rows {A,B},{B,C} with extra {D,A} give A,B,C,D; cells are filled from
            // rows only, so D is null in every row.
            List<Dictionary<QuoteField, FieldValue>> rows = response.GetRows();
            Dictionary<QuoteField, FieldValue> extra = response.GetExtraFields();
            List<QuoteField> fieldOrder = new List<QuoteField>();
            var seen = new HashSet<QuoteField>();
            foreach (Dictionary<QuoteField, FieldValue> row in rows)
            {
                foreach (QuoteField field in row.Keys)
                {
                    if (seen.Add(field))
                    {
                        fieldOrder.Add(field);
                    }
                }
            }
            if (extra != null)
            {
                foreach (QuoteField field in extra.Keys)
                {
                    if (seen.Add(field))
                    {
                        fieldOrder.Add(field);
                    }
                }
            }

            var columns = new List<QuotePacketTableColumnPayload>(fieldOrder.Count);
            foreach (QuoteField field in fieldOrder)
            {
                columns.Add(new QuotePacketTableColumnPayload
                {
                    Name = field.ToString(),
                    Header = FormatHxColumnHeader(field),
                    IsTimeColumn = field.FieldID == QuoteFields.date_time.FieldID
                });
            }

            var values = new List<IReadOnlyList<object>>(rows.Count);
            foreach (Dictionary<QuoteField, FieldValue> row in rows)
            {
                // Each row becomes an array aligned with the column order; a field missing from
                // the row gives null.
                var line = new object[fieldOrder.Count];
                for (int index = 0; index < fieldOrder.Count; index++)
                {
                    line[index] = row.TryGetValue(fieldOrder[index], out FieldValue fieldValue)
                        ? FieldValueToObject(fieldValue)
                        : null;
                }
                values.Add(line);
            }

            return new QuotePacketTablePayload { Columns = columns, Rows = values };
        }

        /// <summary>将 v3 键值对表格转换为 presenter 契约类型。</summary>
        private static QuotePacketTablePayload ToTablePayload(QuoteDataTable table)
        {
            // V3 columns keep the table's own order, and cells are looked up by each column's
            // Field, not by its name.
            var columns = new List<QuotePacketTableColumnPayload>(table.Columns.Count);
            foreach (QuoteDataColumn column in table.Columns)
            {
                columns.Add(new QuotePacketTableColumnPayload
                {
                    Name = column.Name,
                    Header = FormatV3ColumnHeader(column.Name, column.Header),
                    IsTimeColumn = column.IsTimeColumn
                });
            }

            var rows = new List<IReadOnlyList<object>>(table.Rows.Count);
            foreach (QuoteDataRow row in table.Rows)
            {
                var line = new object[table.Columns.Count];
                for (int index = 0; index < table.Columns.Count; index++)
                {
                    QuoteField field = table.Columns[index].Field;
                    line[index] = row.Fields.TryGetValue(field, out FieldValue fieldValue)
                        ? FieldValueToObject(fieldValue)
                        : null;
                }
                rows.Add(line);
            }

            return new QuotePacketTablePayload { Columns = columns, Rows = rows };
        }

        /// <summary>取字段值的原始类型值；空值返回 null。</summary>
        private static object FieldValueToObject(FieldValue fieldValue)
        {
            // DBNull is mapped to null so consumers see a single empty marker.
            object value = fieldValue.value;
            return value == DBNull.Value ? null : value;
        }

        /// <summary>生成「显示名_字段ID」表头：优先字段自身显示名，其次数据模型注册的字段说明，否则回退字段原名。</summary>
        private static string FormatHxColumnHeader(QuoteField field)
        {
            // Header is "display name_field id", e.g. DisplayName "Price" with FieldID 10 gives
            // "Price_10"; the registered field name is tried next, then field.ToString().
            if (!string.IsNullOrWhiteSpace(field.DisplayName))
            {
                return $"{field.DisplayName}_{field.FieldID}";
            }
            if (DataModelConstants.QuoteFieldDictionary.TryGetValue(field, out PrivotecFieldInfo info))
            {
                if (!string.IsNullOrWhiteSpace(info?.Name))
                {
                    return $"{info.Name}_{field.FieldID}";
                }
            }
            return field.ToString();
        }

        /// <summary>
        /// v3 列名规范化：<c>Field_N</c> 临时名按 FieldID 复用 HX 注册字典生成表头
        /// （与 <see cref="FormatHxColumnHeader"/> 同源）；否则服务端给了有效 caption 时沿用之；
        /// 其余情况回退原名。
        /// </summary>
        private static string FormatV3ColumnHeader(string name, string caption)
        {
            // Field_N names are handled first; a caption is used only when it is non-blank and
            // differs from the name.
            if (TryParseFieldIndexName(name, out string normalized))
            {
                return normalized;
            }
            if (!string.IsNullOrWhiteSpace(caption) && !string.Equals(caption, name, StringComparison.Ordinal))
            {
                return caption;
            }
            return name;
        }

        /// <summary>识别 <c>Field_N</c>/<c>Field_N后缀</c> 临时名并复用 HX 注册字典规范化，识别失败返回 false。</summary>
        private static bool TryParseFieldIndexName(string name, out string header)
        {
            header = null;
            const string Prefix = "Field_";
            // Example: "Field_10abc" reads digits "10" as field id 10, keeps suffix "abc" and
            // builds the header from field 10 plus "abc"; "Field_" or "Field_x" has no digits and
            // returns false.
            if (!name.StartsWith(Prefix, StringComparison.Ordinal))
            {
                return false;
            }
            int index = Prefix.Length;
            int digitCount = 0;
            while (index + digitCount < name.Length && char.IsDigit(name[index + digitCount]))
            {
                digitCount++;
            }
            // Digit runs too long for a uint also return false, leaving the caller to try the
            // caption.
            if (digitCount <= 0 || !uint.TryParse(name.Substring(index, digitCount), out uint fieldId))
            {
                return false;
            }
            string prefix = FormatHxColumnHeader(DataModelConstants.GetQuoteField(fieldId, 1));
            string suffix = name.Substring(index + digitCount);
            // When no display text is found the header is just id plus suffix, e.g. "10abc".
            header = string.IsNullOrWhiteSpace(prefix) ? $"{fieldId}{suffix}" : prefix + suffix;
            return true;
        }

        /// <summary>单个提取步骤的容错执行器。</summary>
        private static void TryExtract(Action action, ref string error)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // Only the first failure message is kept; later ones are only logged.
                if (string.IsNullOrEmpty(error))
                {
                    error = ex.Message;
                }
                LogHelper.Quote.LogError($"{nameof(QuotePacketCaptureService)}.ExtractPayload step error: {ex}");
            }
        }

        /// <summary>追加一条记录，超过容量时从头部淘汰。</summary>
        private void Append(CaptureEntry entry)
        {
            lock (_gate)
            {
                // The new entry is added before trimming, so the 5001st append evicts the entry
                // with the lowest remaining sequence.
                _records.AddLast(entry);
                _recordsBySequence[entry.Record.Sequence] = entry;
                while (_records.Count > MaxRecords)
                {
                    CaptureEntry removed = _records.First.Value;
                    _records.RemoveFirst();
                    _recordsBySequence.Remove(removed.Record.Sequence);
                    int removedInstanceId = removed.Record.InstanceId;
                    // The pending slot is removed only if it still points at this exact entry, so
                    // a newer request that reused the instance id keeps its slot; an evicted
                    // request's reply later becomes a standalone record.
                    if (removedInstanceId > 0 && _pendingRequests.TryGetValue(removedInstanceId, out CaptureEntry pending) && ReferenceEquals(pending, removed))
                    {
                        _pendingRequests.TryRemove(removedInstanceId, out _);
                    }
                    // Releases the evicted entry's response and decoded payload.
                    removed.Source = null;
                    removed.Payload = null;
                }
            }
        }

        /// <summary>写入获取开关；仅在状态真正变更时触发 <see cref="CaptureStateChanged"/>。</summary>
        private void SetCaptureState(bool capturing, string reason)
        {
            int target = capturing ? 1 : 0;
            // Exchange returns the previous value; equal means no change, so e.g. calling Pause
            // twice raises the event only once.
            if (Interlocked.Exchange(ref _captureState, target) == target)
            {
                return;
            }
            // The event is raised on the caller's thread, outside any lock.
            CaptureStateChanged?.Invoke(capturing);
        }
    }
}

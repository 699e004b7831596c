/*
 * Part of the data center that sends V2 and V3 quote requests and tracks quote health. Realtime
 * requests first go through ResolveCalculatorFields, which swaps calculator fields for their base
 * fields. SplitFieldGroups and BuildFieldGroups then sort the remaining fields into numbered
 * groups, and each group is sent as its own concurrent batch per market. The watchdog callback
 * keeps the local network state in isRunning, handles loss or recovery, and calls
 * UpdateHealthState. UpdateHealthState compares the current health with lastHealthState and fires
 * the onlined or offlined callbacks only on transitions.
 */
using System.Net;
using System.Net.Sockets;
using App.QuoteAdapters;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Calculators;
using GalvaRia.QuoteCenter.Diagnostics;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.QuoteCenter.ReplyData;
using GalvaRia.QuoteCore.Protocols;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.QuoteCenter.Data
{
    /// <summary>
    /// 数据中心
    /// </summary>
    public partial class DataCenter : IQuoteDataCore, IQuoteDiagnosticsSource, IQuoteConnectionSiteService, IQuoteReconnectNotificationService, IQuoteKickUserNotificationService, IQuoteMarketInitializationNotificationService, IQuoteMarketCacheInvalidationService
    {
        /// <summary>
        /// 行情健康状态
        /// </summary>
        private enum HealthState
        {
            /// <summary>
            /// UpdateHealthState treats only CoreUnavailable as unavailable. HealthObserve and
            /// Stopped both count as available, so a move between them raises no event, and the
            /// watchdog handles Stopped on its own path.
            /// </summary>
            CoreUnavailable = 0,
            HealthObserve = 1,
            Stopped = 2
        }

        /// <summary>
        /// 字段分组的请求方式
        /// </summary>
        private enum FetchMode
        {
            /// <summary>
            /// Picks the group id table used in BuildFieldGroups (defaultFieldIds, emFieldIds or
            /// enFieldIds). It also decides where date_time, prev_close, pre_settlement and finance
            /// fields land; Batched drops finance fields entirely.
            /// </summary>
            Default = 0,
            Legacy = 1,
            Batched = 2
        }

        /// <summary>
        /// 请求 V2 分时数据
        /// </summary>
        /// <param name="id">协议编号</param>
        /// <param name="security">证券</param>
        /// <param name="range">请求范围</param>
        /// <param name="quoteFields">返回字段</param>
        /// <returns>分时数据</returns>
        public async Task<ITrendReplyData> RequestTrendV2(int id, Security security, string range, IEnumerable<QuoteField> quoteFields)
        {
            // Copied to a list so that id 207 can have latest and date_time appended when they are
            // missing; any other id sends the fields exactly as given.
            List<QuoteField> fields = quoteFields.ToList();
            if (id == 207)
            {
                if (fields.IndexOf(QuoteFields.latest) < 0)
                {
                    fields.Add(QuoteFields.latest);
                }
                if (fields.IndexOf(QuoteFields.date_time) < 0)
                {
                    fields.Add(QuoteFields.date_time);
                }
            }
            var request = ProtocolV2RequestBuilders.Trend(QuoteProtocolAdapter.ToProtocolFieldSource(id), SecurityConverter.ToProtocolRef(security), range, SecurityConverter.ToCodeStrings(fields));
            return new TrendReplyData(await RequestDataV2Async(request), null);
        }

        /// <summary>
        /// 按字段分组并发请求 V2 分时数据
        /// </summary>
        /// <param name="security">证券</param>
        /// <param name="range">请求范围</param>
        /// <param name="quoteFields">返回字段</param>
        /// <returns>各分组的分时数据</returns>
        public async Task<IEnumerable<ITrendReplyData>> RequestTrendV2(Security security, string range, IEnumerable<QuoteField> quoteFields)
        {
            // Batched grouping drops finance fields and adds date_time to the HQ and remaining
            // groups. Each group becomes one concurrent request that uses its group id as the
            // protocol id, and Task.WhenAll returns the replies in group order.
            List<QuoteFieldGroup> groups = BuildFieldGroups(quoteFields, FetchMode.Batched);
            List<Task<ITrendReplyData>> tasks = new();
            foreach (QuoteFieldGroup group in groups)
            {
                tasks.Add(RequestTrendV2(group.GroupId, security, range, group.QuoteFields));
            }
            return await Task.WhenAll(tasks.ToArray());
        }

        /// <summary>
        /// 请求指定时间段的 V2 实时数据
        /// </summary>
        /// <param name="security">证券</param>
        /// <param name="quoteFields">返回字段</param>
        /// <param name="startTime">开始时间</param>
        /// <param name="endTime">结束时间</param>
        /// <returns>实时数据</returns>
        public async Task<IRealTimeReplyData> RequestUSABeforeOrAfterV2(Security security, string startTime, string endTime, IEnumerable<QuoteField> quoteFields)
        {
            List<QuoteField> fields = quoteFields.ToList();
            // The raw request is a pair list with the fixed id 305, the security's market and
            // code, a datatype entry built from the field ids, and the start and end strings
            // passed through unchanged.
            string request = BuildV2Request(new string[]
            {
                "id=305",
                $"market={security.Market}",
                $"code={security.Code}",
                BuildPairList("datatype", fields.Select(field => field.FieldID.ToString())),
                "start=" + startTime,
                "end=" + endTime
            });
            return new RealtimeReplyData(await RequestDataV2Async(request), security, fields);
        }

        /// <summary>
        /// Financial fields of one security, as one V2 realtime request of the financial source.
        /// </summary>
        public async Task<IDataResponseV2> RequestFinancialSnapshotV2(Security security, IEnumerable<QuoteField> fields)
        {
            // Names one code in the security's market. The last argument, which
            // BuildRealtimeRequest uses as its include7509 flag, is always false here.
            return await RequestDataV2Async(ProtocolV2RequestBuilders.Realtime(ProtocolFieldSource.Financial, security.Market.ToString(),
                [security.Code.ToString()], QuoteProtocolAdapter.ToFieldIds(fields), false));
        }

        /// <summary>
        /// One trend request of the basic source for the given date; "0" asks for the current day.
        /// </summary>
        public async Task<ITrendReplyData> RequestTrendSnapshotV2(Security security, string date, IEnumerable<QuoteField> fields)
        {
            return new TrendReplyData(await RequestDataV2Async(ProtocolV2RequestBuilders.Trend(ProtocolFieldSource.Basic,
                QuoteProtocolAdapter.ToProtocolSecurityRef(security), date, QuoteProtocolAdapter.ToFieldIds(fields))), null);
        }

        /// <summary>
        /// Time of the latest trade between start and end, from the transaction details of that
        /// span; null when there is none.
        /// </summary>
        public async Task<DateTimeOffset?> RequestLatestUsExtendedTradeV2(Security security, DateTimeOffset start, DateTimeOffset end)
        {
            // Asks only for date_time over the span in local time; the filter below keeps only
            // times inside the inclusive span.
            ITransactionDetailReplyData reply = await RequestTransactionDetailV2(security, [QuoteFields.date_time], start.LocalDateTime, end.LocalDateTime);
            // A null reply or null data gives null. An empty filtered sequence gives the default
            // value through DefaultIfEmpty, which the return statement maps to null.
            DateTime? latest = reply?.data?
                .Select(item => item.date_time)
                .Where(time => time >= start.LocalDateTime && time <= end.LocalDateTime)
                .DefaultIfEmpty()
                .Max();
            return latest is { } time && time != default ? new DateTimeOffset(time) : null;
        }

        /// <summary>
        /// 发送 V2 请求
        /// </summary>
        /// <param name="request">请求内容</param>
        /// <returns>V2 应答</returns>
        public async Task<IDataResponseV2> RequestDataV2(string request)
        {
            // Public wrapper that adds nothing to RequestDataV2Async; raw request strings are sent
            // unchanged.
            return await RequestDataV2Async(request);
        }

        /// <summary>
        /// 发送 V3 请求
        /// </summary>
        /// <param name="request">请求内容</param>
        /// <returns>V3 应答</returns>
        public async Task<IDataResponseV3> RequestDataV3(string request)
        {
            return await RequestDataV3Async(request);
        }

        /// <summary>
        /// 请求委托明细
        /// </summary>
        /// <param name="security">证券</param>
        /// <param name="orderId">委托编号</param>
        /// <returns>V3 应答</returns>
        public async Task<IDataResponseV3> RequestOrderDetail(Security security, long orderId)
        {
            // The market reference carries its OldID, which is what gets sent.
            return await RequestDataV3Async(ProtocolV3RequestBuilders.OrderDetail(QuoteProtocolAdapter.ToProtocolMarketRef(security.Market), security.Code.ToString(), orderId));
        }

        /// <summary>
        /// 解析站点地址，优先使用 IPv4 地址
        /// </summary>
        /// <param name="address">地址或域名</param>
        /// <param name="port">端口</param>
        /// <returns>解析失败时返回 null</returns>
        private static async Task<IPEndPoint?> ResolveEndpointAsync(string address, int port)
        {
            // A literal IP address skips DNS entirely.
            if (IPAddress.TryParse(address, out IPAddress? parsed))
            {
                return new IPEndPoint(parsed, port);
            }
            try
            {
                IPAddress[] addresses = await Dns.GetHostAddressesAsync(address);
                // Takes the first IPv4 address if there is one, and otherwise the first address of
                // any family; an empty lookup result gives null.
                IPAddress? selected = addresses.FirstOrDefault(item => item.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault();
                return selected == null ? null : new IPEndPoint(selected, port);
            }
            catch (Exception ex)
            {
                // DNS failures are logged and turned into null, so callers see the same result as
                // an empty lookup.
                LogHelper.Quote.LogError($"Resolve site endpoint failed, address={address}, port={port}, error={ex}");
                return null;
            }
        }

        /// <summary>
        /// 网络看门狗回调，根据本地网络与行情健康状态驱动恢复
        /// </summary>
        /// <param name="isConnected">本地网络是否可用</param>
        /// <returns>是否已停止自动连接</returns>
        internal async Task<bool> OnConnectionWatchdogAsync(bool isConnected)
        {
            // networkChanged is true only when the cached flag flips, so the loss and recovery
            // handlers each run once per transition rather than on every watchdog tick.
            bool networkChanged = SetLocalNetworkAvailable(isConnected);
            if (!isConnected)
            {
                if (networkChanged)
                {
                    LogHelper.Quote.LogInfo($"本地网络断开,请检查用户网络情况! isNetConnect:{isConnected} ");
                    OnLocalNetworkUnavailable();
                }
            }
            // Checked after loss handling, so a network drop is still recorded, but before any
            // recovery step. A stopped auto-connect never reaches recovery, and the true result
            // tells the caller it is stopped.
            if (IsStopAutoConnected)
            {
                return true;
            }
            if (!isConnected)
            {
                return false;
            }
            if (networkChanged)
            {
                OnLocalNetworkRecovered();
            }
            // HealthObserve and Stopped share the 'watchdog-health-observe' reason label; only
            // CoreUnavailable gets its own.
            HealthState state = GetQuoteHealth();
            UpdateHealthState(state == HealthState.CoreUnavailable ? "watchdog-core-unavailable" : "watchdog-health-observe", false);
            // Stopped resolves a pending disconnect instead of attempting recovery.
            if (state == HealthState.Stopped)
            {
                ResolvePendingDisconnect();
                return false;
            }
            await RecoverHealthStateAsync(isConnected, state);
            return false;
        }

        /// <summary>
        /// 切换连接站点
        /// </summary>
        /// <param name="siteHost">站点地址</param>
        /// <param name="siteCode">站点编码</param>
        /// <param name="siteIndex">站点序号</param>
        /// <returns>切换结果</returns>
        public async Task<QuoteConnectionSiteSwitchResult> SwitchSiteAsync(string siteHost, string siteCode, int siteIndex)
        {
            return await connectionController.SwitchSiteAsync(siteHost, siteCode, siteIndex);
        }

        /// <summary>
        /// Counts the dispatcher's offlined V2 sessions whose server group differs from the active
        /// group.
        /// </summary>
        private int CountOfflinedSessions()
        {
            var activeGroup = SelectActiveServerGroup();
            return SessionDispatcherV2.OfflinedSessions.Count(t => !IsSameServerGroup(t.CurrentDataServerGroup, activeGroup));
        }

        /// <summary>
        /// Returns true only when the stored flag changes. For example, stored true and input false
        /// stores false and returns true, while a repeated false returns false.
        /// </summary>
        private bool SetLocalNetworkAvailable(bool available)
        {
            if (isRunning == available)
            {
                return false;
            }

            isRunning = available;
            return true;
        }

        private void OnLocalNetworkUnavailable()
        {
            GalvaRia.Logging.LogHelper.Quote.LogInfo("Local network unavailable, notify reconnect window.");
            // Set before the health update so that the offlined log line reports them.
            // localNetworkPendingOnlined stays set until RaiseOnlinedEvent clears it.
            shouldShowTip = true;
            localNetworkPendingOnlined = true;
            InvokeRecoveryAction();
            UpdateHealthState("local-network-unavailable", false);
            RaiseReconnectTip(false);
        }

        private void OnLocalNetworkRecovered()
        {
            GalvaRia.Logging.LogHelper.Quote.LogInfo($"Local network recovered, quoteConnected={IsQuoteConnected}, shouldShowTip={shouldShowTip}, pendingOnlined={localNetworkPendingOnlined}");
            InvokeRecoveryAction();
            UpdateHealthState("local-network-recovered", false);
            // The tip is cleared only when the vice connection is already online; otherwise
            // shouldShowTip stays set.
            if (IsM_hqViceOnlined)
            {
                RaiseReconnectTip(false);
                shouldShowTip = false;
            }
        }

        /// <summary>
        /// Raises events only on availability transitions against lastHealthState. Previous
        /// CoreUnavailable and now HealthObserve raises Onlined; previous HealthObserve and now
        /// CoreUnavailable raises Offlined; HealthObserve to Stopped raises nothing.
        /// forceResumeRecovered makes any available current state count as recovered.
        /// </summary>
        private void UpdateHealthState(string reason, bool forceResumeRecovered = false)
        {
            HealthState state = GetQuoteHealth();
            bool currentAvailable = state != HealthState.CoreUnavailable;
            bool recovered = false;
            bool unavailable = false;
            // On the first call there is no previous state, so Offlined can never fire and Onlined
            // needs the force flag.
            if (hasHealthState)
            {
                bool previousAvailable = lastHealthState != HealthState.CoreUnavailable;
                recovered = currentAvailable && (!previousAvailable || forceResumeRecovered);
                unavailable = previousAvailable && !currentAvailable;
            }
            else
            {
                recovered = currentAvailable && forceResumeRecovered;
            }

            // Logs only on the first call or a real state change, so watchdog ticks with a steady
            // state write nothing.
            if (!hasHealthState || lastHealthState != state)
            {
                string previousState = hasHealthState ? lastHealthState.ToString() : "Uninitialized";
                GalvaRia.Logging.LogHelper.Quote.LogInfo($"QuoteCore health state changed: reason={reason}, previous={previousState}, current={state}, coreAvailable={currentAvailable}, adjunctOffline={AdjunctOfflineSessionCount}, localNetwork={isRunning}, shouldShowTip={shouldShowTip}");
            }

            // Stored before the event callbacks run, so an update triggered from a callback
            // compares against the new state.
            lastHealthState = state;
            hasHealthState = true;

            if (unavailable)
            {
                RaiseOfflinedEvent(reason, state);
            }
            else if (recovered)
            {
                RaiseOnlinedEvent(reason, state);
            }
        }

        private void RaiseOnlinedEvent(string reason, HealthState state)
        {
            GalvaRia.Logging.LogHelper.Quote.LogInfo($"QuoteCore Onlined event raised: reason={reason}, health={state}, quoteConnected={IsQuoteConnected}, viceOnline={IsM_hqViceOnlined}, adjunctOffline={AdjunctOfflineSessionCount}, localNetwork={isRunning}, shouldShowTip={shouldShowTip}, manualPending={IsManualDisconnectedUnProcessed}, localNetworkPending={localNetworkPendingOnlined}");
            // Both pending flags are reset before onlinedCallback runs, so the callback sees them
            // cleared.
            IsManualDisconnectedUnProcessed = false;
            localNetworkPendingOnlined = false;
            onlinedCallback?.Invoke();
        }

        /// <summary>
        /// Logs the gap in milliseconds together with the observed and cached network states, then
        /// invokes kickNotified.
        /// </summary>
        private void RaiseResumeRecoveredEvent(string reason, TimeSpan gap, HealthState currentState, bool observedLocalNetworkAvailable)
        {
            GalvaRia.Logging.LogHelper.Quote.LogInfo($"QuoteCore ResumeRecovered event raised: reason={reason}, gapMs={(long)gap.TotalMilliseconds}, health={currentState}, quoteConnected={IsQuoteConnected}, viceOnline={IsM_hqViceOnlined}, adjunctOffline={AdjunctOfflineSessionCount}, observedLocalNetwork={observedLocalNetworkAvailable}, cachedLocalNetwork={isRunning}");
            kickNotified?.Invoke();
        }

        private static bool IsCoreAvailable(bool previousLocalNetworkAvailable, HealthState currentState)
        {
            return previousLocalNetworkAvailable && currentState != HealthState.CoreUnavailable;
        }

        private void RaiseOfflinedEvent(string reason, HealthState state)
        {
            GalvaRia.Logging.LogHelper.Quote.LogInfo($"QuoteCore Offlined event raised: reason={reason}, health={state}, quoteConnected={IsQuoteConnected}, viceOnline={IsM_hqViceOnlined}, adjunctOffline={AdjunctOfflineSessionCount}, localNetwork={isRunning}, shouldShowTip={shouldShowTip}, manualPending={IsManualDisconnectedUnProcessed}, localNetworkPending={localNetworkPendingOnlined}");
            marketInitNotified?.Invoke();
        }

        private void OnManualSwitchSucceeded(IDataSession session, IPEndPoint endPoint, string source)
        {
            bool isCoreSession = IsCoreSession(session);
            GalvaRia.Logging.LogHelper.Quote.LogInfo($"QuoteCore manual switch success: source={source}, tag={session.TagString}, endpoint={endPoint}, isCoreSession={isCoreSession}, viceOnline={IsM_hqViceOnlined}");
            // Only a core session switched while the vice connection is online forces the
            // recovered flag. Onlined then fires even if health never went unavailable, provided
            // it is available now.
            if (isCoreSession && IsM_hqViceOnlined)
            {
                UpdateHealthState(source + "-core-switch", true);
            }
        }

        private bool IsCoreSession(IDataSession session)
        {
            // Only a DataSessionV2 in the active server group counts as core; any other session
            // type returns false.
            return session is DataSessionV2 d && IsSameServerGroup(d.CurrentDataServerGroup, SelectActiveServerGroup());
        }
        /// <summary>
        /// Calculator fields are resolved first, because ResolveCalculatorFields removes them from
        /// tmpFields and appends their base fields, and the split task reads tmpFields afterwards.
        /// The remaining fields are sent on a background task as one batch per group and market.
        /// Calculator groups meanwhile recurse through this same method concurrently. Realtime
        /// replies come first in the result, followed by calculator replies.
        /// </summary>
        public async Task<IEnumerable<DataResponseV2>> InternalRequestRealtimeV2(int id, IEnumerable<Security> securities, IEnumerable<QuoteField> fields)
        {
            var realtimeTask = new List<Task<IReadOnlyList<DataResponseV2>>>();
            IEnumerable<Security> tmpSecurities = securities;
            List<QuoteField> tmpFields = fields.ToList();
            List<QuoteFieldGroup> calcRequestInfos = this.ResolveCalculatorFields(tmpFields, true);

            var splitPackageTask = Task.Factory.StartNew(() =>
            {
                var packageInfos = this.SplitFieldGroups(tmpSecurities, tmpFields);
                foreach (var package in packageInfos)
                {
                    foreach (var marketSecurities in tmpSecurities.GroupBy(s => s.Market))
                    {
                        // One request per group and market, so three groups over two markets give
                        // six batch requests.
                        realtimeTask.Add(this.RequestRealtimeBatchAsync(package.GroupId, marketSecurities.Key, marketSecurities.Select(s => s.Code), package.QuoteFields));
                    }
                }
            });

            List<DataResponseV2> calcResults = new List<DataResponseV2>();
            if (calcRequestInfos.Any())
            {
                List<Task<IEnumerable<DataResponseV2>>> calcTasks = [];
                foreach (QuoteFieldGroup calcRequestInfo in calcRequestInfos)
                {
                    calcTasks.Add(this.InternalRequestRealtimeV2(calcRequestInfo.GroupId, calcRequestInfo.Securities, calcRequestInfo.QuoteFields));
                }

                var result = await Task.WhenAll(calcTasks);
                calcResults.AddRange(result.SelectMany(r => r));
            }
            // Awaited before Task.WhenAll so that every batch task is already in realtimeTask when
            // the list is read.
            await splitPackageTask;
            var rs = await Task.WhenAll(realtimeTask);
            return rs.SelectMany(r => r).Concat(calcResults);
        }

        /// <summary>
        /// Wraps the codes as securities of one market and returns only the first response, or null
        /// when none comes back.
        /// </summary>
        public async Task<DataResponseV2> InternalRequestRealtimeV2(int id, Market market, IEnumerable<Code> codes, IEnumerable<QuoteField> fields)
        {
            List<Security> securityList = [];
            foreach (var code in codes)
            {
                securityList.Add(new Security(market, code));
            }
            return (await InternalRequestRealtimeV2(id, securityList, fields)).FirstOrDefault();
        }

        private ProtocolRequest? BuildRealtimeRequest(int areaId, Market market, IEnumerable<Code> codes, IEnumerable<QuoteField> fields)
        {
            // Returns no request for a bad market or an empty code list, so callers must treat
            // null as nothing to send.
            var codeArray = codes as Code[] ?? codes.ToArray();
            if (Market.IsNullOrBad(market) || codeArray.Length == 0)
            {
                return null;
            }

            // Field ids are deduplicated keeping first-seen order, while totalFields also counts
            // duplicates.
            List<uint> fieldIds = new List<uint>();
            HashSet<uint> uniqueFieldIds = new HashSet<uint>();
            int totalFields = 0;
            bool hasOptionFields = false;
            foreach (QuoteField field in fields)
            {
                totalFields++;
                if (!hasOptionFields && coreFields.IndexOf(field) >= 0)
                {
                    hasOptionFields = true;
                }
                if (uniqueFieldIds.Add(field.FieldID))
                {
                    fieldIds.Add(field.FieldID);
                }
            }

            // Example: areaId 202, three fields with one of them in coreFields, and coreFields
            // holding five gives 3 <= 5 plus a core match, so the flag is true. Any other areaId,
            // or more fields than coreFields holds, gives false.
            bool include7509 = areaId == 202 &&
                               totalFields <= coreFields.Count &&
                               hasOptionFields;

            return ProtocolV2RequestBuilders.Realtime(
                QuoteProtocolAdapter.ToProtocolFieldSource(areaId),
                market.ToString(),
                SecurityConverter.ToCodeStrings(codeArray),
                fieldIds,
                include7509);
        }
        /// <summary>
        /// Each field joins the group of the first list below that contains it, so list order
        /// decides where a field in several lists goes. The remaining fields are grouped normally,
        /// and all groups use Default mode.
        /// </summary>
        private List<QuoteFieldGroup> SplitFieldGroups(IEnumerable<Security> securities, IEnumerable<QuoteField> fields)
        {
            List<QuoteFieldGroup> requestInfos = [];

            IEnumerable<QuoteField> realtimeFields = fields;
            this.ExtractFieldsToGroups(ref realtimeFields, this.blockAcceptFields, requestInfos, FetchMode.Default);
            this.ExtractFieldsToGroups(ref realtimeFields, this.changeRateFields, requestInfos, FetchMode.Default);
            this.ExtractFieldsToGroups(ref realtimeFields, this.industryFields, requestInfos, FetchMode.Default);
            this.ExtractFieldsToGroups(ref realtimeFields, this.positionFields, requestInfos, FetchMode.Default);
            this.ExtractFieldsToGroups(ref realtimeFields, this.cdrFields, requestInfos, FetchMode.Default);
            this.ExtractFieldsToGroups(ref realtimeFields, this.coreFields, requestInfos, FetchMode.Default);
            requestInfos.AddRange(this.BuildFieldGroups(realtimeFields, FetchMode.Default));

            return requestInfos;
        }
        private void ExtractFieldsToGroups(ref IEnumerable<QuoteField> usFields, List<QuoteField> fieldList, List<QuoteFieldGroup> requestInfos, FetchMode splitFieldsType)
        {
            // Both filters are deferred, so usFields becomes a chain of Where calls over the
            // original sequence that is evaluated later. matchedFields is enumerated twice, once
            // by Any and once when grouped.
            var matchedFields = usFields.Where(sh => fieldList.IndexOf(sh) != -1);
            if (matchedFields.Any())
            {
                requestInfos.AddRange(this.BuildFieldGroups(matchedFields, splitFieldsType));
                usFields = usFields.Where(sh => fieldList.IndexOf(sh) == -1);
            }
        }

        /// <summary>
        /// Sorts each field into the HQ, finance, option, option-finance or remaining bucket. Each
        /// non-empty bucket becomes a sorted group whose id comes by index from the mode's table:
        /// HQ 0, finance and option 1, remaining 2, option-finance 3. Example in Batched mode:
        /// date_time, HQ field X, finance field Y and other field Z give [date_time, X] with
        /// enFieldIds[0], no finance group, and [date_time, Z] with enFieldIds[2].
        /// </summary>
        private List<QuoteFieldGroup> BuildFieldGroups(IEnumerable<QuoteField> fieldList, FetchMode splitFieldsType)
        {
            List<QuoteFieldGroup> result = new List<QuoteFieldGroup>();
            List<QuoteField> rtHqFields = new List<QuoteField>();
            List<QuoteField> rtHqFinanceFields = new List<QuoteField>();
            List<QuoteField> rtHqOptionFields = new List<QuoteField>();
            List<QuoteField> rtHqOptionFinanceFields = new List<QuoteField>();
            List<QuoteField> hqLofFields = new List<QuoteField>();
            foreach (var item in fieldList)
            {
                if (item.IsBelongsToHQ())
                {
                    // `date_time (102)` is included in the request packet header
                    // so remove it here to avoid duplicate field 102 in the body
                    if (item.Equals(QuoteFields.date_time) && (splitFieldsType == FetchMode.Legacy || splitFieldsType == FetchMode.Batched))
                    {
                        continue;
                    }
                    // In Legacy mode prev_close and pre_settlement go to the option-finance
                    // bucket; in every other mode they stay with HQ.
                    if (item.Equals(QuoteFields.prev_close) || item.Equals(QuoteFields.pre_settlement))
                    {
                        if (splitFieldsType == FetchMode.Legacy)
                        {
                            if (splitFieldsType == FetchMode.Batched)
                            {
                                continue;
                            }
                            rtHqOptionFinanceFields.Add(item);
                            continue;
                        }
                    }
                    rtHqFields.Add(item);
                    continue;
                }
                if (item.IsBelongsToHQFinance())
                {
                    // Batched mode drops finance fields. Otherwise DQLTG goes to the option bucket
                    // and the other finance fields go to finance.
                    if (splitFieldsType != FetchMode.Batched)
                    {
                        if (item.FieldID == QuoteFields.DQLTG.FieldID)
                        {
                            rtHqOptionFields.Add(QuoteFields.DQLTG);
                        }
                        else
                        {
                            rtHqFinanceFields.Add(item);
                        }
                    }
                    continue;
                }
                hqLofFields.Add(item);
            }

            // Each table needs an entry at every index used, which means four entries when an
            // option-finance group appears.
            List<int> packIds = defaultFieldIds;
            if (splitFieldsType == FetchMode.Legacy)
            {
                packIds = emFieldIds;
            }
            if (splitFieldsType == FetchMode.Batched)
            {
                packIds = enFieldIds;
            }

            if (rtHqFields.Any())
            {
                if (splitFieldsType == FetchMode.Legacy || splitFieldsType == FetchMode.Batched)
                {
                    // date_time was skipped above in these modes, so it is added back once here.
                    // Default mode keeps it as given before sorting.
                    if (rtHqFields.IndexOf(QuoteFields.date_time) < 0)
                    {
                        rtHqFields.Insert(0, QuoteFields.date_time);
                    }
                }
                rtHqFields.Sort();
                result.Add(new QuoteFieldGroup() { QuoteFields = rtHqFields, GroupId = packIds[0] });
            }

            if (rtHqFinanceFields.Any())
            {
                if (splitFieldsType == FetchMode.Legacy)
                {
                    rtHqFinanceFields.Insert(0, QuoteFields.date_time);
                }
                rtHqFinanceFields.Sort();
                // Distinct removes repeated fields here; the HQ and remaining groups keep any
                // repeats.
                result.Add(new QuoteFieldGroup() { QuoteFields = rtHqFinanceFields.ToList().Distinct().ToList(), GroupId = packIds[1] });
            }

            if (hqLofFields.Any())
            {
                if (splitFieldsType == FetchMode.Legacy || splitFieldsType == FetchMode.Batched)
                {
                    hqLofFields.Insert(0, QuoteFields.date_time);
                }
                hqLofFields.Sort();
                result.Add(new QuoteFieldGroup(){ QuoteFields = hqLofFields, GroupId = packIds[2] });
            }

            if (rtHqOptionFields.Any())
            {
                if (splitFieldsType == FetchMode.Legacy)
                {
                    rtHqFinanceFields.Insert(0, QuoteFields.date_time);
                }
                result.Add(new QuoteFieldGroup() { QuoteFields = rtHqOptionFields.ToList().Distinct().ToList(), GroupId = packIds[1] });
            }

            if (rtHqOptionFinanceFields.Any())
            {
                if (splitFieldsType == FetchMode.Legacy)
                {
                    rtHqOptionFinanceFields.Insert(0, QuoteFields.date_time);
                }
                rtHqOptionFinanceFields.Sort();
                result.Add(new QuoteFieldGroup() { QuoteFields = rtHqOptionFinanceFields, GroupId = packIds[3] });
            }

            return result;
        }

        /// <summary>
        /// Changes the caller's list: each calculator field is removed and its base fields are
        /// appended when missing. With isSecurities true, each related code info becomes its own
        /// group with securities and fields and no group id set. Otherwise its fields are grouped
        /// in Default mode and merged into a group with the same id, or added as a new one.
        /// </summary>
        private List<QuoteFieldGroup> ResolveCalculatorFields(List<QuoteField> fields, bool isSecurities = false)
        {
            List<QuoteFieldGroup> requestInfos = [];
            List<QuoteField> calcRequestIds = fields.Where(f1 => CalculatorCenter.IsCalclatorId(f1)).ToList();
            if (calcRequestIds.Any())
            {
                foreach (var calcId in calcRequestIds)
                {
                    fields.Remove(calcId);
                    foreach (var newfid in CalculatorCenter.GetCalcBaseIds(calcId))
                    {
                        if (fields.IndexOf(newfid) < 0)
                        {
                            fields.Add(newfid);
                        }
                    }

                    var calcRelatedCodes = CalculatorCenter.GetCalcReleatedCodeInfos(calcId);
                    foreach (var ci in calcRelatedCodes)
                    {
                        if (isSecurities)
                        {
                            QuoteFieldGroup prcInfo = new QuoteFieldGroup()
                            {
                                Securities = ci.Securities.ToList(),
                                QuoteFields = ci.Fields.ToList()
                            };
                            requestInfos.Add(prcInfo);
                        }
                        else
                        {
                            List<QuoteFieldGroup> splitLists = this.BuildFieldGroups(ci.Fields, FetchMode.Default);
                            if (splitLists.Any())
                            {
                                foreach (var pkinfo in splitLists)
                                {
                                    pkinfo.Securities = ci.Securities.ToList();
                                    // A merge is tried only once a group exists. If the merge
                                    // fails, the error is logged and the group is added
                                    // separately, so none of its fields are lost.
                                    if (requestInfos.Count > 0)
                                    {
                                        try
                                        {
                                            var existinfo = requestInfos.Find(it => it.GroupId == pkinfo.GroupId);
                                            if (existinfo != null)
                                            {
                                                existinfo.MergeFrom(pkinfo);
                                            }
                                            else
                                            {
                                                requestInfos.Add(pkinfo);
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            GalvaRia.Logging.LogHelper.Quote.LogError($"QuoteCore ResetClaculatorIds merge failed: requestId={pkinfo.GroupId}, ex={e}");
                                            requestInfos.Add(pkinfo);
                                        }
                                    }
                                    else
                                    {
                                        requestInfos.Add(pkinfo);
                                    }
                                }
                            }
                        }
                    }

                }
            }
            return requestInfos;
        }
    }
}

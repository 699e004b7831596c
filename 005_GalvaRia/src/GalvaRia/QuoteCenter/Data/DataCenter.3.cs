/*
 * Tracks whether the quote core is usable and builds and sends the realtime, trade history, trend,
 * auction and candle requests. Health is recomputed from GetQuoteHealth and compared with the last
 * recorded state, so the onlined, offlined and resume callbacks fire only on real transitions, and
 * the network and tip flags are kept in step with them. A realtime request first expands
 * calculator fields into their base fields plus extra request groups. The remaining fields are
 * split into field groups, and one request is sent per group per market, all running at once.
 * Series requests fan out into field chunks whose size depends on the market, and each chunk goes
 * out over HTTP or as an encoded packet URL. Each request takes a fresh id from the shared
 * RequestHQID counter.
 */
using App.QuoteAdapters;
using GalvaRia.Http;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Calculators;
using GalvaRia.QuoteCenter.Diagnostics;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.QuoteCore;
using GalvaRia.QuoteCore.Protocols;
using GalvaRia.ServiceBase.MarketData;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;

namespace GalvaRia.QuoteCenter.Data
{
    public partial class DataCenter : IQuoteDataCore, IQuoteDiagnosticsSource, IQuoteConnectionSiteService, IQuoteReconnectNotificationService, IQuoteKickUserNotificationService, IQuoteMarketInitializationNotificationService, IQuoteMarketCacheInvalidationService
    {
        /// <summary>
        /// Counts offlined sessions that are attached to a server group other than the active one.
        /// The active group is looked up once, before counting, so every session is compared
        /// against the same group even if the selection changes while the count runs.
        /// </summary>
        private int CountOfflinedSessions()
        {
            var activeGroup = SelectActiveServerGroup();
            return SessionDispatcherV2.OfflinedSessions.Count(t => !IsSameServerGroup(t.CurrentDataServerGroup, activeGroup));
        }

        /// <summary>
        /// isRunning caches whether the local network is available. The method returns true only
        /// when the value actually changes, so callers can react to a transition and skip repeats;
        /// for example, calling it with true while isRunning is already true returns false and
        /// changes nothing.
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
            // Both flags are set before health is recomputed, so the log lines and any later
            // RaiseOnlinedEvent see them; RaiseOnlinedEvent is what clears
            // localNetworkPendingOnlined again.
            shouldShowTip = true;
            localNetworkPendingOnlined = true;
            InvokeRecoveryAction();
            UpdateHealthState("local-network-unavailable", false);
            RaiseReconnectTip(false);
        }

        /// <summary>
        /// The flags are logged before anything changes, so the log shows the state left over from
        /// the outage.
        /// </summary>
        private void OnLocalNetworkRecovered()
        {
            GalvaRia.Logging.LogHelper.Quote.LogInfo($"Local network recovered, quoteConnected={IsQuoteConnected}, shouldShowTip={shouldShowTip}, pendingOnlined={localNetworkPendingOnlined}");
            InvokeRecoveryAction();
            UpdateHealthState("local-network-recovered", false);
            // The tip is cleared only when the vice link is already online; otherwise
            // shouldShowTip stays set and a later recovery path still sees it.
            if (IsM_hqViceOnlined)
            {
                RaiseReconnectTip(false);
                shouldShowTip = false;
            }
        }

        /// <summary>
        /// Compares the current health with the last recorded one and raises at most one event. A
        /// change from Unavailable to any other state raises onlined, and a change from any other
        /// state to Unavailable raises offlined. forceResumeRecovered raises onlined even when the
        /// core was already available. For example, previous Normal-like and current available with
        /// force false gives no event, and the same with force true gives onlined. On the very
        /// first call offlined is never raised, and onlined is raised only when forced.
        /// </summary>
        private void UpdateHealthState(string reason, bool forceResumeRecovered = false)
        {
            HealthState state = GetQuoteHealth();
            bool currentAvailable = state != HealthState.Unavailable;
            bool recovered = false;
            bool unavailable = false;
            // hasHealthState stays false until the first call, so there is no previous state to
            // compare against before then.
            if (hasHealthState)
            {
                bool previousAvailable = lastHealthState != HealthState.Unavailable;
                recovered = currentAvailable && (!previousAvailable || forceResumeRecovered);
                unavailable = previousAvailable && !currentAvailable;
            }
            else
            {
                recovered = currentAvailable && forceResumeRecovered;
            }

            // The log is keyed to the exact state, not to availability, so a move between two
            // available states is logged but raises no event.
            if (!hasHealthState || lastHealthState != state)
            {
                string previousState = hasHealthState ? lastHealthState.ToString() : "Uninitialized";
                GalvaRia.Logging.LogHelper.Quote.LogInfo($"QuoteCore health state changed: reason={reason}, previous={previousState}, current={state}, coreAvailable={currentAvailable}, adjunctOffline={AdjunctOfflineSessionCount}, localNetwork={isRunning}, shouldShowTip={shouldShowTip}");
            }

            // The new state is stored before the events are raised, so a callback that calls back
            // into this method compares against the updated state and does not fire the same
            // transition twice.
            lastHealthState = state;
            hasHealthState = true;

            // recovered needs the current state to be available and unavailable needs it not to
            // be, so at most one branch can apply.
            if (unavailable)
            {
                RaiseOfflinedEvent(reason, state);
            }
            else if (recovered)
            {
                RaiseOnlinedEvent(reason, state);
            }
        }

        /// <summary>
        /// Logs the pending flags before clearing them, so the log shows what the recovery
        /// resolved. After clearing them it invokes onlinedCallback when one is set.
        /// </summary>
        private void RaiseOnlinedEvent(string reason, HealthState state)
        {
            GalvaRia.Logging.LogHelper.Quote.LogInfo($"QuoteCore Onlined event raised: reason={reason}, health={state}, quoteConnected={IsQuoteConnected}, viceOnline={IsM_hqViceOnlined}, adjunctOffline={AdjunctOfflineSessionCount}, localNetwork={isRunning}, shouldShowTip={shouldShowTip}, manualPending={IsManualDisconnectedUnProcessed}, localNetworkPending={localNetworkPendingOnlined}");
            IsManualDisconnectedUnProcessed = false;
            localNetworkPendingOnlined = false;
            onlinedCallback?.Invoke();
        }

        /// <summary>
        /// Logs the gap truncated to whole milliseconds and invokes Dk when it is set. Unlike the
        /// onlined event, it does not clear any pending flags.
        /// </summary>
        private void RaiseResumeRecoveredEvent(string reason, TimeSpan gap, HealthState currentState, bool observedLocalNetworkAvailable)
        {
            GalvaRia.Logging.LogHelper.Quote.LogInfo($"QuoteCore ResumeRecovered event raised: reason={reason}, gapMs={(long)gap.TotalMilliseconds}, health={currentState}, quoteConnected={IsQuoteConnected}, viceOnline={IsM_hqViceOnlined}, adjunctOffline={AdjunctOfflineSessionCount}, observedLocalNetwork={observedLocalNetworkAvailable}, cachedLocalNetwork={isRunning}");
            Dk?.Invoke();
        }

        /// <summary>
        /// True only when the local network was available and health is not Unavailable; for
        /// example, (true, Unavailable) gives false and (false, any state) gives false.
        /// </summary>
        private static bool IsCoreAvailable(bool previousLocalNetworkAvailable, HealthState currentState)
        {
            return previousLocalNetworkAvailable && currentState != HealthState.Unavailable;
        }

        /// <summary>
        /// Logs the current flags and invokes marketInitNotified when it is set; no flag is changed
        /// here.
        /// </summary>
        private void RaiseOfflinedEvent(string reason, HealthState state)
        {
            GalvaRia.Logging.LogHelper.Quote.LogInfo($"QuoteCore Offlined event raised: reason={reason}, health={state}, quoteConnected={IsQuoteConnected}, viceOnline={IsM_hqViceOnlined}, adjunctOffline={AdjunctOfflineSessionCount}, localNetwork={isRunning}, shouldShowTip={shouldShowTip}, manualPending={IsManualDisconnectedUnProcessed}, localNetworkPending={localNetworkPendingOnlined}");
            marketInitNotified?.Invoke();
        }

        /// <summary>
        /// A switch on a session of the active server group, with the vice link online, forces a
        /// recovered check. Passing true makes onlined fire even if health was already available,
        /// and the reason is the source with "-core-switch" appended.
        /// </summary>
        private void OnManualSwitchSucceeded(IDataSession session, IPEndPoint endPoint, string source)
        {
            bool isCoreSession = IsCoreSession(session);
            GalvaRia.Logging.LogHelper.Quote.LogInfo($"QuoteCore manual switch success: source={source}, tag={session.TagString}, endpoint={endPoint}, isCoreSession={isCoreSession}, viceOnline={IsM_hqViceOnlined}");
            if (isCoreSession && IsM_hqViceOnlined)
            {
                UpdateHealthState(source + "-core-switch", true);
            }
        }

        /// <summary>
        /// Only DataSessionV2 instances can count as core sessions; any other session type returns
        /// false.
        /// </summary>
        private bool IsCoreSession(IDataSession session)
        {
            return session is DataSessionV2 d && IsSameServerGroup(d.CurrentDataServerGroup, SelectActiveServerGroup());
        }
        /// <summary>
        /// Wraps the security in a one-element list, takes the next id from the shared counter
        /// (post-increment), and combines all partial responses into one reply.
        /// </summary>
        public async Task<IRealTimeReplyData> RequestRealtimeV2(Security security, IEnumerable<QuoteField> req_fields)
        {
            var response = await this.InternalRequestRealtimeV2(DataCenter.RequestHQID++, [security], req_fields);
            return QuotePacketUtils.CombineRealtimeData([.. response]);
        }
        /// <summary>
        /// Same as the single-security overload, except that securities from several markets can be
        /// passed together.
        /// </summary>
        public async Task<IRealTimeReplyData> RequestRealtimeV2(IEnumerable<Security> securities, IEnumerable<QuoteField> req_fields)
        {
            var response = await this.InternalRequestRealtimeV2(DataCenter.RequestHQID++, securities, req_fields);
            return QuotePacketUtils.CombineRealtimeData([.. response]);
        }
        /// <summary>
        /// ResolveCalculatorFields removes the calculator fields from tmpFields and adds their base
        /// fields, so it has to run before SplitFieldGroups reads tmpFields. The splitting runs on
        /// a background task while the calculator groups are requested recursively, each with its
        /// own id. realtimeTask is filled inside that task and is only awaited after
        /// splitPackageTask has finished, so all per-group requests are in the list by then. The
        /// result lists the regular responses first, followed by the calculator responses.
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
                    // Each field group yields one request per market, so 2 groups over securities
                    // in 3 markets give 6 batch requests.
                    foreach (var marketSecurities in tmpSecurities.GroupBy(s => s.Market))
                    {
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
                    calcTasks.Add(this.InternalRequestRealtimeV2(RequestHQID++, calcRequestInfo.Securities, calcRequestInfo.QuoteFields));
                }

                // The calculator requests are awaited first, but the regular requests started by
                // the background task keep running meanwhile.
                var result = await Task.WhenAll(calcTasks);
                calcResults.AddRange(result.SelectMany(r => r));
            }
            await splitPackageTask;
            var rs = await Task.WhenAll(realtimeTask);
            return rs.SelectMany(r => r).Concat(calcResults);
        }

        /// <summary>
        /// Builds one Security per code in the given market and returns only the first response, or
        /// default when there is none.
        /// </summary>
        public async Task<DataResponseV2> InternalRequestRealtimeV2(int id, Market market, IEnumerable<Code> codes, IEnumerable<QuoteField> fields)
        {
            List<Security> securityList = [];
            foreach (var code in codes)
            {
                securityList.Add(new Security(market, code));
            }
            DataResponseV2 response = (await InternalRequestRealtimeV2(id, securityList, fields)).FirstOrDefault();
            return response;
        }

        /// <summary>
        /// Returns an empty string for a bad market or an empty code list. Field ids are
        /// deduplicated by FieldID in first-seen order, while totalFields counts every entry,
        /// duplicates included. include7509 is set only when areaId is 202, totalFields is no
        /// greater than coreFields.Count, and at least one field is a core field. For example,
        /// areaId 202 with fields [a, a], where a is a core field and coreFields has 5 entries,
        /// gives totalFields 2, fieldIds ["a"] and include7509 true.
        /// </summary>
        private string BuildRealtimeRequest(int areaId, Market market, IEnumerable<Code> codes, IEnumerable<QuoteField> fields)
        {
            // Materialises the codes once, so a lazy sequence is not enumerated both for the
            // length check and for the conversion.
            var codeArray = codes as Code[] ?? codes.ToArray();
            if (Market.IsNullOrBad(market) || codeArray.Length == 0)
            {
                return string.Empty;
            }

            List<string> fieldIds = new List<string>();
            HashSet<uint> uniqueFieldIds = new HashSet<uint>();
            int totalFields = 0;
            bool hasOptionFields = false;
            foreach (QuoteField field in fields)
            {
                totalFields++;
                // Once a core field has been found, the flag short-circuits the remaining IndexOf
                // lookups.
                if (!hasOptionFields && coreFields.IndexOf(field) >= 0)
                {
                    hasOptionFields = true;
                }
                if (uniqueFieldIds.Add(field.FieldID))
                {
                    fieldIds.Add(field.FieldID.ToString());
                }
            }

            bool include7509 = areaId == 202 &&
                               totalFields <= coreFields.Count &&
                               hasOptionFields;

            return ProtocolV2RequestBuilders.Realtime(
                areaId,
                market.ToString(),
                SecurityConverter.ToCodeStrings(codeArray),
                fieldIds,
                include7509);
        }
        /// <summary>
        /// Peels fields off into groups, one category list at a time, in a fixed order. A field
        /// that appears in several lists goes to the first list that matches it, and whatever is
        /// left afterwards is grouped on its own. Fields from different categories are never put in
        /// the same group, but two groups can end up with the same GroupId. No securities are set
        /// on these groups; callers pair them with securities.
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
        /// <summary>
        /// Both sequences are lazy Where filters, so each call wraps usFields in another filter and
        /// nothing is evaluated until the final BuildFieldGroups enumerates it. When nothing
        /// matches, usFields is left as it was.
        /// </summary>
        private void ExtractFieldsToGroups(ref IEnumerable<QuoteField> usFields, List<QuoteField> fieldList, List<QuoteFieldGroup> requestInfos, FetchMode splitFieldsType)
        {
            var matchedFields = usFields.Where(sh => fieldList.IndexOf(sh) != -1);
            if (matchedFields.Any())
            {
                requestInfos.AddRange(this.BuildFieldGroups(matchedFields, splitFieldsType));
                usFields = usFields.Where(sh => fieldList.IndexOf(sh) == -1);
            }
        }

        /// <summary>
        /// Sorts each field into one of five buckets: plain HQ fields, HQ finance fields, DQLTG
        /// (the option bucket), prev_close and pre_settlement in Legacy mode (the option finance
        /// bucket), and everything else. Each non-empty bucket becomes one group whose GroupId is
        /// taken from packIds index 0 to 3. In Batched mode, HQ finance fields are dropped. For
        /// example, in Default mode with [prev_close, DQLTG], prev_close lands in the HQ group
        /// (index 0) and DQLTG in the option group (index 1).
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

            // Default mode uses defaultFieldIds, Legacy uses emFieldIds and Batched uses
            // enFieldIds. Whichever list is chosen must have as many entries as the highest index
            // used, up to four.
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
                    // date_time is skipped while the input is scanned and inserted once here, so
                    // the HQ group carries exactly one copy in Legacy and Batched modes.
                    if (rtHqFields.IndexOf(QuoteFields.date_time) < 0)
                    {
                        rtHqFields.Insert(0, QuoteFields.date_time);
                    }
                }
                // Sort uses the default ordering of QuoteField, so the inserted date_time ends up
                // wherever that ordering puts it.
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
                // Distinct drops repeated fields after sorting, and the sorted order is kept.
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
                // This group shares packIds index 1 with the finance group, so the result can hold
                // two groups with the same GroupId. Option fields are not sorted.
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
        /// For each calculator field, this removes it from the caller's list and appends any of its
        /// base ids that are not already present. For example, fields [a, C, x] with C based on [x,
        /// y] becomes [a, x, y]. The calculator's related securities are then turned into request
        /// groups. With isSecurities true, each related info becomes one group with its raw fields
        /// and no GroupId. Otherwise its fields are split with BuildFieldGroups and merged into any
        /// existing group that has the same GroupId.
        /// </summary>
        private List<QuoteFieldGroup> ResolveCalculatorFields(List<QuoteField> fields, bool isSecurities = false)
        {
            List<QuoteFieldGroup> requestInfos = [];
            // The calculator fields are copied into a separate list first because the loop removes
            // from and adds to fields.
            List<QuoteField> calcRequestIds = fields.Where(f1 => f1.IsCalculator()).ToList();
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
                                    // The first group is added directly; later groups look for an
                                    // existing group with the same GroupId to merge into.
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
                                            // When the merge throws, the error is logged and the
                                            // group is still added on its own, so its securities
                                            // are not lost.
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

        /// <summary>
        /// Sends one request for date_time, trade_price and trade_volume, plus one per chunk of up
        /// to 50 requested fields, all running at once. For example, 120 fields give chunks of 50,
        /// 50 and 20, so four requests in total. endtime is converted with GetMarketBjTimeStamp and
        /// cast to uint.
        /// </summary>
        public async Task<IHistoryTradeReplyData> RequestTradeHistoryV2(Security security, DateTime endtime, int count, ICollection<QuoteField> fields, string? date = null, bool is_detail = false, string? filter = null)
        {

            if (GalvaRia.Model.Market.IsNullOrBad(security?.Market) || security.Code.IsNullOrBad())
            {
                throw new ArgumentNullException("securtiy üA securtiy.Code üA securtiy.Market");
            }
            if (fields == null || fields.Count == 0)
            {
                throw new ArgumentNullException("withdraw_pos üA fields");
            }
            List<Security> securities = [security];
            List<QuoteField> listFields = [QuoteFields.date_time, QuoteFields.trade_price, QuoteFields.trade_volume];
            List<Task<IEnumerable<DataResponseV2>>> taskList = [this.RequestSeriesAsync(security, (uint)Utils.DateTimeEx.GetMarketBjTimeStamp(endtime), count, 0L, listFields, date, filter)];
            foreach (IEnumerable<QuoteField> fs in Utils.ListScission.ScissionList<QuoteField>(fields, 50))
            {
                taskList.Add(this.RequestSeriesAsync(security, (uint)Utils.DateTimeEx.GetMarketBjTimeStamp(endtime), count, 0L, fs, date, filter));
            }
            IEnumerable<DataResponseV2>[] results = await Task.WhenAll(taskList.ToArray());
            // Fewer than two responses from the base request is treated as no permission, and no
            // reply is built.
            if (results == null || results.Count() == 0 || results[0] == null || results[0].Count() <= 1)
            {
                throw new DataNotSupportException("No access request permission!");
            }
            HistoryTradeReplyData historyTrade = new HistoryTradeReplyData(endtime, count, securities, listFields, fields);
            // The base time, price and volume responses are handled first, in slices of 10, before
            // any of the extra field responses.
            Utils.ListScission.DoSomeActionByScision(results[0].ToArray(), historyTrade.Handle, 10);
            results = results.Skip(1).ToArray();
            // The responses from the extra field requests are flattened into one list and handled
            // in slices of 10.
            foreach (DataResponseV2[] rInfos in Utils.ListScission.ScissionList<DataResponseV2>(results.SelectMany(r => r).ToList(), 10))
            {
                Utils.ListScission.DoSomeActionByScision(rInfos, historyTrade.Handle, 10);
            }
            return historyTrade;
        }

        /// <summary>
        /// Works like the DateTime overload, but endtime is cast straight to uint with no
        /// conversion, and count and 0 are passed to RequestSeriesAsync in the other order.
        /// </summary>
        public async Task<IHistoryTradeReplyData> RequestTradeHistoryV2(Security security, int endtime, int count, ICollection<QuoteField> fields, string? date = null, bool is_detail = false, string? filter = null)
        {
            if (GalvaRia.Model.Market.IsNullOrBad(security?.Market) || security.Code.IsNullOrBad())
            {
                throw new ArgumentNullException("securtiy cannot null");
            }
            if (fields == null || fields.Count == 0)
            {
                throw new ArgumentNullException("fields cannot null");
            }
            List<Security> securities = [security];
            List<QuoteField> listFields = [QuoteFields.date_time, QuoteFields.trade_price, QuoteFields.trade_volume];
            List<Task<IEnumerable<DataResponseV2>>> taskList =
                [
                    this.RequestSeriesAsync(security, (uint)endtime, 0, count, listFields, date, filter)
                ];
            foreach (IEnumerable<QuoteField> fs in Utils.ListScission.ScissionList<QuoteField>(fields, 50))
            {
                taskList.Add(this.RequestSeriesAsync(security, (uint)endtime, 0, count, fs, date, filter));
            }
            IEnumerable<DataResponseV2>[] results = await Task.WhenAll(taskList.ToArray());
            if (results == null || results.Count() == 0 || results[0] == null || results[0].Count() <= 1)
            {
                throw new DataNotSupportException("No access request permission!");
            }
            HistoryTradeReplyData historyTrade = new HistoryTradeReplyData(endtime, count, securities, listFields, fields);
            Utils.ListScission.DoSomeActionByScision(results[0].ToArray(), historyTrade.Handle, 10);
            results = results.Skip(1).ToArray();
            foreach (DataResponseV2[] rInfos in Utils.ListScission.ScissionList<DataResponseV2>(results.SelectMany(r => r).ToList(), 10))
            {
                Utils.ListScission.DoSomeActionByScision(rInfos, historyTrade.Handle, 10);
            }
            return historyTrade;
        }


        /// <summary>
        /// Asks only for date_time and returns it as a string only when exactly one realtime entry
        /// comes back; otherwise it returns an empty string.
        /// </summary>
        public async Task<string> RequestTodayTimeInfoV2(Security security)
        {
            List<Security> securities = [security];
            var response = await InternalRequestRealtimeV2(DataCenter.RequestHQID++, securities, [QuoteFields.date_time]);
            IRealTimeReplyData? realTimeResult = QuotePacketUtils.CombineRealtimeData([.. response]);
            if (realTimeResult?.Realtimes.Length == 1)
            {
                return realTimeResult.Realtimes[0].DateTime.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Splits the fields into chunks of 18 and sends one trend request per chunk, each with a
        /// new id. Null fields give an empty result, and Task.WhenAll keeps the replies in chunk
        /// order.
        /// </summary>
        public async Task<IEnumerable<ITrendReplyData>> RequestTrendV2(Security security, string date, IEnumerable<QuoteField> fields)
        {
            List<Task<ITrendReplyData>> tasks = [];
            if (fields != null)
            {
                foreach (IEnumerable<QuoteField> fieldList in fields.SplitBySize(18))
                {
                    tasks.Add(RequestTrendV2(RequestHQID++, security, date, fieldList));
                }
            }

            return await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Every field must be in the V2Auction mapping, and the first field that is not throws
        /// ArgumentException before anything is sent. Four packets are then built with the same
        /// payload, differing only in the final int 10 | (num &lt;&lt; 8): 266, 522, 778 and 1034
        /// for num 1 to 4. Only the first request passes true as the second DoRequest argument. The
        /// four results are passed to AuctionReplyData in that order.
        /// </summary>
        public async Task<IAuctionReplyData> RequestAuctionV2(Security security, string start, string end, IEnumerable<QuoteField> fields)
        {
            if (security.Market.IsNullOrBad() || security.Code.IsNullOrBad())
            {
                throw new ArgumentNullException("securtiy.Code or securtiy.Market");
            }

            if (!fields.HasSome())
            {
                throw new ArgumentNullException("fields");
            }
            foreach (QuoteField item in fields)
            {
                if (!FieldExtensions.IsContains(this.__QuoteMappingManager.V2Auction, item.FieldID))
                {
                    throw new ArgumentException(item.FieldID + " not supported!");
                }
            }
            try
            {
                int securityMarketV2 = this.__QuoteMappingManager.GetSecurityMarketV2(security.Market, security.Code);

                List<Task<string>>? requests = [];
                QuotePacket packet = new QuotePacket(RequestHQID++);
                byte num = 0;
                // The pre-increment makes the loop run for num 1, 2, 3 and 4.
                while (++num <= 4)
                {
                    requests.Add(packet.Push(start).Push(end).Push(securityMarketV2).Push(security.Code.ToString()).Push(fields.Count()).PushArray(fields.Select(f => f.FieldID).ToArray()).Push((int)(10 | (num << 8))).DoRequest(QuoteRequestTypeV2.Auction, num == (byte)1));
                    // A new packet with a fresh id is needed for each round, because Push keeps
                    // appending to the same packet.
                    packet = new QuotePacket(RequestHQID++);
                }
                string[] results = await Task.WhenAll(requests);
                return new AuctionReplyData(results, security, fields.ToList());
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Builds a simple SearchMarketAuction request from the V2 market id, the code and either
        /// "3958" (isClose) or "3957", and returns the raw response string.
        /// </summary>
        public async Task<string> RequestMarketIndexAuction(Security security, bool isClose = true)
        {
            if (security.Market.IsNullOrBad())
            {
                throw new ArgumentNullException("securtiy.Market");
            }
            int securityMarketV2 = __QuoteMappingManager.GetSecurityMarketV2(security.Market, security.Code);
            string request = ProtocolV2RequestBuilders.Simple(
                QuoteRequestTypeV2.SearchMarketAuction,
                new QuotePacket(RequestHQID++).Push(securityMarketV2).Push(security.Code.ToString()).Push(isClose ? "3958" : "3957"));
            return await SendAndReceive(request);
        }


        /// <summary>
        /// Every requested field must be in V2CandleRef36. The first request always asks for the
        /// V2CandleRef70 fields whose id is at most 36, or is 48 or 49, whatever fields were
        /// requested. Each requested field with an id above 36, other than 48 and 49, adds one more
        /// request that carries the whole fields list and rights_args.Value. The reply capacity is
        /// count cast to uint. The first result is handled first, and the others follow in order,
        /// each with rights_args.
        /// </summary>
        public async Task<ICandleReplyData> RequestCandleV2(Security security, Period period, long count, string end_time, IEnumerable<QuoteField> fields, RightArgs rights_args)
        {
            Market market = security.Market;
            if (market.IsNullOrBad() || security.Code.IsNullOrBad())
            {
                throw new ArgumentNullException("securtiy.Code üA securtiy.Market");
            }
            if (fields == null)
            {
                throw new ArgumentNullException("fields");
            }
            foreach (QuoteField item in fields)
            {
                if (__QuoteMappingManager.V2CandleRef36.IndexOf(item.FieldID) < 0)
                {
                    throw new ArgumentException(item.FieldID + " not supported!");
                }
            }
            List<Task<IEnumerable<DataResponseV2>>> requests = [];
            requests.Add(RequestSeriesAsync(security, period.Value, count, 0L, from f in __QuoteMappingManager.V2CandleRef70 let fieldID = f.FieldID where fieldID <= 36 || fieldID == 48 || fieldID == 49 select f, null, null));
            foreach (var fs in from f in fields
                               where f.FieldID > 36
                               select f into f
                               where f.FieldID != 48 && f.FieldID != 49
                               select f)
            {
                requests.Add(RequestSeriesAsync(security, period.Value, count, rights_args.Value, fields, RsaBase64Key.Key1, null));
            }
            IEnumerable<DataResponseV2>[] results = await Task.WhenAll(requests.ToArray());
            // Fewer than two responses from the base request is treated as no permission.
            if (results == null || results.Length == 0 || results[0] == null || results[0].Count() <= 1)
            {
                throw new DataNotSupportException("No access request permission!");
            }
            CandleReplyData candle = new CandleReplyData((uint)count, new List<Security> { security }, new List<QuoteField>
            {
                QuoteFields.date_time,
                QuoteFields.open,
                QuoteFields.close,
                QuoteFields.lowest,
                QuoteFields.highest,
                QuoteFields.amount,
                QuoteFields.volume
            }, fields.ToList());
            Utils.ListScission.DoSomeActionByScision(results[0].ToArray(), item => candle.Handle(item, rights_args), 10);
            for (int i = 1; i < results.Length; i++)
            {
                Utils.ListScission.DoSomeActionByScision(results[i].ToArray(), item => candle.Handle(item, rights_args), 10);
            }
            return candle;
        }

        /// <summary>
        /// Works like the count-based overload, but with a start and end time. The reply capacity
        /// comes from GetCandle_numsV2(period), not from a count.
        /// </summary>
        public async Task<ICandleReplyData> RequestCandleV2(Security security, Period period, string start_time, string end_time, IEnumerable<QuoteField> fields, RightArgs rights_args)
        {
            Market market = security.Market;
            if (market.IsNullOrBad() || security.Code.IsNullOrBad())
            {
                throw new ArgumentNullException("securtiy.Code üA securtiy.Market");
            }
            if (fields == null)
            {
                throw new ArgumentNullException("fields");
            }
            foreach (QuoteField item in fields)
            {
                if (__QuoteMappingManager.V2CandleRef36.IndexOf(item.FieldID) < 0)
                {
                    throw new ArgumentException(item.FieldID + " not supported!");
                }
            }
            List<Task<IEnumerable<DataResponseV2>>> requests = [];
            requests.Add(RequestSeriesInRangeAsync(security, period.Value, start_time, end_time, from f in __QuoteMappingManager.V2CandleRef70 let fieldID = f.FieldID where fieldID <= 36 || fieldID == 48 || fieldID == 49 select f, null, null));
            foreach (var fs in fields)
            {
                if (fs.FieldID > 36 && fs.FieldID != 48)
                {
                    uint fieldID = fs.FieldID;
                    if (fieldID != 49)
                    {
                        requests.Add(RequestSeriesInRangeAsync(security, period.Value, start_time, end_time, fields, RsaBase64Key.Key1, null));
                    }
                }
            }
            IEnumerable<DataResponseV2>[] results = await Task.WhenAll(requests.ToArray());
            if (results == null || results.Length == 0 || results[0] == null || results[0].Count() <= 1)
            {
                throw new DataNotSupportException("No access request permission!");
            }
            CandleReplyData candle = new CandleReplyData((uint)__QuoteMappingManager.GetCandle_numsV2(period), new List<Security> { security }, new List<QuoteField>
            {
                QuoteFields.date_time,
                QuoteFields.open,
                QuoteFields.close,
                QuoteFields.lowest,
                QuoteFields.highest,
                QuoteFields.amount,
                QuoteFields.volume
            }, fields.ToList());
            Utils.ListScission.DoSomeActionByScision(results[0].ToArray(), item => candle.Handle(item, rights_args), 10);
            for (int i = 1; i < results.Length; i++)
            {
                Utils.ListScission.DoSomeActionByScision(results[i].ToArray(), item => candle.Handle(item, rights_args), 10);
            }
            return candle;
        }

        /// <summary>
        /// The split depends on the market. XSHG, XSHE and UNI get one request per single field
        /// set, with Base64.Key3 as the second key. HK gets one request with all the fields, then
        /// one per chunk of 25, using Key1 and Key2. Any other market gets one request per chunk of
        /// 40, with Key1 only. Each request takes a new id, and the results come back in task
        /// order.
        /// </summary>
        private async Task<IEnumerable<DataResponseV2>> RequestSeriesAsync(Security security, uint start, long include_start, long count, IEnumerable<QuoteField> fields, string? key, string? key2)
        {
            List<Task<DataResponseV2>> taskList = new List<Task<DataResponseV2>>();
            Market market = security.Market;
            if (MarketExtensions.IsXSHG(market) || MarketExtensions.IsXSHE(market) || MarketExtensions.IsUNI(market))
            {
                foreach (IEnumerable<QuoteField> f2 in fields.ToSingleSetFieldArray(1))
                {
                    taskList.Add(RequestSecurityQuoteDataAsync(RequestHQID++, security, start, include_start, count, f2, null, Base64.Key3));
                }
                return await Task.WhenAll(taskList);
            }
            if (MarketExtensions.IsHK(market))
            {
                taskList.Add(RequestSecurityQuoteDataAsync(RequestHQID++, security, start, include_start, count, fields, RsaBase64Key.Key1, RsaBase64Key.Key2));
                foreach (IEnumerable<QuoteField> f in fields.ToSingleSetFieldArray(25))
                {
                    taskList.Add(RequestSecurityQuoteDataAsync(RequestHQID++, security, start, include_start, count, f, RsaBase64Key.Key1, RsaBase64Key.Key2));
                }
                return await Task.WhenAll(taskList);
            }
            foreach (IEnumerable<QuoteField> f3 in fields.ToSingleSetFieldArray(40))
            {
                taskList.Add(RequestSecurityQuoteDataAsync(RequestHQID++, security, start, include_start, count, f3, RsaBase64Key.Key1, null));
            }
            return await Task.WhenAll(taskList);
        }

        /// <summary>
        /// Follows the same market split as RequestSeriesAsync. The UNI-type markets use
        /// Base64.Key4 here, and markets outside HK also pass RsaBase64Key.Key2.
        /// </summary>
        private async Task<IEnumerable<DataResponseV2>> RequestSeriesInRangeAsync(Security security, uint period, string start, string end, IEnumerable<QuoteField> fields, string? key, string? key2)
        {
            List<Task<DataResponseV2>> taskList = new List<Task<DataResponseV2>>();
            if (MarketExtensions.IsXSHG(security.Market) || MarketExtensions.IsXSHE(security.Market) || MarketExtensions.IsUNI(security.Market))
            {
                foreach (IEnumerable<QuoteField> f2 in fields.ToSingleSetFieldArray(1))
                {
                    taskList.Add(RequestSeriesPartInRangeAsync(RequestHQID++, security, period, start, end, f2, null, Base64.Key4));
                }
                return await Task.WhenAll(taskList);
            }
            if (MarketExtensions.IsHK(security.Market))
            {
                taskList.Add(RequestSeriesPartInRangeAsync(RequestHQID++, security, period, start, end, fields, RsaBase64Key.Key1, RsaBase64Key.Key2));
                foreach (IEnumerable<QuoteField> f in fields.ToSingleSetFieldArray(25))
                {
                    taskList.Add(RequestSeriesPartInRangeAsync(RequestHQID++, security, period, start, end, f, RsaBase64Key.Key1, RsaBase64Key.Key2));
                }
                return await Task.WhenAll(taskList);
            }
            foreach (IEnumerable<QuoteField> f3 in fields.ToSingleSetFieldArray(40))
            {
                taskList.Add(RequestSeriesPartInRangeAsync(RequestHQID++, security, period, start, end, f3, RsaBase64Key.Key1, RsaBase64Key.Key2));
            }
            return await Task.WhenAll(taskList);
        }

        /// <summary>
        /// Rejects a bad market or code, a zero period and null fields. US and crypto securities
        /// are fetched from a JSON URL over HTTP GET. Every other market goes out as an encoded
        /// binary packet in the query string, and its reply is wrapped so that one JSON type can
        /// parse all three. A status of 0 parses the data; any other status returns a response that
        /// carries only the status.
        /// </summary>
        private async Task<DataResponseV2> RequestSeriesPartInRangeAsync(int id, Security security, uint period, string start_time, string end_time, IEnumerable<QuoteField> fields, string? key, string? key2)
        {

            if (security.Market.IsNullOrBad() || security.Code.IsNullOrBad())
            {
                throw new ArgumentNullException("securtiy.Code or securtiy.Market");
            }
            if (period == 0)
            {
                throw new ArgumentNullException("period");
            }
            if (fields == null)
            {
                throw new ArgumentNullException("fields");
            }

            SignatureAttribute signAttr = new SignatureAttribute(0);
            string resStr;
            if (MarketExtensions.IsUS(security.Market))
            {
                // Joins the field ids with commas and no trailing comma; for example, [1, 2, 3]
                // becomes "1,2,3".
                StringBuilder fieldsids = new StringBuilder();
                int count = 1;
                foreach (QuoteField item in fields)
                {
                    fieldsids.Append(item.FieldID);
                    if (count < fields.Count())
                    {
                        fieldsids.Append(",");
                    }
                    count++;
                }

                string api = string.Format(REQUEST_CANDLE_PERIOD_URL_US,
                    Domain.DomainCollection.US_M_DOMAIN_DATA + Server.US_V2_PREFIX,
                    __QuoteMappingManager.GetV2CandlePeriod(period),
                    security.Code + "." + security.Market.ToString(),
                    fieldsids.ToString(),
                    2,
                    1,
                    start_time,
                    end_time,
                    "");

                // Only the US URL gets rights_mode=1 appended; the crypto URL is built without it.
                api += "&rights_mode=1";

                QuoteRequestArgs args = new QuoteRequestArgs { Url = api, Attribute = signAttr };
                resStr = await new UnionHttpRequest().SendRequestAsync(HttpMethodType.Get, args);
            }
            else
            if (MarketExtensions.IsCrypto(security.Market))
            {
                StringBuilder fieldsids = new StringBuilder();
                int count = 1;
                foreach (QuoteField item in fields)
                {
                    fieldsids.Append(item.FieldID);
                    if (count < fields.Count())
                    {
                        fieldsids.Append(",");
                    }
                    count++;
                }

                string api = string.Format(REQUEST_CRYPTO_CANDLE_PERIOD_URL,
                    Domain.DomainCollection.US_M_DOMAIN_DATA + Server.CRYPTO_V1_PREFIX,
                    __QuoteMappingManager.GetV2CandlePeriod(period),
                    security.Code + "." + security.Market.ToString(),
                    fieldsids.ToString(),
                    2,
                    1,
                    start_time,
                    end_time,
                    "");

                QuoteRequestArgs args = new QuoteRequestArgs { Url = api, Attribute = signAttr };
                resStr = await new UnionHttpRequest().SendRequestAsync(HttpMethodType.Get, args);
            }
            else
            {
                Token tagToken = new Token(Domain.DomainCollection.GetDomain(security.Market, security.Code));
                // The header string switches to its second value whenever key2 is non-empty.
                string hex = "7205337C";
                if (!string.IsNullOrEmpty(key2))
                {
                    hex = "7209377C";
                }

                // The packet layout is start, end, 0, period, market value, field count, then each
                // field id, and finally the leading flag. Convert.ToInt64 throws FormatException
                // when the start or end time is not numeric.
                QuotePacket packet = new QuotePacket(id).Push(Convert.ToInt64(start_time))
                    .Push(Convert.ToInt64(end_time))
                    .Push(0)
                    .Push((int)period)
                    .Push((int)security.Market.Value).Push(fields.Count());
                foreach (QuoteField item in fields)
                {
                    packet.Push((int)item.FieldID);
                }
                // The leading flag is built from 64 when key2 is present and from 160 otherwise,
                // converted with ToInt64ScreePoint.
                string leading_flag = (!string.IsNullOrEmpty(key2)) ? 64.ToInt64ScreePoint() : 160.ToInt64ScreePoint();
                packet.Push(leading_flag);

                // The h parameter is the header string, followed by key, key2 and a fixed suffix,
                // encrypted with Rc4 using Rc4.Key3.
                string uheadRC4 = "&h=" + new Rc4(Rc4.Key3).EncryptString(hex + $"{key}{key2}" + "FFFFffff");

                var request_body = BytesToUrlEncoding.ToEncodingString(packet.ToFromSignatureBytes(0x03));

                string token_head = tagToken.BuildHeadPacket();
                // The URL is put together in this order: the trade-time exchange domain, the token
                // head, the h parameter, version=1, and then the URL-encoded packet body.
                string url = security.Market.ToTradeTimeExchange().ToDomian() + token_head + uheadRC4 + "&version=1" + request_body;
                // The raw reply is wrapped as {"data": ...}, so it deserializes into
                // JsonUnionCandleData in the same way as the HTTP JSON replies.
                resStr = "{\"data\":" + await new UnionHttpRequest().SendRequestAsync(HttpMethodType.Get, new QuoteRequestArgs() { Url = url }) + "}";
            }

            JsonUnionCandleData? info = JsonSerializer.Deserialize<JsonUnionCandleData>(resStr);
            if (info.Status == 0)
            {
                // On success the data is parsed with the fixed arguments 23 and 12, together with
                // the market, code and field list.
                return DataResponseV2.Parse(23, security.Market.ToString(), security.Code.ToString(), 12, fields.ToList(), info.Data);
            }

            return new DataResponseV2(info.Status, security.Market.ToString(), security.Code.ToString(), null);
        }
    }
}

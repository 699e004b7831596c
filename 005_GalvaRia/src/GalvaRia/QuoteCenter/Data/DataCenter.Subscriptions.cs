/*
 * Quote requests and push subscriptions for the V2 and V3 protocols, plus a nested controller that
 * acts on the connection state of its owning DataCenter. The request methods await internal async
 * helpers and return their results. Each subscribe method turns a security or market and its
 * fields into protocol strings, and has a V2 or V3 builder form one request from them. It sends
 * that request through SubscribeDataV2Async or SubscribeDataV3Async and wraps the raw subscription
 * in a typed push job with ProtocolRequests. Realtime subscriptions add full_code to the list sent
 * to the server, split the securities by market and add a job for each calculator field group.
 * Small private helpers invoke the request and response handlers or build key-value request
 * strings.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Runtime;
using System.Text;
using App.QuoteAdapters;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Diagnostics;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.QuoteCenter.ReplyData;
using GalvaRia.QuoteCore;
using GalvaRia.QuoteCore.Protocols;
using GalvaRia.ServiceBase;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;
using System.Threading.Channels;

namespace GalvaRia.QuoteCenter.Data;

public partial class DataCenter : IQuoteDataCore, IQuoteDiagnosticsSource, IQuoteConnectionSiteService,
    IQuoteReconnectNotificationService, IQuoteKickUserNotificationService,
    IQuoteMarketInitializationNotificationService, IQuoteMarketCacheInvalidationService
{
    #region V2

    public async Task<IInfoReplyData> RequestSecurityInfoListV2(
        Security security, InfoType info_field)
    {
        return await InternalRequestSecurityShortInfoV2(security, info_field);
    }

    /// <summary>
    /// Forwards to RequestLevel2OrderAsync and passes isCheckNew through unchanged, false unless
    /// the caller sets it.
    /// </summary>
    public async Task<ILevel2OrderData> RequestLevel2OredrV2(Security security,
        ICollection<QuoteField> fields, bool isCheckNew = false)
    {
        return await RequestLevel2OrderAsync(security, fields, isCheckNew);
    }

    public async Task<IDataResponseV2> RequestLevel2OneByeOneV2(Level2DataKind kind,
        Security security, ICollection<QuoteField> fields)
    {
        return await RequestLevel2FieldsAsync(kind, security, fields);
    }

    /// <summary>
    /// Builds the reply object straight from the given items and extra field values; no request is
    /// sent.
    /// </summary>
    public ITrendReplyData CreateTrendData(List<TrendReplyDataItem> data, Dictionary<QuoteField, FieldValue> data_ex)
    {
        return new TrendReplyData(data, data_ex);
    }
    
    public async Task<IInfoTree> RequestInfoTreeV2()
    {
        return await LoadInfoTreeAsync();
    }

    /// <summary>
    /// The security becomes a protocol reference and the fields become code strings; the builder
    /// joins them into one request, and the push job wrapper turns the raw subscription into
    /// history-trade data.
    /// </summary>
    public IPushJob<IHistoryTradeReplyData> SubscribeTradeHistoryV2(Security sec,
        IEnumerable<QuoteField> fields)
    {
        var kv = ProtocolV2SubscriptionBuilders.TradeHistory(SecurityConverter.ToProtocolRef(sec), SecurityConverter.ToCodeStrings(fields));
        return ProtocolRequests.ToHistoryTradePushJob(SubscribeDataV2Async(kv));
    }

    public IPushJob<ITrendPushData> SubscribeTrendV2(Security security, ICollection<QuoteField> fields)
    {
        var kv = ProtocolV2SubscriptionBuilders.Trend(SecurityConverter.ToProtocolRef(security), SecurityConverter.ToCodeStrings(fields));
        return ProtocolRequests.ToTrendPushJob(SubscribeDataV2Async(kv));
    }

    public IPushJob<IDataResponseV2> SubscribeBidV2(Security security, ICollection<QuoteField> fields)
    {
        var kv = ProtocolV2SubscriptionBuilders.Bid(SecurityConverter.ToProtocolRef(security), SecurityConverter.ToCodeStrings(fields));
        return ProtocolRequests.ToV2PushJob(SubscribeDataV2Async(kv));
    }

    /// <summary>
    /// Returns one job per distinct market, then one job per calculator group; securities from two
    /// markets plus one calculator group give three jobs, and an empty securities sequence leaves
    /// only the calculator jobs.
    /// </summary>
    public IEnumerable<IPushJob<IRealTimePushData>> SubscribeRealtimeV2(IEnumerable<Security> securities,
        IEnumerable<QuoteField> Reqfields)
    {
        //本地维护一份原始请求需求，用于查询
        var req_list = Reqfields.ToList();

        //保障full_code在其中
        List<QuoteField> fields = new(req_list);

        // full_code is added only to the copy sent to the server; req_list keeps the caller's
        // original list and goes to every push job built below.
        if (!fields.Contains(QuoteFields.full_code))
        {
            fields.Add(QuoteFields.full_code);
        }

        //两种周期分发字段列表
        var list = ResolveCalculatorFields(fields, true);

        //按Market分组
        Dictionary<Market, List<Security>> market_list = new();
        foreach (var security in securities)
        {
            // TryGetValue leaves marketSecurities null for a market not seen yet, so the first
            // security of each market creates and stores its list and later ones append to it,
            // keeping input order within a market.
            market_list.TryGetValue(security.Market, out var marketSecurities);
            if (marketSecurities == null)
            {
                marketSecurities = new List<Security>();
                market_list[security.Market] = marketSecurities;
            }

            marketSecurities.Add(security);
        }

        List<IPushJob<IRealTimePushData>> jobs = [];

        //按周期分组订阅实时行情
        foreach (var item in market_list)
        {
            // Every market job uses the full field list, including full_code.
            var k = SubscribeRealtimeByMarket(item.Key, item.Value.Select(s => s.Code), fields, req_list);
            jobs.Add(k);
        }

        foreach (var item in list)
        {
            // A calculator group takes its market from its first security, and First throws if a
            // group has no securities.
            var k = SubscribeRealtimeByMarket(item.Securities.First().Market,
                item.Securities.Select(sec => sec.Code),
                item.QuoteFields, req_list);
            jobs.Add(k);
        }

        return jobs;
    }

    /// <summary>
    /// Subscribes like SubscribeRealtimeV2 for a list, and returns each job with the security that
    /// stands for its group: the first security of each market, then the first of each calculator
    /// group.
    /// </summary>
    public IReadOnlyList<RealtimeSubscriptionGroupResult> SubscribeRealtimeGroupsV2(IEnumerable<Security> securities,
        IEnumerable<QuoteField> fields)
    {
        var req_list = fields.ToList();
        List<QuoteField> requestFields = new(req_list);
        if (!requestFields.Contains(QuoteFields.full_code))
        {
            requestFields.Add(QuoteFields.full_code);
        }

        var calculatorGroups = ResolveCalculatorFields(requestFields, true);
        List<RealtimeSubscriptionGroupResult> groups = [];
        // GroupBy keeps markets in the order they first appear, and marketGroup.First() is the
        // earliest security of that market, so it becomes the group's representative.
        foreach (var marketGroup in securities.GroupBy(security => security.Market))
        {
            var job = SubscribeRealtimeByMarket(marketGroup.Key, marketGroup.Select(s => s.Code), requestFields, req_list);
            groups.Add(new RealtimeSubscriptionGroupResult(marketGroup.First(), job));
        }

        foreach (var item in calculatorGroups)
        {
            // The job is subscribed in the representative's market with the group's own field
            // list, while req_list is still passed as the original request.
            var representative = item.Securities.First();
            var job = SubscribeRealtimeByMarket(representative.Market, item.Securities.Select(sec => sec.Code), item.QuoteFields, req_list);
            groups.Add(new RealtimeSubscriptionGroupResult(representative, job));
        }

        return groups;
    }

    public IPushJob<IRealTimePushData> SubscribeRealtimeV2(Security sec, IEnumerable<QuoteField> req_fields)
    {
        //本地维护一份原始请求需求，用于查询
        var req_list = req_fields.ToList();

        //保障full_code在其中
        List<QuoteField> fields = new(req_list);
        if (!fields.Contains(QuoteFields.full_code))
        {
            fields.Add(QuoteFields.full_code);
        }

        ResolveCalculatorFields(fields, true);

        // The single security goes out as its market name with a one-element code list, so one
        // push job covers it.
        var kv = ProtocolV2SubscriptionBuilders.Realtime(sec.Market.ToString(), [sec.Code.ToString()],
            SecurityConverter.ToCodeStrings(fields));
        
        return ProtocolRequests.ToRealTimePushJob(SubscribeDataV2Async(kv), req_list);
    }

    /// <summary>
    /// 获取实时行情,可自定义需要的字段列表
    /// </summary>
    /// <param name="r">市场</param>
    /// <param name="codes">代码列表，如：IF1709,IF1710</param>
    /// <param name="fields">字段列表，如：code;name</param>
    /// <param name="req_fields">原始请求字段列表（用于获取老协议时使用）</param>
    private IPushJob<IRealTimePushData> SubscribeRealtimeByMarket(Market r,
        IEnumerable<Code> codes,
        IEnumerable<QuoteField> fields,
        /*原始请求需求*/
        ICollection<QuoteField>? req_fields = null)
    {
        // The fields are read once so the same list builds the request and, when req_fields is
        // null, is also the field list given to the push job.
        var field_list = fields.ToList();
        var param = ProtocolV2SubscriptionBuilders.Realtime(r.ToString(), SecurityConverter.ToCodeStrings(codes),
            SecurityConverter.ToCodeStrings(field_list));
        return ProtocolRequests.ToRealTimePushJob(SubscribeDataV2Async(param), req_fields ?? field_list);
    }

    public IPushJob<IDataResponseV2> SubscribeCapitalFlowV2(Security sec, IEnumerable<QuoteField> fields)
    {
        var kv = ProtocolV2SubscriptionBuilders.CapitalFlow(SecurityConverter.ToProtocolRef(sec), SecurityConverter.ToCodeStrings(fields));
        return ProtocolRequests.ToV2PushJob(SubscribeDataV2Async(kv));
    }

    public IPushJob<IDataResponseV3> SubscribeBigTradeV3(Market market,
        IEnumerable<Code> codes,
        bool isSubscribe,
        int LowerLimit)
    {
        // Each big-trade subscription takes a fresh id from InstanceIDProvider and places it in
        // the request together with the market reference, the codes, the subscribe flag and
        // LowerLimit.
        int instanceId = InstanceIDProvider.GetNext();

        ProtocolMarketRef marketId = QuoteProtocolAdapter.ToProtocolMarketRef(market);
        var kv = ProtocolV3SubscriptionBuilders.BigTrade(instanceId, marketId, QuoteProtocolAdapter.ToCodeStrings(codes), isSubscribe, LowerLimit);
        return ProtocolRequests.ToV3PushJob(SubscribeDataV3Async(kv));
    }

    public IPushJob<IDataResponseV2> SubscribeLevel2RankV2(Level2DataKind kind, Security sec)
    {
        // Level2 rank takes no field list; the request carries only the converted kind and
        // security reference.
        var kv = ProtocolV2SubscriptionBuilders.Level2Rank(QuoteProtocolAdapter.ToProtocolLevel2Kind(kind), QuoteProtocolAdapter.ToProtocolSecurityRef(sec));
        return ProtocolRequests.ToV2PushJob(SubscribeDataV2Async(kv));
    }

    public IPushJob<IDataResponseV2> SubscribeTASTradeHistoryV2(Security sec, IEnumerable<QuoteField> fields)
    {
        var kv = ProtocolV2SubscriptionBuilders.TasTradeHistory(SecurityConverter.ToProtocolRef(sec), SecurityConverter.ToCodeStrings(fields));
        return ProtocolRequests.ToV2PushJob(SubscribeDataV2Async(kv));
    }

    public IPushJob<IDataResponseV2> SubscribeTraderDetailV2(Security sec, IEnumerable<QuoteField> fields)
    {
        var kv = ProtocolV2SubscriptionBuilders.TraderDetail(SecurityConverter.ToProtocolRef(sec), SecurityConverter.ToCodeStrings(fields));
        return ProtocolRequests.ToV2PushJob(SubscribeDataV2Async(kv));
    }

    public IPushJob<IDataResponseV2> SubscribeBidAsk500Rank(Security sec, IEnumerable<QuoteField> fields)
    {
        var kv = ProtocolV2SubscriptionBuilders.BidAsk500Rank(SecurityConverter.ToProtocolRef(sec), SecurityConverter.ToCodeStrings(fields));
        return ProtocolRequests.ToV2PushJob(SubscribeDataV2Async(kv));
    }

    public IPushJob<IDataResponseV2> SubscribeShortTermEventsV2(Market market)
    {
        // Short-term events are keyed by the market name alone, with no security or fields.
        return ProtocolRequests.ToV2PushJob(SubscribeDataV2Async(ProtocolV2SubscriptionBuilders.ShortTermEvents(market.ToString())));
    }

    public async Task<IDataResponseV3> RequestSuperCashV3(Market market, IEnumerable<Code> codes, int LowerLimit)
    {
        return await TaSuperCashV3Async(market, codes, LowerLimit);
    }

    public async Task<IDataResponseV3> RequsetOrderDetailV3(Security sec, long orderbumb)
    {
        return await RequestOrderDetail(sec, orderbumb);
    }

    public IPushJob<IDataResponseV2> SubscribeLevel2Order(Level2DataKind kind, Security security,
        ICollection<QuoteField> fields)
    {
        // Fields here go through QuoteProtocolAdapter.ToFieldIds rather than
        // SecurityConverter.ToCodeStrings, which most V2 subscriptions in this class use.
        var kv = ProtocolV2SubscriptionBuilders.Level2Order(QuoteProtocolAdapter.ToProtocolLevel2Kind(kind), QuoteProtocolAdapter.ToProtocolSecurityRef(security), QuoteProtocolAdapter.ToFieldIds(fields));
        return ProtocolRequests.ToV2PushJob(SubscribeDataV2Async(kv));
    }

    public async Task<IFutureWatchAssistDataV3> RequestFuturesWatchAssistV3(Market market, string startTime, string endTime)
    {
        return await RequestFutureWatchAssistDataAsync(market, startTime, endTime);
    }

    public async Task<IFutureWatchAssistDataV3> RequestOptionWatchAssistV3Async(Market market, string startTime,
        string endTime, int maxCount)
    {
        return await RequestWatchAssistData(market, startTime, endTime, maxCount);
    }

    public IPushJob<IDataResponseV3> SubscribeFuturesWatchAssistEventsV3(Market market, bool isSub)
    {
        // New-style markets are sent by their name and other markets by their OldID; the market
        // reference carries both.
        ProtocolMarketRef marketString = QuoteProtocolAdapter.ToProtocolMarketRef(market);
        return ProtocolRequests.ToV3PushJob(SubscribeDataV3Async(ProtocolV3SubscriptionBuilders.FuturesWatchAssistEvents(marketString, isSub)));
    }

    #endregion

    #region 订阅接口

    /// <summary>
    /// The caller supplies an already formatted request string; the concrete response is awaited
    /// and handed back as its interface.
    /// </summary>
    public async Task<IDataResponseV2> RequestV2(string reqinfo)
    {
        DataResponseV2 res = await RequestDataV2Async(reqinfo);
        return (IDataResponseV2)res;
    }

    public async Task<IDataResponseV3> RequestV3(string reqinfo)
    {
        DataResponseV3 res = await RequestDataV3Async(reqinfo);
        return (IDataResponseV3)res;
    }

    /// <summary>
    /// Pair building and joining go to ProtocolKeyValue, so this class relies on its formats for
    /// keys, values and separators.
    /// </summary>
    private string BuildPair(string key, string value)
    {
        return ProtocolKeyValue.Pair(key, value);
    }

    private string BuildPairList(string key, IEnumerable<string> value)
    {
        return ProtocolKeyValue.PairList(key, value);
    }

    /// <summary>
    /// V2 and V3 requests join the same kind of pairs by different rules, so a request must go
    /// through the joiner that matches the protocol it is sent on.
    /// </summary>
    private string BuildV2Request(params string[] kvs)
    {
        return ProtocolKeyValue.JoinV2(kvs);
    }

    private string BuildV3Request(params string[] kvs)
    {
        return ProtocolKeyValue.JoinV3(kvs);
    }

    #endregion

    private static readonly string[] SpecialMarketCodes = ["UGF", "UZC", "UDE", "UDL", "UDF", "UZF", "UGA"];

    private static readonly StringBuilder SharedRequestBuilder = new();

    private static readonly Dictionary<int, string> RequestCache = new();

    private static readonly object RequestCacheLock = new();

    private static readonly StringBuilder ResponseBuilder = new();

    private static readonly List<string> PendingLogLines = new();

    private static readonly object PendingLogLock = new();

    /// <summary>
    /// Handed to the network monitor together with ReceiveTimeoutMs and CheckDelay.
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

    private static int CheckDelay2 = 3000;

    /// <summary>
    /// Each handler is invoked with a null-conditional call, so nothing happens when no subscriber
    /// is attached.
    /// </summary>
    private void RaiseRequest(DataRequest request)
    {
        requestedHandler?.Invoke(request);
    }

    private void RaiseResponse(DataResponse response)
    {
        responsedHandler?.Invoke(response);
    }

    /// <summary>
    /// Responses passed here go to the market initialization notifications rather than to the
    /// response handler.
    /// </summary>
    private void ForwardResponse(DataResponse response)
    {
        RaiseMarketInitialNotifications(response);
    }

    private void RaiseKickUser(string userId, string message)
    {
        kickUserAction?.Invoke(userId, message);
    }

    /// <summary>
    /// Invokes the same requestedHandler as RaiseRequest.
    /// </summary>
    private void ForwardRequest(DataRequest request)
    {
        requestedHandler?.Invoke(request);
    }

    private void RaiseResponseAlt(DataResponse response)
    {
        responsedHandler?.Invoke(response);
    }

    private void ForwardResponseAlt(DataResponse response)
    {
        RaiseMarketInitialNotifications(response);
    }

    private sealed partial class ConnectionController
    {
        /// <summary>
        /// The controller has no state of its own; every operation reads or changes this owning
        /// DataCenter.
        /// </summary>
        private readonly DataCenter owner;

        internal ConnectionController(DataCenter owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// The manager reloads first so that IsAuthTest and both server group lists pick up the new
        /// values before the recovery action runs last.
        /// </summary>
        internal void ReloadConfig()
        {
            DataCenterManager.Instance.ReloadConfig();
            owner.IsAuthTest = DataCenterManager.Instance.IsAuthTest;
            owner.SetServerGroupsV2(DataCenterManager.Instance.DataServerGroupsV2);
            owner.SetServerGroupsV3(DataCenterManager.Instance.DataServerGroupsV3);
            owner.InvokeRecoveryAction();
        }

        /// <summary>
        /// V2 sites are listed against the active server group, while V3 sites get null for it, so
        /// none of them is matched against an active group.
        /// </summary>
        internal IReadOnlyList<QuoteConnectionSiteInfo> GetConnectionSites()
        {
            List<QuoteConnectionSiteInfo> sites = new();
            QuoteServer activeGroup = owner.SelectActiveServerGroup();
            owner.AppendConnectionSites(owner.SessionDispatcherV2.DataServerGroups, GroupTypeV2, sites, activeGroup);
            owner.AppendConnectionSites(owner.SessionDispatcherV3.DataServerGroups, GroupTypeV3, sites, null);
            return sites;
        }

        internal bool HasUser()
        {
            // An empty UserId counts as no user being present.
            return owner.authRuntime.UserId.Length != 0;
        }

        internal void CloseAllSessions()
        {
            // Both online counts are logged before any session logs off, then V2 and V3 sessions
            // log off in turn and the recovery action runs.
            LogHelper.Quote.LogInfo($"Close All Session,V2 Count:{owner.SessionDispatcherV2.OnlinedSessions.Count()}, V3 Count:{owner.SessionDispatcherV3.OnlinedSessions.Count()}");
            foreach (DataSessionV2 session in owner.SessionDispatcherV2.OnlinedSessions)
            {
                session.LogOff();
            }

            foreach (DataSessionV3 session in owner.SessionDispatcherV3.OnlinedSessions)
            {
                session.LogOff();
            }

            owner.InvokeRecoveryAction();
        }

        /// <summary>
        /// The monitor receives the timing values, WaitForOnlineAsync to wait for the connection
        /// and OnWatchdogResumed for when it resumes; reconnect exceptions go to the error log, and
        /// ex?.ToString() keeps a null exception from throwing while logging.
        /// </summary>
        internal Task StartNetworkMonitor()
        {
            return new NetworkMonitor(ReceiveTimeoutMs, CheckDelay, DefaultTimeout,
                owner.WaitForOnlineAsync,
                owner.OnWatchdogResumed,
                ex => LogHelper.Quote.LogError("ReConnect Throw Error!!! " + ex?.ToString())).Start();
        }
    }
}

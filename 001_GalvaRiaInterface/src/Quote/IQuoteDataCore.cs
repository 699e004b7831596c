/*
 * Declares the quote data client. Task-returning methods each fetch one reply. Subscribe methods
 * return an IPushJob at once, whose Pushed event carries later data and whose Stop ends the job.
 * Most calls take a Security or Market plus the QuoteField list wanted, and the return type sets
 * the reply's shape: field-map rows, a per-security dictionary or a typed item list. V2 calls
 * mostly answer with IDataResponseV2, while V3 calls answer with IDataResponseV3 tables and nested
 * maps. The Cbas methods only send data and return a plain Task.
 */
using GalvaRia.Interface.Cbas;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.Model.QuoteMark;

namespace GalvaRia.Interface.Quote;

public interface IQuoteDataCore
{
    void ReloadWorkspaceConfig();
    Task<Boolean> ConnectAsync();
    
    /// <summary>
    /// The two trade history overloads differ only in endtime, which is a DateTime here and an int
    /// in the next one. In both, date, is_detail and filter are optional and default to null, false
    /// and null.
    /// </summary>
    Task<IHistoryTradeReplyData> RequestTradeHistoryV2(Security security, DateTime endtime, int count, ICollection<QuoteField> fields, string date = null, bool is_detail = false, string filter = null);
    Task<IHistoryTradeReplyData> RequestTradeHistoryV2( Security security, int endtime, int count, ICollection<QuoteField> fields, string date = null, bool is_detail = false, string filter = null);
    /// <summary>
    /// This is the single-security form, but the reply's data is still a dictionary keyed by
    /// Security, the same shape the multi-security overload below returns.
    /// </summary>
    Task<IRealTimeReplyData> RequestRealtimeV2(Security security, IEnumerable<QuoteField> req_fields);
    Task<IDataResponseV2> RequestFinancialSnapshotV2(Security security, IEnumerable<QuoteField> fields );
    Task<IRealTimeReplyData> RequestRealtimeV2(IEnumerable<Security> securities, IEnumerable<QuoteField> req_fields);
    Task<string> RequestTodayTimeInfoV2(Security security);

    /// <summary>
    /// The DIY arbitrage calls take and return plain strings. Modify and delete name the contract
    /// by contractCode, while add passes only detail, name and digits.
    /// </summary>
    Task<string> AddDiyArbitrageAsyncV3(string contractDetail, string contractName, uint digits);
    Task<string> ModifyDiyArbitrageAsyncV3(string contractCode, string contractDetail, string contractName, uint digits);
    Task<string> DeleteDiyArbitrageAsyncV3(string contractCode);
    Task<string> RequestDiyArbitrageListAsyncV3();
    Task<ITrendReplyData> RequestTrendSnapshotV2(Security security,string date,IEnumerable<QuoteField> fields);
    /// <summary>
    /// This overload takes a caller-given reuqest_id and yields one reply. The next overload has no
    /// id and yields a sequence of replies.
    /// </summary>
    Task<ITrendReplyData> RequestTrendV2(int reuqest_id, Security security, string date, IEnumerable<QuoteField> fields);
    Task<IEnumerable<ITrendReplyData>> RequestTrendV2(Security security,string date,IEnumerable<QuoteField> fields);
    Task<IAuctionReplyData> RequestAuctionV2(Security security,string start,string end,IEnumerable<QuoteField> fields );
    /// <summary>
    /// Candle overloads select rows either by count with an end_time string, or by a start_time to
    /// end_time string range. Both carry RightArgs and the QuoteField list.
    /// </summary>
    Task<ICandleReplyData> RequestCandleV2(Security security, Period period, Int64 count, string end_time, IEnumerable<QuoteField> fields, RightArgs rights_args);
    Task<ICandleReplyData> RequestCandleV2(Security security, Period period, String start_time, String end_time, IEnumerable<QuoteField> fields, RightArgs rights_args);
    /// <summary>
    /// Sorted results come either from an explicit security list or from a block id, both ordered
    /// by SortArgs. The list requests that follow take begin, count, field and order as separate
    /// arguments instead.
    /// </summary>
    Task<ISortedCollectionData> RequestSortedSecuritiesV2(IEnumerable<Security> securities, SortArgs sort_args);
    Task<ISortedCollectionData> RequestSortedCollectionV2(int block_id, SortArgs sort_args);
    Task<IDataResponseV2> RequestSortedBlockContentV2(int block_id, int sort_begin, int sort_count, QuoteField sort_field, SortOrder sort_order);
    Task<ISortedCollectionData> RequestMarketSecurityListV2(Market market, int sort_begin, int sort_count, QuoteField sort_field, SortOrder sort_order);
    Task<IDataResponseV2> RequestMarketsSecurityListV2Async(List<Market> marketList, int sortBegin, int sortCount, QuoteField sortField, SortOrder sortOrder);
    Task<ISortedCollectionData> RequestRelatedSecuritiesV2(Security security, int sort_begin, int sort_count, QuoteField sort_field, SortOrder sort_order);
    Task<ICodeListReplyData> RequestQuerySecuritiesV2(string query_key);
    Task<IAllRankOrderReplyDataV2> RequestBidAsk500Rank(Security security);
    /// <summary>
    /// Transaction detail overloads choose the window in three ways: DateTime start and end, a
    /// Count with a DateTime end_time, or Int64 start and end values.
    /// </summary>
    Task<ITransactionDetailReplyData> RequestTransactionDetailV2(Security security, IEnumerable<QuoteField> fields, DateTime start_time, DateTime end_time);
    Task<ITransactionDetailReplyData> RequestTransactionDetailV2(Security security, IEnumerable<QuoteField> fields, int Count, DateTime end_time);
    Task<ITransactionDetailReplyData> RequestTransactionDetailV2(Security security, IEnumerable<QuoteField> fields, Int64 start_time, Int64 end_time);
    /// <summary>
    /// Info server files can be named by a Base64 path, a plain path or a UInt32 file_id. Each
    /// reply carries the content as one string.
    /// </summary>
    Task<IInfoServerFileReplyData> RequestInfoServerFileBase64V2(string base64_path);
    Task<IInfoServerFileReplyData> RequestInfoServerFileV2(string path);
    Task<IInfoServerFileReplyData> RequestStockLinkV2();
    Task<IDataResponseV2> RequestMarketCheck(string market,string timeIndex);
    Task<IInfoServerFileReplyData> RequestInfoServerFileV2(UInt32 file_id);
    Task<IRealTimeReplyData> RequestUSABeforeOrAfterV2(Security security, string start, string end, IEnumerable<QuoteField> fields);
    Task<DateTimeOffset?> RequestLatestUsExtendedTradeV2(Security security, DateTimeOffset start, DateTimeOffset end);
    Task<IDataResponseV2> RequestMarketIniFileV2(Market market, int versionFlag = 0);
    Task<IDataResponseV2> RequestIndustryNameV2(IEnumerable<Security> securities);
    Task<IDataResponseV2> RequestBelongIndustryNameV2(IEnumerable<Security> securities);
    Task<IDataResponseV2> RequestFutureLinkedSecuritiesV2(IEnumerable<Security> securities);
    Task<IDataResponseV2> RequestSecurityBlockNamesV2(Security security);
    Task<IDataResponseV2> RequestFutureStockRelativeContentV2();
    Task<IDataResponseV2> RequestAHRelativeSecurityV2(Security security);
    Task<IDataResponseV2> RequestBlockContentV2(UInt32 block_id);
    Task<IDataResponseV2> RequestBlockIDV2(String block_name);
    Task<IInfoReplyData> RequestInfoMinesHistoryDetailV2(Security security, DateTime start_time, DateTime end_time);
    Task<IInfoReplyData> RequestRealtimeInfoMinesHistoryV2(Security security);
    Task<IInfoReplyData> RequestRealtimeInfoMinesDetailsV2(Security security);
    Task<IInfoReplyData> RequestRealtimeInfoMinesV2(Security security);
    Task<ISearchLikeSecurityReplyData> RequestFuzzySecurityV2(IEnumerable<String> codes);
    Task<IPriceVolumeStatusReplyData> RequestPriceVolumeDistributionV2(Security security, IEnumerable<QuoteField> fields );
    Task<IContributionReplyData> RequestContributionV2(Security security, int SortId, string Sortorder, int SortBegin, int SortCount, Int64 ValidBegin, Int64 ValidEnd, IEnumerable<QuoteField> fields);
    Task<IUnusualEventReplyData> RequestShortTermEventsV2(Market market, int max_count);
    Task<IDataResponseV2> RequestLevel2Data(Level2DataKind kind, Security security, string start);
    /// <summary>
    /// RequestOptionArg takes either full Security values or one Market with a list of Code values,
    /// and both return a per-security realtime reply.
    /// </summary>
    Task<IRealTimeReplyData> RequestOptionArg(IEnumerable<Security> securities, IEnumerable<QuoteField> fields);
    Task<IRealTimeReplyData> RequestOptionArg(Market market, IEnumerable<Code> codes, IEnumerable<QuoteField> fields);
    Task<ICodeListReplyData> RequestQuerySecuritiesWithMarketV2(string query_key, string needmarket);

    Task<IInfoReplyData> RequestSecurityInfoListV2(Security security, InfoType info_field);
    /// <summary>
    /// This longer overload adds a start DateTime and a summary argument that defaults to 0.
    /// </summary>
    Task<IInfoReplyData> RequestSecurityInfoListV2(Security security, InfoType info_field, DateTime start, int summary = 0);

    Task<ILevel2OrderData> RequestLevel2OredrV2(Security security, ICollection<QuoteField> fields, bool isCheckNew = false);
    Task<IDataResponseV2> RequestLevel2OneByeOneV2(Level2DataKind kind, Security security, ICollection<QuoteField> fields);

    /// <summary>
    /// Each Subscribe call returns its job synchronously. Attach a handler to Pushed on the
    /// returned job and call Stop on that job to end the subscription.
    /// </summary>
    IPushJob<IDataResponseV2> SubscribeCapitalFlowV2(Security sec, IEnumerable<QuoteField> fields);
    IPushJob<IDataResponseV3> SubscribeBigTradeV3(Market market, IEnumerable<Code> codes, bool isSubscribe, int LowerLimit);
    IPushJob<IDataResponseV2> SubscribeLevel2RankV2(Level2DataKind kind, Security sec);
    IPushJob<IDataResponseV2> SubscribeTASTradeHistoryV2(Security sec, IEnumerable<QuoteField> fields);
    IPushJob<IDataResponseV2> SubscribeTraderDetailV2(Security sec, IEnumerable<QuoteField> fields);
    IPushJob<IDataResponseV2> SubscribeBidAsk500Rank(Security sec, IEnumerable<QuoteField> fields);
    IPushJob<IDataResponseV2> SubscribeShortTermEventsV2(Market market);
    Task<IInfoTree> RequestInfoTreeV2();
    IPushJob<IDataResponseV2> SubscribeLevel2Order(Level2DataKind kind, Security security, ICollection<QuoteField> fields);
    /// <summary>
    /// The Cbas calls return a bare Task with no reply data. PushC8Cbas takes raw bytes, while the
    /// others take strings, two of them with an isRightNow flag.
    /// </summary>
    Task ReportCbasAsync(CbasEventReport report);
    Task PushCbas(string value, bool isRightNow);
    Task PushCbasC13(string value);
    Task PushHardwareCbas(string value, bool isRightNow);
    Task PushC8Cbas(Byte[] bufferBytes);
    Task<IDataResponseV3> RequestSuperCashV3(Market market, IEnumerable<Code> codes, int LowerLimit);
    /// <summary>
    /// Asks for one order's detail, naming it by sec and the Int64 orderbumb, and answers with a V3
    /// response.
    /// </summary>
    Task<IDataResponseV3> RequsetOrderDetailV3(Security sec,Int64 orderbumb);
    /// <summary>
    /// The futures and option watch-assist requests both take a Market and start and end time
    /// strings. The option form also passes maxCount.
    /// </summary>
    Task<IFutureWatchAssistDataV3> RequestFuturesWatchAssistV3(Market market, string startTime, string endTime);
    Task<IFutureWatchAssistDataV3> RequestOptionWatchAssistV3Async(Market market, string startTime, string endTime, int maxCount);
    IPushJob<IDataResponseV3> SubscribeFuturesWatchAssistEventsV3(Market market, bool isSub);
    IPushJob<ITrendPushData> SubscribeTrendV2(Security security, ICollection<QuoteField> fields);
    IPushJob<IDataResponseV2> SubscribeBidV2(Security security, ICollection<QuoteField> fields);
    IPushJob<IHistoryTradeReplyData> SubscribeTradeHistoryV2(Security sec, IEnumerable<QuoteField> fields);
    
    IPushJob<IRealTimePushData> SubscribeRealtimeV2(Security sec, IEnumerable<QuoteField> req_fields);
    /// <summary>
    /// This multi-security form returns several push jobs rather than one. Each returned job has
    /// its own Stop, so the caller must keep all of them to end the subscription.
    /// </summary>
    IEnumerable<IPushJob<IRealTimePushData>> SubscribeRealtimeV2(IEnumerable<Security> securities, IEnumerable<QuoteField> Reqfields);
    /// <summary>
    /// 按现有请求包拆分规则只订阅一次，但把同一组证券的返回按子组切开，并把供 pending Level2Blend
    /// 在交易时段补 base 订阅的子组一起标出。
    /// </summary>
    IReadOnlyList<RealtimeSubscriptionGroupResult> SubscribeRealtimeGroupsV2(IEnumerable<Security> securities, IEnumerable<QuoteField> fields);
    /// <summary>
    /// Builds a trend reply locally from rows and extra fields the caller already holds, matching
    /// ITrendReplyData's data and data_ex. Unlike the request methods it is synchronous.
    /// </summary>
    ITrendReplyData CreateTrendData(List<TrendReplyDataItem> data, Dictionary<QuoteField, FieldValue> data_ex);
}

// =====================
// interface IQuoteDataCore END
// =====================

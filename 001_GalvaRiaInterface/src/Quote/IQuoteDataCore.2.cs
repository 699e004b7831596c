/*
 * Lets background services call the quote data core through one interface, covering connection
 * control, data requests, push subscriptions and CBAS reporting. Request methods return a Task of
 * a typed reply interface. Where no typed reply exists, they return the raw IDataResponseV2 or
 * IDataResponseV3. Subscribe methods return IPushJob handles: updates arrive through each job's
 * Pushed event, and Stop is the only method a job declares. Many requests come as overloads that
 * differ only in how the time range or the set of securities is given.
 */
using GalvaRia.Interface.Cbas;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;

namespace GalvaRia.Interface.Quote;

/// <summary>
/// 行情数据核心接口
/// 用于后台服务通过接口解耦调用 QuoteDataCore，避免直接引用 GalvaRia.Data.Service
/// </summary>
public interface IQuoteDataCore
{
    /// <summary>
    /// 重新读取当前域工作文件夹下的行情服务器列表并重新连接。
    /// </summary>
    void ReloadWorkspaceConfig();

    /// <summary>
    /// 发起行情连接，默认走 connect click 语义。
    /// </summary>
    Task<bool> ConnectAsync();

    /// <summary>
    /// Overload taking the end time as a DateTime. Because date, is_detail and filter default to
    /// null, false and null, callers may pass only the first four arguments.
    /// </summary>
    Task<IHistoryTradeReplyData> RequestTradeHistoryV2(Security security, DateTime endtime, int count,
        ICollection<QuoteField> fields, string? date = null, bool is_detail = false, string? filter = null);
    /// <summary>
    /// Same request with the end time as an int; the compiler picks between the two overloads from
    /// the type of endtime.
    /// </summary>
    Task<IHistoryTradeReplyData> RequestTradeHistoryV2(Security security, int endtime, int count,
        ICollection<QuoteField> fields, string? date = null, bool is_detail = false, string? filter = null);

    /// <summary>
    /// Single-security form. The reply is still a dictionary keyed by Security, so callers look up
    /// their one security in it.
    /// </summary>
    Task<IRealTimeReplyData> RequestRealtimeV2(Security security, IEnumerable<QuoteField> req_fields);
    /// <summary>
    /// Batch form that returns one IRealTimeReplyData whose data is keyed by Security for the given
    /// securities.
    /// </summary>
    Task<IRealTimeReplyData> RequestRealtimeV2(IEnumerable<Security> securities, IEnumerable<QuoteField> req_fields);
    // G2E086109E6DA4C09672C996D100A383D
    Task<string> RequestTodayTimeInfoV2(Security security);
    //D标识登记
    //新增
    Task<string> AddDiyArbitrageAsyncV3(string contractDetail, string contractName, uint digits);
    //修改
    Task<string> ModifyDiyArbitrageAsyncV3(string contractCode, string contractDetail, string contractName, uint digits);
    //删除
    Task<string> DeleteDiyArbitrageAsyncV3(string contractCode);
    //列表
    Task<string> RequestDiyArbitrageListAsyncV3();
    //异动挂牌
    Task<ITrendReplyData> RequestTrendV2(int reuqest_id, Security security, string date, IEnumerable<QuoteField> fields);
    /// <summary>
    /// Unlike the overload above, this one takes no request id and returns a sequence of trend
    /// replies instead of a single one.
    /// </summary>
    Task<IEnumerable<ITrendReplyData>> RequestTrendV2(Security security, string date, IEnumerable<QuoteField> fields);
    //行情图表
    Task<ICandleReplyData> RequestCandleV2(Security security, Period period, long count, string end_time,
        IEnumerable<QuoteField> fields, RightArgs rights_args);
    /// <summary>
    /// Range form bounded by start_time and end_time strings instead of a count ending at end_time;
    /// rights_args is required in both forms.
    /// </summary>
    Task<ICandleReplyData> RequestCandleV2(Security security, Period period, string start_time, string end_time,
        IEnumerable<QuoteField> fields, RightArgs rights_args);
    //排名契合相关股票查询
    Task<ISortedCollectionData> RequestSortedSecuritiesV2(IEnumerable<Security> securities, SortArgs sort_args);
    //板块排名
    Task<ISortedCollectionData> RequestSortedCollectionV2(int block_id, SortArgs sort_args);
    /// <summary>
    /// Returns the raw IDataResponseV2 rather than ISortedCollectionData, so callers read the
    /// result through GetRows.
    /// </summary>
    Task<IDataResponseV2> RequestSortedBlockContentV2(int block_id, int sort_begin, int sort_count,
        QuoteField sort_field, SortOrder sort_order);
    //市场排名
    Task<ISortedCollectionData> RequestMarketSecurityListV2(Market market, int sort_begin, int sort_count,
        QuoteField sort_field, SortOrder sort_order);
    /// <summary>
    /// Multi-market form taking a List of markets. Unlike the single-market call above, it returns
    /// the raw IDataResponseV2.
    /// </summary>
    Task<IDataResponseV2> RequestMarketsSecurityListV2Async(List<Market> marketList, int sortBegin, int sortCount, QuoteField sortField, SortOrder sortOrder);
    //相关股票
    Task<ISortedCollectionData> RequestRelatedSecuritiesV2(Security security, int sort_begin, int sort_count,
        QuoteField sort_field, SortOrder sort_order);
    //证券输入匹配
    Task<ICodeListReplyData> RequestQuerySecuritiesV2(string query_key);
    //盘口500档
    Task<IAllRankOrderReplyDataV2> RequestBidAsk500Rank(Security security);
    //分时成交
    Task<ITransactionDetailReplyData> RequestTransactionDetailV2(Security security, IEnumerable<QuoteField> fields, DateTime start_time, DateTime end_time);
    /// <summary>
    /// Count form that takes a number of records and an end_time instead of a start and end pair.
    /// </summary>
    Task<ITransactionDetailReplyData> RequestTransactionDetailV2(Security security, IEnumerable<QuoteField> fields, int Count, DateTime end_time);
    /// <summary>
    /// Same start-to-end request as the DateTime form, but with both bounds given as long values.
    /// </summary>
    Task<ITransactionDetailReplyData> RequestTransactionDetailV2(Security security, IEnumerable<QuoteField> fields, long start_time, long end_time);

    //BriefInfo推送
    Task<IInfoServerFileReplyData> RequestInfoServerFileBase64V2(string base64_path);
    /// <summary>
    /// Plain path form. The overload above takes the path already Base64-encoded, and the one below
    /// takes a numeric file id.
    /// </summary>
    Task<IInfoServerFileReplyData> RequestInfoServerFileV2(string path);

    //外链链接
    Task<IInfoServerFileReplyData> RequestStockLinkV2();
    /// <summary>
    /// Takes both the market and the time index as strings, and the reply comes back untyped as
    /// IDataResponseV2.
    /// </summary>
    Task<IDataResponseV2> RequestMarketCheck(string market, string timeIndex);

    //RequestInfoServerFile 请求服务器文件资讯 文件ID方式
    Task<IInfoServerFileReplyData> RequestInfoServerFileV2(uint file_id);
    /// <summary>
    /// Takes start and end as strings and returns the same IRealTimeReplyData shape as
    /// RequestRealtimeV2.
    /// </summary>
    Task<IRealTimeReplyData> RequestUSABeforeOrAfterV2(Security security, string start, string end, IEnumerable<QuoteField> fields);

    //获取市场audioTimeIni文件
    Task<IDataResponseV2> RequestMarketIniFileV2(Market market, int versionFlag = 0);
    //请求证券行业名称
    Task<IDataResponseV2> RequestIndustryNameV2(IEnumerable<Security> securities);
    //请求证券所属行业详细
    Task<IDataResponseV2> RequestBelongIndustryNameV2(IEnumerable<Security> securities);
    //请求快捷股票关联内容
    Task<IDataResponseV2> RequestFutureLinkedSecuritiesV2(IEnumerable<Security> securities);
    //请求证券所属板块
    Task<IDataResponseV2> RequestSecurityBlockNamesV2(Security security);
    //请求快捷股票内容
    Task<IDataResponseV2> RequestFutureStockRelativeContentV2();
    //请求股票对应的AH股内容
    Task<IDataResponseV2> RequestAHRelativeSecurityV2(Security security);
    //请求板块内容
    Task<IDataResponseV2> RequestBlockContentV2(uint block_id);
    //请求板块名称查找板块
    Task<IDataResponseV2> RequestBlockIDV2(string block_name);

    //查询te
    Task<IInfoReplyData> RequestInfoMinesHistoryDetailV2(Security security, DateTime start_time, DateTime end_time);

    //查询特色摘要
    Task<IInfoReplyData> RequestRealtimeInfoMinesHistoryV2(Security security);

    //查询特色摘要详情
    Task<IInfoReplyData> RequestRealtimeInfoMinesDetailsV2(Security security);

    //查询特色摘要标签
    Task<IInfoReplyData> RequestRealtimeInfoMinesV2(Security security);
    /// <summary>
    /// Takes raw code strings rather than Security objects; the reply exposes only a list of
    /// Security.
    /// </summary>
    Task<ISearchLikeSecurityReplyData> RequestFuzzySecurityV2(IEnumerable<string> codes);
    //分价表
    Task<IPriceVolumeStatusReplyData> RequestPriceVolumeDistributionV2(Security security, IEnumerable<QuoteField> fields);
    /// <summary>
    /// Combines sort arguments (SortId, Sortorder as a string, SortBegin, SortCount) with a
    /// ValidBegin to ValidEnd window given as long values.
    /// </summary>
    Task<IContributionReplyData> RequestContributionV2(Security security, int SortId, string Sortorder, int SortBegin, int SortCount, long ValidBegin, long ValidEnd, IEnumerable<QuoteField> fields);
    /// <summary>
    /// Takes a market and a max_count. The reply exposes event items plus a data_ex field
    /// dictionary.
    /// </summary>
    Task<IUnusualEventReplyData> RequestShortTermEventsV2(Market market, int max_count);

    //获取Level2实时数据
    Task<IDataResponseV2> RequestLevel2Data(int request_id, Security security, string start);
    //开启期权阿尔法
    Task<IRealTimeReplyData> RequestOptionArg(IEnumerable<Security> securities, IEnumerable<QuoteField> fields);
    /// <summary>
    /// Market-plus-codes form of the call above, for callers that hold codes without having built
    /// Security objects.
    /// </summary>
    Task<IRealTimeReplyData> RequestOptionArg(Market market,
                                              IEnumerable<Code> codes,
                                               IEnumerable<QuoteField> fields);

    /// <summary>
    /// Same as RequestQuerySecuritiesV2, but with a needmarket string passed alongside the query
    /// key.
    /// </summary>
    Task<ICodeListReplyData> RequestQuerySecuritiesWithMarketV2(string query_key, string needmarket);

    //资讯单股
    Task<IInfoReplyData> RequestSecurityInfoListV2(Security security, InfoType info_field);

    //资讯单股支持分页
    Task<IInfoReplyData> RequestSecurityInfoListV2(Security security, InfoType info_field, DateTime start, int summary = 0);

    //请求十档盘口逐档数据
    Task<ILevel2OrderData> RequestLevel2OredrV2(Security security, ICollection<QuoteField> fields, bool isCheckNew = false);
    /// <summary>
    /// The caller supplies requestId here, as it supplies SubscribeId to SubscribeLevel2Order
    /// below.
    /// </summary>
    Task<IDataResponseV2> RequestLevel2OneByeOneV2(int requestId, Security security, ICollection<QuoteField> fields);

    //Vip资金流向请求
    IPushJob<IDataResponseV2> SubscribeCapitalFlowV2(Security sec,IEnumerable<QuoteField> fields);

    //先锋大单订阅 
    IPushJob<IDataResponseV3> SubscribeBigTradeV3(Market market, IEnumerable<Code> codes, string action,int LowerLimit);

    /// <summary>
    /// Each subscription in this group returns its own IPushJob, whose Pushed event delivers
    /// IDataResponseV2 payloads.
    /// </summary>
    IPushJob<IDataResponseV2> SubscribeLevel2RankV2(int requestid, Security sec);
    IPushJob<IDataResponseV2> SubscribeTASTradeHistoryV2(Security sec, IEnumerable<QuoteField> fields);
    IPushJob<IDataResponseV2> SubscribeTraderDetailV2(Security sec, IEnumerable<QuoteField> fields);
    /// <summary>
    /// Subscription counterpart of RequestBidAsk500Rank. It takes a field list, which the request
    /// form does not.
    /// </summary>
    IPushJob<IDataResponseV2> SubscribeBidAsk500Rank(Security sec, IEnumerable<QuoteField> fields);
    /// <summary>
    /// Market-wide subscription paired with RequestShortTermEventsV2; unlike the request form, it
    /// takes no max_count.
    /// </summary>
    IPushJob<IDataResponseV2> SubscribeShortTermEventsV2(Market market);

    /// <summary>
    /// Returns an IInfoTree, whose nodes are read by integer id.
    /// </summary>
    Task<IInfoTree> RequestInfoTreeV2();
    /// <summary>
    /// Takes a caller-supplied SubscribeId in addition to the security and field collection.
    /// </summary>
    IPushJob<IDataResponseV2> SubscribeLevel2Order(int SubscribeId, Security security, ICollection<QuoteField> fields);
    /// <summary>
    /// 上报单点 CBAS 事件。
    /// </summary>
    Task ReportCbasAsync(CbasEventReport report);
    /// <summary>
    /// 推送CBAS统计值
    /// </summary>
    /// <param name="value"></param>
    /// <param name="isRightNow"></param>
    /// <returns></returns>
    Task PushCbas(string value, bool isRightNow);
    /// <summary>
    /// Variant of PushCbas that takes no isRightNow flag.
    /// </summary>
    Task PushCbasC13(string value);
    /// <summary>
    /// Hardware variant that carries the same isRightNow flag as PushCbas.
    /// </summary>
    Task PushHardwareCbas(string value, bool isRightNow);
    /// <summary>
    /// Takes a raw byte buffer instead of a string value.
    /// </summary>
    Task PushC8Cbas(byte[] bufferBytes);


    //超级资金
    Task<IDataResponseV3> RequestSuperCashV3(Market market, IEnumerable<Code> codes,int LowerLimit);
    //历史订单明细
    Task<IDataResponseV3> RequsetOrderDetailV3(Security sec, long orderbumb);
    //期货监控
    Task<IFutureWatchAssistDataV3> RequestFuturesWatchAssistV3(Market market, string startTime, string endTime);
    //期货监控-合约选择历史
    Task<IFutureWatchAssistDataV3> RequestOptionWatchAssistV3Async(Market market, string startTime, string endTime, int maxCount);
    //期货监控-企划订阅
    IPushJob<IDataResponseV3> SubscribeFuturesWatchAssistEventsV3(Market market, bool isSub);
    //基本请求-V2版
    Task<IDataResponseV2> RequestV2(string reqinfo);
    //基本请求-V3版
    Task<IDataResponseV3> RequestV3(string reqinfo);
    /// <summary>
    /// Delivers ITrendPushData, which is a different type from the ITrendReplyData returned by
    /// RequestTrendV2.
    /// </summary>
    IPushJob<ITrendPushData> SubscribeTrendV2(Security security, ICollection<QuoteField> fields);
    IPushJob<IDataResponseV2> SubscribeBidV2(Security security, ICollection<QuoteField> fields);
    /// <summary>
    /// The push payload has the same IHistoryTradeReplyData type that RequestTradeHistoryV2
    /// returns, so one reader can handle both.
    /// </summary>
    IPushJob<IHistoryTradeReplyData> SubscribeTradeHistoryV2(Security sec, IEnumerable<QuoteField> fields);

    IPushJob<IRealTimePushData> SubscribeRealtimeV2(Security sec, IEnumerable<QuoteField> req_fields);
    /// <summary>
    /// Batch form that returns a sequence of push jobs rather than one, each with its own Pushed
    /// event and Stop.
    /// </summary>
    IEnumerable<IPushJob<IRealTimePushData>> SubscribeRealtimeV2(IEnumerable<Security> securities, IEnumerable<QuoteField> Reqfields);
    // 创建分时图数据 - 返回排序后的数据
    ITrendReplyData CreateTrendData(List<TrendReplyDataItem> data, Dictionary<QuoteField, FieldValue> data_ex);
}

/*
 * Builds every absolute HTTP address the client uses by joining a base address, chosen by host
 * kind, with an endpoint path. Two static tables feed it: Hosts maps each HttpHostKind to a
 * scheme-and-domain prefix, and EndpointTemplates pairs each UrlType with a host kind and a path.
 * During type initialization, BuildReplaceUrls walks the templates and calls BuildUrl for each
 * one, storing the result in ReplaceUrls; the three standalone page properties call BuildUrl
 * directly. Static initializers run in textual order, so Hosts and EndpointTemplates must stay
 * declared above every property that calls BuildUrl, or BuildUrl would read a still-null Hosts.
 * Placeholders such as {0} pass through unchanged for callers to fill in later.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;

namespace GalvaRia.Http;
/// <summary>
/// HTTP接口地址集中配置。
/// </summary>
public static class HttpUrls
{
    /// <summary>
    /// 把 <see cref="EndpointTemplates" /> 中的每个端点模板按宿主拼出完整 URL，组装成 <c>UrlType → URL</c> 映射表。
    /// </summary>
    /// <returns>只读的 <c>UrlType → URL</c> 映射。</returns>
    /// <exception cref="InvalidOperationException">模板引用的 <see cref="HttpHostKind" /> 未在 <c>Hosts</c> 中注册时抛出。</exception>
    private static IReadOnlyDictionary<UrlType, string> BuildReplaceUrls()
    {
        // The map is filled once with one entry per template key, so its keys are exactly those of
        // EndpointTemplates. Any UrlType member without a template is simply absent, and reading
        // it through the indexer raises KeyNotFoundException rather than returning an empty
        // address. The result is built before ReplaceUrls is assigned, so no caller can ever see a
        // half-filled table.
        var result = new Dictionary<UrlType, string>();
        // Each KeyValuePair is deconstructed into its key and template. Dictionary enumeration
        // order is unspecified, but that has no effect here because every result is stored under
        // its own key. The template table is filled with indexer assignments, so a UrlType listed
        // twice there keeps only its later entry, and that is the entry seen here.
        foreach (var (urlType, template) in EndpointTemplates)
        {
            // BuildUrl throws on the first template whose host kind has no entry in Hosts, which
            // aborts the whole build. Because this runs inside a static initializer, the exception
            // reaches callers as a TypeInitializationException on their first access to HttpUrls,
            // and every later access to the type fails the same way. A new HttpHostKind therefore
            // needs a Hosts entry before any template uses it.
            result[urlType] = BuildUrl(template);
        }
        return result;
    }

    /// <summary>
    /// 将模板中的宿主前缀替换为实际的 URL 字符串。
    /// </summary>
    /// <param name="template">包含宿主类型与路径的模板。</param>
    /// <returns>完整的 URL 字符串。</returns>
    /// <exception cref="InvalidOperationException">模板引用的 <see cref="HttpHostKind" /> 未在 <c>Hosts</c> 中注册时抛出。</exception>
    private static string BuildUrl(HttpEndpointTemplate template)
    {
        return Hosts.TryGetValue(template.Host, out string? host)
            ? host + template.PathTemplate
            : throw new InvalidOperationException($"No HTTP host registered for {template.Host}.");
    }

    /// <summary>
    /// 宿主前缀表：将 <see cref="HttpHostKind" /> 映射到具体的基础 URL（不含尾部斜杠）。
    /// </summary>
    private static readonly FrozenDictionary<HttpHostKind, string> Hosts = new Dictionary<HttpHostKind, string>
    {
        [HttpHostKind.HqStats] = "https://hqstats.markets.example",
        [HttpHostKind.FtApiHttps] = "https://ftapi.markets.example",
        [HttpHostKind.FtApiHttp] = "http://ftapi.markets.example",
        [HttpHostKind.FuPage] = "https://fupage.markets.example",
        [HttpHostKind.FuturesTest] = "https://futures-test.markets.example",
        [HttpHostKind.Sp] = "https://sp.markets.example",
        [HttpHostKind.ThsiAvatar] = "http://u.avatars.example",
        [HttpHostKind.JalsavanCircle] = "https://t.markets.example",
        [HttpHostKind.Upass] = "https://upass.markets.example",
        [HttpHostKind.Help] = "http://help.markets.example",
        [HttpHostKind.News] = "https://news.markets.example",
        [HttpHostKind.Iwencai] = "https://www.search.example",
        [HttpHostKind.Dataq] = "https://dataq.markets.example",
        [HttpHostKind.StockAi] = "https://ai.markets.example",
        [HttpHostKind.StockNews] = "https://zx.markets.example",
        [HttpHostKind.StockFlow] = "https://flow.markets.example",
        [HttpHostKind.Eq] = "https://eq.markets.example",
        [HttpHostKind.StockCloud] = "https://cloud.markets.example",
        [HttpHostKind.GoodsFu] = "https://goodsfu.markets.example",
        [HttpHostKind.SimulationGateway] = "https://moni.markets.example",
        [HttpHostKind.Dq] = "https://dq.markets.example",
        [HttpHostKind.Ugc] = "https://ugc.markets.example",
        [HttpHostKind.Cs] = "https://cs.markets.example",
        [HttpHostKind.SelfStock] = "http://selfstock.markets.example",
        [HttpHostKind.Basic] = "https://basic.markets.example",
        [HttpHostKind.StockData] = "https://data.markets.example",
        [HttpHostKind.Fund] = "https://fund.markets.example",
        [HttpHostKind.ApiGate] = "https://apigate.markets.example",
        [HttpHostKind.Capital] = "https://capital.partner.example",
        [HttpHostKind.DrawLine] = "https://drawline.markets.example",
        [HttpHostKind.Comment] = "https://comment.markets.example",
        [HttpHostKind.Mams] = "https://mams.markets.example",
        [HttpHostKind.IndicatorSquare] = "https://indicator.markets.example",
        [HttpHostKind.IndicatorAlert] = "https://indicator.markets.example",
        [HttpHostKind.IndicatorAlertApi] = "https://indicator.markets.example",
        [HttpHostKind.Push] = "https://push.markets.example",
    }.ToFrozenDictionary();

    /// <summary>
    /// <see cref="UrlType" /> → 端点模板（宿主 + 路径）。
    /// </summary>
    private static readonly IReadOnlyDictionary<UrlType, HttpEndpointTemplate> EndpointTemplates = new Dictionary<UrlType, HttpEndpointTemplate>
    {
        [UrlType.SimulateMatchAccountUrl] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/simulation/official_match/v1/user_match"),
        [UrlType.BasisDataQueryUrl] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/market/v1/basisData/getTrendData?contract={0}&spotIndexId={1}"),
        [UrlType.BaseBasisUrl] = new(HttpHostKind.FuPage, "/projects/pc/basisanalysis/details.html?code={0}&theme={1}"),
        [UrlType.FeedBackUrl] = new(HttpHostKind.Sp, "/feedback/dist/index.html?border=0&entry=1926#/home"),
        [UrlType.FeedBackDetailUrl] = new(HttpHostKind.Sp, "/feedback/dist/index.html?border=0&entry=1926#/myFeedback"),
        [UrlType.CommunityUrl] = new(HttpHostKind.FuPage, "/community/pc/ften.html?code={0}&tagName={1}&market={2}"),
        [UrlType.DrawLineCommunityUrl] = new(HttpHostKind.FuPage, "/community/pc/ften-drawline.html?market={0}&hqCode={1}"),
        [UrlType.UserPersonalPageUrl] = new(HttpHostKind.FuPage, "/community/pc/ucenter.html?userId={0}"),
        [UrlType.UserAvatarUrl] = new(HttpHostKind.ThsiAvatar, "/avatar/{0}/{1}.gif"),
        [UrlType.CircleUrl] = new(HttpHostKind.JalsavanCircle, "/circle/187014/"),
        [UrlType.RegisterAndBind] = new(HttpHostKind.Upass, "/register/active"),
        [UrlType.UrlCommunityUploadImg] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/news/v1/community/uploadSnsSpace"),
        [UrlType.UrlCommunityWithImg] = new(HttpHostKind.FuPage, "/community/pc/editor.html?code={0}&tagName={1}&img={2}"),
        [UrlType.Main2Url] = new(HttpHostKind.Help, "/faq/front/1/main#2-登录失败"),
        [UrlType.Main1Url] = new(HttpHostKind.Help, "/faq/front/1/main#1-联系我们"),
        [UrlType.FuturesNewsUrl] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/news/time_news/v1/news_list?code={0}&page={1}&page_size={2}&market_id={3}&review_version=false"),
        [UrlType.ForeignFuturesNewsUrl] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/news/v1/news/jalsavanNews?market=qh&code={0}&pageNum={1}"),
        [UrlType.ForeignFuturesUrl] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/market/abroad_quote/v2/get_config?type=pcAbroad"),
        [UrlType.UrlDelayedVariety] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/market/outer_disc/v1/delayed_variety"),
        [UrlType.IndustryUrl] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/data/quote_tab/v1/config?type=domestic"),
        [UrlType.UrlCommodityIndexVariety] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/market/variety/v1/commodity_index_variety"),
        [UrlType.FInfoIndexUrl] = new(HttpHostKind.GoodsFu, string.Empty),
        [UrlType.NewsSearchUrl] = new(HttpHostKind.Iwencai, "/gateway/mobilesearch/comprehensive/search"),
        [UrlType.StockConnectSnapshotUrl] = new(HttpHostKind.Dataq, "/fetch-data-server/fetch/v1/specific_data"),
        [UrlType.SecurityHistorySnapshotUrl] = new(HttpHostKind.Dataq, "/fetch-data-server/fetch/v1/specific_data"),
        [UrlType.StockFinancialSnapshotUrl] = new(HttpHostKind.ApiGate, "/proxy/f10/arsenal/finance/stock/index/list/?code={0}"),
        [UrlType.StockFinancialInsightsUrl] = new(HttpHostKind.StockAi, "/java-extended-api/stockanalysis/get_stock_finance_by_code?stock_code={0}"),
        [UrlType.StockLimitUpGeneUrl] = new(HttpHostKind.StockAi, "/transfer/index/index/?app=21&code={0}"),
        [UrlType.ListedIpoUrl] = new(HttpHostKind.StockAi, "/transfer/newshare/getlaunched"),
        [UrlType.PendingIpoUrl] = new(HttpHostKind.StockAi, "/transfer/newshare/geturban"),
        [UrlType.StockHoldingFundsUrl] = new(HttpHostKind.Eq, "/open/api/fund_share/v1/stock/{0}/{1}/{2}/all/list?page_num={3}&page_size=100&field=3&sort=2"),
        [UrlType.StockIndexConstituentsUrl] = new(HttpHostKind.StockNews, "/globalindex/astock/stocks?indexcode={0}"),
        [UrlType.FundStockHoldingsUrl] = new(HttpHostKind.Eq, "/open/api/etf_tab/v1/fund/stock/list?market={0}&stockcode={1}&limit=5000&order_type=1"),
        [UrlType.SectorIntroductionUrl] = new(HttpHostKind.Dataq, "/fetch-data-server/fetch/v1/specific_data"),
        [UrlType.MarketBreadthDistributionUrl] = new(HttpHostKind.ApiGate, "/d/platform/marketinfo/overview/distribution/v3?date={0}"),
        [UrlType.MarketLimitPoolUrl] = new(HttpHostKind.Dq, "/fuyao/pc_privotec_ztjj/focus_limit_up/v1/change-table?strategy={0}&filter={1}&date={2}&field={3}&orderField={4}&orderType={5}&limit={6}&page={7}"),
        [UrlType.MarketStrengthTrendUrl] = new(HttpHostKind.Dq, "/fuyao/ext_quote_uplimit_down/extquote_updown/v1/query_data?date={0}"),
        [UrlType.MarketLimitStatisticsUrl] = new(HttpHostKind.HqStats, "/app.php?appname=ztbx&date={0}"),
        [UrlType.BlockRotationRanksUrl] = new(HttpHostKind.Eq, "/pick/block/block_hotspot/hotspot/v1/hot_block_list?type={0}&field={1}&block_num={2}"),
        [UrlType.StockBlockCatalogUrl] = new(HttpHostKind.StockCloud, "/storage/stockblock_jalsavan/privotec_union8/&storetype~1&version~1&reqtype~download"),
        [UrlType.ConceptSubdivisionSnapshotUrl] = new(HttpHostKind.Dataq, "/fetch-data-server/fetch/v1/specific_data"),
        [UrlType.StockConnectIntervalUrl] = new(HttpHostKind.Dataq, "/fetch-data-server/fetch/v1/interval_data"),
        [UrlType.DailySignContentUrl] = new(HttpHostKind.StockAi, "/java-extended-api/dailysign/todaydata"),
        [UrlType.DailySignTrendUrl] = new(HttpHostKind.StockAi, "/java-extended-api/dailysign/todaytrend"),
        [UrlType.MarketChangeDataUrl] = new(HttpHostKind.Eq, "/dpyddata/apidata_{0}.txt"),
        [UrlType.StockNewsTimelineUrl] = new(HttpHostKind.StockFlow, "/pc/timeline/v1/base/{0}/{1}/{2}/{3}/0"),
        [UrlType.StockNewsResearchUrl] = new(HttpHostKind.StockFlow, "/pc/timeline/v1/report/{0}/{1}/{2}/0"),
        [UrlType.HourScrollUrl] = new(HttpHostKind.News, "/clientinfo/24hourscroll.html"),
        [UrlType.FinancialHeadlinesUrl] = new(HttpHostKind.News, "/clientinfo/finance.html"),
        [UrlType.MacroeconomicUrl] = new(HttpHostKind.News, "/cjzx_list/"),
        [UrlType.PositionBasisFieldUrl] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/market/v1/basisData/getContractList?contract={0}"),
        [UrlType.UrlIndustryChain] = new(HttpHostKind.FuPage, "/industry-chain/index.html?code={0}&pc=qht&theme={1}"),
        [UrlType.UrlCompanyInfo] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/trade/v1/futures/company/list"),
        [UrlType.UrlCompanyNotice] = new(HttpHostKind.FtApiHttps, "/ljapi/futures/notice/recent/?qsid={0}&wtid=6675&platform=pc"),
        [UrlType.GetMoNiAccountUrl] = new(HttpHostKind.SimulationGateway, "/simulation-gateway/futures/login"),
        [UrlType.VarietyInfoUrl] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/market/variety_option/v1/aggregation"),
        [UrlType.LoginRisk] = new(HttpHostKind.Upass, "/hawkeye/client?ttype=PC&dpass={0}&did={1}&ukey={2}&uver={3}&disposeid={4}&minfo={5}"),
        [UrlType.OperationUrl] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/data/access_layer/v2/automenu/pc_operationurl"),
        [UrlType.OptionKindInfoUrl] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/trade/pc_config/v1/pc_option_config"),
        [UrlType.UrlFuturesCompanyDetail] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/trade/pc_config/v1/pc_all_company"),
        [UrlType.UrlGetConditionSDKSupport] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/trade/pc_config/v1/pc_sdk_condition_config"),
        [UrlType.UrlConditionSignStatus] = new(HttpHostKind.Comment, "/ljapi/futures/riskevaluat/status/?userid={0}&tradeaccount={1}&qsid={2}&wtid={3}"),
        [UrlType.UrlConditionSignSubmit] = new(HttpHostKind.Comment, "/ljapi/futures/riskevaluat/sign/?userid={0}&tradeaccount={1}&qsid={2}&wtid={3}&answer={4}&deviceid={5}&intervaltime={6}&signCondition=1"),
        [UrlType.UrlConditionSignBind] = new(HttpHostKind.Comment, "/ljapi/futures/riskevaluat/bind/?userid={0}&useraccount={1}&tradeaccount={2}&qsid={3}&wtid={4}&deviceid={5}"),
        [UrlType.UrlConditionRiskAgreement] = new(HttpHostKind.Comment, "/futures/riskagreement/index.html#showButton=true&type=pc&version={0}"),
        [UrlType.UrlCloudServiceRiskDisclosure] = new(HttpHostKind.Mams, "/new/server/html/51829.html"),
        [UrlType.UrlFileInfoDownloadV2] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/trade/pc_config/v1/pc_file/download?file_key={0}"),
        [UrlType.UrlGetFileInfo] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/trade/pc_config/v1/pc_file/info?file_key={0}"),
        [UrlType.UrlVersion] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/trade/pc_config/v1/pc_all_company_version"),
        [UrlType.MaincontractUrl] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/market/v1/contract/getMainContractList?api_version=v2"),
        [UrlType.MaincontractDetatilUrl] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/market/v1/contract/getMainContractDetailList"),
        [UrlType.TradeDayAndTimeUrl] = new(HttpHostKind.Dq, "/fuyao/trend_linkage_trading_date/trade/v1/base/data_time?code={0}&new_market={1}&start={2}&end={3}"),
        [UrlType.FinancialCalendarUrl] = new(HttpHostKind.FuPage, "/financialcalendar/pc.html?theme={0}"),
        [UrlType.CMEKindTypeUrl] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/market/variety/v1/outer_disc"),
        [UrlType.CMENewsUrl] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/news/v2/news/jalsavan_news?market={0}&code={1}"),
        [UrlType.CommodityVarietyInfoListUrl] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/market/v1/spotPrice/getSpotCategory"),
        [UrlType.CommodityPriceListUrl] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/market/v1/spotPrice/getSpotPriceByConditions?variety={0}&spotIndexId={1}&num={2}&type={3}"),
        [UrlType.FedWatch] = new(HttpHostKind.FuPage, "/futures-frontend-kamis-renderer/index.0.3.6.html?token=K9CMjE5ODkB5"),
        [UrlType.CenterBankExpress] = new(HttpHostKind.FuPage, "/futures-frontend-kamis-renderer/index.0.3.6.html?token=K4AMjA2NjkB5"),
        [UrlType.CookieUrl] = new(HttpHostKind.Upass, "/docookie2.php?userid={0}&sessionid={1}&signvalid={2}"),
        [UrlType.InactiveContractInfo] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/market/contract/v2/inactive"),
        [UrlType.ContractExpirationDate] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/market/v1/contract/cn/tradeContract"),
        [UrlType.UgcKVQueryUrl] = new(HttpHostKind.Ugc, "/optdata/common_config/open/api/collection/v1/query/{0}"),
        [UrlType.UgcKVModifyUrl] = new(HttpHostKind.Ugc, "/optdata/common_config/open/api/collection/v1/put/{0}"),
        [UrlType.IndicatorExtrasListMetaUrl] = new(HttpHostKind.Ugc, "/optdata/common_config/open/api/v1/storage/indicatorextras/list_meta"),
        [UrlType.IndicatorExtrasFindBatchUrl] = new(HttpHostKind.Ugc, "/optdata/common_config/open/api/v1/storage/indicatorextras/find_batch"),
        [UrlType.IndicatorExtrasSaveUrl] = new(HttpHostKind.Ugc, "/optdata/common_config/open/api/v2/storage/indicatorextras/save"),
        [UrlType.IndicatorExtrasDeleteBatchUrl] = new(HttpHostKind.Ugc, "/optdata/common_config/open/api/v1/storage/indicatorextras/delete_batch"),
        [UrlType.AllCodeInofUrl] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/market/code_db/v1/all_data_info"),
        [UrlType.UpdateCodeInofUrl] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/market/code_db/v1/increment?updateTime={0}&apiVersion={1}"),
        [UrlType.GetMainContractSpotPrice] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/market/v1/basisData/getMainLinkList"),
        [UrlType.AccountStorageUrl] = new(HttpHostKind.Cs, "/multiStorage"),
        [UrlType.ForgetUrl] = new(HttpHostKind.Upass, "/lostpass/index/"),
        [UrlType.QQUrl] = new(HttpHostKind.Upass, "/third?platform=pc&type=qq"),
        [UrlType.RegisterUrl] = new(HttpHostKind.Upass, "/register?act=enter_client&guid=&qsid={0}&autoreg=0&version={1}&product=S01&ruserid=&source="),
        [UrlType.NewRegisterUrl] = new(HttpHostKind.Upass, "/register?act=enter_client&guname={0}&guserid={1}"),
        [UrlType.GuestRegisterUrl] = new(HttpHostKind.Upass, "/wechatlogin/wxscanyk?act=enter_client&guid=&qsid={0}&autoreg=0&version={1}&product=S01&ruserid=&source=&guname={2}&guserid={3}&platform=qh_client"),
        [UrlType.ScanUrl] = new(HttpHostKind.Upass, "/scan"),
        [UrlType.SmsloginUrl] = new(HttpHostKind.Upass, "/smslogin"),
        [UrlType.WeiboUrl] = new(HttpHostKind.Upass, "/third?platform=pc&type=weibo"),
        [UrlType.WeixinUrl] = new(HttpHostKind.Upass, "/wechatlogin/wxScanLogin?platform=qh_client"),
        [UrlType.OutDiscRelatedSecurity] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/market/outer_disc/v1/related_config_list?market={0}&variety={1}&platform=FUTURES"),
        [UrlType.CMRIndustryChainUrl] = new(HttpHostKind.FuPage, "/industry-chain/outside.html?marketid={0}&code={1}&pc=qht&theme={2}"),
        [UrlType.OptionContractBriefUrl] = new(HttpHostKind.FuPage, "/projects/m/contract-brief/index.html?code={0}&pc=qht&theme={1}"),
        [UrlType.FuturesChainsWeb] = new(HttpHostKind.FuPage, "/projects/m/glpz/view/pc-index.html?market={0}&code={1}"),
        [UrlType.BasicF10HomeUrl] = new(HttpHostKind.Basic, "/"),
        [UrlType.StockAiF10PageUrl] = new(HttpHostKind.StockData, "/f10-pluto/index.html?code={0}&market={1}&client=mac#/main"),
        [UrlType.StockAiF10AvailabilityUrl] = new(HttpHostKind.StockData, "/basicapi/visual/ai_f10/v2/app?code={0}&market={1}&engine=default"),
        [UrlType.StockForumUrl] = new(HttpHostKind.JalsavanCircle, "/m/guba/{0}/{1}"),
        [UrlType.FundF10HomeUrl] = new(HttpHostKind.Fund, "/pc/{0}/"),
        [UrlType.UrlAccountOpen] = new(HttpHostKind.FuPage, "/projects/pc/account-open/index.html"),
        [UrlType.OptionAnalysisPageUrl] = new(HttpHostKind.FuPage, "/futures-projects/normal/option-analysis/index.html"),
        [UrlType.OptionScanPageUrl] = new(HttpHostKind.FuPage, "/futures-projects/normal/option-analysis/value-scan.html"),
        [UrlType.OptionMarketOverviewPageUrl] = new(HttpHostKind.FuPage, "/futures-projects/normal/option-overview/index.html"),
        [UrlType.PositionAnalysisPageUrl] = new(HttpHostKind.FuPage, "/futures-projects/normal/position-analysis-mac/index.html?tab=rank&code={0}"),
        [UrlType.TransferHistoryPageUrl] = new(HttpHostKind.FuPage, "/futures-projects/normal/transfer-history/index.html"),
        [UrlType.SectorHeatmapPageUrl] = new(HttpHostKind.FuPage, "/futures-projects/normal/sector-heatmap/index.html"),
        [UrlType.AccountAnalysisGrayScale] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/account/config/v1/gray_scale"),
        [UrlType.AccountAnalysisPermission] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/account/pc/account_analysis/v1/account_permission"),
        [UrlType.AccountAnalysisSignPermission] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/account/pc/account_analysis/v1/sign_permission"),
        [UrlType.AccountAnalysisFirstUploadDate] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/account/pc/account_analysis/v1/first_upload_date"),
        [UrlType.AccountAnalysisCalculateStatus] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/account/pc/account_analysis/v1/calculate_status"),
        [UrlType.AccountAnalysisLuaVersion] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/account/config/v1/lua_version"),
        [UrlType.AccountAnalysisLuaDownload] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/account/v1/account/script/download?key=futures_account_strategy_lua&mark={0}"),
        [UrlType.AccountAnalysisUpload] = new(HttpHostKind.Capital, "/futures/snaupload"),
        [UrlType.AccountAnalysisRsaKey] = new(HttpHostKind.FtApiHttps, "/futgwapi/security/rsa/key"),
        [UrlType.UrlAutoRenewal] = new(HttpHostKind.ApiGate, "/d/client/auto_renewal/external/get_latest_update_package?local_version={0}&app_code={1}&trigger_type={2}&systembit={3}"),
        [UrlType.SelfStockWatchListUrl] = new(HttpHostKind.SelfStock, "/my_stock.php?"),
        [UrlType.SimulateRegisterAccountUrl] = new(HttpHostKind.SimulationGateway, "/simulation-gateway/futures/createAccount"),
        [UrlType.SystemTimeUrl] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/config/time/v1/get_system_time"),
        [UrlType.TradeCalendarUrl] = new(HttpHostKind.FtApiHttps, "/ljapi/futures/calendar/tradedate/?year={0}&month={1}"),
        [UrlType.FuturesF10TabUrl] = new(HttpHostKind.FuPage, "/futgwapi/api/f10/v1/commonAudit/getF10Tab?variety={0}"),
        [UrlType.FuturesF10ContractInfoUrl] = new(HttpHostKind.FuPage, "/futgwapi/api/f10/contract/v1/info?code={0}"),
        [UrlType.FuturesF10ContractIndexUrl] = new(HttpHostKind.FuPage, "/futgwapi/api/f10/v1/commonAudit/getLatestContractIndexInfo?contract={0}"),
        [UrlType.FuturesF10VarietyInfoUrl] = new(HttpHostKind.FuPage, "/futgwapi/api/f10/v1/commonAudit/getVarietyInfo?variety={0}"),
        [UrlType.FuturesWarehouseReceiptUrl] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/market/v1/warehouse/basic?hycode={0}"),
        [UrlType.DrawLineMetadataUrl] = new(HttpHostKind.DrawLine, "/metadata/lines/v1/metadata_horizontal?market={0}&hq_code={1}&source=1"),
        [UrlType.DrawLineIdsUrl] = new(HttpHostKind.DrawLine, "/metadata/lines/v1/id?count={0}"),
        [UrlType.DrawLineAddUrl] = new(HttpHostKind.DrawLine, "/metadata/lines/v1/add_line"),
        [UrlType.DrawLineUpdateUrl] = new(HttpHostKind.DrawLine, "/metadata/lines/v1/update_line"),
        [UrlType.DrawLineDownloadUrl] = new(HttpHostKind.DrawLine, "/storage/lines/v2/download"),
        [UrlType.DrawLineDeleteUrl] = new(HttpHostKind.DrawLine, "/metadata/lines/v1/delete_line"),
        [UrlType.DrawLineSyncReportUrl] = new(HttpHostKind.DrawLine, "/metadata/report/v1/client_sync"),
        [UrlType.IndicatorSquareUrl] = new(HttpHostKind.IndicatorSquare, "/jalsavan-indicator-square-front/fu-pc-page.html?theme={0}"),
        [UrlType.IndicatorPublishToSquareUrl] = new(HttpHostKind.IndicatorSquare, "/jalsavan-indicator-square-front/fu-pc-publish.html?id={0}&type={1}&theme={2}"),
        [UrlType.IndicatorSquareUninstall] = new(HttpHostKind.IndicatorSquare, "/indicator/square/api/indicator_install/v1/uninstall?id={0}"),
        [UrlType.IndicatorGatherUrl] = new(HttpHostKind.FtApiHttps, "/futgwapi/indicator/indicator_gather/v1/available"),
        [UrlType.QueryIndicatorByIdUrl] = new(HttpHostKind.FtApiHttps, "/futgwapi/indicator/indicator_gather/v1/query/id?id={0}&type={1}&version={2}"),
        [UrlType.QueryIndicatorByIdListUrl] = new(HttpHostKind.FtApiHttps, "/futgwapi/indicator/indicator_gather/v1/query/batch"),
        [UrlType.IndicatorApplyUuidUrl] = new(HttpHostKind.ApiGate, "/mobileweb/indicator/metadata/uuid/v1/apply_uuid/single"),
        [UrlType.IndicatorSelfSaveUrl] = new(HttpHostKind.ApiGate, "/mobileweb/indicator/metadata/ugc_indicator/v1/save"),
        [UrlType.IndicatorSelfDeleteUrl] = new(HttpHostKind.ApiGate, "/mobileweb/indicator/metadata/ugc_indicator/v1/delete"),
        [UrlType.StrategyBacktestingIndexUrl] = new(HttpHostKind.FuPage, "/back-calculate/pc-index.html?code={0}&market={1}&marketCode={2}&name={3}&themeMode={4}"),
        [UrlType.StrategyBacktestingDetailUrl] = new(HttpHostKind.FuPage, "/back-calculate/pc-detail.html?&code={0}&name={1}&market={2}&themeMode={3}&id={4}&showDialog=true&indicatorVersion={5}&indicatorType={6}&from={7}"),
        [UrlType.StrategyBacktestingSquareDetailUrl] = new(HttpHostKind.FuPage, "/back-calculate/pc-detail.html?&code={0}&name={1}&market={2}&themeMode={3}&id={4}&showDialog=true&indicatorVersion={5}&indicatorType={6}&from={7}&backId={8}"),
        [UrlType.IndicatorSquareModelUrl] = new(HttpHostKind.IndicatorSquare, "/indicator/square/api/indicator_query/v1/query_by_id?id={0}"),
        [UrlType.IndicatorDetailUrl] = new(HttpHostKind.FuPage, "/jalsavan-indicator-square-front/fu-pc-detail.html?id={0}&theme={1}&type={2}"),
        [UrlType.IndicatorFunctionUrl] = new(HttpHostKind.FtApiHttps, "/futgwapi/api/config/indicator/v1/unified_resources"),
        [UrlType.IndicatorSensitiveWordCheckUrl] = new(HttpHostKind.FtApiHttps, "/gw/openapi/post/v3/pre_check"),
        [UrlType.CloudWarnManagementUrl] = new(HttpHostKind.IndicatorAlert, "/alert-web/fu-pc-alert.html?code={0}&name={1}&market={2}&themeMode={3}&openAddWarn={4}&deviceId={5}&showOrder=1"),
        [UrlType.CloudWarnBasicMetadataUrl] = new(HttpHostKind.IndicatorAlertApi, "/security-alert-config/alert_query/v1/list"),
        [UrlType.CloudWarnPriceIndexMetadataUrl] = new(HttpHostKind.IndicatorAlertApi, "/security-alert-config/alert_index/v1/list"),
        [UrlType.CloudWarnAddConfigUrl] = new(HttpHostKind.IndicatorAlertApi, "/security-alert-config/alert_manager/v1/batch_add"),
        [UrlType.CloudWarnUpdateConfigUrl] = new(HttpHostKind.IndicatorAlertApi, "/security-alert-config/alert_manager/v1/singleton/update"),
        [UrlType.CloudWarnDeleteConfigUrl] = new(HttpHostKind.IndicatorAlertApi, "/security-alert-config/alert_manager/v1/batch_delete"),
        [UrlType.CloudWarnQueryByIdUrl] = new(HttpHostKind.IndicatorAlertApi, "/security-alert-config/alert_query/v1/query_by_id?alert_id={0}"),
        [UrlType.CloudWarnConfigInfoUrl] = new(HttpHostKind.IndicatorAlertApi, "/security-alert-config/user_settings/v1/info"),
        [UrlType.ApplePushDeviceRegistrationUrl] = new(HttpHostKind.Push, "/gms/register/v1/put"),
    };

    /// <summary>
    /// 外汇总览相关页面 URL。
    /// </summary>
    public static string ForexOverviewPageUrl { get; } = BuildUrl(new HttpEndpointTemplate(HttpHostKind.FuPage, "/futures-projects/normal/forex-overview/index.html"));

    /// <summary>
    /// 个股专业版財務数据 详情
    /// </summary>
    public static string StockFinancePageUrl { get; } = BuildUrl(new HttpEndpointTemplate(HttpHostKind.FuPage, "/futures-projects/normal/financial-data/financial-data.html"));

    /// <summary>
    /// 个股专业版 个股性格
    /// </summary>
    public static string StockCharacterPageUrl { get; } = BuildUrl(new HttpEndpointTemplate(HttpHostKind.FuPage, "/futures-projects/normal/stock-character/stock-character.html"));

    /// <summary>
    /// <c>UrlType</c> → URL 映射。<br />
    /// Key 为 <c>UrlType</c> 枚举成员，Value 为已拼接宿主前缀的完整 URL 模板。<br />
    /// 含 <c>{0}</c> <c>{1}</c> … 占位符的值在运行时通过 <c>string.Format()</c> 填充。
    /// </summary>
    public static IReadOnlyDictionary<UrlType, string> ReplaceUrls { get; } = BuildReplaceUrls();
}

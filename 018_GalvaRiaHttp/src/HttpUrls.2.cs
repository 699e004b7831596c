/*
 * Builds absolute address strings from two static tables: Hosts maps each HttpHostKind to a
 * scheme-and-host base, and EndpointTemplates maps each UrlType to a host kind plus a path. During
 * type initialization BuildUrl joins a template's base and path by plain string concatenation, and
 * BuildReplaceUrls runs it over every template to fill ReplaceUrls. ForexOverviewPageUrl is built
 * the same way from a template kept outside the table. Placeholders such as {0} stay in the
 * results untouched. Because everything is computed once by static initializers, the order in
 * which those initializers are declared matters.
 */
using System;
using System.Collections.Generic;

namespace GalvaRia.Http;

/// <summary>
/// HTTP 交易域与静态资源域名注册表。
/// 保存公开 REST、网页与静态资源的基础域名，不负责拼装具体业务 URI。
/// 不负责协议选择、登录态、动态签名或 SDK 的资源源读取。
/// </summary>
public static class HttpUrls
{
    /// <summary>
    /// Every base here carries scheme and host with no trailing slash, because BuildUrl appends the
    /// path directly and every non-empty path starts with a slash. The indexer-style initializer
    /// overwrites on a repeated key instead of throwing, so a duplicated HttpHostKind would
    /// silently keep only the last value. IndicatorSquare, IndicatorAlert and IndicatorAlertApi are
    /// distinct keys mapping to the same base, so a template can switch among them without changing
    /// its address. This field must stay above every initializer that calls BuildUrl, since static
    /// initializers run in textual order and an earlier caller would find it null.
    /// </summary>
    private static readonly IReadOnlyDictionary<HttpHostKind, string> Hosts
        = new Dictionary<HttpHostKind, string>
        {
            [HttpHostKind.FtApiHttps] = "https://ftapi.quotedesk.example",
            [HttpHostKind.FtApiHttp] = "http://ftapi.quotedesk.example",
            [HttpHostKind.FuPage] = "https://fupage.quotedesk.example",
            [HttpHostKind.FuturesTest] = "https://futures-test.quotedesk.example",
            [HttpHostKind.Sp] = "https://sp.quotedesk.example",
            [HttpHostKind.ThsiAvatar] = "http://u.avatarcdn.example",
            [HttpHostKind.JalsavanCircle] = "https://t.quotedesk.example",
            [HttpHostKind.Upass] = "https://upass.quotedesk.example",
            [HttpHostKind.Help] = "http://help.quotedesk.example",
            [HttpHostKind.News] = "https://news.quotedesk.example",
            [HttpHostKind.GoodsFu] = "https://goodsfu.quotedesk.example",
            [HttpHostKind.SimulationGateway] = "https://moni.quotedesk.example",
            [HttpHostKind.Dq] = "https://dq.quotedesk.example",
            [HttpHostKind.Ugc] = "https://ugc.quotedesk.example",
            [HttpHostKind.Cs] = "https://cs.quotedesk.example",
            [HttpHostKind.SelfStock] = "http://selfstock.quotedesk.example",
            [HttpHostKind.Basic] = "https://basic.quotedesk.example",
            [HttpHostKind.ApiGate] = "https://apigate.quotedesk.example",
            [HttpHostKind.Capital] = "https://capital.ledgerhub.example",
            [HttpHostKind.DrawLine] = "https://drawline.quotedesk.example",
            [HttpHostKind.Comment] = "https://comment.quotedesk.example",
            [HttpHostKind.Mams] = "https://mams.quotedesk.example",
            [HttpHostKind.IndicatorSquare] = "https://indicator.quotedesk.example",
            [HttpHostKind.IndicatorAlert] = "https://indicator.quotedesk.example",
            [HttpHostKind.IndicatorAlertApi] = "https://indicator.quotedesk.example",
            [HttpHostKind.Push] = "https://push.quotedesk.example"
        };

    /// <summary>
    /// Each entry pairs a UrlType with the host kind whose base is prefixed and a path that may
    /// carry a query string, a fragment, or numbered placeholders that nothing in this class fills
    /// in. The count varies by entry, from none up to {8} in StrategyBacktestingSquareDetailUrl. If
    /// a result is later passed to string.Format, the arguments must reach the highest index or a
    /// FormatException follows. Path text, including the non-ASCII fragments of Main1Url and
    /// Main2Url, is copied verbatim with no escaping. As in Hosts, a repeated UrlType key would
    /// silently replace the earlier entry.
    /// </summary>
    private static readonly IReadOnlyDictionary<UrlType, HttpEndpointTemplate> EndpointTemplates
        = new Dictionary<UrlType, HttpEndpointTemplate>
        {
            [UrlType.SimulateMatchAccountUrl] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/simulation/official_match/v1/user_match"),
            [UrlType.BasisDataQueryUrl] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/market/v1/basisData/getTrendData?contract={0}&spotIndexId={1}"),
            [UrlType.BaseBasisUrl] = new(
                HttpHostKind.FuPage,
                "/projects/pc/basisanalysis/details.html?code={0}&theme={1}"),
            [UrlType.FeedBackUrl] = new(
                HttpHostKind.Sp,
                "/feedback/dist/index.html?border=0&entry=1926#/home"),
            [UrlType.FeedBackDetailUrl] = new(
                HttpHostKind.Sp,
                "/feedback/dist/index.html?border=0&entry=1926#/myFeedback"),
            [UrlType.CommunityUrl] = new(
                HttpHostKind.FuPage,
                "/community/pc/ften.html?code={0}&tagName={1}&market={2}"),
            [UrlType.DrawLineCommunityUrl] = new(
                HttpHostKind.FuPage,
                "/community/pc/ften-drawline.html?market={0}&hqCode={1}"),
            [UrlType.UserPersonalPageUrl] = new(
                HttpHostKind.FuPage,
                "/community/pc/ucenter.html?userId={0}"),
            [UrlType.UserAvatarUrl] = new(
                HttpHostKind.ThsiAvatar,
                "/avatar/{0}/{1}.gif"),
            [UrlType.CircleUrl] = new(
                HttpHostKind.JalsavanCircle,
                "/circle/187014/"),
            [UrlType.RegisterAndBind] = new(
                HttpHostKind.Upass,
                "/register/active"),
            [UrlType.UrlCommunityUploadImg] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/news/v1/community/uploadSnsSpace"),
            [UrlType.UrlCommunityWithImg] = new(
                HttpHostKind.FuPage,
                "/community/pc/editor.html?code={0}&tagName={1}&img={2}"),
            [UrlType.Main2Url] = new(
                HttpHostKind.Help,
                "/faq/front/1/main#2-登录失败"),
            [UrlType.Main1Url] = new(
                HttpHostKind.Help,
                "/faq/front/1/main#1-联系我们"),
            [UrlType.FuturesNewsUrl] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/news/time_news/v1/news_list?code={0}&page={1}&page_size={2}&market_id={3}&review_version=false"),
            [UrlType.ForeignFuturesNewsUrl] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/news/v1/news/jalsavanNews?market=qh&code={0}&pageNum={1}"),
            [UrlType.ForeignFuturesUrl] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/market/abroad_quote/v2/get_config?type=pcAbroad"),
            [UrlType.UrlDelayedVariety] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/market/outer_disc/v1/delayed_variety"),
            [UrlType.IndustryUrl] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/data/quote_tab/v1/config?type=domestic"),
            [UrlType.UrlCommodityIndexVariety] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/market/variety/v1/commodity_index_variety"),
            [UrlType.FInfoIndexUrl] = new(HttpHostKind.GoodsFu, string.Empty),
            [UrlType.HourScrollUrl] = new(
                HttpHostKind.News,
                "/clientinfo/24hourscroll.html"),
            [UrlType.FinancialHeadlinesUrl] = new(
                HttpHostKind.News,
                "/clientinfo/finance.html"),
            [UrlType.MacroeconomicUrl] = new(
                HttpHostKind.News,
                "/cjzx_list/"),
            [UrlType.PositionBasisFieldUrl] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/market/v1/basisData/getContractList?contract={0}"),
            [UrlType.UrlIndustryChain] = new(
                HttpHostKind.FuPage,
                "/industry-chain/index.html?code={0}&pc=qht&theme={1}"),
            [UrlType.UrlCompanyInfo] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/trade/v1/futures/company/list"),
            [UrlType.UrlCompanyNotice] = new(
                HttpHostKind.FtApiHttps,
                "/ljapi/futures/notice/recent/?qsid={0}&wtid=6675&platform=pc"),
            [UrlType.GetMoNiAccountUrl] = new(
                HttpHostKind.SimulationGateway,
                "/simulation-gateway/futures/login"),
            [UrlType.VarietyInfoUrl] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/market/variety_option/v1/aggregation"),
            [UrlType.LoginRisk] = new(
                HttpHostKind.Upass,
                "/hawkeye/client?ttype=PC&dpass={0}&did={1}&ukey={2}&uver={3}&disposeid={4}&minfo={5}"),
            [UrlType.OperationUrl] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/data/access_layer/v2/automenu/pc_operationurl"),
            [UrlType.OptionKindInfoUrl] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/trade/pc_config/v1/pc_option_config"),
            [UrlType.UrlFuturesCompanyDetail] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/trade/pc_config/v1/pc_all_company"),
            [UrlType.UrlGetConditionSDKSupport] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/trade/pc_config/v1/pc_sdk_condition_config"),
            [UrlType.UrlConditionSignStatus] = new(
                HttpHostKind.Comment,
                "/ljapi/futures/riskevaluat/status/?userid={0}&tradeaccount={1}&qsid={2}&wtid={3}"),
            [UrlType.UrlConditionSignSubmit] = new(
                HttpHostKind.Comment,
                "/ljapi/futures/riskevaluat/sign/?userid={0}&tradeaccount={1}&qsid={2}&wtid={3}&answer={4}&deviceid={5}&intervaltime={6}&signCondition=1"),
            [UrlType.UrlConditionSignBind] = new(
                HttpHostKind.Comment,
                "/ljapi/futures/riskevaluat/bind/?userid={0}&useraccount={1}&tradeaccount={2}&qsid={3}&wtid={4}&deviceid={5}"),
            [UrlType.UrlConditionRiskAgreement] = new(
                HttpHostKind.Comment,
                "/futures/riskagreement/index.html#showButton=true&type=pc&version={0}"),
            [UrlType.UrlCloudServiceRiskDisclosure] = new(
                HttpHostKind.Mams,
                "/new/server/html/51829.html"),
            [UrlType.UrlFileInfoDownloadV2] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/trade/pc_config/v1/pc_file/download?file_key={0}"),
            [UrlType.UrlGetFileInfo] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/trade/pc_config/v1/pc_file/info?file_key={0}"),
            [UrlType.UrlVersion] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/trade/pc_config/v1/pc_all_company_version"),
            [UrlType.MaincontractUrl] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/market/v1/contract/getMainContractList?api_version=v2"),
            [UrlType.MaincontractDetatilUrl] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/market/v1/contract/getMainContractDetailList"),
            [UrlType.TradeDayAndTimeUrl] = new(
                HttpHostKind.Dq,
                "/fuyao/trend_linkage_trading_date/trade/v1/base/data_time?code={0}&new_market={1}&start={2}&end={3}"),
            [UrlType.FinancialCalendarUrl] = new(
                HttpHostKind.FuPage,
                "/financialcalendar/pc.html?theme={0}"),
            [UrlType.CMEKindTypeUrl] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/market/variety/v1/outer_disc"),
            [UrlType.CMENewsUrl] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/news/v2/news/jalsavan_news?market={0}&code={1}"),
            [UrlType.CommodityVarietyInfoListUrl] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/market/v1/spotPrice/getSpotCategory"),
            [UrlType.CommodityPriceListUrl] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/market/v1/spotPrice/getSpotPriceByConditions?variety={0}&spotIndexId={1}&num={2}&type={3}"),
            [UrlType.FedWatch] = new(
                HttpHostKind.FuPage,
                "/futures-frontend-kamis-renderer/index.0.3.6.html?token=K9CMjE5ODkB5"),
            [UrlType.CenterBankExpress] = new(
                HttpHostKind.FuPage,
                "/futures-frontend-kamis-renderer/index.0.3.6.html?token=K4AMjA2NjkB5"),
            [UrlType.CookieUrl] = new(
                HttpHostKind.Upass,
                "/docookie2.php?userid={0}&sessionid={1}&signvalid={2}"),
            [UrlType.InactiveContractInfo] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/market/contract/v2/inactive"),
            [UrlType.ContractExpirationDate] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/market/v1/contract/cn/tradeContract"),
            [UrlType.UgcKVQueryUrl] = new(
                HttpHostKind.Ugc,
                "/optdata/common_config/open/api/collection/v1/query/{0}"),
            [UrlType.UgcKVModifyUrl] = new(
                HttpHostKind.Ugc,
                "/optdata/common_config/open/api/collection/v1/put/{0}"),
            [UrlType.IndicatorExtrasListMetaUrl] = new(
                HttpHostKind.Ugc,
                "/optdata/common_config/open/api/v1/storage/indicatorextras/list_meta"),
            [UrlType.IndicatorExtrasFindBatchUrl] = new(
                HttpHostKind.Ugc,
                "/optdata/common_config/open/api/v1/storage/indicatorextras/find_batch"),
            [UrlType.IndicatorExtrasSaveUrl] = new(
                HttpHostKind.Ugc,
                "/optdata/common_config/open/api/v2/storage/indicatorextras/save"),
            [UrlType.IndicatorExtrasDeleteBatchUrl] = new(
                HttpHostKind.Ugc,
                "/optdata/common_config/open/api/v1/storage/indicatorextras/delete_batch"),
            [UrlType.AllCodeInofUrl] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/market/code_db/v1/all_data_info"),
            [UrlType.UpdateCodeInofUrl] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/market/code_db/v1/increment?updateTime={0}&apiVersion={1}"),
            [UrlType.GetMainContractSpotPrice] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/market/v1/basisData/getMainLinkList"),
            [UrlType.AccountStorageUrl] = new(
                HttpHostKind.Cs,
                "/multiStorage"),
            [UrlType.ForgetUrl] = new(
                HttpHostKind.Upass,
                "/lostpass/index/"),
            [UrlType.QQUrl] = new(
                HttpHostKind.Upass,
                "/third?platform=pc&type=qq"),
            [UrlType.RegisterUrl] = new(
                HttpHostKind.Upass,
                "/register?act=enter_client&guid=&qsid={0}&autoreg=0&version={1}&product=S01&ruserid=&source="),
            [UrlType.NewRegisterUrl] = new(
                HttpHostKind.Upass,
                "/register?act=enter_client&guname={0}&guserid={1}"),
            [UrlType.GuestRegisterUrl] = new(
                HttpHostKind.Upass,
                "/wechatlogin/wxscanyk?act=enter_client&guid=&qsid={0}&autoreg=0&version={1}&product=S01&ruserid=&source=&guname={2}&guserid={3}&platform=qh_client"),
            [UrlType.ScanUrl] = new(
                HttpHostKind.Upass,
                "/scan"),
            [UrlType.SmsloginUrl] = new(
                HttpHostKind.Upass,
                "/smslogin"),
            [UrlType.WeiboUrl] = new(
                HttpHostKind.Upass,
                "/third?platform=pc&type=weibo"),
            [UrlType.WeixinUrl] = new(
                HttpHostKind.Upass,
                "/wechatlogin/wxScanLogin?platform=qh_client"),
            [UrlType.OutDiscRelatedSecurity] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/market/outer_disc/v1/related_config_list?market={0}&variety={1}&platform=FUTURES"),
            [UrlType.CMRIndustryChainUrl] = new(
                HttpHostKind.FuPage,
                "/industry-chain/outside.html?marketid={0}&code={1}&pc=qht&theme={2}"),
            [UrlType.OptionContractBriefUrl] = new(
                HttpHostKind.FuPage,
                "/projects/m/contract-brief/index.html?code={0}&pc=qht&theme={1}"),
            [UrlType.FuturesChainsWeb] = new(
                HttpHostKind.FuPage,
                "/projects/m/glpz/view/pc-index.html?market={0}&code={1}"),
            [UrlType.BasicF10HomeUrl] = new(
                HttpHostKind.Basic,
                "/"),
            [UrlType.UrlAccountOpen] = new(
                HttpHostKind.FuPage,
                "/projects/pc/account-open/index.html"),
            [UrlType.OptionAnalysisPageUrl] = new(
                HttpHostKind.FuPage,
                "/futures-projects/normal/option-analysis/index.html"),
            [UrlType.OptionScanPageUrl] = new(
                HttpHostKind.FuPage,
                "/futures-projects/normal/option-analysis/value-scan.html"),
            [UrlType.OptionMarketOverviewPageUrl] = new(
                HttpHostKind.FuPage,
                "/futures-projects/normal/option-overview/index.html"),
            [UrlType.PositionAnalysisPageUrl] = new(
                HttpHostKind.FuPage,
                "/futures-projects/normal/position-analysis-mac/index.html?tab=rank&code={0}"),
            [UrlType.TransferHistoryPageUrl] = new(
                HttpHostKind.FuPage,
                "/futures-projects/normal/transfer-history/index.html"),
            [UrlType.SectorHeatmapPageUrl] = new(
                HttpHostKind.FuPage,
                "/futures-projects/normal/sector-heatmap/index.html"),
            [UrlType.AccountAnalysisGrayScale] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/account/config/v1/gray_scale"),
            [UrlType.AccountAnalysisPermission] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/account/pc/account_analysis/v1/account_permission"),
            [UrlType.AccountAnalysisSignPermission] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/account/pc/account_analysis/v1/sign_permission"),
            [UrlType.AccountAnalysisFirstUploadDate] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/account/pc/account_analysis/v1/first_upload_date"),
            [UrlType.AccountAnalysisCalculateStatus] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/account/pc/account_analysis/v1/calculate_status"),
            [UrlType.AccountAnalysisLuaVersion] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/account/config/v1/lua_version"),
            [UrlType.AccountAnalysisLuaDownload] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/account/v1/account/script/download?key=futures_account_strategy_lua&mark={0}"),
            [UrlType.AccountAnalysisUpload] = new(
                HttpHostKind.Capital,
                "/futures/snaupload"),
            [UrlType.AccountAnalysisRsaKey] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/security/rsa/key"),
            [UrlType.UrlAutoRenewal] = new(
                HttpHostKind.ApiGate,
                "/d/client/auto_renewal/external/get_latest_update_package?local_version={0}&app_code={1}&trigger_type={2}&systembit={3}"),
            [UrlType.SelfStockWatchListUrl] = new(
                HttpHostKind.SelfStock,
                "/my_stock.php?"),
            [UrlType.SimulateRegisterAccountUrl] = new(
                HttpHostKind.SimulationGateway,
                "/simulation-gateway/futures/createAccount"),
            [UrlType.SystemTimeUrl] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/config/time/v1/get_system_time"),
            [UrlType.TradeCalendarUrl] = new(
                HttpHostKind.FtApiHttps,
                "/ljapi/futures/calendar/tradedate/?year={0}&month={1}"),
            [UrlType.DrawLineMetadataUrl] = new(
                HttpHostKind.DrawLine,
                "/metadata/lines/v1/metadata_horizontal?market={0}&hq_code={1}&source=1"),
            [UrlType.DrawLineIdsUrl] = new(
                HttpHostKind.DrawLine,
                "/metadata/lines/v1/id?count={0}"),
            [UrlType.DrawLineAddUrl] = new(
                HttpHostKind.DrawLine,
                "/metadata/lines/v1/add_line"),
            [UrlType.DrawLineUpdateUrl] = new(
                HttpHostKind.DrawLine,
                "/metadata/lines/v1/update_line"),
            [UrlType.DrawLineDownloadUrl] = new(
                HttpHostKind.DrawLine,
                "/storage/lines/v2/download"),
            [UrlType.DrawLineDeleteUrl] = new(
                HttpHostKind.DrawLine,
                "/metadata/lines/v1/delete_line"),
            [UrlType.DrawLineSyncReportUrl] = new(
                HttpHostKind.DrawLine,
                "/metadata/report/v1/client_sync"),
            [UrlType.IndicatorSquareUrl] = new(
                HttpHostKind.IndicatorSquare,
                "/jalsavan-indicator-square-front/fu-pc-page.html?theme={0}"),
            [UrlType.IndicatorPublishToSquareUrl] = new(
                HttpHostKind.IndicatorSquare,
                "/jalsavan-indicator-square-front/fu-pc-publish.html?id={0}&type={1}&theme={2}"),
            [UrlType.IndicatorSquareUninstall] = new(
                HttpHostKind.IndicatorSquare,
                "/indicator/square/api/indicator_install/v1/uninstall?id={0}"),
            [UrlType.IndicatorGatherUrl] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/indicator/indicator_gather/v1/available"),
            [UrlType.QueryIndicatorByIdUrl] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/indicator/indicator_gather/v1/query/id?id={0}&type={1}&version={2}"),
            [UrlType.QueryIndicatorByIdListUrl] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/indicator/indicator_gather/v1/query/batch"),
            [UrlType.IndicatorApplyUuidUrl] = new(
                HttpHostKind.ApiGate,
                "/mobileweb/indicator/metadata/uuid/v1/apply_uuid/single"),
            [UrlType.IndicatorSelfSaveUrl] = new(
                HttpHostKind.ApiGate,
                "/mobileweb/indicator/metadata/ugc_indicator/v1/save"),
            [UrlType.IndicatorSelfDeleteUrl] = new(
                HttpHostKind.ApiGate,
                "/mobileweb/indicator/metadata/ugc_indicator/v1/delete"),
            [UrlType.StrategyBacktestingIndexUrl] = new(
                HttpHostKind.FuPage,
                "/back-calculate/pc-index.html?code={0}&market={1}&marketCode={2}&name={3}&themeMode={4}"),
            [UrlType.StrategyBacktestingDetailUrl] = new(
                HttpHostKind.FuPage,
                "/back-calculate/pc-detail.html?&code={0}&name={1}&market={2}&themeMode={3}&id={4}&showDialog=true&indicatorVersion={5}&indicatorType={6}&from={7}"),
            [UrlType.StrategyBacktestingSquareDetailUrl] = new(
                HttpHostKind.FuPage,
                "/back-calculate/pc-detail.html?&code={0}&name={1}&market={2}&themeMode={3}&id={4}&showDialog=true&indicatorVersion={5}&indicatorType={6}&from={7}&backId={8}"),
            [UrlType.IndicatorSquareModelUrl] = new(
                HttpHostKind.IndicatorSquare,
                "/indicator/square/api/indicator_query/v1/query_by_id?id={0}"),
            [UrlType.IndicatorDetailUrl] = new(
                HttpHostKind.FuPage,
                "/jalsavan-indicator-square-front/fu-pc-detail.html?id={0}&theme={1}&type={2}"),
            [UrlType.IndicatorFunctionUrl] = new(
                HttpHostKind.FtApiHttps,
                "/futgwapi/api/config/indicator/v1/unified_resources"),
            [UrlType.IndicatorSensitiveWordCheckUrl] = new(
                HttpHostKind.FtApiHttps,
                "/gw/openapi/post/v3/pre_check"),
            [UrlType.CloudWarnManagementUrl] = new(
                HttpHostKind.IndicatorAlert,
                "/alert-web/fu-pc-alert.html?code={0}&name={1}&market={2}&themeMode={3}&openAddWarn={4}&deviceId={5}&showOrder=1"),
            [UrlType.CloudWarnBasicMetadataUrl] = new(
                HttpHostKind.IndicatorAlertApi,
                "/security-alert-config/alert_query/v1/list"),
            [UrlType.CloudWarnPriceIndexMetadataUrl] = new(
                HttpHostKind.IndicatorAlertApi,
                "/security-alert-config/alert_index/v1/list"),
            [UrlType.CloudWarnAddConfigUrl] = new(
                HttpHostKind.IndicatorAlertApi,
                "/security-alert-config/alert_manager/v1/batch_add"),
            [UrlType.CloudWarnUpdateConfigUrl] = new(
                HttpHostKind.IndicatorAlertApi,
                "/security-alert-config/alert_manager/v1/singleton/update"),
            [UrlType.CloudWarnDeleteConfigUrl] = new(
                HttpHostKind.IndicatorAlertApi,
                "/security-alert-config/alert_manager/v1/batch_delete"),
            [UrlType.CloudWarnQueryByIdUrl] = new(
                HttpHostKind.IndicatorAlertApi,
                "/security-alert-config/alert_query/v1/query_by_id?alert_id={0}"),
            [UrlType.CloudWarnConfigInfoUrl] = new(
                HttpHostKind.IndicatorAlertApi,
                "/security-alert-config/user_settings/v1/info"),
            [UrlType.ApplePushDeviceRegistrationUrl] = new(
                HttpHostKind.Push,
                "/gms/register/v1/put")
        };

    /// <summary>
    /// Built from a template declared inline instead of in EndpointTemplates, so it has no UrlType
    /// key and does not appear in ReplaceUrls. Its initializer calls BuildUrl, which reads Hosts,
    /// so it must stay below the Hosts declaration. If it were moved above, Hosts would still be
    /// null when this ran and the type initializer would fail. The value is computed once, and
    /// because the property has only a getter it cannot be reassigned afterwards.
    /// </summary>
    public static string ForexOverviewPageUrl { get; } = BuildUrl(
        new HttpEndpointTemplate(
            HttpHostKind.FuPage,
            "/futures-projects/normal/forex-overview/index.html"));

    /// <summary>
    /// Computed once, when HttpUrls is first used, and exposed through a read-only interface, so
    /// callers cannot add or change entries through this property. It holds exactly one string per
    /// EndpointTemplates key. Looking up a UrlType that has no template throws KeyNotFoundException
    /// through the indexer, while TryGetValue returns false instead. Its initializer needs both
    /// Hosts and EndpointTemplates to be assigned already, which is why it sits below them.
    /// </summary>
    public static IReadOnlyDictionary<UrlType, string> ReplaceUrls { get; } = BuildReplaceUrls();

    /// <summary>
    /// Projects the template table into finished address strings under the same keys; its only
    /// caller is the ReplaceUrls initializer. A single template whose host is unregistered aborts
    /// the whole projection, because BuildUrl throws and nothing here catches it, so no partial
    /// table is ever published.
    /// </summary>
    private static IReadOnlyDictionary<UrlType, string> BuildReplaceUrls()
    {
        // A fresh mutable dictionary is filled locally and then handed out typed as read-only, so
        // all writes to it happen inside this method.
        var replaceUrls = new Dictionary<UrlType, string>();
        // Deconstructing each KeyValuePair gives the key and its template directly. The order of
        // enumeration does not affect the result, because every entry is written under its own
        // key.
        foreach (var (urlType, template) in EndpointTemplates)
        {
            // Source keys come from a dictionary and are therefore unique, so this indexer
            // assignment never overwrites an earlier value. For SystemTimeUrl, for example, the
            // stored string is the FtApiHttps base followed by its get_system_time path.
            replaceUrls[urlType] = BuildUrl(template);
        }

        // After this return, the ReplaceUrls property holds the only reference to the dictionary.
        return replaceUrls;
    }

    /// <summary>
    /// Resolves a template to a full address by looking up its host base and appending the path
    /// unchanged. Only concatenation is used, so no slash is added or removed, no placeholder is
    /// filled, and nothing is URL-encoded. BasicF10HomeUrl pairs the Basic host with the path "/",
    /// giving that base plus one trailing slash. FInfoIndexUrl pairs GoodsFu with an empty path,
    /// giving the bare base.
    /// </summary>
    private static string BuildUrl(HttpEndpointTemplate template)
    {
        // TryGetValue is used so that an unregistered host produces an error naming the
        // HttpHostKind, instead of a bare KeyNotFoundException from the indexer.
        if (!Hosts.TryGetValue(template.Host, out var hostBase))
        {
            // This runs during static initialization, so the exception reaches callers wrapped in
            // a TypeInitializationException on their first use of HttpUrls, and later accesses to
            // the type fail as well.
            throw new InvalidOperationException($"No HTTP host registered for {template.Host}.");
        }

        // Because the base has no trailing slash and each non-empty path begins with one, the
        // joined string has exactly one slash between host and path. A path written without a
        // leading slash would run straight into the host name.
        return hostBase + template.PathTemplate;
    }
}

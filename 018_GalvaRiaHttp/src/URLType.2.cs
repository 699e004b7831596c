/*
 * Gives each endpoint or web page the client may address a fixed integer code, and attaches
 * Chinese text to it through DescriptionAttribute from System.ComponentModel. Each number is
 * written out by hand rather than counted from the one before. The values therefore run with gaps
 * and out of source order, and moving or deleting a member changes no other member's value. BadUrl
 * holds zero, so an unset field or default(UrlType) reads as BadUrl.
 */
using System.ComponentModel;

namespace GalvaRia.Http;

/// <summary>
/// The underlying type is int, and a cast of any int yields a UrlType even when no member has that
/// value. For example, (UrlType)3 has no name: ToString() returns "3" and Enum.IsDefined returns
/// false, so values that come from outside need that check. A DescriptionAttribute is only
/// metadata, and reading its text takes reflection, such as
/// typeof(UrlType).GetField(name).GetCustomAttribute&lt;DescriptionAttribute&gt;().
/// </summary>
public enum UrlType
{
    /// <summary>
    /// Because its value is zero, Enum.TryParse also sets its output to BadUrl when parsing fails.
    /// </summary>
    [Description("脏数据")] BadUrl = 0,
    [Description("模拟交易大赛地址")] SimulateMatchAccountUrl = 1,
    [Description("K线基差走势图")] BasisDataQueryUrl = 2,


    /// <summary>
    /// Values 3 to 15 are unused, and the explicit assignment keeps the jump from 2 to 16. Later
    /// gaps work the same way, such as 24 to 29 and 63 to 78.
    /// </summary>
    [Description("合约页面-基差")] BaseBasisUrl = 16,
    [Description("用户反馈web页面")] FeedBackUrl = 17,
    [Description("用户反馈回复详情页面")] FeedBackDetailUrl = 18,
    [Description("合约页面-社区")] CommunityUrl = 19,
    [Description("合约页面-社区-画线社区")] DrawLineCommunityUrl = 20,
    [Description("头像点击-社区的个人主页")] UserPersonalPageUrl = 21,
    [Description("用户头像")] UserAvatarUrl = 22,
    [Description("圈子")] CircleUrl = 23,
    [Description("社区发言绑定手机")] RegisterAndBind = 30,
    [Description("登录失败")] Main2Url = 32,
    [Description("联系我们")] Main1Url = 33,

    [Description("期货资讯地址")] FuturesNewsUrl = 36,
    [Description("外盘期货资讯地址")] ForeignFuturesNewsUrl = 37,
    [Description("外盘期货连续合约列表")] ForeignFuturesUrl = 38,
    [Description("资讯首页")] FInfoIndexUrl = 41,
    [Description("24小时滚动")] HourScrollUrl = 42,
    [Description("财经头条")] FinancialHeadlinesUrl = 43,
    [Description("宏观经济")] MacroeconomicUrl = 44,
    [Description("社区图片上传正式地址")] UrlCommunityUploadImg = 49,
    [Description("打开社区发帖窗口直接带有图片")] UrlCommunityWithImg = 50,
    [Description("盘口关键字段 具体合约 基差数据请求接口")] PositionBasisFieldUrl = 56,
    [Description("产业链地址,期货F10")] UrlIndustryChain = 58,
    [Description("期货公司信息接口")] UrlCompanyInfo = 59,
    [Description("公司交易相关内容公告地址")] UrlCompanyNotice = 60,
    [Description("获取模拟交易账户")] GetMoNiAccountUrl = 61,
    [Description("聚合品种信息接口")] VarietyInfoUrl = 62,

    [Description("登录风控验证")] LoginRisk = 79,
    [Description("hevofuture获取运营位开关")] OperationUrl = 84,
    [Description("pc后台获取期权品种信息")] OptionKindInfoUrl = 85,
    [Description("pc后台期货公司全量接口")] UrlFuturesCompanyDetail = 86,
    [Description("pc后台新版文件下载接口")] UrlFileInfoDownloadV2 = 88,
    [Description("pc后台获取文件信息接口")] UrlGetFileInfo = 89,
    [Description("pc后台获取指定业务版本号")] UrlVersion = 90,

    [Description("主力合约")] MaincontractUrl = 91,
    [Description("主力合约明细")] MaincontractDetatilUrl = 92,
    [Description("交易日交易时间")] TradeDayAndTimeUrl = 127,
    [Description("财经日历")] FinancialCalendarUrl = 128,

    [Description("CME市场品种接口")] CMEKindTypeUrl = 129,
    [Description("CME资讯接口")] CMENewsUrl = 130,

    [Description("现货品种基本信息列表")] CommodityVarietyInfoListUrl = 131,
    [Description("现货价格列表")] CommodityPriceListUrl = 132,
    [Description("美联储观察")] FedWatch = 133,
    [Description("央行速递")] CenterBankExpress = 134,


    [Description("获取cookie接口")] CookieUrl = 135,


    [Description("获取不活跃合约")] InactiveContractInfo = 150,

    [Description("合约到期日")] ContractExpirationDate = 151,
    [Description("ugc kv格式数据查询接口")] UgcKVQueryUrl = 155,
    [Description("ugc kv格式数据修改接口")] UgcKVModifyUrl = 156,
    [Description("指标扩展参数元数据")] IndicatorExtrasListMetaUrl = 159,
    [Description("指标扩展参数批量查询")] IndicatorExtrasFindBatchUrl = 160,
    [Description("指标扩展参数保存")] IndicatorExtrasSaveUrl = 161,
    [Description("指标扩展参数批量删除")] IndicatorExtrasDeleteBatchUrl = 162,
    /// <summary>
    /// These two are declared after 159 to 162 but hold 157 and 158. Enum.GetValues sorts by value,
    /// so it lists them before IndicatorExtrasListMetaUrl rather than in source order.
    /// </summary>
    [Description("请求全量码表数据接口")] AllCodeInofUrl = 157,
    [Description("请求增量码表数据接口")] UpdateCodeInofUrl = 158,

    [Description("获取主力合约的现货数据")] GetMainContractSpotPrice = 168,
    [Description("自选股云存储接口")] AccountStorageUrl = 169,
    [Description("找回密码页")] ForgetUrl = 170,
    [Description("QQ登录页")] QQUrl = 171,
    [Description("注册页")] RegisterUrl = 172,
    /// <summary>
    /// 186 and 187 sit among the 170s in source. A new member must take a number not yet used: C#
    /// accepts duplicate values, and Enum.GetName or ToString would then return only one of the
    /// names.
    /// </summary>
    [Description("新用户注册页")] NewRegisterUrl = 186,
    [Description("游客注册页")] GuestRegisterUrl = 187,
    [Description("扫码登录页")] ScanUrl = 173,
    [Description("短信登录页")] SmsloginUrl = 174,
    [Description("微博登录页")] WeiboUrl = 175,
    [Description("微信登录页")] WeixinUrl = 176,
    [Description("关联外盘合约接口")] OutDiscRelatedSecurity = 177,
    [Description("外盘延时品种信息")] UrlDelayedVariety = 178,
    [Description("期货行业分类配置")] IndustryUrl = 179,
    [Description("商品指数品种映射")] UrlCommodityIndexVariety = 180,
    [Description("CME市场F10简介地址")] CMRIndustryChainUrl = 181,
    [Description("产业链地址,期权F10")] OptionContractBriefUrl = 182,
    [Description("期货产业链web网页")] FuturesChainsWeb = 183,
    [Description("通用F10首页地址")] BasicF10HomeUrl = 184,
    [Description("开户通道地址")] UrlAccountOpen = 185,
    [Description("股票自选同步接口")] SelfStockWatchListUrl = 188,
    [Description("模拟交易注册接口")] SimulateRegisterAccountUrl = 189,
    [Description("网络时间接口")] SystemTimeUrl = 190,
    [Description("交易日历接口")] TradeCalendarUrl = 191,
    [Description("macOS自动升级包查询接口")] UrlAutoRenewal = 200,
    [Description("期权分析页面")] OptionAnalysisPageUrl = 201,
    [Description("期权扫描页面")] OptionScanPageUrl = 202,
    [Description("持仓分析页面")] PositionAnalysisPageUrl = 203,
    /// <summary>
    /// After 203 the numbering resumes at 242 here. Members 204 to 210 are declared further down
    /// with the DrawLine members, and 211 to 241 come after them.
    /// </summary>
    [Description("银期转账历史流水页面")] TransferHistoryPageUrl = 242,
    [Description("账户分析灰度开关")] AccountAnalysisGrayScale=243,
    [Description("账户分析授权状态")] AccountAnalysisPermission=244,
    [Description("账户分析签署协议")] AccountAnalysisSignPermission=245,
    [Description("账户分析最早上报日期")] AccountAnalysisFirstUploadDate=246,
    [Description("账户分析计算状态")] AccountAnalysisCalculateStatus=247,
    [Description("账户分析Lua版本")] AccountAnalysisLuaVersion=248,
    [Description("账户分析Lua脚本下载")] AccountAnalysisLuaDownload=249,
    [Description("账户分析数据上报")] AccountAnalysisUpload=250,
    [Description("账户分析RSA公钥")] AccountAnalysisRsaKey=251,
    [Description("板块热力图页面")] SectorHeatmapPageUrl = 252,
    [Description("期权总览页面")] OptionMarketOverviewPageUrl = 253,
    
    [Description("新版画线元数据")] DrawLineMetadataUrl = 204,
    [Description("画线雪花ID")] DrawLineIdsUrl = 205,
    [Description("新增新版画线")] DrawLineAddUrl = 206,
    [Description("修改新版画线")] DrawLineUpdateUrl = 207,
    [Description("下载新版画线")] DrawLineDownloadUrl = 208,
    [Description("删除新版画线")] DrawLineDeleteUrl = 209,
    [Description("画线同步耗时上报")] DrawLineSyncReportUrl = 210,


    /// <summary>
    /// 211 to 216 follow on from 210 without a gap, and the Indicator run after them continues the
    /// same way from 217 to 232.
    /// </summary>
    [Description("云条件单期商部署配置接口")] UrlGetConditionSDKSupport = 211,
    [Description("条件单签约状态查询接口")] UrlConditionSignStatus = 212,
    [Description("条件单风险测评签约接口")] UrlConditionSignSubmit = 213,
    [Description("条件单签约设备绑定接口")] UrlConditionSignBind = 214,
    [Description("条件单风险测评页面")] UrlConditionRiskAgreement = 215,
    [Description("云服务风险揭示书")] UrlCloudServiceRiskDisclosure = 216,
    
    [Description("指标广场 Web 页面")] IndicatorSquareUrl = 217,
    [Description("指标广场发布指标页")] IndicatorPublishToSquareUrl = 218,
    [Description("指标广场卸载指标接口")] IndicatorSquareUninstall = 219,
    [Description("指标云端可用列表")] IndicatorGatherUrl = 220,
    [Description("指标云端单个详情")] QueryIndicatorByIdUrl = 221,
    [Description("指标云端批量详情")] QueryIndicatorByIdListUrl = 222,
    [Description("自编指标申请云端ID")] IndicatorApplyUuidUrl = 223,
    [Description("自编指标云端保存")] IndicatorSelfSaveUrl = 224,
    [Description("自编指标云端删除")] IndicatorSelfDeleteUrl = 225,
    [Description("指标回测入口")] StrategyBacktestingIndexUrl = 226,
    [Description("指标回测详情")] StrategyBacktestingDetailUrl = 227,
    [Description("指标广场回测详情")] StrategyBacktestingSquareDetailUrl = 228,
    [Description("指标广场回测结果")] IndicatorSquareModelUrl = 229,
    [Description("指标云端详情页")] IndicatorDetailUrl = 230,
    [Description("指标函数库")] IndicatorFunctionUrl = 231,
    [Description("编辑内容敏感词校验")] IndicatorSensitiveWordCheckUrl = 232,


    [Description("云端预警管理页")] CloudWarnManagementUrl=233,
[Description("云端预警基础元信息接口")] CloudWarnBasicMetadataUrl=234,
/// <summary>
/// 241 is declared between 234 and 235, so it looks out of place in source. In any value-sorted
/// listing it comes after ApplePushDeviceRegistrationUrl, which is 240.
/// </summary>
[Description("云端价格预警指标元数据接口")] CloudWarnPriceIndexMetadataUrl=241,
[Description("云端预警新增接口")] CloudWarnAddConfigUrl=235,
[Description("云端预警更新接口")] CloudWarnUpdateConfigUrl=236,
[Description("云端预警删除接口")] CloudWarnDeleteConfigUrl=237,
[Description("云端预警单条查询接口")] CloudWarnQueryByIdUrl=238,
[Description("云端预警用户设置接口")] CloudWarnConfigInfoUrl=239,
/// <summary>
/// This last member has no trailing comma, so appending a member after it means adding one here.
/// 240 fills the only slot left unused between 233 and 253.
/// </summary>
[Description("macOS苹果推送设备注册接口")]ApplePushDeviceRegistrationUrl= 240
}

using System.ComponentModel;

namespace GalvaRia.Http;

/// <summary>
/// url类型
/// </summary>
public enum UrlType
{
    /// <summary>
    /// 脏数据
    /// </summary>
    [Description("脏数据")]
    BadUrl = 0,
    /// <summary>
    /// 模拟交易大赛地址
    /// </summary> 
    [Description("模拟交易大赛地址")]
    SimulateMatchAccountUrl = 1,
    /// <summary>
    /// K线基差走势图
    /// </summary>
    [Description("K线基差走势图")]
    BasisDataQueryUrl = 2,
    /// <summary>
    /// 合约页面-基差
    /// </summary>
    [Description("合约页面-基差")]
    BaseBasisUrl = 16,
    /// <summary>
    /// 用户反馈web页面
    /// </summary>
    [Description("用户反馈web页面")]
    FeedBackUrl = 17,
    /// <summary>
    /// 用户反馈回复详情页面
    /// </summary>
    [Description("用户反馈回复详情页面")]
    FeedBackDetailUrl = 18,
    /// <summary>
    /// 合约页面-社区
    /// </summary>
    [Description("合约页面-社区")]
    CommunityUrl = 19,
    /// <summary>
    /// 合约页面-社区-画线社区
    /// </summary>
    [Description("合约页面-社区-画线社区")]
    DrawLineCommunityUrl = 20,
    /// <summary>
    /// 头像点击-社区的个人主页
    /// </summary>
    [Description("头像点击-社区的个人主页")]
    UserPersonalPageUrl = 21,
    /// <summary>
    /// 用户头像
    /// </summary>
    [Description("用户头像")]
    UserAvatarUrl = 22,
    /// <summary>
    /// 合约页面-热门圈子
    /// </summary>
    [Description("圈子")]
    CircleUrl = 23,
    /// <summary>
    /// 社区发言绑定手机
    /// </summary>
    [Description("社区发言绑定手机")]
    RegisterAndBind = 30,
    /// <summary>
    /// 登陆未成功
    /// </summary>
    [Description("登录失败")]
    Main2Url = 32,
    /// <summary>
    /// 联系我们
    /// </summary>
    [Description("联系我们")]
    Main1Url = 33,
    /// <summary>
    /// 期货资讯地址
    /// </summary>
    [Description("期货资讯地址")]
    FuturesNewsUrl = 36,
    /// <summary>
    /// 外盘期货资讯地址
    /// </summary>
    [Description("外盘期货资讯地址")]
    ForeignFuturesNewsUrl = 37,
    /// <summary>
    /// 外盘期货连续合约列表
    /// </summary>
    [Description("外盘期货连续合约列表")]
    ForeignFuturesUrl = 38,
    /// <summary>
    /// 资讯首页 
    /// </summary>
    [Description("资讯首页")]
    FInfoIndexUrl = 41,
    /// <summary>
    /// 24小时滚动
    /// </summary>
    [Description("24小时滚动")]
    HourScrollUrl = 42,
    /// <summary>
    /// 财经头条
    /// </summary>
    [Description("财经头条")]
    FinancialHeadlinesUrl = 43,
    /// <summary>
    /// 宏观经济
    /// </summary>
    [Description("宏观经济")]
    MacroeconomicUrl = 44,
    /// <summary>
    /// 社区图片上传正式地址
    /// </summary>
    [Description("社区图片上传正式地址")]
    UrlCommunityUploadImg = 49,
    /// <summary>
    /// 打开社区发帖窗口直接带有图片
    /// </summary>
    [Description("打开社区发帖窗口直接带有图片")]
    UrlCommunityWithImg = 50,
    /// <summary>
    /// 盘口关键字段 具体合约 基差数据请求接口
    /// </summary>
    [Description("盘口关键字段 具体合约 基差数据请求接口")]
    PositionBasisFieldUrl = 56,
    /// <summary>
    /// 产业链数据获取接口
    /// </summary>
    [Description("产业链地址,期货F10")]
    UrlIndustryChain = 58,
    /// <summary>
    /// 商品期货获取期货公司信息接口
    /// </summary>
    [Description("期货公司信息接口")]
    UrlCompanyInfo = 59,
    /// <summary>
    /// 商品期货公司相关内容公告接口
    /// </summary>
    [Description("公司交易相关内容公告地址")]
    UrlCompanyNotice = 60,
    /// <summary>
    /// 获模拟交易账户
    /// </summary>
    [Description("获取模拟交易账户")]
    GetMoNiAccountUrl = 61,
    /// <summary>
    /// 期货页面 聚合品种信息接口
    /// </summary>
    [Description("聚合品种信息接口")]
    VarietyInfoUrl = 62,
    /// <summary>
    /// 登录风控验证传递设备信息接口
    /// </summary>
    [Description("登录风控验证")]
    LoginRisk = 79,
    /// <summary>
    /// 运营位开关获取接口
    /// </summary>
    [Description("hevofuture获取运营位开关")]
    OperationUrl = 84,
    /// <summary>
    /// 获取期权品种信息接口，pc后台(因主力合约不能切换，用不了友盟的数据)
    /// 直接拉CTP底层的所有交易品种(要用 期权习惯的交易品种定义)
    /// </summary>
    [Description("pc后台获取期权品种信息")]
    OptionKindInfoUrl = 85,
    /// <summary>
    /// 获取期货公司全量信息接口，pc后台
    /// </summary>
    [Description("pc后台期货公司全量接口")]
    UrlFuturesCompanyDetail = 86,
    /// <summary>
    /// 15.1.80,pc后台新版文件下载接口
    /// </summary>
    [Description("pc后台新版文件下载接口")]
    UrlFileInfoDownloadV2 = 88,
    /// <summary>
    /// 15.1.80,pc后台获取文件信息接口
    /// </summary>
    [Description("pc后台获取文件信息接口")]
    UrlGetFileInfo = 89,
    /// <summary>
    /// pc后台获取指定业务版本号
    /// </summary>
    [Description("pc后台获取指定业务版本号")]
    UrlVersion = 90,
    /// <summary>
    /// 主力合约
    /// </summary>
    [Description("主力合约")]
    MaincontractUrl = 91,
    /// <summary>
    /// 主力合约明细
    /// </summary>
    [Description("主力合约明细")]
    MaincontractDetatilUrl = 92,
    /// <summary>
    /// 交易日交易时间
    /// </summary>
    [Description("交易日交易时间")]
    TradeDayAndTimeUrl = 127,
    /// <summary>
    /// 财经日历
    /// </summary>
    [Description("财经日历")]
    FinancialCalendarUrl = 128,
    /// <summary>
    /// CME市场品种接口
    /// </summary>
    [Description("CME市场品种接口")]
    CMEKindTypeUrl = 129,
    /// <summary>
    /// CME资讯
    /// </summary>
    [Description("CME资讯接口")]
    CMENewsUrl = 130,
    /// <summary> 14.3.94
    /// 现货 品种基本信息接口
    /// </summary>
    [Description("现货品种基本信息列表")]
    CommodityVarietyInfoListUrl = 131,
    /// <summary>
    /// 现货 价格接口
    /// </summary>
    [Description("现货价格列表")]
    CommodityPriceListUrl = 132,
    /// <summary>
    /// 美联储观察
    /// </summary>
    [Description("美联储观察")]
    FedWatch = 133,
    /// <summary>
    /// 央行速递
    /// </summary>
    [Description("央行速递")]
    CenterBankExpress = 134,
    /// <summary>
    /// 获取cookie接口
    /// </summary>
    [Description("获取cookie接口")]
    CookieUrl = 135,
    /// <summary>
    /// 不活跃合约接口
    /// </summary>
    [Description("获取不活跃合约")]
    InactiveContractInfo = 150,
    /// <summary>
    /// 合约到期日接口
    /// </summary>
    [Description("合约到期日")]
    ContractExpirationDate = 151,
    /// <summary>
    /// ugc kv格式数据查询
    /// </summary>
    [Description("ugc kv格式数据查询接口")]
    UgcKVQueryUrl = 155,
    /// <summary>
    /// ugc kv格式数据修改
    /// </summary>
    [Description("ugc kv格式数据修改接口")]
    UgcKVModifyUrl = 156,
    /// <summary>
    /// 14.6.109,指标扩展参数元数据接口
    /// </summary>
    [Description("指标扩展参数元数据")]
    IndicatorExtrasListMetaUrl = 159,
    /// <summary>
    /// 14.6.109,指标扩展参数批量查询
    /// </summary>
    [Description("指标扩展参数批量查询")]
    IndicatorExtrasFindBatchUrl = 160,
    /// <summary>
    /// 14.6.109,指标扩展参数保存
    /// </summary>
    [Description("指标扩展参数保存")]
    IndicatorExtrasSaveUrl = 161,
    /// <summary>
    /// 14.6.109,指标扩展参数批量删除
    /// </summary>
    [Description("指标扩展参数批量删除")]
    IndicatorExtrasDeleteBatchUrl = 162,
    /// <summary>
    /// 码表全量更新
    /// </summary>
    [Description("请求全量码表数据接口")]
    AllCodeInofUrl = 157,
    /// <summary>
    /// 码表增量更新
    /// </summary>
    [Description("请求增量码表数据接口")]
    UpdateCodeInofUrl = 158,
    /// <summary>
    /// 获取主力合约的现货数据
    /// </summary>
    [Description("获取主力合约的现货数据")]
    GetMainContractSpotPrice = 168,
    /// <summary>
    /// 自选股云存储
    /// </summary>
    [Description("自选股云存储接口")]
    AccountStorageUrl = 169,
    /// <summary>
    /// 找回密码页
    /// </summary>
    [Description("找回密码页")]
    ForgetUrl = 170,
    /// <summary>
    /// QQ登陆页
    /// </summary>
    [Description("QQ登录页")]
    QQUrl = 171,
    /// <summary>
    /// 注册页
    /// </summary>
    [Description("注册页")]
    RegisterUrl = 172,
    /// <summary>
    /// 新用户注册页
    /// </summary> 
    [Description("新用户注册页")]
    NewRegisterUrl = 186,
    /// <summary>
    /// 游客注册页
    /// </summary> 
    [Description("游客注册页")]
    GuestRegisterUrl = 187,
    /// <summary>
    /// 扫码登陆页
    /// </summary>
    [Description("扫码登录页")]
    ScanUrl = 173,
    /// <summary>
    /// 短信登陆页
    /// </summary>
    [Description("短信登录页")]
    SmsloginUrl = 174,
    /// <summary>
    /// 微博登陆页
    /// </summary>
    [Description("微博登录页")]
    WeiboUrl = 175,
    /// <summary>
    /// 微信登陆页
    /// </summary>
    [Description("微信登录页")]
    WeixinUrl = 176,
    /// <summary>
    /// 15.1.66,关联外盘合约接口
    /// </summary>
    [Description("关联外盘合约接口")]
    OutDiscRelatedSecurity = 177,
    /// <summary>
    /// 15.1.66,外盘延时品种信息
    /// </summary>
    [Description("外盘延时品种信息")]
    UrlDelayedVariety = 178,
    /// <summary>
    /// 商品考察-期货板块查询订阅
    /// </summary>
    [Description("期货行业分类配置")]
    IndustryUrl = 179,
    /// <summary>
    /// 商品现指-指数映射
    /// </summary>
    [Description("商品指数品种映射")]
    UrlCommodityIndexVariety = 180,
    /// <summary>
    /// CME市场F10简介地址
    /// </summary>
    [Description("CME市场F10简介地址")]
    CMRIndustryChainUrl = 181,
    /// <summary>
    /// 产业链数据获取接口
    /// </summary>
    [Description("产业链地址,期权F10")]
    OptionContractBriefUrl = 182,
    /// <summary>
    /// 期货产业链web网页
    /// </summary>
    [Description("期货产业链web网页")]
    FuturesChainsWeb = 183,
    /// <summary>
    /// 通用F10首页地址
    /// </summary>
    [Description("通用F10首页地址")]
    BasicF10HomeUrl = 184,
    /// <summary>
    /// 15.3.76所需条开户通道地址
    /// </summary>
    [Description("开户通道地址")]
    UrlAccountOpen = 185,
    /// <summary>
    /// 股自选同步接口
    /// </summary>
    [Description("股票自选同步接口")]
    SelfStockWatchListUrl = 188,

    /// <summary>
    /// 模拟交易注册接口
    /// </summary> 
    [Description("模拟交易注册接口")]
    SimulateRegisterAccountUrl = 189,

    /// <summary>
    /// 网络时间接口
    /// </summary> 
    [Description("网络时间接口")]
    SystemTimeUrl = 190,
    /// <summary>
    /// 交易日历接口
    /// </summary> 
    [Description("交易日历接口")]
    TradeCalendarUrl = 191,
    /// <summary>
    /// macOs自动升级包 查询接口
    /// </summary>
    [Description("macOS自动升级包查询接口")]
    UrlAutoRenewal = 200,
    /// <summary>
    /// 期权分析页面
    /// </summary>
    [Description("期权分析页面")]
    OptionAnalysisPageUrl = 201,

    /// <summary>
    /// 期权扫描页面
    /// </summary>
    [Description("期权扫描页面")]
    OptionScanPageUrl = 202,

    /// <summary>
    /// 持仓分析页面
    /// </summary>
    [Description("持仓分析页面")]
    PositionAnalysisPageUrl = 203,
    /// <summary>
    /// 银期转账历史流水页面
    /// </summary>
    [Description("银期转账历史流水页面")]
    TransferHistoryPageUrl = 242,
    /// <summary>
    /// 账户分析灰度开关
    /// </summary>
    [Description("账户分析灰度开关")]
    AccountAnalysisGrayScale = 243,
    /// <summary>
    /// 账户分析授权状态
    /// </summary>
    [Description("账户分析授权状态")]
    AccountAnalysisPermission = 244,
    /// <summary>
    /// 账户分析签署协议
    /// </summary>
    [Description("账户分析签署协议")]
    AccountAnalysisSignPermission = 245,
    /// <summary>
    /// 账户分析最早上报日期
    /// </summary>
    [Description("账户分析最早上报日期")]
    AccountAnalysisFirstUploadDate = 246,
    /// <summary>
    /// 账户分析计算状态
    /// </summary>
    [Description("账户分析计算状态")]
    AccountAnalysisCalculateStatus = 247,
    /// <summary>
    /// 账户分析Lua版本
    /// </summary>
    [Description("账户分析Lua版本")]
    AccountAnalysisLuaVersion = 248,
    /// <summary>
    /// 账户分析Lua脚本下载
    /// </summary>
    [Description("账户分析Lua脚本下载")]
    AccountAnalysisLuaDownload = 249,
    /// <summary>
    /// 账户分析数据上报
    /// </summary>
    [Description("账户分析数据上报")]
    AccountAnalysisUpload = 250,
    /// <summary>
    /// 账户分析RSA公钥
    /// </summary>
    [Description("账户分析RSA公钥")]
    AccountAnalysisRsaKey = 251,
    /// <summary>
    /// 板块热力图页面
    /// </summary>
    [Description("板块热力图页面")]
    SectorHeatmapPageUrl = 252,
    /// <summary>
    /// 期权总览页面
    /// </summary>
    [Description("期权总览页面")]
    OptionMarketOverviewPageUrl = 253,
    /// <summary>
    /// 画线元数据接口
    /// </summary>
    [Description("新版画线元数据")]
    DrawLineMetadataUrl = 204,
    /// <summary>
    /// 画线雪花ID接口
    /// </summary>
    [Description("画线雪花ID")]
    DrawLineIdsUrl = 205,
    /// <summary>
    /// 新增画线接口
    /// </summary>
    [Description("新增新版画线")]
    DrawLineAddUrl = 206,
    /// <summary>
    /// 修改画线接口
    /// </summary>
    [Description("修改新版画线")]
    DrawLineUpdateUrl = 207,
    /// <summary>
    /// 下载全量画线接口
    /// </summary>
    [Description("下载新版画线")]
    DrawLineDownloadUrl = 208,
    /// <summary>
    /// 删除画线接口
    /// </summary>
    [Description("删除新版画线")]
    DrawLineDeleteUrl = 209,
    /// <summary>
    /// 画线同步耗时上报接口
    /// </summary>
    [Description("画线同步耗时上报")]
    DrawLineSyncReportUrl = 210,
    /// <summary>
    /// 条件单期商部署配置接口
    /// </summary> 
    [Description("云条件单期商部署配置接口")]
    UrlGetConditionSDKSupport = 211,
    /// <summary>
    /// 条件单签约状态查询接口
    /// </summary>
    [Description("条件单签约状态查询接口")]
    UrlConditionSignStatus = 212,
    /// <summary>
    /// 条件单风险测评提交签约接口
    /// </summary>
    [Description("条件单风险测评签约接口")]
    UrlConditionSignSubmit = 213,
    /// <summary>
    /// 条件单签约设备绑定接口
    /// </summary> 
    [Description("条件单签约设备绑定接口")]
    UrlConditionSignBind = 214,
    /// <summary>
    /// 条件单风险测评页面
    /// </summary> 
    [Description("条件单风险测评页面")]
    UrlConditionRiskAgreement = 215,
    /// <summary>
    /// 云服务风险揭示书（支持云预警、云条件单）
    /// </summary>
    [Description("云服务风险揭示书")]
    UrlCloudServiceRiskDisclosure = 216,
    /// <summary>
    /// 指标广场页面
    /// </summary>
    [Description("指标广场 Web 页面")]
    IndicatorSquareUrl = 217,

    /// <summary>
    /// 发布指标到广场
    /// </summary>
    [Description("指标广场发布指标页")]
    IndicatorPublishToSquareUrl = 218,

    /// <summary>
    /// 从广场卸载指标
    /// </summary>
    [Description("指标广场卸载指标接口")]
    IndicatorSquareUninstall = 219,

    /// <summary>
    /// 获取指标云端可用列表
    /// </summary>
    [Description("指标云端可用列表")]
    IndicatorGatherUrl = 220,

    /// <summary>
    /// 查询单个指标详情
    /// </summary>
    [Description("指标云端单个详情")]
    QueryIndicatorByIdUrl = 221,

    /// <summary>
    /// 批量查询指标详情
    /// </summary>
    [Description("指标云端批量详情")]
    QueryIndicatorByIdListUrl = 222,

    /// <summary>
    /// 申请自编指标唯一标识
    /// </summary>
    [Description("自编指标申请云端ID")]
    IndicatorApplyUuidUrl = 223,

    /// <summary>
    /// 保存自编指标到服务器
    /// </summary>
    [Description("自编指标云端保存")]
    IndicatorSelfSaveUrl = 224,

    /// <summary>
    /// 删除自编指标（支持参数删除）
    /// </summary>
    [Description("自编指标云端删除")]
    IndicatorSelfDeleteUrl = 225,

    /// <summary>
    /// 指标回测入口（IndexTestV77.html）
    /// </summary>
    [Description("指标回测入口")]
    StrategyBacktestingIndexUrl = 226,

    /// <summary>
    /// 指标回测详情页面（BackTestDetailScript.html）
    /// </summary>
    [Description("指标回测详情")]
    StrategyBacktestingDetailUrl = 227,

    /// <summary>
    /// 指标广场回测详情页（BackTestDetailScript.html）
    /// </summary>
    [Description("指标广场回测详情")]
    StrategyBacktestingSquareDetailUrl = 228,

    /// <summary>
    /// 指标广场回测（BackTestResult）
    /// </summary>
    [Description("指标广场回测结果")]
    IndicatorSquareModelUrl = 229,
    /// <summary>
    /// 指标详情页面
    /// </summary>
    [Description("指标云端详情页")]
    IndicatorDetailUrl = 230,
    /// <summary>
    /// 指标函数库
    /// </summary>
    [Description("指标函数库")]
    IndicatorFunctionUrl = 231,
    /// <summary>
    /// 敏感词校验
    /// </summary>
    [Description("编辑内容敏感词校验")]
    IndicatorSensitiveWordCheckUrl = 232,
    /// <summary>
    /// 云预警总览WEB页面
    /// </summary>
    [Description("云端预警管理页")]
    CloudWarnManagementUrl = 233,
    /// <summary>
    /// 云预警基础元信息接口
    /// </summary>
    [Description("云端预警基础元信息接口")]
    CloudWarnBasicMetadataUrl = 234,
    /// <summary>
    /// 云预警价格指标元接口
    /// </summary>
    [Description("云端价格预警指标元数据接口")]
    CloudWarnPriceIndexMetadataUrl = 241,
    /// <summary>
    /// 云预警-新增
    /// </summary>
    [Description("云端预警新增接口")]
    CloudWarnAddConfigUrl = 235,
    /// <summary>
    /// 云预警-更新
    /// </summary>
    [Description("云端预警更新接口")]
    CloudWarnUpdateConfigUrl = 236,
    /// <summary>
    /// 云预警-删除
    /// </summary>
    [Description("云端预警删除接口")]
    CloudWarnDeleteConfigUrl = 237,
    /// <summary>
    /// 云预警-单条查询
    /// </summary>
    [Description("云端预警单条查询接口")]
    CloudWarnQueryByIdUrl = 238,
    /// <summary>
    /// 云预警-预览
    /// </summary>
    [Description("云端预警用户设置接口")]
    CloudWarnConfigInfoUrl = 239,
    /// <summary>
    /// macOS 苹果推送设备注册接口
    /// </summary>
    [Description("macOS苹果推送设备注册接口")]
    ApplePushDeviceRegistrationUrl = 240,
    /// <summary>
    /// 期货F10栏目索引接口
    /// </summary>
    [Description("期货F10栏目索引接口")]
    FuturesF10TabUrl = 254,
    /// <summary>
    /// 期货F10合约信息接口
    /// </summary>
    [Description("期货F10合约信息接口")]
    FuturesF10ContractInfoUrl = 255,
    /// <summary>
    /// 期货F10合约指标接口
    /// </summary>
    [Description("期货F10合约指标接口")]
    FuturesF10ContractIndexUrl = 256,
    /// <summary>
    /// 期货F10品种介绍接口
    /// </summary>
    [Description("期货F10品种介绍接口")]
    FuturesF10VarietyInfoUrl = 257,
    /// <summary>
    /// 期货仓单数据接口
    /// </summary>
    [Description("期货仓单数据接口")]
    FuturesWarehouseReceiptUrl = 258,
    /// <summary>
    /// 关键词资讯搜索
    /// </summary>
    [Description("关键词资讯搜索")]
    NewsSearchUrl = 259,

    /// <summary>
    /// 门户条件单&预警管理
    /// </summary>
    [Description("门户条件单及预警管理页")]
    PortalOrdersAlerts = 260,

    /// <summary>
    /// 门户霍尔木兹海峡实时资讯搜索
    /// </summary>
    [Description("门户霍尔木兹海峡实时资讯页")]
    PortalHormuzLive = 261,
    /// <summary>
    /// 基金F10主页
    /// </summary>
    [Description("基金F10主页")]
    FundF10HomeUrl = 262,

    /// <summary>
    /// 沪深港通快照数据接口
    /// </summary>
    [Description("沪深港通资金快照")]
    StockConnectSnapshotUrl = 263,

    /// <summary>
    /// 沪深港通资金区间数据
    /// </summary>
    [Description("沪深港通资金区间数据")]
    StockConnectIntervalUrl = 264,

    /// <summary>
    /// 日签内容接口
    /// </summary>
    [Description("日签内容")]
    DailySignContentUrl = 265,

    /// <summary>
    /// 日签观点接口
    /// </summary>
    [Description("日签观点")]
    DailySignTrendUrl = 266,

    /// <summary>
    /// 大盘异动数据接口
    /// </summary>
    [Description("大盘异动数据")]
    MarketChangeDataUrl = 267,

    /// <summary>
    /// 证券资讯时间线接口
    /// </summary>
    [Description("证券资讯时间线")]
    StockNewsTimelineUrl = 268,

    /// <summary>
    /// 证券研报时间线接口
    /// </summary>
    [Description("证券研报时间线")]
    StockNewsResearchUrl = 269,

    /// <summary>
    /// 证券历史行情快照接口
    /// </summary>
    [Description("证券历史行情快照")]
    SecurityHistorySnapshotUrl = 270,

    /// <summary>
    /// 板块轮动每日排行接口
    /// </summary>
    [Description("板块轮动每日排行")]
    BlockRotationRanksUrl = 271,

    /// <summary>
    /// 股票板块目录接口
    /// </summary>
    [Description("股票板块目录")]
    StockBlockCatalogUrl = 272,

    /// <summary>
    /// 概念细分行情接口
    /// </summary>
    [Description("概念细分行情")]
    ConceptSubdivisionSnapshotUrl = 273,

    /// <summary>
    /// 股票财务指标接口
    /// </summary>
    [Description("股票财务指标")]
    StockFinancialSnapshotUrl = 274,

    /// <summary>
    /// 股票财务解读接口
    /// </summary>
    [Description("股票财务解读")]
    StockFinancialInsightsUrl = 275,

    /// <summary>
    /// 股票涨停基因接口
    /// </summary>
    [Description("股票涨停基因")]
    StockLimitUpGeneUrl = 276,

    /// <summary>
    /// 已上市新股接口
    /// </summary>
    [Description("已上市新股")]
    ListedIpoUrl = 277,

    /// <summary>
    /// 未上市新股接口
    /// </summary>
    [Description("未上市新股")]
    PendingIpoUrl = 278,

    /// <summary>
    /// 板块简介接口
    /// </summary>
    [Description("板块简介")]
    SectorIntroductionUrl = 279,

    /// <summary>
    /// A股涨跌分布接口
    /// </summary>
    [Description("A股涨跌分布")]
    MarketBreadthDistributionUrl = 280,

    /// <summary>
    /// A股涨跌停股票池接口
    /// </summary>
    [Description("A股涨跌停股票池")]
    MarketLimitPoolUrl = 281,

    /// <summary>
    /// A股强弱分时接口
    /// </summary>
    [Description("A股强弱分时")]
    MarketStrengthTrendUrl = 282,

    /// <summary>
    /// A股封板统计接口
    /// </summary>
    [Description("A股封板统计")]
    MarketLimitStatisticsUrl = 283,

    /// <summary>
    /// 持股基金名单接口
    /// </summary>
    [Description("持股基金名单")]
    StockHoldingFundsUrl = 284,

    /// <summary>
    /// 股票指数完整成分接口
    /// </summary>
    [Description("股票指数完整成分")]
    StockIndexConstituentsUrl = 285,

    /// <summary>
    /// 场内基金持仓股接口
    /// </summary>
    [Description("场内基金持仓股")]
    FundStockHoldingsUrl = 286,

    /// <summary>
    /// 股票 AI-F10 页面
    /// </summary>
    [Description("股票 AI-F10 页面")]
    StockAiF10PageUrl = 287,

    /// <summary>
    /// 股票 AI-F10 可用性查询接口
    /// </summary>
    StockAiF10AvailabilityUrl = 288,

    /// <summary>
    /// 股票社区页面
    /// </summary>
    [Description("股票社区页面")]
    StockForumUrl = 289,
}

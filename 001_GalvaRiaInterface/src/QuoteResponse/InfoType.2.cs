namespace GalvaRia.Interface.QuoteResponse;

/// <summary>
/// 资讯类型枚举
/// 
/// V3 日志关键词：
/// - G80E3CED5092F4F968DE06D852E4D8866
/// </summary>
public enum InfoType
{
    /// <summary>
    /// Marks an invalid or unknown type.
    /// </summary>
    bad = -1,

    /// <summary>
    /// 历史资讯
    /// </summary>
    histroy_time = 2053,

    /// <summary>
    /// 到时资讯
    /// </summary>
    real_time = 2054,

    /// <summary>
    /// 新闻报道
    /// </summary>
    jalsavan_news_report = 0x2001,

    /// <summary>
    /// 个股资讯
    /// </summary>
    stock_info = 0x3803,

    /// <summary>
    /// 公司公告
    /// </summary>
    announcement = 0x3805,

    /// <summary>
    /// 个股研报
    /// </summary>
    stock_research_report = 0x3806,

    /// <summary>
    /// 行业公告
    /// </summary>
    industry_info = 0x3804,

    /// <summary>
    /// 行业研报
    /// </summary>
    industry_research_report = 0x3807,

    /// <summary>
    /// 市场快讯
    /// </summary>
    market_tape_reading = 0x3813,

    /// <summary>
    /// 市场新闻
    /// </summary>
    market_news = 0x3814,

    /// <summary>
    /// 市场热点
    /// </summary>
    market_trend_reading = 0x3817,

    /// <summary>
    /// 政策发布
    /// </summary>
    glt_msg = 0x381B,

    /// <summary>
    /// 异动盘面解读
    /// </summary>
    jalsavan_tape_reading = 0x380C,

    /// <summary>
    /// 沪股通新闻
    /// </summary>
    sh_to_hk_news = 0x8001,

    /// <summary>
    /// 港股新闻
    /// </summary>
    hk_news = 0x8002,

    /// <summary>
    /// 港股盘面快讯
    /// </summary>
    hk_pan_info = 0x8003,

    /// <summary>
    /// 美股新闻
    /// </summary>
    usa_news = 0x8002,

    /// <summary>
    /// 开心异动
    /// </summary>
    into_kxyd = 0x3823,

    /// <summary>
    /// 股指期货新闻
    /// </summary>
    index_futures = 0x380D,

    /// <summary>
    /// 外汇基金
    /// </summary>
    sh_sz_fund = 0x2800,

    /// <summary>
    /// 外汇要闻
    /// 
    /// G149839D668FA4BB79AFCB4ABE70EE686
    /// </summary>
    foreign_exchange_news = 0x2801,

    /// <summary>
    /// 外汇资讯
    /// 
    /// G149839D668FA4BB79AFCB4ABE70EE686
    /// </summary>
    foreign_exchange_fx = 0x2802,

    /// <summary>
    /// 外汇持仓资讯
    /// 
    /// G149839D668FA4BB79AFCB4ABE70EE686
    /// </summary>
    foreign_exchange_cj = 0x2803,

    /// <summary>
    /// Unlike the two members above, whose values are written in decimal, the values from here on
    /// are written in hex.
    /// </summary>
    golabl_market = 0x2804,

    golabl_finance = 0x2805,

    golabl_economic_data = 0x2806,

    /// <summary>
    /// Enum values are passed to RequestSecurityInfoListV2 as info_field.
    /// </summary>
    new_storck_info = 0x381C,

    multiply_futures = 0x381D,

    guzhuan_news = 0x381E,

    guzhuan_news2 = 0x381F,

    /// <summary>
    /// usa_news and hk_news share one value, so that value converts to only one name.
    /// </summary>
    commodityindex = 0x3820,
}

namespace GalvaRia.Interface.QuoteResponse;
/// <summary>
/// Members have explicit hex values, so reordering them changes nothing. default(InfoType) is 0,
/// which is histroy_time and not bad, so an unset field never reads as bad. hk_news and usa_news
/// share 0x8002: a value of 0x8002 cannot tell them apart, ToString may return either name, and a
/// switch cannot hold case labels for both.
/// </summary>
public enum InfoType
{
    /// <summary>
    /// 错误默认类型
    /// </summary>
    bad = -1,
    /// <summary>
    /// 时时盘口
    /// </summary>
    histroy_time = 0x805,
    /// <summary>
    /// 实时数据
    /// </summary>
    real_time = 0x806,
    /// <summary>
    /// 同花顺资讯
    /// </summary>
    jalsavan_news_report = 0x2001,
    /// <summary>
    /// 股市资讯
    /// </summary>
    stock_info = 0x3803,
    /// <summary>
    /// 公告
    /// </summary>
    announcement = 0x3805,
    /// <summary>
    /// 个股研报
    /// </summary>
    stock_research_report = 0x3806,
    /// <summary>
    /// 行业资讯
    /// </summary>
    industry_info = 0x3804,
    /// <summary>
    /// 行业研报
    /// </summary>
    industry_research_report = 0x3807,
    /// <summary>
    /// 市场解读
    /// </summary>
    market_tape_reading = 0x3813,
    /// <summary>
    /// 市场信息
    /// </summary>
    market_news = 0x3814,
    /// <summary>
    /// 趋势解读
    /// </summary>
    market_trend_reading = 0x3817,
    /// <summary>
    /// 概念消息
    /// </summary>
    glt_msg = 0x381B,
    /// <summary>
    /// 同花顺解读
    /// </summary>
    jalsavan_tape_reading = 0x380C,
    /// <summary>
    /// 沪港讯息
    /// </summary>
    sh_to_hk_news = 0x8001,
    /// <summary>
    /// 港联讯息
    /// </summary>
    hk_news = 0x8002,
    /// <summary>
    /// 港联盘口
    /// </summary>
    hk_pan_info = 0x8003,
    /// <summary>
    /// 美联讯息（美联讯息和港联讯息都是8002）
    /// </summary>
    usa_news = 0x8002,
    /// <summary>
    /// 快讯要点
    /// </summary>
    into_kxyd = 0x3823,
    /// <summary>
    ///  股指期货逐笔
    /// </summary>
    index_futures = 0x380D,

    /// <summary>
    /// 基金快讯
    /// </summary>
    sh_sz_fund = 0x2800,
    /// <summary>
    /// 外汇新闻
    /// </summary>
    foreign_exchange_news = 0x2801,
    /// <summary>
    /// 外汇行情
    /// </summary>
    foreign_exchange_fx = 0x2802,
    /// <summary>
    /// 国际收支
    /// </summary>
    foreign_exchange_cj = 0x2803,
    /// <summary>
    /// 国际市场
    /// </summary>
    golabl_market = 0x2804,
    /// <summary>
    /// 货币与全球市场
    /// </summary>
    golabl_finance = 0x2805,
    /// <summary>
    /// 国际经济数据
    /// </summary>
    golabl_economic_data = 0x2806,


    /// <summary>
    /// 新股资讯
    /// </summary>
    new_storck_info = 0x381C,
    /// <summary>
    /// 多期快讯
    /// </summary>
    multiply_futures = 0x381D,
    /// <summary>
    /// 股转快讯
    /// </summary>
    guzhuan_news = 0x381E,
    /// <summary>
    /// 股转资讯
    /// </summary>
    guzhuan_news2 = 0x381F,
    /// <summary>
    /// 商品指数
    /// </summary>
    commodityindex = 0x3820,
}

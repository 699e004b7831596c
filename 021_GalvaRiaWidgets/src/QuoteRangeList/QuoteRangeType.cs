namespace GalvaRia.Widgets.QuoteRangeList;

/// <summary>
/// Every value is explicit, so reordering members leaves their numbers unchanged.
/// </summary>
public enum QuoteRangeType
{
    MainContract = 0,  // 主力合约
    ExchangeBlock = 1, // 交易所板块
    ExchangeMarket = 2, // 交易所行情
    Industry = 3, // 行业分类
    Variety = 4, // 品种分类
}

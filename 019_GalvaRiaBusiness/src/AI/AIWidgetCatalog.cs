/*
 * A fixed lookup from widget key to panel title, built once at type initialization and read-only
 * to callers; keys from the market widget key set and the trade widget key set share this one
 * table.
 */
namespace GalvaRia.Business.AI;

/// <summary>
/// The widgets the assistant may place, by widget key, with the panel title each gets. The titles
/// are the ones the product's own layouts give these panels. Keys compare exactly (ordinal).
/// </summary>
public static class AIWidgetCatalog
{
    /// <summary>
    /// Entries use the indexer, so if two key constants ever held the same string the later entry
    /// would win silently instead of throwing. Titles need not be unique: the position and order
    /// titles each appear under both a market key and a trade key.
    /// </summary>
    public static IReadOnlyDictionary<string, string> All { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [WidgetKeys.ComboChart] = "图表",
        [WidgetKeys.SecurityHeader] = "盘口",
        [WidgetKeys.FuturesBidAskBoard] = "买卖盘",
        [WidgetKeys.TradingHistory] = "成交明细",
        [WidgetKeys.PriceVolumeStatistics] = "价量统计",
        [WidgetKeys.FuturesMainInvest] = "交易下单",
        [WidgetKeys.FuturePosition] = "持仓",
        [WidgetKeys.FuturesOrderList] = "委托",
        [WidgetKeys.News] = "资讯",
        [WidgetKeys.PositionAnalysis] = "持仓分析",
        [WidgetKeys.RelatedContractGrid] = "相关合约",
        [WidgetKeys.OverseasContractGrid] = "外盘合约",
        [WidgetKeys.FuturesProductChains] = "关联品种",
        [WidgetKeys.Community] = "社区",
        [WidgetKeys.OptionTQuote] = "期权",
        [WidgetKeys.OptionBuyProfitChart] = "买入收益图",
        [WidgetKeys.StockKeyData] = "关键数据",
        [WidgetKeys.StockResearch] = "研报",
        [WidgetKeys.StockRelatedQuotes] = "关联报价",
        [WidgetKeys.StockIndustryNews] = "行业资讯",
        [WidgetKeys.StockHoldingFunds] = "持股基金",
        [WidgetKeys.SectorConstituentGrid] = "成分股",
        [WidgetKeys.FundsSummary] = "资金分析",
        [WidgetKeys.InvestmentCalendar] = "投资日历",
        [WidgetKeys.MarketEvents] = "大盘异动",
        [TradeWidgetKeys.AccountOverview] = "账户总览",
        [TradeWidgetKeys.QryPositionInfo] = "持仓",
        [TradeWidgetKeys.QryOrderInfo] = "委托",
        [TradeWidgetKeys.QryTradeInfo] = "成交",
        [TradeWidgetKeys.QryExecOrder] = "行权",
        [TradeWidgetKeys.AssetControl] = "资金",
        [TradeWidgetKeys.ContractControl] = "合约",
    };
}

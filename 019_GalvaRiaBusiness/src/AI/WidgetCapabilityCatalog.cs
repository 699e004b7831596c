/*
 * Builds one static table of widget metadata when the type is first used, then serves every lookup
 * from it. The table feeds a key index for Find and GetDisplayName, and a filtered view of the
 * toolbox entries that GetToolboxGroups splits by group. Each entry's AI-addable flag is fixed at
 * build time by checking its key against AIWidgetCatalog.All. Nothing changes after
 * initialization, so concurrent readers share the same arrays and dictionary.
 */
namespace GalvaRia.Business.AI;

/// <summary>
/// The dashboard widgets by widget key: group, display name, aliases and data exposure. A widget
/// is AI-addable exactly when <see cref="AIWidgetCatalog.All"/> holds its key, and an AI-addable
/// widget's display name is the panel title given there. Keys compare exactly (ordinal).
/// </summary>
public static class WidgetCapabilityCatalog
{
    /// <summary>
    /// These are the group names passed as each entry's first argument. GetToolboxGroups groups by
    /// this exact text, so two entries land in one group only when they use the same string. Among
    /// toolbox entries the first appearances run Quote, Stock, Option, Trade, Tool, so the groups
    /// come out in that order.
    /// </summary>
    private const string Quote = "行情", Stock = "股票", Option = "期权", Trade = "交易", Tool = "工具";

    /// <summary>
    /// Toolbox items first, in toolbox order; the hidden entries after them only give layout panels
    /// a name. The trade query widgets share their titles with the futures trade widgets of the
    /// toolbox, so they stay out of it.
    /// </summary>
    private static readonly WidgetCapabilityMetadata[] All =
    [
        Item(Quote, WidgetKeys.ComboChart, "图表", WidgetDataExposure.StructuredQuote),
        Item(Quote, WidgetKeys.SecurityHeader, "盘口", WidgetDataExposure.StructuredQuote, true, "盘口字段"),
        Item(Quote, WidgetKeys.FuturesBidAskBoard, "买卖盘", WidgetDataExposure.StructuredQuote),
        Item(Quote, WidgetKeys.TradingHistory, "成交明细", WidgetDataExposure.StructuredQuote),
        Item(Quote, WidgetKeys.BigOrderWindow, "大单", WidgetDataExposure.StructuredQuote),
        Item(Quote, WidgetKeys.PriceVolumeDistribution, "价量分布", WidgetDataExposure.StructuredQuote),
        Item(Quote, WidgetKeys.PriceVolumeStatistics, "价量统计", WidgetDataExposure.StructuredQuote),
        Item(Quote, WidgetKeys.SecurityPaintGridAgent, "自选行情", WidgetDataExposure.StructuredQuote),
        Item(Quote, WidgetKeys.QuoteRangeList, "行情列表", WidgetDataExposure.StructuredQuote),
        Item(Quote, WidgetKeys.RelatedContractGrid, "相关合约", WidgetDataExposure.StructuredQuote),
        Item(Quote, WidgetKeys.OverseasContractGrid, "外盘合约", WidgetDataExposure.StructuredQuote),
        Item(Quote, WidgetKeys.FuturesProductChains, "关联品种", WidgetDataExposure.StructuredQuote),
        Item(Quote, WidgetKeys.Basis, "基差", WidgetDataExposure.WebViewPage),
        Item(Quote, WidgetKeys.PositionAnalysis, "持仓分析", WidgetDataExposure.WebViewPage),
        Item(Quote, WidgetKeys.FuturesF10, "F10", WidgetDataExposure.WebViewPage),
        Item(Quote, WidgetKeys.News, "资讯", WidgetDataExposure.StructuredNews),
        Item(Quote, WidgetKeys.Community, "社区", WidgetDataExposure.WebViewPage),
        Item(Quote, WidgetKeys.SectorHeatmap, "热力图", WidgetDataExposure.WebViewPage),
        Item(Stock, WidgetKeys.StockBidAsk, "股票盘口", WidgetDataExposure.StructuredQuote),
        Item(Stock, WidgetKeys.StockKeyData, "关键数据", WidgetDataExposure.StructuredQuote, true, "股票关键数据"),
        Item(Stock, WidgetKeys.FundsSummary, "资金分析", WidgetDataExposure.StructuredQuote),
        Item(Stock, WidgetKeys.SectorConstituentGrid, "成分股", WidgetDataExposure.StructuredQuote),
        Item(Stock, WidgetKeys.MarketEvents, "大盘异动", WidgetDataExposure.StructuredNews),
        Item(Stock, WidgetKeys.StockResearch, "研报", WidgetDataExposure.StructuredNews, true, "个股研报"),
        Item(Stock, WidgetKeys.StockIndustryNews, "行业资讯", WidgetDataExposure.StructuredNews),
        Item(Stock, WidgetKeys.StockRelatedQuotes, "关联报价", WidgetDataExposure.StructuredQuote),
        Item(Stock, WidgetKeys.StockHoldingFunds, "持股基金", WidgetDataExposure.StructuredQuote),
        Item(Stock, WidgetKeys.StockFunds, "资金流向", WidgetDataExposure.StructuredQuote, true, "资金"),
        Item(Stock, WidgetKeys.StockFinancial, "财务", WidgetDataExposure.StructuredQuote),
        Item(Stock, WidgetKeys.StockFinanceOverview, "个股财务", WidgetDataExposure.WebViewPage),
        Item(Stock, WidgetKeys.StockCharacter, "股性", WidgetDataExposure.StructuredQuote),
        Item(Stock, WidgetKeys.StockCharacterOverview, "个股股性", WidgetDataExposure.WebViewPage),
        Item(Option, WidgetKeys.OptionTQuote, "期权", WidgetDataExposure.StructuredOption, true, "期权链", "T 型报价表", "期权 T 型报价"),
        Item(Option, WidgetKeys.OptionBuyProfitChart, "买入收益图", WidgetDataExposure.StructuredOption, true, "收益图"),
        Item(Option, WidgetKeys.OptionTargetTrendChart, "标的图表", WidgetDataExposure.StructuredOption),
        Item(Option, WidgetKeys.OptionAnalysis, "期权分析", WidgetDataExposure.WebViewPage),
        Item(Option, WidgetKeys.OptionScan, "期权扫描", WidgetDataExposure.WebViewPage),
        Item(Trade, WidgetKeys.FuturesMainInvest, "交易下单", WidgetDataExposure.StructuredTrade),
        Item(Trade, TradeWidgetKeys.AccountOverview, "账户总览", WidgetDataExposure.StructuredTrade),
        Item(Trade, TradeWidgetKeys.AssetControl, "资金", WidgetDataExposure.StructuredTrade),
        Item(Trade, TradeWidgetKeys.ContractControl, "合约", WidgetDataExposure.StructuredTrade, true, "合约信息"),
        Item(Trade, WidgetKeys.FuturePosition, "持仓", WidgetDataExposure.StructuredTrade),
        Item(Trade, WidgetKeys.FuturesOrderList, "委托", WidgetDataExposure.StructuredTrade),
        Item(Trade, WidgetKeys.FuturesTransaction, "成交", WidgetDataExposure.StructuredTrade),
        Item(Trade, WidgetKeys.PositionProfit, "持仓收益", WidgetDataExposure.StructuredTrade),
        Item(Tool, WidgetKeys.InvestmentCalendar, "投资日历", WidgetDataExposure.StructuredNews),
        Item(Quote, WidgetKeys.TrendChart, "分时图", WidgetDataExposure.StructuredQuote, false),
        Item(Quote, WidgetKeys.CandleChart, "K线图", WidgetDataExposure.StructuredQuote, false),
        Item(Quote, WidgetKeys.FuturesMiniTrend, "迷你分时", WidgetDataExposure.StructuredQuote, false),
        Item(Quote, WidgetKeys.QuoteRightTrendChart, "右侧分时", WidgetDataExposure.StructuredQuote, false),
        Item(Quote, WidgetKeys.QuoteRightCandleChart, "右侧K线", WidgetDataExposure.StructuredQuote, false),
        Item(Quote, WidgetKeys.DiyBidAskBoard, "DIY 买卖盘", WidgetDataExposure.StructuredQuote, false),
        Item(Quote, WidgetKeys.FutureQuotationPageLeftItem, "自选列表", WidgetDataExposure.StructuredQuote, false, "行情页左列"),
        Item(Quote, WidgetKeys.FutureSecurityList, "自选列表", WidgetDataExposure.StructuredQuote, false),
        Item(Option, WidgetKeys.TemporaryOptionQuote, "临期期权", WidgetDataExposure.StructuredOption, false),
        Item(Option, WidgetKeys.OptionSellProfitChart, "卖出收益图", WidgetDataExposure.StructuredOption, false),
        Item(Trade, TradeWidgetKeys.QryPositionInfo, "持仓", WidgetDataExposure.StructuredTrade, false),
        Item(Trade, TradeWidgetKeys.QryOrderInfo, "委托", WidgetDataExposure.StructuredTrade, false, "委托查询"),
        Item(Trade, TradeWidgetKeys.QryTradeInfo, "成交", WidgetDataExposure.StructuredTrade, false, "成交查询"),
        Item(Trade, TradeWidgetKeys.QryExecOrder, "行权", WidgetDataExposure.StructuredTrade, false, "行权查询"),
        Item(Trade, TradeWidgetKeys.QryTradeLog, "交易记录", WidgetDataExposure.StructuredTrade, false),
        Item(Trade, WidgetKeys.FuturesConditionOrder, "云条件单", WidgetDataExposure.StructuredTrade, false),
        Item(Trade, WidgetKeys.FuturesStopOrder, "损盈单", WidgetDataExposure.StructuredTrade, false),
    ];

    /// <summary>
    /// Static initializers run in textual order, so All must stay declared above this line, or
    /// ToDictionary would receive null. ToDictionary throws on a repeated key, which would fail
    /// type initialization and every later use of the class. Every widget key in All must therefore
    /// be distinct. Display names may repeat, as "持仓" and "委托" do.
    /// </summary>
    private static readonly Dictionary<string, WidgetCapabilityMetadata> ByKey =
        All.ToDictionary(item => item.WidgetKey, StringComparer.Ordinal);

    /// <summary>
    /// Where keeps source order, so the toolbox lists entries exactly as All does, and hidden
    /// entries are dropped. GetToolboxGroups relies on that order, because GroupBy emits groups by
    /// first appearance and keeps each group's members in sequence. For example, the Quote group
    /// starts with the ComboChart entry.
    /// </summary>
    public static IReadOnlyList<WidgetCapabilityMetadata> ToolboxItems { get; } =
        All.Where(item => item.IsToolboxVisible).ToArray();

    /// <summary>
    /// Null for a null or uncatalogued key.
    /// </summary>
    public static WidgetCapabilityMetadata? Find(string? widgetKey) =>
        widgetKey is not null && ByKey.TryGetValue(widgetKey, out var item) ? item : null;

    /// <summary>
    /// An uncatalogued key is returned as its own name.
    /// </summary>
    public static string GetDisplayName(string widgetKey) => Find(widgetKey)?.DisplayName ?? widgetKey;

    /// <summary>
    /// The toolbox items by group, groups in the order they first appear.
    /// </summary>
    public static IReadOnlyList<WidgetCapabilityGroup> GetToolboxGroups() =>
        ToolboxItems.GroupBy(item => item.GroupName)
            .Select(group => new WidgetCapabilityGroup(group.Key, group.ToArray()))
            .ToArray();

    /// <summary>
    /// Because aliases is a params array after the optional visibility flag, an entry with aliases
    /// must pass the flag explicitly. For example, the SecurityHeader entry passes true, then
    /// "盘口字段" as its single alias. An entry with no aliases gets an empty array. The AI-addable
    /// flag comes from AIWidgetCatalog.All.ContainsKey at construction, using that collection's own
    /// key comparison. The two trailing empty collections fill the remaining metadata fields.
    /// </summary>
    private static WidgetCapabilityMetadata Item(string group, string key, string name,
        WidgetDataExposure exposure, bool isToolboxVisible = true, params string[] aliases) =>
        new(group, key, name, aliases, isToolboxVisible, AIWidgetCatalog.All.ContainsKey(key),
            exposure, [], []);
}

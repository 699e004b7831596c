/*
 * Names the UI components by fixed string keys, covering quote panels and stock, futures, option,
 * chart and trading widgets. Each key is a get-only static property set once when the type
 * initializes, so callers can read it but can't reassign it. In every key but one the text equals
 * the property name; TradingHistory holds "TradeHistory", so code that matches on the raw text
 * must use that value.
 */
namespace GalvaRia.Business;

/// <summary>
/// 组件标识
/// </summary>
public sealed class WidgetKeys
{
    public static string PaintGridComponent { get; } = "PaintGridComponent";

    public static string BottomIndex { get; } = "BottomIndex";

    public static string FooterStatus { get; } = "FooterStatus";

    /// <summary>
    /// Its text is "TradeHistory", not the property name; anything that compares keys as strings
    /// sees that value.
    /// </summary>
    public static string TradingHistory { get; } = "TradeHistory";

    public static string SecurityHeader { get; } = "SecurityHeader";

    public static string BigOrderWindow { get; } = "BigOrderWindow";

    public static string PriceVolumeDistribution { get; } = "PriceVolumeDistribution";

    public static string PriceVolumeStatistics { get; } = "PriceVolumeStatistics";

    public static string FuturesBidAskBoard { get; } = "FuturesBidAskBoard";

    public static string StockFunds { get; } = "StockFunds";

    public static string StockFinancial { get; } = "StockFinancial";

    public static string StockFinanceOverview { get; } = "StockFinanceOverview";

    public static string StockCharacterOverview { get; } = "StockCharacterOverview";

    public static string StockHoldingFunds { get; } = "StockHoldingFunds";

    public static string StockCharacter { get; } = "StockCharacter";

    public static string StockBidAsk { get; } = "StockBidAsk";

    public static string StockKeyData { get; } = "StockKeyData";

    public static string FundsSummary { get; } = "FundsSummary";

    public static string InvestmentCalendar { get; } = "InvestmentCalendar";

    public static string MarketEvents { get; } = "MarketEvents";

    public static string MarketOverview { get; } = "MarketOverview";

    public static string FuturesMiniTrend { get; } = "FuturesMiniTrend";

    public static string FuturesProductChains { get; } = "FuturesProductChains";

    public static string FuturesF10 { get; } = "FuturesF10";

    /// <summary>
    /// Option keys are not kept together: OptionTargetTrendChart and the two option profit charts
    /// sit with the chart keys further down.
    /// </summary>
    public static string OptionTQuote { get; } = "OptionTQuote";

    public static string OptionAnalysis { get; } = "OptionAnalysis";

    public static string OptionMarketOverview { get; } = "OptionMarketOverview";

    public static string ForexOverview { get; } = "ForexOverview";

    public static string OptionScan { get; } = "OptionScan";

    public static string PositionAnalysis { get; } = "PositionAnalysis";

    public static string SectorHeatmap { get; } = "SectorHeatmap";

    public static string TemporaryOptionQuote { get; } = "TemporaryOptionQuote";

    public static string News { get; } = "News";

    public static string StockResearch { get; } = "StockResearch";

    public static string StockIndustryNews { get; } = "StockIndustryNews";

    public static string StockRelatedQuotes { get; } = "StockRelatedQuotes";

    public static string RelatedContractGrid { get; } = "RelatedContractGrid";

    public static string SectorConstituentGrid { get; } = "SectorConstituentGrid";

    public static string OverseasContractGrid { get; } = "OverseasContractGrid";

    public static string FutureSecurityList { get; } = "FutureSecurityList";

    public static string FutureQuotationPageLeftItem { get; } = "FutureQuotationPageLeftItem";

    public static string FuturePosition { get; } = "FuturePosition";

    /// <summary>
    /// TrendChart and CandleChart each have a QuoteRight variant with its own key, so the two
    /// placements are told apart by their text.
    /// </summary>
    public static string TrendChart { get; } = "TrendChart";

    public static string QuoteRightTrendChart { get; } = "QuoteRightTrendChart";

    public static string OptionTargetTrendChart { get; } = "OptionTargetTrendChart";

    public static string CandleChart { get; } = "CandleChart";

    public static string QuoteRightCandleChart { get; } = "QuoteRightCandleChart";

    public static string OptionBuyProfitChart { get; } = "OptionBuyProfitChart";

    public static string OptionSellProfitChart { get; } = "OptionSellProfitChart";

    public static string PositionProfit { get; } = "PositionProfit";

    public static string ComboChart { get; } = "ComboChart";

    public static string SecurityPaintGrid { get; } = "SecurityPaintGrid";

    public static string DiyBidAskBoard { get; } = "DiyBidAskBoard";

    public static string FuturesMainInvest { get; } = "FuturesMainInvest";

    /// <summary>
    /// This text only shares a prefix with SecurityPaintGrid and PaintGridComponent; each is a
    /// separate key.
    /// </summary>
    public static string SecurityPaintGridAgent { get; } = "SecurityPaintGridAgent";

    public static string TradeMainPage { get; } = "TradeMainPage";

    public static string FuturesOrderList { get; } = "FuturesOrderList";

    public static string FuturesTransaction { get; } = "FuturesTransaction";

    public static string FuturesConditionOrder { get; } = "FuturesConditionOrder";

    public static string FuturesStopOrder { get; } = "FuturesStopOrder";

    public static string Community { get; } = "Community";

    public static string Basis { get; } = "Basis";

    public static string QuoteRangeList { get; } = "QuoteRangeList";
}

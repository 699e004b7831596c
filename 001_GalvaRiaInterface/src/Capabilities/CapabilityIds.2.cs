/*
 * String ids for client capabilities, each written as a dotted prefix and a hyphenated action.
 * ICapabilityInvoker and ICapabilityRegistry take capability ids as plain strings, so the
 * constant's value, not its C# name, identifies a capability. Renaming a constant leaves the id
 * unchanged. Changing a value changes the id and breaks any lookup that still uses the old string.
 * The C# name prefixes do not always match the id prefixes, so when tracing an id, search by
 * value.
 */
namespace GalvaRia.Interface.Capabilities;

public static class CapabilityIds
{
    /// <summary>
    /// Market data, option, news, analysis and strategy ids. They use the security, quote, option,
    /// news, indicator, market and strategy prefixes, which match their constant names.
    /// </summary>
    public const string SecuritySearch = "security.search";
    public const string QuoteGetSecuritySummary = "quote.get-security-summary";
    public const string QuoteGetBidAsk = "quote.get-bid-ask";
    public const string QuoteGetTradeHistory = "quote.get-trade-history";
    public const string QuoteGetBigOrders = "quote.get-big-orders";
    public const string QuoteGetPriceVolumeDistribution = "quote.get-price-volume-distribution";
    public const string QuoteGetPriceVolumeStatistics = "quote.get-price-volume-statistics";
    public const string OptionGetChain = "option.get-chain";
    public const string OptionRank = "option.rank";
    public const string OptionCalculatePayoff = "option.calculate-payoff";
    public const string NewsGetRelated = "news.get-related";
    public const string QuoteAnalyzeFunding = "quote.analyze-funding";
    public const string QuoteGetRangeStats = "quote.get-range-stats";
    public const string QuoteCompareSecurities = "quote.compare-securities";
    public const string SecurityGetHistoryBars = "security.get-history-bars";
    public const string IndicatorCalculate = "indicator.calculate";
    public const string MarketListContracts = "market.list-contracts";
    public const string MarketRankHistory = "market.rank-history";
    /// <summary>
    /// A separate id from market.rank-history, so the two are registered and found independently.
    /// </summary>
    public const string MarketRankHistoryBuyingPower = "market.rank-history-buying-power";
    public const string MarketRankSecurities = "market.rank-securities";
    public const string MarketScan = "market.scan";
    public const string MarketFactorSelect = "market.factor-select";
    public const string MarketExplainMovers = "market.explain-movers";
    public const string MarketCompareRankHistory = "market.compare-rank-history";
    public const string MarketFindSimilarPatterns = "market.find-similar-patterns";
    public const string StrategyGenerate = "strategy.generate";
    public const string StrategyBacktest = "strategy.backtest";
    public const string StrategyOptimizeParameters = "strategy.optimize-parameters";
    public const string StrategyPaperRun = "strategy.paper-run";
    public const string StrategyResearchWorkflow = "strategy.research-workflow";

    /// <summary>
    /// Trade ids: every constant name starts with Trade, but the id prefixes are portfolio,
    /// account, order-check and trade. For example, TradeValidateOrder is order-check.validate.
    /// </summary>
    public const string TradeGetAssetSummary = "portfolio.get-asset-summary";
    public const string TradeGetPositionSummary = "portfolio.get-position-summary";
    public const string TradeGetOrders = "account.get-orders";
    public const string TradeGetTransactions = "account.get-transactions";
    public const string TradeValidateOrder = "order-check.validate";
    public const string TradePlaceSimulatedOrder = "trade.place-simulated-order";

    /// <summary>
    /// Workspace and widget ids also mix prefixes. WorkspaceAddWidget is layout.add-widget, not a
    /// workspace id, and SecuritySetCurrent in this group uses the security prefix.
    /// </summary>
    public const string WorkspaceSwitchPage = "workspace.switch-page";
    public const string WorkspaceAddWidget = "layout.add-widget";
    public const string WorkspaceInsertChart = "workspace.insert-chart";
    public const string WidgetGetState = "widget.get-state";
    public const string WidgetSetConfig = "widget.set-config";
    public const string SecuritySetCurrent = "security.set-current";

    /// <summary>
    /// Watch list ids, all with the watchlist prefix and a short verb.
    /// </summary>
    public const string WatchListAdd = "watchlist.add";
    public const string WatchListRemove = "watchlist.remove";
    public const string WatchListList = "watchlist.list";
    public const string WatchListReorder = "watchlist.reorder";
    /// <summary>
    /// Recent securities use the security prefix, not a recent or watchlist one.
    /// </summary>
    public const string RecentSecuritiesList = "security.list-recent";
    /// <summary>
    /// Layout ids. Most mirror an operation name on IWorkspaceLayoutPort or, for the page ids,
    /// IWorkspaceLayoutPagePort. layout.get-current corresponds to a layout snapshot rather than to
    /// a method of the same name.
    /// </summary>
    public const string LayoutGetCurrent = "layout.get-current";
    public const string LayoutInspect = "layout.inspect";
    public const string LayoutEdit = "layout.edit";
    public const string LayoutValidateTemplate = "layout.validate-template";
    public const string LayoutPreviewTemplate = "layout.preview-template";
    public const string LayoutApplyTemplate = "layout.apply-template";
    public const string LayoutApplyNamedTemplate = "layout.apply-named-template";
    public const string LayoutSaveTemplate = "layout.save-template";
    public const string LayoutSaveTemplateAs = "layout.save-template-as";
    public const string LayoutSaveCurrentTemplate = "layout.save-current-template";
    public const string LayoutRenameTemplate = "layout.rename-template";
    public const string LayoutDuplicateTemplate = "layout.duplicate-template";
    public const string LayoutListTemplates = "layout.list-templates";
    public const string LayoutDeleteTemplate = "layout.delete-template";
    public const string LayoutRenamePage = "layout.rename-page";
    public const string LayoutDuplicatePage = "layout.duplicate-page";
    public const string LayoutClosePage = "layout.close-page";
    public const string LayoutCloseAllPages = "layout.close-all-pages";
    public const string LayoutUndo = "layout.undo";
}

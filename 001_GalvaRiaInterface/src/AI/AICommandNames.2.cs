/*
 * Holds the string names that identify AI commands. Every value follows a "prefix.action" form
 * with a kebab-case action, and the prefix groups the command by area: context, quote, market,
 * strategy, layout, account and others. Several constants share the same value, so code that
 * compares names by value treats each such pair as a single command. A dictionary keyed by value
 * and filled from every constant would therefore hit duplicate keys.
 */
namespace GalvaRia.Interface.AI
{
    /// <summary>
    /// These are const fields, so their values are compiled into every caller. Changing a value
    /// means rebuilding every assembly that references it, or callers keep using the old string.
    /// </summary>
    public static class AICommandNames
    {
        public const string ContextGetRuntimeState = "context.get-runtime-state";
        public const string ContextGetCapabilityIndex = "context.get-capability-index";
        public const string ContextGetArtifactRenderers = "context.get-artifact-renderers";
        public const string ContextGetWorkflowSkills = "context.get-workflow-skills";
        /// <summary>
        /// The prefix here is "workflow", not "context", even though it is listed among the context
        /// queries.
        /// </summary>
        public const string WorkflowPlan = "workflow.plan";
        public const string ContextGetCurrentPage = "context.get-current-page";
        public const string ContextListAvailablePages = "context.list-available-pages";
        public const string ContextGetDisplayedWidgets = "context.get-displayed-widgets";
        public const string ContextGetCurrentSecurity = "context.get-current-security";
        public const string ContextListWidgetCatalog = "context.list-widget-catalog";
        public const string ContextGetAuditRecent = "context.get-audit-recent";
        public const string DiagnosticsExportAudit = "diagnostics.export-audit";
        public const string ContextGetMetricsSummary = "context.get-metrics-summary";
        /// <summary>
        /// A constant's name does not always carry its string's prefix. SwitchPage maps to
        /// "workspace", SearchSecurity to "security", and GetSecuritySummary to "quote", so go by
        /// the value.
        /// </summary>
        public const string SwitchPage = "workspace.switch-page";
        public const string SearchSecurity = "security.search";
        public const string SetCurrentSecurity = "security.set-current";
        /// <summary>
        /// This value sits under the "layout" prefix alongside the template and page commands
        /// further down, not under "workspace".
        /// </summary>
        public const string AddWidget = "layout.add-widget";
        public const string InsertChart = "workspace.insert-chart";
        public const string GetSecuritySummary = "quote.get-security-summary";
        public const string GetBidAsk = "quote.get-bid-ask";
        public const string GetTradeHistory = "quote.get-trade-history";
        public const string GetBigOrders = "quote.get-big-orders";
        public const string GetPriceVolumeDistribution = "quote.get-price-volume-distribution";
        public const string GetPriceVolumeStatistics = "quote.get-price-volume-statistics";
        /// <summary>
        /// The option commands use their own "option" prefix rather than "quote".
        /// </summary>
        public const string GetOptionChain = "option.get-chain";
        public const string RankOptions = "option.rank";
        public const string CalculateOptionPayoff = "option.calculate-payoff";
        public const string GetRelatedNews = "news.get-related";
        /// <summary>
        /// Funding analysis is filed under the "quote" prefix, not under a separate area.
        /// </summary>
        public const string AnalyzeFunding = "quote.analyze-funding";
        public const string GetRangeStats = "quote.get-range-stats";
        public const string CompareSecurities = "quote.compare-securities";
        public const string CalculateIndicator = "indicator.calculate";
        /// <summary>
        /// History bars use the "security" prefix even though the commands around them use "quote".
        /// </summary>
        public const string GetHistoryBars = "security.get-history-bars";
        public const string MarketListContracts = "market.list-contracts";
        public const string MarketRankHistory = "market.rank-history";
        /// <summary>
        /// This is a distinct command string and not an alias of MarketRankHistory, so the two are
        /// not interchangeable.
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
        public const string LayoutGetCurrent = "layout.get-current";
        public const string LayoutInspect = "layout.inspect";
        public const string LayoutEdit = "layout.edit";
        public const string LayoutValidateTemplate = "layout.validate-template";
        public const string LayoutPreviewTemplate = "layout.preview-template";
        /// <summary>
        /// Applying a template and applying a named template are separate command strings.
        /// </summary>
        public const string LayoutApplyTemplate = "layout.apply-template";
        public const string LayoutApplyNamedTemplate = "layout.apply-named-template";
        /// <summary>
        /// The layout save commands (save, save-as, save-current) have three different values and
        /// none of them alias each other.
        /// </summary>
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
        public const string PortfolioGetAssetSummary = "portfolio.get-asset-summary";
        /// <summary>
        /// This has the same value as PortfolioGetAssetSummary. A switch that lists both constants
        /// as separate case labels fails to compile with a duplicate case label, so handle only one
        /// of them.
        /// </summary>
        public const string GetAssetSummary = "portfolio.get-asset-summary"; // Legacy alias
        public const string PortfolioGetPositionSummary = "portfolio.get-position-summary";
        public const string GetPositionSummary = "portfolio.get-position-summary"; // Legacy alias
        public const string AccountGetOrders = "account.get-orders";
        /// <summary>
        /// This equals AccountGetOrders in value, so a lookup by either name reaches the same
        /// command.
        /// </summary>
        public const string GetOrders = "account.get-orders"; // Legacy alias
        public const string AccountGetTransactions = "account.get-transactions";
        public const string GetTransactions = "account.get-transactions"; // Legacy alias
        /// <summary>
        /// The prefix contains a hyphen ("order-check"), so code that splits names on '.' gets
        /// "order-check" as the area.
        /// </summary>
        public const string OrderCheckValidate = "order-check.validate";
        public const string ValidateOrder = "order-check.validate"; // Legacy alias
        /// <summary>
        /// This is the only command under the "trade" prefix.
        /// </summary>
        public const string PlaceSimulatedOrder = "trade.place-simulated-order";
        /// <summary>
        /// The constant names spell WatchList with a capital L, but the command strings use the
        /// single lowercase word "watchlist".
        /// </summary>
        public const string WatchListList = "watchlist.list";
        public const string WatchListAdd = "watchlist.add";
        public const string WatchListRemove = "watchlist.remove";
        public const string WatchListReorder = "watchlist.reorder";
        /// <summary>
        /// This value uses the "security" prefix with the action "list-recent", so it is grouped
        /// with the security commands, not with the watchlist ones.
        /// </summary>
        public const string RecentSecuritiesList = "security.list-recent";
        public const string WidgetGetState = "widget.get-state";
        public const string WidgetSetConfig = "widget.set-config";
    }
}

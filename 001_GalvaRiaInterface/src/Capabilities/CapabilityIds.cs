/*
 * String ids for client capabilities, in lowercase snake_case grouped by area prefix. Every value
 * except EquityGetTechnicalEvidence is equal to one AICommandNames constant, though the member
 * names often differ. For example, the Trade* members hold portfolio_, account_ and order_ values,
 * and WorkspaceAddWidget holds layout_add_widget. No context_ or diagnostics_ ids are defined
 * here.
 */
namespace GalvaRia.Interface.Capabilities;

/// <summary>
/// All values are distinct, so a string matches at most one member. New ids should keep this.
/// </summary>
public static class CapabilityIds
{
    /// <summary>
    /// Search and main-contract resolution open the list under security_. SecuritySetCurrent and
    /// SecurityGetHistoryBars use the same prefix further down.
    /// </summary>
    public const string SecuritySearch = "security_search";
    public const string SecurityResolveMainContract = "security_resolve_main_contract";
    public const string QuoteGetSecuritySummary = "quote_get_security_summary";
    public const string QuoteGetSecuritySummaries = "quote_get_security_summaries";
    public const string DecisionEvaluateOutcome = "decision_evaluate_outcome";
    public const string QuoteGetBidAsk = "quote_get_bid_ask";
    public const string QuoteGetTradeHistory = "quote_get_trade_history";
    public const string QuoteGetBigOrders = "quote_get_big_orders";
    public const string QuoteGetPriceVolumeDistribution = "quote_get_price_volume_distribution";
    public const string QuoteGetPriceVolumeStatistics = "quote_get_price_volume_statistics";
    public const string OptionGetChain = "option_get_chain";
    public const string OptionRank = "option_rank";
    public const string OptionCalculatePayoff = "option_calculate_payoff";
    public const string NewsGetRelated = "news_get_related";
    public const string NewsSearch = "news_search";
    public const string NewsGetForCollection = "news_get_for_collection";
    public const string F10GetStructured = "f10_get_structured";
    public const string F10CompareSecurities = "f10_compare_securities";
    public const string EquityGetDeepResearchEvidence = "equity_get_deep_research_evidence";
    /// <summary>
    /// This is the only id that uses a dot and hyphens instead of underscores.
    /// AICommandNames.GetEquityTechnicalEvidence holds equity_get_technical_evidence, so the two
    /// strings are not equal.
    /// </summary>
    public const string EquityGetTechnicalEvidence = "equity.get-technical-evidence";
    public const string FuturesGetWarehouseReceipts = "futures_get_warehouse_receipts";
    public const string FuturesGetSpotBasis = "futures_get_spot_basis";
    public const string FuturesListFundamentalDatasets = "futures_list_fundamental_datasets";
    public const string FuturesGetFundamentalSeries = "futures_get_fundamental_series";
    public const string FuturesGetMemberPositionRanking = "futures_get_member_position_ranking";
    /// <summary>
    /// The query_ ids put the verb after the area prefix: equity, fund, futures, option or market.
    /// </summary>
    public const string EquityQueryCapitalFlow = "equity_query_capital_flow";
    public const string EquityQueryFundamentals = "equity_query_fundamentals";
    public const string FundQueryPerformance = "fund_query_performance";
    public const string FuturesQueryContracts = "futures_query_contracts";
    public const string OptionQueryContracts = "option_query_contracts";
    public const string MarketQueryPriceData = "market_query_price_data";
    public const string MarketSearchInstrumentCodes = "market_search_instrument_codes";
    public const string FuturesGetMarketEvidence = "futures_get_market_evidence";
    /// <summary>
    /// This is the only evidence_ id.
    /// </summary>
    public const string EvidenceValidateClaims = "evidence_validate_claims";
    public const string QuoteGetRangeStats = "quote_get_range_stats";
    public const string QuoteCompareSecurities = "quote_compare_securities";
    public const string QuoteGetAlignedSeries = "quote_get_aligned_series";
    /// <summary>
    /// This id uses security_, while the next one uses indicator_. AICommandNames lists these two
    /// in the opposite order.
    /// </summary>
    public const string SecurityGetHistoryBars = "security_get_history_bars";
    public const string IndicatorCalculate = "indicator_calculate";
    /// <summary>
    /// Twelve market_ ids run from here to market_find_similar_patterns.
    /// </summary>
    public const string MarketListContracts = "market_list_contracts";
    public const string MarketListCollections = "market_list_collections";
    public const string MarketQueryCollection = "market_query_collection";
    public const string MarketGetCollectionOverview = "market_get_collection_overview";
    public const string MarketRankHistory = "market_rank_history";
    /// <summary>
    /// This value is market_rank_history with a suffix added, so a prefix match on the shorter id
    /// would match both.
    /// </summary>
    public const string MarketRankHistoryBuyingPower = "market_rank_history_buying_power";
    public const string MarketRankSecurities = "market_rank_securities";
    public const string MarketScan = "market_scan";
    public const string MarketFactorSelect = "market_factor_select";
    public const string MarketExplainMovers = "market_explain_movers";
    public const string MarketCompareRankHistory = "market_compare_rank_history";
    public const string MarketFindSimilarPatterns = "market_find_similar_patterns";
    /// <summary>
    /// Six sector_ ids.
    /// </summary>
    public const string SectorList = "sector_list";
    public const string SectorRankPerformance = "sector_rank_performance";
    public const string SectorRankValuation = "sector_rank_valuation";
    public const string SectorGetConstituents = "sector_get_constituents";
    public const string SectorGetMembership = "sector_get_membership";
    public const string SectorGroupSecurities = "sector_group_securities";
    /// <summary>
    /// Four strategy_ ids.
    /// </summary>
    public const string StrategyGenerate = "strategy_generate";
    public const string StrategyBacktest = "strategy_backtest";
    public const string StrategyOptimizeParameters = "strategy_optimize_parameters";
    public const string StrategyPaperRun = "strategy_paper_run";
    /// <summary>
    /// The Trade* members span three prefixes: portfolio_ for the asset and position summaries,
    /// account_ for orders and transactions, and order_ for validation.
    /// </summary>
    public const string TradeGetAssetSummary = "portfolio_get_asset_summary";
    public const string TradeGetPositionSummary = "portfolio_get_position_summary";
    public const string TradeGetOrders = "account_get_orders";
    public const string TradeGetTransactions = "account_get_transactions";
    public const string TradeValidateOrder = "order_check_validate";
    /// <summary>
    /// The Workspace* members also mix prefixes. Switch-page and insert-chart use workspace_, but
    /// add-widget uses layout_.
    /// </summary>
    public const string WorkspaceSwitchPage = "workspace_switch_page";
    public const string WorkspaceAddWidget = "layout_add_widget";
    public const string WorkspaceInsertChart = "workspace_insert_chart";
    /// <summary>
    /// The two widget_ ids.
    /// </summary>
    public const string WidgetGetState = "widget_get_state";
    public const string WidgetSetConfig = "widget_set_config";
    /// <summary>
    /// SecuritySetCurrent sits among the workspace ids, apart from the other security_ ids at the
    /// top.
    /// </summary>
    public const string SecuritySetCurrent = "security_set_current";
    /// <summary>
    /// Five watchlist_ ids, each equal to the AICommandNames member of the same name.
    /// </summary>
    public const string WatchListAdd = "watchlist_add";
    public const string WatchListRemove = "watchlist_remove";
    public const string WatchListList = "watchlist_list";
    public const string WatchListReorder = "watchlist_reorder";
    public const string WatchListReplaceContracts = "watchlist_replace_contracts";
    /// <summary>
    /// This value is security_list_recent, with the verb placed before recent.
    /// </summary>
    public const string RecentSecuritiesList = "security_list_recent";
    /// <summary>
    /// Nineteen layout_ ids close the class. They match the AICommandNames Layout* values one for
    /// one.
    /// </summary>
    public const string LayoutGetCurrent = "layout_get_current";
    public const string LayoutInspect = "layout_inspect";
    public const string LayoutEdit = "layout_edit";
    public const string LayoutValidateTemplate = "layout_validate_template";
    public const string LayoutPreviewTemplate = "layout_preview_template";
    public const string LayoutApplyTemplate = "layout_apply_template";
    public const string LayoutApplyNamedTemplate = "layout_apply_named_template";
    public const string LayoutSaveTemplate = "layout_save_template";
    public const string LayoutSaveTemplateAs = "layout_save_template_as";
    public const string LayoutSaveCurrentTemplate = "layout_save_current_template";
    public const string LayoutRenameTemplate = "layout_rename_template";
    public const string LayoutDuplicateTemplate = "layout_duplicate_template";
    public const string LayoutListTemplates = "layout_list_templates";
    public const string LayoutDeleteTemplate = "layout_delete_template";
    public const string LayoutRenamePage = "layout_rename_page";
    public const string LayoutDuplicatePage = "layout_duplicate_page";
    public const string LayoutClosePage = "layout_close_page";
    public const string LayoutCloseAllPages = "layout_close_all_pages";
    public const string LayoutUndo = "layout_undo";
}

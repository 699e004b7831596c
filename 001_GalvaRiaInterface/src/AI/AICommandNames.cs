/*
 * String names for AI commands, each a lowercase value whose first word marks its area, such as
 * context_, quote_, market_, layout_ or watchlist_. Most values are equal to a constant in
 * CapabilityIds, so one string can serve as both a command name and a capability id. Three sets
 * have no equal value there: the context_ names, diagnostics_export_audit and
 * equity_get_technical_evidence. The C# member names do not always match their strings. For
 * example, SwitchPage holds workspace_switch_page and AddWidget holds layout_add_widget, so search
 * by value when you trace a command.
 */
namespace GalvaRia.Interface.AI;

/// <summary>
/// Every value in this class is distinct. Keep it that way, because two members with one string
/// would name the same command.
/// </summary>
public static class AICommandNames
{
    /// <summary>
    /// The context_ group runs to context_get_audit_recent. None of these values has an equal
    /// constant in CapabilityIds.
    /// </summary>
    public const string ContextGetRuntimeState = "context_get_runtime_state";
    public const string ContextGetCapabilityIndex = "context_get_capability_index";
    public const string ContextGetArtifactRenderers = "context_get_artifact_renderers";
    public const string ContextGetWorkspaceSnapshot = "context_get_workspace_snapshot";
    public const string ContextGetCurrentPage = "context_get_current_page";
    public const string ContextListAvailablePages = "context_list_available_pages";
    public const string ContextGetDisplayedWidgets = "context_get_displayed_widgets";
    public const string ContextGetCurrentSecurity = "context_get_current_security";
    public const string ContextListWidgetCatalog = "context_list_widget_catalog";
    public const string ContextGetAuditRecent = "context_get_audit_recent";
    /// <summary>
    /// This value uses the diagnostics_ prefix, although it sits among the context_ names.
    /// CapabilityIds has no constant with this value.
    /// </summary>
    public const string DiagnosticsExportAudit = "diagnostics_export_audit";
    public const string ContextGetMetricsSummary = "context_get_metrics_summary";
    /// <summary>
    /// The value carries the workspace_ prefix that the member name leaves out. It is equal to
    /// CapabilityIds.WorkspaceSwitchPage.
    /// </summary>
    public const string SwitchPage = "workspace_switch_page";
    /// <summary>
    /// Member names from here put the verb first, while the values start with the area. For
    /// example, SearchSecurity holds security_search.
    /// </summary>
    public const string SearchSecurity = "security_search";
    public const string ResolveMainContract = "security_resolve_main_contract";
    public const string SetCurrentSecurity = "security_set_current";
    /// <summary>
    /// This value starts with layout_, not workspace_ like InsertChart on the next line. It is
    /// equal to CapabilityIds.WorkspaceAddWidget.
    /// </summary>
    public const string AddWidget = "layout_add_widget";
    public const string InsertChart = "workspace_insert_chart";
    /// <summary>
    /// The singular and plural summary names differ only in the final s. A prefix match on
    /// quote_get_security_summary would therefore also match the plural value.
    /// </summary>
    public const string GetSecuritySummary = "quote_get_security_summary";
    public const string GetSecuritySummaries = "quote_get_security_summaries";
    /// <summary>
    /// This is the only decision_ value, and it sits among the quote_ names.
    /// </summary>
    public const string EvaluateDecisionOutcome = "decision_evaluate_outcome";
    public const string GetBidAsk = "quote_get_bid_ask";
    public const string GetTradeHistory = "quote_get_trade_history";
    public const string GetBigOrders = "quote_get_big_orders";
    public const string GetPriceVolumeDistribution = "quote_get_price_volume_distribution";
    public const string GetPriceVolumeStatistics = "quote_get_price_volume_statistics";
    /// <summary>
    /// The option_ group has three values here. A fourth, option_query_contracts, comes later with
    /// the query_ names.
    /// </summary>
    public const string GetOptionChain = "option_get_chain";
    public const string RankOptions = "option_rank";
    public const string CalculateOptionPayoff = "option_calculate_payoff";
    public const string GetRelatedNews = "news_get_related";
    public const string SearchNews = "news_search";
    public const string GetNewsForCollection = "news_get_for_collection";
    public const string GetStructuredF10 = "f10_get_structured";
    public const string CompareStructuredF10 = "f10_compare_securities";
    public const string GetEquityDeepResearchEvidence = "equity_get_deep_research_evidence";
    /// <summary>
    /// This value uses underscores. CapabilityIds.EquityGetTechnicalEvidence holds
    /// equity.get-technical-evidence, with a dot and hyphens, so unlike most pairs in these two
    /// classes the strings are not equal.
    /// </summary>
    public const string GetEquityTechnicalEvidence = "equity_get_technical_evidence";
    public const string GetFuturesWarehouseReceipts = "futures_get_warehouse_receipts";
    public const string GetFuturesSpotBasis = "futures_get_spot_basis";
    public const string ListFuturesFundamentalDatasets = "futures_list_fundamental_datasets";
    public const string GetFuturesFundamentalSeries = "futures_get_fundamental_series";
    public const string GetFuturesMemberPositionRanking = "futures_get_member_position_ranking";
    /// <summary>
    /// In the query_ names the verb follows the area prefix: equity, fund, futures, option or
    /// market. Each one is equal to the CapabilityIds member with the same suffix.
    /// </summary>
    public const string QueryEquityCapitalFlow = "equity_query_capital_flow";
    public const string QueryEquityFundamentals = "equity_query_fundamentals";
    public const string QueryFundPerformance = "fund_query_performance";
    public const string QueryFuturesContracts = "futures_query_contracts";
    public const string QueryOptionContracts = "option_query_contracts";
    public const string QueryMarketPriceData = "market_query_price_data";
    public const string SearchMarketInstrumentCodes = "market_search_instrument_codes";
    public const string GetFuturesMarketEvidence = "futures_get_market_evidence";
    /// <summary>
    /// This is the only evidence_ value.
    /// </summary>
    public const string ValidateEvidenceClaims = "evidence_validate_claims";
    /// <summary>
    /// The three quote_ values here continue the quote_ group from above.
    /// </summary>
    public const string GetRangeStats = "quote_get_range_stats";
    public const string CompareSecurities = "quote_compare_securities";
    public const string GetAlignedSeries = "quote_get_aligned_series";
    /// <summary>
    /// The indicator and history-bars names appear in the opposite order in CapabilityIds. The
    /// values are still equal pair by pair.
    /// </summary>
    public const string CalculateIndicator = "indicator_calculate";
    /// <summary>
    /// This value begins with security_, not quote_ or market_ like the names around it.
    /// </summary>
    public const string GetHistoryBars = "security_get_history_bars";
    /// <summary>
    /// The twelve market_ values run from here to market_find_similar_patterns.
    /// </summary>
    public const string MarketListContracts = "market_list_contracts";
    public const string MarketListCollections = "market_list_collections";
    public const string MarketQueryCollection = "market_query_collection";
    public const string MarketGetCollectionOverview = "market_get_collection_overview";
    public const string MarketRankHistory = "market_rank_history";
    /// <summary>
    /// This value is market_rank_history with a _buying_power suffix, so prefix matching on
    /// market_rank_history would match both.
    /// </summary>
    public const string MarketRankHistoryBuyingPower = "market_rank_history_buying_power";
    public const string MarketRankSecurities = "market_rank_securities";
    public const string MarketScan = "market_scan";
    public const string MarketFactorSelect = "market_factor_select";
    public const string MarketExplainMovers = "market_explain_movers";
    public const string MarketCompareRankHistory = "market_compare_rank_history";
    public const string MarketFindSimilarPatterns = "market_find_similar_patterns";
    /// <summary>
    /// Six sector_ values, each equal to the CapabilityIds member of the same name.
    /// </summary>
    public const string SectorList = "sector_list";
    public const string SectorRankPerformance = "sector_rank_performance";
    public const string SectorRankValuation = "sector_rank_valuation";
    public const string SectorGetConstituents = "sector_get_constituents";
    public const string SectorGetMembership = "sector_get_membership";
    public const string SectorGroupSecurities = "sector_group_securities";
    /// <summary>
    /// Four strategy_ values, each equal to the CapabilityIds member of the same name.
    /// </summary>
    public const string StrategyGenerate = "strategy_generate";
    public const string StrategyBacktest = "strategy_backtest";
    public const string StrategyOptimizeParameters = "strategy_optimize_parameters";
    public const string StrategyPaperRun = "strategy_paper_run";
    /// <summary>
    /// The nineteen Layout* values run from here to layout_undo, template names first and page
    /// names after. layout_add_widget is defined earlier as AddWidget.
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
    /// <summary>
    /// The account-data names use three prefixes: portfolio_, account_ and order_. CapabilityIds
    /// holds the same values under Trade* member names.
    /// </summary>
    public const string PortfolioGetAssetSummary = "portfolio_get_asset_summary";
    public const string PortfolioGetPositionSummary = "portfolio_get_position_summary";
    public const string AccountGetOrders = "account_get_orders";
    public const string AccountGetTransactions = "account_get_transactions";
    public const string OrderCheckValidate = "order_check_validate";
    /// <summary>
    /// The watchlist_ values write the word as one lowercase word, while the member names spell it
    /// WatchList.
    /// </summary>
    public const string WatchListList = "watchlist_list";
    public const string WatchListAdd = "watchlist_add";
    public const string WatchListRemove = "watchlist_remove";
    public const string WatchListReorder = "watchlist_reorder";
    public const string WatchListReplaceContracts = "watchlist_replace_contracts";
    /// <summary>
    /// The value reads security_list_recent, with the verb placed before recent.
    /// </summary>
    public const string RecentSecuritiesList = "security_list_recent";
    /// <summary>
    /// The two widget_ values close the class. Each is equal to the CapabilityIds member of the
    /// same name.
    /// </summary>
    public const string WidgetGetState = "widget_get_state";
    public const string WidgetSetConfig = "widget_set_config";
}

/*
 * Defines the fixed set of tool exports that the local MCP adapter publishes, and builds the
 * adapter options that expose them. The export list is built once by a static initializer.
 * AddSchemas gives each entry the shared schema projector and picks an argument validator from the
 * entry's external name, so every call to CreateEndpointOptions hands out that same list. The
 * options turn the adapter on and keep mutating tools, sensitive reads and resource methods
 * switched off.
 */
using GalvaRia.Business.AI.Mcp;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal static class SuperCodeMcpCatalog
{
    /// <summary>
    /// The port, token and optional scope id are copied as given. The permission switches and
    /// resource exposure are fixed off, so no argument can widen what the endpoint allows.
    /// </summary>
    public static LocalMcpAdapterOptions CreateEndpointOptions(int port, string token, string? invocationScopeId = null) =>
        new()
        {
            Enabled = true,
            Port = port,
            AllowMutatingTools = false,
            AllowSensitiveReads = false,
            ToolExports = ToolExports,
            ExposeResourceMethods = false,
            ConfiguredToken = token,
            InvocationScopeId = invocationScopeId
        };

    /// <summary>
    /// Each slot is replaced with a record copy and the same array is returned, so no second list
    /// is allocated.
    /// </summary>
    private static IReadOnlyList<LocalMcpToolExport> AddSchemas(LocalMcpToolExport[] exports)
    {
        for (var index = 0; index < exports.Length; index++)
        {
            // The validator is chosen in order: equity research catalog names first, then the
            // datahub GET tool, then the futures evidence and research validation names; any other
            // name falls back to the generic schema validator.
            exports[index] = exports[index] with
            {
                ProjectInputSchema = SuperCodeMcpSchema.Project,
                ValidateArguments = SuperCodeEquityResearchCatalog.Contains(exports[index].ExternalName) ? SuperCodeEquityResearchCatalog.Validate :
                    exports[index].ExternalName == "datahub_http_get" ? SuperCodeDatahubCatalog.Validate :
                    exports[index].ExternalName is "futures_collect_market_evidence" or "research_validate" ? SuperCodeEvidenceCatalog.Validate :
                    SuperCodeMcpSchema.Validate
            };
        }

        return exports;
    }

    /// <summary>
    /// The validator choice keys on whichever of the two names is ExternalName, so changing these
    /// strings can move an entry to a different validator.
    /// </summary>
    public static IReadOnlyList<LocalMcpToolExport> ToolExports { get; } =
        AddSchemas([
        new("context_get_runtime_state", "context_get_runtime_state"),
        new("context_get_capability_index", "context_get_capability_index"),
        new("context_get_artifact_renderers", "context_get_artifact_renderers"),
        new("context_get_workspace_snapshot", "context_get_workspace_snapshot"),
        new("context_get_current_page", "context_get_current_page"),
        new("context_list_available_pages", "context_list_available_pages"),
        new("context_get_displayed_widgets", "context_get_displayed_widgets"),
        new("context_get_current_security", "context_get_current_security"),
        new("context_list_widget_catalog", "context_list_widget_catalog"),
        new("resolve_security", "galvaria_resolve_security"),
        new("get_quote", "galvaria_get_quote"),
        new("get_history", "galvaria_get_history"),
        new("get_fundamentals", "galvaria_get_fundamentals"),
        new("get_futures", "galvaria_get_futures"),
        new("get_options", "galvaria_get_options"),
        new("get_sector", "galvaria_get_sector"),
        new("search_news", "galvaria_search_news"),
        new("search_market", "galvaria_search_market"),
        new("search_screen", "galvaria_search_screen"),
        new("search_compare", "galvaria_search_compare"),
        new("layout_get_current", "layout_get_current"),
        new("layout_inspect", "layout_inspect"),
        new("layout_list_templates", "layout_list_templates"),
        new("layout_preview_template", "layout_preview_template"),
        new("layout_validate_template", "layout_validate_template"),
        new("widget_get_state", "widget_get_state"),
        new("watchlist_list", "watchlist_list"),
        new("security_list_recent", "security_list_recent"),
        new("equity_get_deep_research_evidence", "equity_get_deep_research_evidence"),
        new("equity_get_technical_evidence", "equity_get_technical_evidence"),
        new("strategy_generate", "strategy_generate"),
        new("strategy_backtest", "strategy_backtest"),
        new("strategy_optimize_parameters", "strategy_optimize_parameters"),
        new("strategy_paper_run", "strategy_paper_run"),
        new("decision_evaluate_outcome", "decision_evaluate_outcome"),
        new("datahub_http_get", "datahub_http_get"),
        new("futures_collect_market_evidence", "futures_collect_market_evidence"),
        new("research_validate", "galvaria_research_validate"),
        new("equity_collect_deep_research_evidence", "equity_collect_deep_research_evidence"),
        new("equity_read_research_evidence", "equity_read_research_evidence"),
        new("equity_advance_research", "equity_advance_research"),
        new("equity_finalize_research", "equity_finalize_research")
        ]);
}

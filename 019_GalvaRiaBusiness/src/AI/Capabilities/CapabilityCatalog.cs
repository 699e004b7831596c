/*
 * Holds a fixed table of AI tool capabilities: InitializeAll builds each CapabilityDeclaration
 * through four builders that fix Kind (Read or Write) and Surface (RuntimeTool or HostTool). The
 * list and a case-insensitive name index are built lazily on first use and shared by every static
 * query. Lookups go through Find, which also accepts a few hyphenated legacy names. The Is…
 * checks, handler mapping and the host, mutating-host, MCP manifest and handler-alias exports all
 * filter or reshape that one list. The simulated-order capability is declared, but it is marked as
 * blocked for agent execution and left out of the manifest.
 */
namespace GalvaRia.Business.AI.Capabilities;

/// <summary>AI 能力目录契约。</summary>
public sealed class CapabilityCatalog
{
    /// <summary>账户资金摘要（只读）。</summary>
    public const string PortfolioGetAssetSummary = "portfolio.get-asset-summary";
    /// <summary>账户持仓摘要（只读）。</summary>
    public const string PortfolioGetPositionSummary = "portfolio.get-position-summary";
    /// <summary>账户委托列表（只读，不撤改单）。</summary>
    public const string AccountGetOrders = "account.get-orders";
    /// <summary>账户成交列表（只读）。</summary>
    public const string AccountGetTransactions = "account.get-transactions";
    /// <summary>订单预校验（只读，不提交）。</summary>
    public const string OrderCheckValidate = "order-check.validate";
    /// <summary>当前合约行情摘要（只读）。</summary>
    public const string QuoteGetSecuritySummary = "quote.get-security-summary";
    /// <summary>当前合约买卖盘口（只读）。</summary>
    public const string QuoteGetBidAsk = "quote.get-bid-ask";
    /// <summary>当前合约当前分钟成交明细（只读）。</summary>
    public const string QuoteGetTradeHistory = "quote.get-trade-history";
    /// <summary>当前合约大单统计（只读）。</summary>
    public const string QuoteGetBigOrders = "quote.get-big-orders";
    /// <summary>当前合约价量分布（只读）。</summary>
    public const string QuoteGetPriceVolumeDistribution = "quote.get-price-volume-distribution";
    /// <summary>当前合约价量统计（只读）。</summary>
    public const string QuoteGetPriceVolumeStatistics = "quote.get-price-volume-statistics";
    /// <summary>指定标的期权链（只读）。</summary>
    public const string OptionGetChain = "option.get-chain";
    /// <summary>全市场期权筛选排行（只读）。</summary>
    public const string OptionRank = "option.rank";
    /// <summary>单腿期权到期收益试算（只读）。</summary>
    public const string OptionCalculatePayoff = "option.calculate-payoff";
    /// <summary>指定合约相关资讯（只读）。</summary>
    public const string NewsGetRelated = "news.get-related";
    /// <summary>当前合约资金面代理分析（只读）。</summary>
    public const string QuoteAnalyzeFunding = "quote.analyze-funding";
    /// <summary>当前合约历史区间统计（只读）。</summary>
    public const string QuoteGetRangeStats = "quote.get-range-stats";
    /// <summary>多合约表现比较（只读）。</summary>
    public const string QuoteCompareSecurities = "quote.compare-securities";
    /// <summary>指定合约历史 K 线（只读）。</summary>
    public const string SecurityGetHistoryBars = "security.get-history-bars";
    /// <summary>历史技术指标计算（只读）。</summary>
    public const string IndicatorCalculate = "indicator.calculate";
    /// <summary>读取工作区上下文引用（只读）。</summary>
    public const string ContextFetchRef = "context.fetch_ref";
    /// <summary>搜索合约候选（只读）。</summary>
    public const string SecuritySearch = "security.search";
    /// <summary>合约候选池（只读，非行情排行）。</summary>
    public const string MarketListContracts = "market.list-contracts";
    /// <summary>历史 K 线逐日排行（只读）。</summary>
    public const string MarketRankHistory = "market.rank-history";
    /// <summary>历史排行买力过滤（只读，不下单）。</summary>
    public const string MarketRankHistoryBuyingPower = "market.rank-history-buying-power";
    /// <summary>普通合约横截面排行（只读）。</summary>
    public const string MarketRankSecurities = "market.rank-securities";
    /// <summary>历史 K 线条件扫描（只读）。</summary>
    public const string MarketScan = "market.scan";
    /// <summary>历史多因子选合约（只读）。</summary>
    public const string MarketFactorSelect = "market.factor-select";
    /// <summary>历史异动归因解释（只读）。</summary>
    public const string MarketExplainMovers = "market.explain-movers";
    /// <summary>历史排名比较（只读）。</summary>
    public const string MarketCompareRankHistory = "market.compare-rank-history";
    /// <summary>历史形态相似度搜索（只读）。</summary>
    public const string MarketFindSimilarPatterns = "market.find-similar-patterns";
    /// <summary>生成股票策略（只读）。</summary>
    public const string StrategyGenerate = "strategy.generate";
    /// <summary>股票策略回测（只读）。</summary>
    public const string StrategyBacktest = "strategy.backtest";
    /// <summary>股票策略参数优化（只读）。</summary>
    public const string StrategyOptimizeParameters = "strategy.optimize-parameters";
    /// <summary>股票策略纸面执行（只读）。</summary>
    public const string StrategyPaperRun = "strategy.paper-run";
    /// <summary>研究闭环计划（只读）。</summary>
    public const string StrategyResearchWorkflow = "strategy.research-workflow";
    /// <summary>读取当前工作区布局（只读）。</summary>
    public const string LayoutGetCurrent = "layout.get-current";
    /// <summary>布局收敛检查（只读）。</summary>
    public const string LayoutInspect = "layout.inspect";
    /// <summary>校验布局模板（只读）。</summary>
    public const string LayoutValidateTemplate = "layout.validate-template";
    /// <summary>预览布局模板（只读）。</summary>
    public const string LayoutPreviewTemplate = "layout.preview-template";
    /// <summary>应用布局 DSL（可编辑）。</summary>
    public const string LayoutApplyTemplate = "layout.apply-template";
    /// <summary>应用命名布局模板（写）。</summary>
    public const string LayoutApplyNamedTemplate = "layout.apply-named-template";
    /// <summary>保存布局模板（写）。</summary>
    public const string LayoutSaveTemplate = "layout.save-template";
    /// <summary>布局模板另存为（写）。</summary>
    public const string LayoutSaveTemplateAs = "layout.save-template-as";
    /// <summary>保存当前布局模板（写）。</summary>
    public const string LayoutSaveCurrentTemplate = "layout.save-current-template";
    /// <summary>重命名用户布局模板（写）。</summary>
    public const string LayoutRenameTemplate = "layout.rename-template";
    /// <summary>复制布局模板（写）。</summary>
    public const string LayoutDuplicateTemplate = "layout.duplicate-template";
    /// <summary>列出布局模板（只读）。</summary>
    public const string LayoutListTemplates = "layout.list-templates";
    /// <summary>删除用户布局模板（写）。</summary>
    public const string LayoutDeleteTemplate = "layout.delete-template";
    /// <summary>重命名自定义页面（写）。</summary>
    public const string LayoutRenamePage = "layout.rename-page";
    /// <summary>复制自定义页面（写）。</summary>
    public const string LayoutDuplicatePage = "layout.duplicate-page";
    /// <summary>关闭自定义页面（写）。</summary>
    public const string LayoutClosePage = "layout.close-page";
    /// <summary>关闭全部自定义页工作页（写）。</summary>
    public const string LayoutCloseAllPages = "layout.close-all-pages";
    /// <summary>撤销最近 AI 布局变更（写）。</summary>
    public const string LayoutUndo = "layout.undo";
    /// <summary>生成工作流计划（只读）。</summary>
    public const string WorkflowPlan = "workflow.plan";
    /// <summary>模拟下单（Agent 禁止调用）。</summary>
    public const string TradePlaceSimulatedOrder = "trade.place-simulated-order";
    /// <summary>切页宿主工具（前端公开）。</summary>
    public const string WorkspaceSwitchPage = "workspace.switch_page";
    /// <summary>切换当前图表合约（前端公开）。</summary>
    public const string SecuritySetCurrent = "security.set_current";
    /// <summary>插入绑定合约的图表模块（前端公开）。</summary>
    public const string WorkspaceInsertChart = "workspace.insert_chart";
    /// <summary>添加可配置控件行情源（前端公开）。</summary>
    public const string WatchlistAdd = "watchlist.add";
    /// <summary>删除可配置控件行情源（前端公开）。</summary>
    public const string WatchlistRemove = "watchlist.remove";
    /// <summary>读取可配置控件当前行情源（前端公开）。</summary>
    public const string WatchlistList = "watchlist.list";
    /// <summary>重排可配置控件行情源（前端公开）。</summary>
    public const string WatchlistReorder = "watchlist.reorder";
    /// <summary>读取全局最近浏览合约（前端公开）。</summary>
    public const string RecentSecuritiesList = "security.list-recent";
    /// <summary>读取当前布局（前端公开）。</summary>
    public const string LayoutEdit = "layout.edit";
    /// <summary>添加控件（前端公开）。</summary>
    public const string LayoutAddWidget = "layout.add-widget";
    /// <summary>读取控件状态（前端公开）。</summary>
    public const string WidgetGetState = "widget.get_state";
    /// <summary>设置控件配置（前端公开）。</summary>
    public const string WidgetSetConfig = "widget.set_config";
    /// <summary>读取工作区上下文引用（前端公开）。</summary>
    public const string ContextFetchRefHost = "context.fetch_ref";

    /// <summary>
    /// InitializeAll's order is the order of All, and GetHostCapabilities, GetManifestCapabilities
    /// and GetHostToolHandlerMap keep it. A Lazy&lt;T&gt; given only a factory uses its thread-safe
    /// mode, so concurrent first callers still run InitializeAll once. The builders set DisplayName
    /// to the description when none is given, and RiskCopy and ParamTemplate to empty. Runtime
    /// builders leave IsMutating false, so a runtime write is told apart only by Kind. Runtime
    /// entries pass their own name as handler, while underscore-named host entries point at
    /// hyphenated handlers, e.g. widget.get_state → widget.get-state.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<CapabilityDeclaration>> _allLazy = new(InitializeAll);

    /// <summary>
    /// Keys ignore case, so two declarations whose names are equal or differ only in case make
    /// ToDictionary throw the first time ByName is read. ContextFetchRef and ContextFetchRefHost
    /// hold the same string, context.fetch_ref, so only one of them can appear in InitializeAll;
    /// the host one does. Because the index is built from _allLazy rather than from a field, the
    /// order in which static fields are initialized does not matter.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, CapabilityDeclaration>> _byNameLazy =
        new(() => _allLazy.Value.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase));

    /// <summary>全部能力声明（内置 + Host）。</summary>
    public static IReadOnlyList<CapabilityDeclaration> All => _allLazy.Value;

    /// <summary>名称 → 声明映射。</summary>
    public static IReadOnlyDictionary<string, CapabilityDeclaration> ByName => _byNameLazy.Value;

    /// <summary>按工具名查找声明。</summary>
    public static CapabilityDeclaration? Find(string? toolName)
    {
        // Null, empty or whitespace names resolve to null, so IsReadKind, IsWriteKind and
        // IsHostTool return false for them and MapToGalvaRiaHandler returns null, with no
        // exception.
        if (string.IsNullOrWhiteSpace(toolName)) return null;
        // Declared names are tried first, ignoring case, so WATCHLIST.ADD finds watchlist.add and
        // an unknown name falls through to the alias table.
        if (ByName.TryGetValue(toolName, out var found)) return found;
        // Legacy hyphenated names are tried only after a miss, and the switch compares ordinally:
        // widget.get-state becomes widget.get_state, but Widget.Get-State gets no alias and the
        // lookup returns null.
        var catalogAlias = GetCatalogAlias(toolName);
        // Each alias target is a catalog constant declared in InitializeAll, so a mapped alias
        // finds its declaration. Unknown names and names with no alias both end as null, which
        // MapToGalvaRiaHandler and the Is… checks pass on unchanged.
        return catalogAlias is null ? null : ByName.GetValueOrDefault(catalogAlias);
    }

    /// <summary>历史遗留表面名别名，归一化后用于目录查找。</summary>
    private static string? GetCatalogAlias(string toolName) =>
        toolName switch
        {
            "workspace.switch-page" => WorkspaceSwitchPage,
            "security.set-current" => SecuritySetCurrent,
            "workspace.insert-chart" => WorkspaceInsertChart,
            "widget.get-state" => WidgetGetState,
            "widget.set-config" => WidgetSetConfig,
            _ => null,
        };

    /// <summary>按工具名判断是否属于读取类。</summary>
    public static bool IsReadKind(string? toolName) => Find(toolName)?.Kind == CapabilityKind.Read;

    /// <summary>按工具名判断是否属于写入类。</summary>
    public static bool IsWriteKind(string? toolName) => Find(toolName)?.Kind == CapabilityKind.Write;

    /// <summary>按工具名判断是否是 Host 工具。</summary>
    public static bool IsHostTool(string? toolName) => Find(toolName)?.Surface == CapabilitySurface.HostTool;

    /// <summary>判断 Agent 执行链是否禁止调用该能力。</summary>
    public static bool IsAgentExecutionBlocked(string? capabilityId) =>
        string.Equals(capabilityId, TradePlaceSimulatedOrder, StringComparison.OrdinalIgnoreCase);

    /// <summary>导出 Host 工具宿主能力集合。</summary>
    public static IReadOnlyList<string> GetHostCapabilities() =>
        ["frontend_local", .. All.Where(c => c.Surface == CapabilitySurface.HostTool).Select(c => c.Name)];

    /// <summary>导出变异类 Host 工具名集合。</summary>
    public static IReadOnlySet<string> GetMutatingHostTools() =>
        All.Where(c => c.Surface == CapabilitySurface.HostTool && c.IsMutating)
            .SelectMany(c => c.GalvaRiaHandler is null ? [c.Name] : new[] { c.Name, c.GalvaRiaHandler })
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>导出 MCP 能力声明清单。</summary>
    public static IReadOnlyList<(string name, string kind)> GetManifestCapabilities() =>
        All.Where(c => c.Surface != CapabilitySurface.BuiltIn && !IsAgentExecutionBlocked(c.Name))
            .Select(c => (c.Name, ToManifestKind(c)))
            .ToList();

    /// <summary>将 CapabilityKind 转为清单类型名。</summary>
    private static string ToManifestKind(CapabilityDeclaration c)
    {
        // The name is checked before Kind, so the simulated order would report Trade although it
        // is declared Write. IsAgentExecutionBlocked compares directly with that one constant,
        // ignoring case, and neither ByName nor aliases are consulted. GetManifestCapabilities
        // drops that entry through that check. It also drops BuiltIn entries, but none of the
        // current declarations use that surface, so the manifest lists every other runtime and
        // host capability.
        if (string.Equals(c.Name, TradePlaceSimulatedOrder, StringComparison.OrdinalIgnoreCase)) return "Trade";
        // Every Kind other than Read becomes "Write", not just CapabilityKind.Write.
        return c.Kind != CapabilityKind.Read ? "Write" : "Read";
    }

    /// <summary>MCP 工具名映射到 GalvaRia canonical Handler 名（点式名称）。</summary>
    public static string? MapToGalvaRiaHandler(string? toolName) => Find(toolName)?.GalvaRiaHandler;

    /// <summary>Host 工具名到 GalvaRia 宿主处理器名的映射表（含大小写不敏感的别名）。</summary>
    public static IReadOnlyDictionary<string, string> GetHostToolHandlerMap()
    {
        // Keys ignore case, so callers may use any casing of a name or alias. The map is rebuilt
        // on every call rather than cached.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Every ReadHost and WriteHost call in InitializeAll passes a handler, so all host tools
        // are included here, in declaration order. GetHostCapabilities uses the same surface
        // filter and puts frontend_local before these names. GetMutatingHostTools keeps only
        // WriteHost entries, the only ones with IsMutating set, and lists each one's name and
        // handler, e.g. both workspace.switch_page and workspace.switch-page.
        foreach (var c in All.Where(c => c.Surface == CapabilitySurface.HostTool && c.GalvaRiaHandler is not null))
        {
            // The canonical name and the handler are set through the indexer, so a key produced
            // again by a later tool would overwrite the earlier mapping.
            map[c.Name] = c.GalvaRiaHandler!;
            // The handler maps to itself, so a caller that already holds a handler name resolves
            // it through the same map.
            map[c.GalvaRiaHandler!] = c.GalvaRiaHandler!;
            // Only dots are replaced: workspace.switch_page gives workspace_switch_page, and
            // layout.apply-template gives layout_apply-template.
            var underscore = c.Name.Replace('.', '_');
            // Underscore and camel aliases are added only when the key is free, so they never
            // replace a real name, a handler or an alias from an earlier tool.
            if (!map.ContainsKey(underscore)) map[underscore] = c.GalvaRiaHandler!;
            // Example: workspace.switch_page → workspaceSwitchPage. layout.apply-template →
            // layoutApply-template, because ToCamelCase splits only on dots and underscores.
            var camel = ToCamelCase(c.Name);
            // The inequality compares ordinally, unlike the map. It skips names with no dot or
            // underscore, whose camel form equals the name and its underscore form.
            if (!map.ContainsKey(camel) && camel != underscore) map[camel] = c.GalvaRiaHandler!;
        }
        // For watchlist.add, whose handler is itself, the map gains watchlist.add, watchlist_add
        // and watchlistAdd, all pointing to watchlist.add.
        return map;
    }

    /// <summary>将点式名称转为驼峰别名（如 context.fetch_ref → contextFetchRef）。</summary>
    private static string ToCamelCase(string dotName)
    {
        // Dots and underscores both split segments; hyphens stay inside a segment.
        var parts = dotName.Split('.', '_');
        if (parts.Length == 0) return dotName;
        var sb = new System.Text.StringBuilder();
        // The first segment is copied as-is, not lower-cased, so Layout.add gives LayoutAdd.
        sb.Append(parts[0]);
        for (var i = 1; i < parts.Length; i++)
        {
            // Empty segments from repeated or trailing separators add nothing: a..b becomes aB and
            // a_ becomes a.
            if (parts[i].Length > 0)
            {
                // Only the first character is upper-cased, with invariant culture, so the alias is
                // the same under any current culture.
                sb.Append(char.ToUpperInvariant(parts[i][0]));
                // The rest of the segment is appended unchanged, so a one-character segment adds
                // just its capital: x.y → xY.
                if (parts[i].Length > 1) sb.Append(parts[i].AsSpan(1));
            }
        }
        return sb.ToString();
    }

    /// <summary>构建声明数组。</summary>
    private static IReadOnlyList<CapabilityDeclaration> InitializeAll() =>
    [
        ReadRuntime(PortfolioGetAssetSummary, "读取资金摘要（只读）", PortfolioGetAssetSummary),
        ReadRuntime(PortfolioGetPositionSummary, "读取持仓摘要（只读）", PortfolioGetPositionSummary),
        ReadRuntime(AccountGetOrders, "读取委托列表（不撤改单）", AccountGetOrders),
        ReadRuntime(AccountGetTransactions, "读取成交列表（只读）", AccountGetTransactions),
        ReadRuntime(OrderCheckValidate, "校验订单草稿（不提交）", OrderCheckValidate),
        ReadRuntime(QuoteGetSecuritySummary, "单合约最新行情摘要", QuoteGetSecuritySummary),
        ReadRuntime(QuoteGetBidAsk, "单合约买卖盘五档", QuoteGetBidAsk),
        ReadRuntime(QuoteGetTradeHistory, "单合约当前时段成交明细", QuoteGetTradeHistory),
        ReadRuntime(QuoteGetBigOrders, "单合约客户端大单统计", QuoteGetBigOrders),
        ReadRuntime(QuoteGetPriceVolumeDistribution, "单合约价量分布", QuoteGetPriceVolumeDistribution),
        ReadRuntime(QuoteGetPriceVolumeStatistics, "单合约价量开平统计", QuoteGetPriceVolumeStatistics),
        ReadRuntime(OptionGetChain, "指定标的期权链（非全市场排行）", OptionGetChain),
        ReadRuntime(OptionRank, "全市场期权筛选排行", OptionRank),
        ReadRuntime(OptionCalculatePayoff, "单腿期权到期收益试算", OptionCalculatePayoff),
        ReadRuntime(NewsGetRelated, "指定合约相关结构化资讯", NewsGetRelated),
        ReadRuntime(QuoteAnalyzeFunding, "单合约资金面代理分析", QuoteAnalyzeFunding),
        ReadRuntime(QuoteGetRangeStats, "单合约历史区间统计", QuoteGetRangeStats),
        ReadRuntime(QuoteCompareSecurities, "2-4 个合约历史表现比较", QuoteCompareSecurities),
        ReadRuntime(SecurityGetHistoryBars, "单合约原始历史 K 线", SecurityGetHistoryBars),
        ReadRuntime(IndicatorCalculate, "单合约历史 K 线技术指标", IndicatorCalculate),
        ReadRuntime(SecuritySearch, "搜索合约候选并解析 code/market", SecuritySearch),
        ReadRuntime(RecentSecuritiesList, "读取最近浏览合约", RecentSecuritiesList),
        ReadRuntime(WatchlistList, "读取自选列表", WatchlistList),
        ReadRuntime(MarketListContracts, "列出合约候选池（非行情排行）", MarketListContracts),
        ReadRuntime(MarketRankHistory, "历史 K 线逐日排行", MarketRankHistory),
        ReadRuntime(MarketRankHistoryBuyingPower, "历史排行加买力估算（不下单）", MarketRankHistoryBuyingPower),
        ReadRuntime(MarketRankSecurities, "普通合约横截面排行", MarketRankSecurities),
        ReadRuntime(MarketScan, "历史 K 线条件扫描", MarketScan),
        ReadRuntime(MarketFactorSelect, "历史多周期多因子选合约", MarketFactorSelect),
        ReadRuntime(MarketExplainMovers, "历史量价异动解释", MarketExplainMovers),
        ReadRuntime(MarketCompareRankHistory, "明确合约历史排名比较", MarketCompareRankHistory),
        ReadRuntime(MarketFindSimilarPatterns, "历史收益序列相似走势查找", MarketFindSimilarPatterns),
        ReadRuntime(StrategyGenerate, "生成策略研究假设（不执行）", StrategyGenerate),
        ReadRuntime(StrategyBacktest, "单合约历史策略回测", StrategyBacktest),
        ReadRuntime(StrategyOptimizeParameters, "单合约历史参数优化", StrategyOptimizeParameters),
        ReadRuntime(StrategyPaperRun, "单合约一次性纸面信号", StrategyPaperRun),
        ReadRuntime(StrategyResearchWorkflow, "生成策略研究闭环计划（不执行）", StrategyResearchWorkflow),
        ReadRuntime(LayoutGetCurrent, "读取布局树（不含渲染几何）", LayoutGetCurrent),
        ReadRuntime(LayoutInspect, "读取真实布局与渲染诊断", LayoutInspect),
        ReadRuntime(LayoutListTemplates, "列出布局模板", LayoutListTemplates),
        ReadRuntime(LayoutPreviewTemplate, "预览布局模板（不修改）", LayoutPreviewTemplate),
        ReadRuntime(LayoutValidateTemplate, "校验布局模板（不修改）", LayoutValidateTemplate),
        ReadRuntime(WorkflowPlan, "生成工作流执行计划", WorkflowPlan),
        WriteRuntime(TradePlaceSimulatedOrder, "模拟下单（Agent 禁止调用）", TradePlaceSimulatedOrder, riskCopy: "当前 CallaTro Agent 暴露面禁止调用本地模拟下单能力。"),

        ReadHost(WidgetGetState, "读取控件状态（非业务数据）", "widget.get-state"),
        ReadHost(ContextFetchRefHost, "读取工作区上下文引用", "context.get-displayed-widgets"),

        WriteHost(WorkspaceSwitchPage, "切换工作区页面", "workspace.switch-page", riskCopy: "将跳转到指定页面，当前工作区内容将同步切换。"),
        WriteHost(WorkspaceInsertChart, "插入并绑定合约的图表", "workspace.insert-chart", riskCopy: "将在当前工作区插入新图表模块，布局可能重新排列。"),
        WriteHost(WidgetSetConfig, "设置控件配置（含图表画线）", "widget.set-config", riskCopy: "将修改控件配置，涉及周期切换、画线增删改或指标变化。"),
        WriteHost(SecuritySetCurrent, "切换当前合约", "security.set-current", riskCopy: "将切换当前合约，影响图表、行情和交易联动展示。"),
        WriteHost(WatchlistAdd, "自选添加", WatchlistAdd, riskCopy: "将向自选列表添加指定合约。"),
        WriteHost(WatchlistRemove, "自选删除", WatchlistRemove, riskCopy: "将从自选列表移除指定合约。"),
        WriteHost(WatchlistReorder, "调整自选顺序", WatchlistReorder, riskCopy: "将修改指定自选列表中的合约顺序。"),
        WriteHost(LayoutEdit, "编辑布局", LayoutEdit, riskCopy: "将修改当前工作区布局（停靠/移动/合并/删除面板等），执行前会再次校验动作快照和授权状态。"),
        WriteHost(LayoutAddWidget, "添加组件", LayoutAddWidget, riskCopy: "将在当前页面新增一个组件，可能改变现有布局排列。"),
        WriteHost(LayoutApplyNamedTemplate, "应用命名布局模板", LayoutApplyNamedTemplate, riskCopy: "将整体替换或应用当前页面布局模板。"),
        WriteHost(LayoutApplyTemplate, "应用布局 DSL", LayoutApplyTemplate, riskCopy: "将根据 Layout DSL 修改当前页面布局。"),
        WriteHost(LayoutCloseAllPages, "关闭自定义页全部工作页", LayoutCloseAllPages, riskCopy: "将关闭当前自定义页下的全部工作页。"),
        WriteHost(LayoutClosePage, "关闭自定义页面", LayoutClosePage, riskCopy: "将关闭当前自定义页面。"),
        WriteHost(LayoutDeleteTemplate, "删除用户布局模板", LayoutDeleteTemplate, riskCopy: "将删除指定用户布局模板。"),
        WriteHost(LayoutDuplicatePage, "复制自定义页面", LayoutDuplicatePage, riskCopy: "将复制当前自定义页面。"),
        WriteHost(LayoutDuplicateTemplate, "复制布局模板", LayoutDuplicateTemplate, riskCopy: "将复制指定布局模板为新的用户模板。"),
        WriteHost(LayoutRenamePage, "重命名自定义页面", LayoutRenamePage, riskCopy: "将修改当前自定义页面名称。"),
        WriteHost(LayoutRenameTemplate, "重命名用户布局模板", LayoutRenameTemplate, riskCopy: "将修改指定用户布局模板名称。"),
        WriteHost(LayoutSaveCurrentTemplate, "保存当前布局模板", LayoutSaveCurrentTemplate, riskCopy: "将覆盖当前自定义页绑定的用户模板。"),
        WriteHost(LayoutSaveTemplateAs, "布局模板另存为", LayoutSaveTemplateAs, riskCopy: "将把当前自定义页面另存为新的用户模板。"),
        WriteHost(LayoutSaveTemplate, "保存布局模板", LayoutSaveTemplate, riskCopy: "将保存一份新的用户布局模板。"),
        WriteHost(LayoutUndo, "撤销布局变更", LayoutUndo, riskCopy: "将撤销当前页面最近一次 AI 布局变更。"),
    ];

    /// <summary>构建 Runtime 读取能力声明。</summary>
    private static CapabilityDeclaration ReadRuntime(string name, string description, string? handler = null, string? displayName = null, string? riskCopy = null, IReadOnlyList<CapabilityParam>? paramTemplate = null) => new()
    {
        Name = name,
        Kind = CapabilityKind.Read,
        Surface = CapabilitySurface.RuntimeTool,
        Description = description,
        GalvaRiaHandler = handler,
        DisplayName = displayName ?? description,
        RiskCopy = riskCopy ?? string.Empty,
        ParamTemplate = paramTemplate ?? [],
    };

    /// <summary>构建 Runtime 写入能力声明。</summary>
    private static CapabilityDeclaration WriteRuntime(string name, string description, string? handler = null, string? displayName = null, string? riskCopy = null, IReadOnlyList<CapabilityParam>? paramTemplate = null) => new()
    {
        Name = name,
        Kind = CapabilityKind.Write,
        Surface = CapabilitySurface.RuntimeTool,
        Description = description,
        GalvaRiaHandler = handler,
        DisplayName = displayName ?? description,
        RiskCopy = riskCopy ?? string.Empty,
        ParamTemplate = paramTemplate ?? [],
    };

    /// <summary>构建 Host 读取能力声明。</summary>
    private static CapabilityDeclaration ReadHost(string name, string description, string? handler = null, string? displayName = null, string? riskCopy = null, IReadOnlyList<CapabilityParam>? paramTemplate = null) => new()
    {
        Name = name,
        Kind = CapabilityKind.Read,
        Surface = CapabilitySurface.HostTool,
        Description = description,
        GalvaRiaHandler = handler,
        IsMutating = false,
        DisplayName = displayName ?? description,
        RiskCopy = riskCopy ?? string.Empty,
        ParamTemplate = paramTemplate ?? [],
    };

    /// <summary>构建 Host 写入能力声明。</summary>
    private static CapabilityDeclaration WriteHost(string name, string description, string? handler = null, string? displayName = null, string? riskCopy = null, IReadOnlyList<CapabilityParam>? paramTemplate = null) => new()
    {
        Name = name,
        Kind = CapabilityKind.Write,
        Surface = CapabilitySurface.HostTool,
        Description = description,
        GalvaRiaHandler = handler,
        IsMutating = true,
        DisplayName = displayName ?? description,
        RiskCopy = riskCopy ?? string.Empty,
        ParamTemplate = paramTemplate ?? [],
    };
}

/// <summary>单条能力声明。</summary>
public sealed class CapabilityDeclaration
{
    /// <summary>MCP 工具名 / 宿主工具名。</summary>
    public string Name { get; init; } = string.Empty;
    /// <summary>读取类或写入类。</summary>
    public CapabilityKind Kind { get; init; }
    /// <summary>AI 工具能力说明。</summary>
    public string Description { get; init; } = string.Empty;
    /// <summary>Runtime 工具或 Host 工具。</summary>
    public CapabilitySurface Surface { get; init; }
    /// <summary>MCP 工具名映射到 GalvaRia canonical Handler 名（点式名称）。</summary>
    public string? GalvaRiaHandler { get; init; }
    /// <summary>工具是否会改 UI/布局/配置；仅 Host 工具使用（Runtime 工具通过 Kind 判定）。</summary>
    public bool IsMutating { get; init; }
    /// <summary>用户可见展示名。</summary>
    public string DisplayName { get; init; } = string.Empty;
    /// <summary>风险提示文案。</summary>
    public string RiskCopy { get; init; } = string.Empty;
    /// <summary>参数模板（用于 UI 参数表格渲染）。</summary>
    public IReadOnlyList<CapabilityParam> ParamTemplate { get; init; } = [];
}

/// <summary>参数模板条目。</summary>
public sealed record CapabilityParam
{
    /// <summary>参数显示标签。</summary>
    public string Label { get; init; } = string.Empty;
    /// <summary>JSON 参数路径。</summary>
    public string JsonPath { get; init; } = string.Empty;
    /// <summary>格式器提示（name_market / money / signed_money / pct / raw）。</summary>
    public string Formatter { get; init; } = "raw";
}

/*
 * Holds a fixed, in-memory catalog of workflow packs and turns it into read-only JSON-style
 * answers for an AI tool layer. Each pack lists its inputs, ordered phases with tool names and
 * field hints, a token policy and an output artifact contract. BuildWorkflowSkillsResource returns
 * the whole catalog. ExecutePlanAsync parses a workflowId and an optional phaseId, looks the pack
 * up, and returns a plan listing the selected phases, their deduplicated tools, next-action lines
 * and a report artifact descriptor. No state changes after the static array is built, so calls may
 * run in any order.
 */
using System.Linq;
using System.Text.Json;
using GalvaRia.Interface.AI;
using GalvaRia.Util;

namespace GalvaRia.Business.AI.CallaTro;

/// <summary>
/// Every member reads the single static array below; nothing in the class writes to it after
/// initialization.
/// </summary>
internal static class CallaTroWorkflowPackCatalog
{
    /// <summary>
    /// Inputs and TokenPolicy are untyped anonymous objects that are passed through unchanged into
    /// both the skills resource and the plan result, so their property names become the JSON field
    /// names.
    /// </summary>
    internal sealed record WorkflowPlanDefinition(
        string Id,
        string DisplayName,
        string Description,
        string[] RequiredScopes,
        object[] Inputs,
        WorkflowPhaseDefinition[] Phases,
        object TokenPolicy,
        WorkflowOutputArtifactDefinition OutputArtifact);

    /// <summary>
    /// ToolNames feeds recommendedToolNames and the next-action text in plan results; FieldHints is
    /// passed through only as descriptive output.
    /// </summary>
    internal sealed record WorkflowPhaseDefinition(
        string Id,
        string DisplayName,
        string Objective,
        string[] ToolNames,
        string[] FieldHints);

    /// <summary>
    /// Renderer becomes the SuggestedRenderer of the plan descriptor; Kind and Blocks are passed
    /// through only as part of the outputArtifact field.
    /// </summary>
    internal sealed record WorkflowOutputArtifactDefinition(
        string Renderer,
        string Kind,
        string[] Blocks);

    private static readonly WorkflowPlanDefinition[] WorkflowPlanDefinitions =
    [
        new(
            "futures-daily-brief",
            "期货品种日报",
            "围绕单个期货品种生成行情、技术面、异动、资金面和风险提示摘要。",
            new[] { "context:read" },
            new object[]
            {
                new { name = "keyword", required = true, description = "品种或合约关键词，例如 rb2610。" },
                new { name = "period", required = false, @default = "1d" },
                new { name = "count", required = false, @default = 60 }
            },
            new[]
            {
                new WorkflowPhaseDefinition(
                    "context",
                    "确认上下文",
                    "读取当前页面、当前合约和可用控件，决定是否需要用户补充合约。",
                    new[] { "context.get-current-page", "context.get-current-security", "context.get-displayed-widgets" },
                    new[] { "pageKey", "securityCode", "securityName" }),
                new WorkflowPhaseDefinition(
                    "market",
                    "行情与异动",
                    "读取合约摘要、区间统计、资金面和市场异动解释。",
                    new[] { "security.search", "quote.get-security-summary", "quote.get-range-stats", "quote.analyze-funding", "market.explain-movers" },
                    new[] { "lastPrice", "returnPercent", "volumeMultiplier", "fundingProxy", "reasons" }),
                new WorkflowPhaseDefinition(
                    "technical",
                    "技术面",
                    "拉取历史 K 线并计算基础指标。",
                    new[] { "security.get-history-bars", "indicator.calculate" },
                    new[] { "bars", "indicator", "values" })
            },
            new { loadMode = "phase", trimFields = true, maxBarsPerRequest = 120 },
            new WorkflowOutputArtifactDefinition(
                "galvaria.futures-daily-brief-dashboard",
                "dashboard",
                new[] { "price-summary", "technical-chart", "news-table", "macro-table", "risk-notes" })),
        new(
            "futures-funding-analysis",
            "期货资金面分析",
            "组合实时行情、买卖盘、成交明细、大单和价量统计，输出简洁的资金面代理分析。",
            new[] { "context:read" },
            new object[]
            {
                new { name = "keyword", required = true, description = "品种或合约关键词，例如 fu2609。" },
                new { name = "includeDetails", required = false, @default = false }
            },
            new[]
            {
                new WorkflowPhaseDefinition(
                    "funding",
                    "资金面代理",
                    "优先调用复合资金面能力；只有用户要求展开时才补充原子明细。",
                    new[] { "quote.analyze-funding" },
                    new[] { "lastPrice", "bidAskImbalance", "buySellVolume", "bigOrderPercent", "turnover" })
            },
            new { includeRealtimeQuote = true, includeBigOrders = true, includeTransactionDetails = false },
            new WorkflowOutputArtifactDefinition(
                "galvaria.futures-funding-analysis",
                "report",
                new[] { "quote-summary", "funding-summary", "proxy-notes" })),
        new(
            "position-risk-review",
            "持仓风险复盘",
            "结合账户资金、持仓、委托成交与市场波动生成风险复盘。",
            new[] { "context:read", "trade:read" },
            new object[]
            {
                new { name = "accountId", required = false, description = "为空时使用默认交易账户。" },
                new { name = "pageKey", required = false }
            },
            new[]
            {
                new WorkflowPhaseDefinition(
                    "account",
                    "账户状态",
                    "读取资金、持仓、委托和成交摘要。",
                    new[] { "portfolio.get-asset-summary", "portfolio.get-position-summary", "account.get-orders", "account.get-transactions" },
                    new[] { "available", "positions", "orders", "transactions" }),
                new WorkflowPhaseDefinition(
                    "market-risk",
                    "市场风险",
                    "对持仓相关合约读取行情摘要和区间波动。",
                    new[] { "quote.get-security-summary", "quote.get-range-stats", "market.rank-securities" },
                    new[] { "lastPrice", "returnPercent", "rank", "metricValue" })
            },
            new { maxTransactionsPerRequest = 50, maxOrdersPerRequest = 50, readOnly = true },
            new WorkflowOutputArtifactDefinition(
                "galvaria.position-risk-review-panel",
                "risk-panel",
                new[] { "asset-cards", "positions-table", "orders-table", "market-move-table", "risk-highlights" })),
        new(
            "cross-commodity-arbitrage-analysis",
            "跨品种套利分析",
            "对多个品种进行走势、排名变化和相似形态分析。",
            new[] { "context:read" },
            new object[]
            {
                new { name = "keywordsCsv", required = true, description = "逗号分隔合约关键词。" },
                new { name = "period", required = false, @default = "1d" },
                new { name = "days", required = false, @default = 20 }
            },
            new[]
            {
                new WorkflowPhaseDefinition(
                    "comparison",
                    "品种对比",
                    "比较多个合约的区间统计和排名变化。",
                    new[] { "quote.compare-securities", "market.compare-rank-history" },
                    new[] { "items", "history", "rankChange" }),
                new WorkflowPhaseDefinition(
                    "pattern",
                    "形态相似",
                    "寻找走势相似合约，辅助发现套利候选。",
                    new[] { "market.find-similar-patterns", "market.factor-select" },
                    new[] { "similarity", "factorFields", "score" })
            },
            new { maxSecuritiesPerRequest = 12, maxBarsPerRequest = 60, universeSource = "watchlist-or-main" },
            new WorkflowOutputArtifactDefinition(
                "galvaria.arbitrage-analysis-dashboard",
                "dashboard",
                new[] { "spread-summary", "comparison-chart", "rank-change-table", "news-citations", "risk-notes" })),
        new(
            "strategy-backtest-report",
            "策略回测报告",
            "从策略假设、回测、参数优化到纸面运行生成研究报告。",
            new[] { "context:read" },
            new object[]
            {
                new { name = "keyword", required = true, description = "回测合约关键词。" },
                new { name = "strategy", required = false, @default = "ma_cross" },
                new { name = "parameters", required = false, @default = "5,20" }
            },
            new[]
            {
                new WorkflowPhaseDefinition(
                    "hypothesis",
                    "策略假设",
                    "生成策略假设与研究计划。",
                    new[] { "strategy.generate", "strategy.research-workflow" },
                    new[] { "hypotheses", "toolPlan" }),
                new WorkflowPhaseDefinition(
                    "backtest",
                    "回测与优化",
                    "运行回测、参数优化和纸面信号。",
                    new[] { "strategy.backtest", "strategy.optimize-parameters", "strategy.paper-run" },
                    new[] { "summary", "equityCurve", "testedCount", "signal" })
            },
            new { maxBarsPerBacktest = 500, maxOptimizationCandidates = 5, paperOnly = true },
            new WorkflowOutputArtifactDefinition(
                "galvaria.strategy-backtest-report",
                "report",
                new[] { "hypothesis", "universe-table", "backtest-dashboard", "parameter-table", "paper-signal", "review-notes" }))
    ];

    /// <summary>
    /// Builds the discovery view of every pack, with count equal to the array length. Unlike a plan
    /// result, it leaves out TokenPolicy and builds no artifact descriptor. Phases are projected
    /// with the same fields as ProjectWorkflowPhase, so the two projections should be changed
    /// together.
    /// </summary>
    internal static object BuildWorkflowSkillsResource()
    {
        return new
        {
            schema = "galvaria.ai.workflow-skills.v1",
            count = WorkflowPlanDefinitions.Length,
            skills = WorkflowPlanDefinitions.Select(definition => new
            {
                id = definition.Id,
                displayName = definition.DisplayName,
                description = definition.Description,
                requiredScopes = definition.RequiredScopes,
                inputs = definition.Inputs,
                phases = definition.Phases.Select(phase => new
                {
                    id = phase.Id,
                    displayName = phase.DisplayName,
                    objective = phase.Objective,
                    toolNames = phase.ToolNames,
                    fieldHints = phase.FieldHints
                }).ToArray(),
                outputArtifact = definition.OutputArtifact
            }).ToArray()
        };
    }

    /// <summary>
    /// Runs synchronously and returns an AICommandResult directly, not a task. Each validation
    /// failure returns early with its own error code, in this order: bad JSON, missing workflowId,
    /// unknown workflow, unknown phase.
    /// </summary>
    public static AICommandResult ExecutePlanAsync(string? argumentsJson)
    {
        string workflowId;
        string? phaseId;
        try
        {
            // A null or whitespace argument string is parsed as an empty object, so a call with no
            // arguments fails later as workflow_id_required and not as invalid JSON.
            using var document = JsonHelper.ParseDocument(string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson);
            // A missing or null workflowId becomes an empty string, which the check below rejects.
            workflowId = JsonElementHelper.ReadString(document.RootElement, "workflowId") ?? string.Empty;
            phaseId = JsonElementHelper.ReadString(document.RootElement, "phaseId");
        }
        catch (JsonException)
        {
            // Only JsonException is turned into a failure result; any other exception from the
            // helpers is not caught here.
            return AICommandResult.Fail("invalid_tool_arguments", "workflow.plan 的参数不是合法 JSON。");
        }

        if (string.IsNullOrWhiteSpace(workflowId))
        {
            return AICommandResult.Fail("workflow_id_required", "必须提供 workflowId。");
        }

        // Matching ignores case, so an argument such as Futures-Daily-Brief finds the
        // futures-daily-brief pack, but the result reports the catalog's own casing of the Id.
        var workflow = WorkflowPlanDefinitions.FirstOrDefault(item => string.Equals(item.Id, workflowId, StringComparison.OrdinalIgnoreCase));
        if (workflow == null)
        {
            return AICommandResult.Fail("workflow_not_found", $"未找到工作流任务包 {workflowId}。");
        }

        // A blank phaseId selects all phases in catalog order. Otherwise phases are filtered by Id
        // ignoring case, and an unmatched phaseId leaves an empty array that the next check
        // rejects.
        var selectedPhases = string.IsNullOrWhiteSpace(phaseId)
            ? workflow.Phases
            : workflow.Phases.Where(item => string.Equals(item.Id, phaseId, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (selectedPhases.Length == 0)
        {
            // Reached only when a phaseId was supplied, because every catalog pack has at least
            // one phase.
            return AICommandResult.Fail("workflow_phase_not_found", $"任务包 {workflow.Id} 中没有阶段 {phaseId}。");
        }

        // The descriptor depends only on the pack, so it is the same whether one phase or all
        // phases were selected.
        var descriptor = BuildWorkflowPlanArtifactDescriptor(workflow);
        // SnapshotRef "data" is the root that the manifest dataRefs paths such as data.phases
        // start from, so these paths only resolve if the payload keeps those field names.
        var package = new AIArtifactPackage
        {
            Descriptor = descriptor,
            Manifest = descriptor.Manifest,
            SnapshotRef = "data"
        };
        // recommendedToolNames flattens the tools of the selected phases and keeps the first
        // occurrence of each name. The comparison is ordinal and case-sensitive, so names that
        // differ only in case are both kept.
        var result = AICommandResult.Ok(
            $"已生成 {workflow.DisplayName} 执行计划",
            new
            {
                schema = "galvaria.ai.workflow-plan.v1",
                workflowId = workflow.Id,
                displayName = workflow.DisplayName,
                description = workflow.Description,
                requiredScopes = workflow.RequiredScopes,
                inputs = workflow.Inputs,
                phases = selectedPhases.Select(ProjectWorkflowPhase).ToArray(),
                recommendedToolNames = selectedPhases.SelectMany(item => item.ToolNames).Distinct(StringComparer.Ordinal).ToArray(),
                tokenPolicy = workflow.TokenPolicy,
                outputArtifact = workflow.OutputArtifact,
                nextActions = BuildWorkflowPlanNextActions(workflow, selectedPhases),
                artifact = descriptor,
                artifactPackage = package
            });
        // The same descriptor and package objects are set both inside the data payload and on the
        // result's own properties, so consumers can read either one.
        result.Artifact = descriptor;
        result.ArtifactPackage = package;
        return result;
    }

    /// <summary>
    /// Gives the plan the same phase shape as the skills resource, keeping the record type itself
    /// out of the output.
    /// </summary>
    private static object ProjectWorkflowPhase(WorkflowPhaseDefinition phase)
    {
        return new
        {
            id = phase.Id,
            displayName = phase.DisplayName,
            objective = phase.Objective,
            toolNames = phase.ToolNames,
            fieldHints = phase.FieldHints
        };
    }

    /// <summary>
    /// Produces one line per selected phase, in phase order. For example, the single funding phase
    /// of futures-funding-analysis yields "执行 futures-funding-analysis/funding:
    /// quote.analyze-funding", with multiple tools joined by ", ".
    /// </summary>
    private static string[] BuildWorkflowPlanNextActions(WorkflowPlanDefinition definition, IReadOnlyList<WorkflowPhaseDefinition> selectedPhases)
    {
        return selectedPhases
            .Select(phase => $"执行 {definition.Id}/{phase.Id}: {string.Join(", ", phase.ToolNames)}")
            .ToArray();
    }

    /// <summary>
    /// Kind is always "report" for the plan itself, whatever Kind the pack's own output artifact
    /// declares. Only the renderer comes from the pack. The Blocks ids line up with the manifest
    /// blocks entries, so adding or renaming a block means changing both lists.
    /// </summary>
    private static GalvaRia.Interface.AI.AIArtifactDescriptor BuildWorkflowPlanArtifactDescriptor(WorkflowPlanDefinition definition)
    {
        return new GalvaRia.Interface.AI.AIArtifactDescriptor
        {
            Kind = "report",
            Title = definition.DisplayName + "执行计划",
            Description = "按任务阶段展示工具范围、字段裁剪建议和最终产物契约。",
            SuggestedRenderer = definition.OutputArtifact.Renderer,
            Blocks = ["skill-summary", "phase-timeline", "tool-plan", "output-artifact"],
            Manifest = new
            {
                dataRefs = new { phases = "data.phases", phaseTools = "data.recommendedToolNames", nextActions = "data.nextActions" },
                blocks = new[]
                {
                    new { id = "skill-summary", title = "任务包摘要" },
                    new { id = "phase-timeline", title = "阶段时间线" },
                    new { id = "tool-plan", title = "工具范围" },
                    new { id = "output-artifact", title = "最终产物" }
                }
            }
        };
    }

    /// <summary>
    /// Returns a new array of Ids in catalog order on each call, so callers cannot change the
    /// catalog through it.
    /// </summary>
    public static IReadOnlyList<string> ListWorkflowIds() => WorkflowPlanDefinitions.Select(item => item.Id).ToArray();
}

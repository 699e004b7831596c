/*
 * Holds a fixed in-memory catalog of AI commands, built once when the class is first used, and
 * answers listing and name lookups against it. Ten entries are context resources created through
 * RegisterContextTool, which delegates to RegisterResourceReadTool with category context. Every
 * entry passes through RegisterLocalTool before being stored. Each entry in the list is marked
 * RiskLevel ReadOnly, IsReadOnly true and RemoteReadOnly exposure, with exactly one required
 * scope.
 */
using GalvaRia.Interface.AI;

namespace GalvaRia.Business.AI;

/// <summary>
/// AI 命令目录；收敛命令语义、风险与暴露模式。
/// </summary>
internal static class AICommandRegistry
{
    /// <summary>
    /// There are twelve registrations, and their order matters. ListDescriptors returns them in
    /// this order, and FindRegistration stops at the first case-insensitive name match. Only
    /// workflow.plan has its own schemas, which require workflowId. All others share the optional
    /// pageKey input.
    /// </summary>
    private static readonly IReadOnlyList<AICommandRegistration> Registrations =
    [
        RegisterContextTool("context.get-runtime-state", "system/runtime-state", "读取 GalvaRia 与 CallaTro runtime 当前运行态，包括当前页面、当前合约、工具数量和变更类工具开关；用于诊断运行环境，不返回完整行情、账户或布局数据。", "context:read", "readonly"),
        RegisterContextTool("context.get-capability-index", "mcp/capability-index", "读取 MCP 对外能力精简索引；只用于按意图选择能力，不包含完整 schema，也不直接执行工具。", "context:read", "readonly"),
        RegisterContextTool("context.get-artifact-renderers", "artifacts/renderers", "读取 GalvaRia artifact/dashboard 渲染器目录，用于把工具返回的 artifactPackage 映射到表格、图表、风险面板或 dashboard；不提供行情或账户数据。", "context:read", "readonly"),
        RegisterContextTool("context.get-workflow-skills", "skills/workflow-skills", "读取 GalvaRia 可复用金融工作流任务包及其输入/输出约束，包括期货品种日报、持仓风险复盘、跨品种套利分析和策略回测报告；不自动执行任务包。", "context:read", "readonly"),
        RegisterLocalTool(new GalvaRia.Interface.AI.AICommandDescriptor
        {
            Name = "workflow.plan",
            Description = "按 workflowId 生成单个金融工作流任务包的执行计划；只返回阶段工具、字段裁剪建议和最终 artifact 契约，不直接执行业务工具。",
            Category = "context",
            RiskLevel = "ReadOnly",
            IsReadOnly = true,
            ExternalExposureMode = "RemoteReadOnly",
            RequiredScopes = ["context:read"],
            RecommendedClientProfiles = ["readonly", "workflow"],
            ComponentTags = ["workflow-skills", "artifact-renderers", "token-pruning"],
            InputSchema = "{\"type\":\"object\",\"properties\":{\"workflowId\":{\"type\":\"string\",\"description\":\"任务包 id，如 futures-daily-brief、position-risk-review、cross-commodity-arbitrage-analysis、strategy-backtest-report\"},\"phaseId\":{\"type\":\"string\",\"description\":\"可选；只返回指定阶段，减少后续 tools/list 范围\"}},\"required\":[\"workflowId\"]}",
            OutputSchema = "{\"type\":\"object\",\"properties\":{\"format\":{\"type\":\"string\"},\"workflowId\":{\"type\":\"string\"},\"displayName\":{\"type\":\"string\"},\"requiredScopes\":{\"type\":\"array\",\"items\":{\"type\":\"string\"}},\"inputs\":{\"type\":\"array\"},\"phases\":{\"type\":\"array\"},\"phaseTools\":{\"type\":\"array\",\"items\":{\"type\":\"string\"}},\"tokenPolicy\":{\"type\":\"object\"},\"outputArtifact\":{\"type\":\"object\"},\"nextActions\":{\"type\":\"array\",\"items\":{\"type\":\"string\"}},\"artifact\":{\"type\":\"object\"},\"artifactPackage\":{\"type\":\"object\"}}}",
            Examples = ["生成 futures-daily-brief 的执行计划", "只查看 position-risk-review 的 account 阶段"]
        }),
        RegisterContextTool("context.get-current-page", "workspace/current-page", "读取当前主工作区页面；只返回页面上下文，不切换页面、不读取完整布局树。", "context:read", "context"),
        RegisterContextTool("context.list-available-pages", "workspace/available-pages", "列出当前 GalvaRia 工作区可切换的已有页面；只读列表，不执行切换、不创建页面。", "context:read", "context"),
        RegisterContextTool("context.get-displayed-widgets", "workspace/displayed-widgets", "读取当前页面正在展示的控件、控件可读数据入口及其只读快照；不等同于完整行情表格、盘口或交易数据。", "context:read", "context"),
        RegisterContextTool("context.get-current-security", "security/current", "读取当前聚焦合约；只返回当前选择上下文，不负责按名称搜索、切换合约或读取最近浏览记录。", "context:read", "context"),
        RegisterContextTool("context.list-widget-catalog", "widgets/catalog", "列出 AI 可感知和可打开的 Widget 目录及投放限制；只提供候选能力，不直接新增组件。", "context:read", "context"),
        RegisterContextTool("context.get-audit-recent", "audit/recent", "读取最近 AI 审计事件，用于排查外部客户端调用链路、工具决策和结果状态；不作为业务行情或交易事实来源。", "diagnostics:read", "internal-debug"),
        RegisterResourceReadTool("diagnostics.export-audit", "audit/export", "导出当前内存保留窗口内的 AI 审计事件；输出已脱敏，仅用于排查外部客户端调用链路，不替代业务数据查询。", "diagnostics", "diagnostics:read", "internal-debug")
    ];

    /// <summary>
    /// Projects into a new array on each call, so callers cannot add or remove registry entries
    /// through the result.
    /// </summary>
    public static IReadOnlyList<AICommandDescriptor> ListDescriptors() =>
        Registrations.Select(item => item.Descriptor).ToArray();

    /// <summary>
    /// The match ignores case, so "Context.Get-Current-Page" finds context.get-current-page. An
    /// unknown name returns null.
    /// </summary>
    public static AICommandDescriptor? FindDescriptor(string name) =>
        FindRegistration(name)?.Descriptor;

    /// <summary>
    /// When the descriptor reports IsMutating, IsReadOnly is forced to false. A non-mutating
    /// descriptor keeps whatever IsReadOnly it was given.
    /// </summary>
    private static AICommandRegistration RegisterLocalTool(AICommandDescriptor descriptor)
    {
        if (descriptor.IsMutating)
        {
            descriptor.IsReadOnly = false;
        }

        return new AICommandRegistration(descriptor);
    }

    /// <summary>
    /// Fixes the category to context. The diagnostics entry calls RegisterResourceReadTool directly
    /// to choose another category.
    /// </summary>
    private static AICommandRegistration RegisterContextTool(string commandName, string resourceName, string description, string scope, string profile)
    {
        return RegisterResourceReadTool(commandName, resourceName, description, "context", scope, profile);
    }

    /// <summary>
    /// Every resource-read command gets the same optional pageKey input schema. Each also gets the
    /// same output envelope of resourceName, data, safety, artifact and artifactPackage.
    /// </summary>
    private static AICommandRegistration RegisterResourceReadTool(string commandName, string resourceName, string description, string category, string scope, string profile)
    {
        var descriptor = new GalvaRia.Interface.AI.AICommandDescriptor
        {
            Name = commandName,
            Description = description,
            Category = category,
            RiskLevel = "ReadOnly",
            IsReadOnly = true,
            ExternalExposureMode = "RemoteReadOnly",
            RequiredScopes = [scope],
            RecommendedClientProfiles = BuildRecommendedProfiles(profile),
            InputSchema = "{\"type\":\"object\",\"properties\":{\"pageKey\":{\"type\":\"string\",\"description\":\"可选；指定读取哪个工作区页面的上下文\"}}}",
            OutputSchema = "{\"type\":\"object\",\"properties\":{\"resourceName\":{\"type\":\"string\"},\"data\":{\"type\":\"object\"},\"safety\":{\"type\":\"object\"},\"artifact\":{\"type\":\"object\"},\"artifactPackage\":{\"type\":\"object\"}}}",
            Examples = ["读取当前 GalvaRia 上下文"]
        };

        return RegisterLocalTool(descriptor);
    }

    /// <summary>
    /// readonly always comes first. Profile readonly in any casing gives [readonly], context gives
    /// [readonly, context], and internal-debug gives [readonly, internal-debug].
    /// </summary>
    private static string[] BuildRecommendedProfiles(string profile)
    {
        return string.Equals(profile, "readonly", StringComparison.OrdinalIgnoreCase)
            ? ["readonly"]
            : ["readonly", profile];
    }

    /// <summary>
    /// A linear scan over the list, so if two entries shared a name only the first would be found.
    /// </summary>
    private static AICommandRegistration? FindRegistration(string commandName)
    {
        return Registrations.FirstOrDefault(item =>
            string.Equals(item.Descriptor.Name, commandName, StringComparison.OrdinalIgnoreCase));
    }

    private sealed record AICommandRegistration(AICommandDescriptor Descriptor);
}

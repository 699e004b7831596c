/*
 * Inserts a combined chart for one contract into the workspace as a single confirmed action. The
 * request's keyword, code or market is first resolved to a contract. If resolution fails, nothing
 * on screen is touched. Otherwise the insertion port receives the contract, a period and a
 * position, with defaults filled in. Its answer becomes either a failure or a result that echoes
 * the inserted code and market.
 */
using System.Text.Json;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;

namespace GalvaRia.Capabilities.Workspace;
using Security = GalvaRia.Model.Security;

public sealed class InsertChartCapability : ClientCapabilityBase<InsertChartCapabilityRequest>
{
    private readonly ISecurityResolverPort _securityResolverPort;
    private readonly IWorkspaceChartInsertionPort _workspaceChartInsertionPort;

    public InsertChartCapability(
        ISecurityResolverPort securityResolverPort,
        IWorkspaceChartInsertionPort workspaceChartInsertionPort)
    {
        _securityResolverPort = securityResolverPort;
        _workspaceChartInsertionPort = workspaceChartInsertionPort;
    }

    public override CapabilityDescriptor Descriptor { get; } = new(
        Id: "workspace_insert_chart",
        DisplayName: "插入图表",
        Category: "layout",
        Risk: CapabilityRisk.UiMutation,
        RequiresConfirmation: true,
        Description: "仅在用户明确要求插入、新增或放到指定方向时，在当前或指定页面插入组合图表，并在一次已确认动作中绑定合约和周期。用户说‘看下/查看某合约的图’时不要调用此能力，应切换当前已有图表；不要用添加组件、切换合约和设置周期三个工具替代。合约页是固定结构，新增失败时应提示切换到自定义页。",
        Examples: new[] { "在右侧插入螺纹主力的日线图" },
        OutputSchema: """{"type":"object","properties":{"resolvedCode":{"type":"string"},"resolvedMarket":{"type":"string"},"period":{"type":"string"},"position":{"type":"string"},"message":{"type":"string"}}}""");

    public override async Task<CapabilityResult> ExecuteAsync(
        InsertChartCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // The fallback is off, so a request that names no resolvable contract fails instead of
        // reusing whatever contract is currently focused.
        var resolved = await _securityResolverPort.ResolveAsync(new SecurityResolveRequest(
            request.Keyword,
            request.Code,
            request.Market,
            AllowCurrentSecurityFallback: false), cancellationToken).ConfigureAwait(false);

        // A successful resolution with a null or bad security is still rejected. Missing error
        // details are replaced by a generic not-found code and message.
        if (!resolved.Success || Security.IsNullOrBad(resolved.Security))
            return CapabilityResult.Fail(resolved.ErrorCode ?? "security_not_found", resolved.Message ?? "没有可显示的目标合约");

        // A blank period becomes "1d" and a blank position becomes "right". Non-blank values are
        // trimmed, so " 5m " is sent as "5m".
        var period = string.IsNullOrWhiteSpace(request.Period) ? "1d" : request.Period!.Trim();
        var position = string.IsNullOrWhiteSpace(request.Position) ? "right" : request.Position!.Trim();
        var result = await _workspaceChartInsertionPort.InsertChartAsync(resolved.Security!, period, position, request.PageKey, cancellationToken).ConfigureAwait(false);
        if (!result.Success)
            return CapabilityResult.Fail("insert_chart_failed", result.Message);

        // Code and market come from the insertion port's reply, while period and position are the
        // values this method actually sent.
        return CapabilityResult.Ok(result.Message, new InsertChartCapabilityResult(result.Code, result.Market, period, position, result.Message));
    }
}

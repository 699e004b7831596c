/*
 * Inserts a combined chart into the workspace in one confirmed step. The request's keyword, code
 * and market are first resolved to a security. The period and position are then given defaults if
 * blank, and they go with the optional page key to the chart insertion port. A failure at either
 * stage returns a failure result at once, so no insertion is attempted for an unresolved security.
 * The success payload reports the code and market the port returned, together with the period and
 * position that were actually used.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;

namespace GalvaRia.Capabilities.Workspace;

/// <summary>插入组合图表能力的结果预览载荷。</summary>
public sealed record InsertChartCapabilityResult(
    string ResolvedCode,
    string ResolvedMarket,
    string Period,
    string Position,
    string Message);

/// <summary>在当前工作区插入组合图表的客户端能力</summary>
public sealed class InsertChartCapability : ClientCapabilityBase<InsertChartCapabilityRequest>
{
    private readonly ISecurityResolverPort _securityResolverPort;
    private readonly IWorkspaceChartInsertionPort _workspaceChartInsertionPort;

    /// <inheritdoc />
    public override CapabilityDescriptor Descriptor { get; } = new("workspace.insert-chart", "插入图表", "layout",
        CapabilityRisk.Confirm, requiresConfirmation: true,
        "仅在用户明确要求插入、新增或放到指定方向时，在当前或指定页面插入组合图表，并在一次已确认动作中绑定合约和周期。用户说‘看下/查看某合约的图’时不要调用此能力，应切换当前已有图表；不要用添加组件、切换合约和设置周期三个工具替代。合约页是固定结构，新增失败时应提示切换到自定义页。",
        ["在右侧插入螺纹主力的日线图"],
        "{\"type\":\"object\",\"properties\":{\"resolvedCode\":{\"type\":\"string\"},\"resolvedMarket\":{\"type\":\"string\"},\"period\":{\"type\":\"string\"},\"position\":{\"type\":\"string\"},\"message\":{\"type\":\"string\"}}}");

    /// <summary>构造插入组合图表能力</summary>
    public InsertChartCapability(ISecurityResolverPort securityResolverPort, IWorkspaceChartInsertionPort workspaceChartInsertionPort)
    {
        _securityResolverPort = securityResolverPort;
        _workspaceChartInsertionPort = workspaceChartInsertionPort;
    }

    /// <inheritdoc />
    public override async Task<CapabilityResult> ExecuteAsync(InsertChartCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
    {
        // Resolution must come first because the insertion port takes a resolved security, not raw
        // request text.
        var resolved = await _securityResolverPort.ResolveAsync(new SecurityResolveRequest(request.Keyword, request.Code, request.Market), cancellationToken).ConfigureAwait(false);
        // A resolver that reports success is not enough on its own; a missing or bad security is
        // rejected too.
        if (!resolved.Success || Security.IsNullOrBad(resolved.Security))
        {
            // The resolver's own error code and message are kept when present; otherwise generic
            // fallbacks fill in.
            return CapabilityResult.Fail(resolved.ErrorCode ?? "security_not_found", resolved.Message ?? "没有可显示的目标合约");
        }

        // A blank period falls back to "1d"; any other value is trimmed, e.g. " 5m " becomes "5m".
        var period = string.IsNullOrWhiteSpace(request.Period) ? "1d" : request.Period.Trim();
        // A blank position falls back to "right"; any other value is trimmed before it reaches the
        // port.
        var position = string.IsNullOrWhiteSpace(request.Position) ? "right" : request.Position.Trim();
        var inserted = await _workspaceChartInsertionPort.InsertChartAsync(resolved.Security, period, position, request.PageKey, cancellationToken).ConfigureAwait(false);
        if (!inserted.Success)
        {
            // Insertion failures get a fixed code and carry the port's message.
            return CapabilityResult.Fail("insert_chart_failed", inserted.Message);
        }

        // Code and market come from the insertion port's reply, not from the resolver's security.
        return CapabilityResult.Ok(inserted.Message, new InsertChartCapabilityResult(
            inserted.Code,
            inserted.Market,
            period,
            position,
            inserted.Message));
    }
}

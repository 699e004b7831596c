/*
 * Switches the workspace's current security. The request is resolved to a security through the
 * resolver port, and that security is handed with the optional page key to the selection port. A
 * failure from either port returns early with a failure result. On success, the resolved code and
 * market are reported as strings together with the selection port's message.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;

namespace GalvaRia.Capabilities.Workspace;

/// <summary>切换当前合约的客户端能力</summary>
public sealed class SetCurrentSecurityCapability : ClientCapabilityBase<SetCurrentSecurityCapabilityRequest>
{
    private readonly ISecurityResolverPort _securityResolverPort;
    private readonly IWorkspaceSecuritySelectionPort _workspaceSecuritySelectionPort;

    /// <inheritdoc />
    public override CapabilityDescriptor Descriptor { get; } = new("security.set-current", "切换当前合约", "security", CapabilityRisk.Confirm, requiresConfirmation: true,
        "将主工作区当前上下文切换到指定合约。优先传 keyword（品种名或合约代码），系统自动匹配市场；仅在确知合约代码和市场时才传 code + market。用户只是查看某合约图表时，切换现有图表即可，不要因此新增组件。",
        ["切到螺纹主力"],
        "{\"type\":\"object\",\"properties\":{\"resolvedCode\":{\"type\":\"string\"},\"resolvedMarket\":{\"type\":\"string\"},\"message\":{\"type\":\"string\"}}}");

    /// <summary>构造切换当前合约能力</summary>
    public SetCurrentSecurityCapability(ISecurityResolverPort securityResolverPort, IWorkspaceSecuritySelectionPort workspaceSecuritySelectionPort)
    {
        _securityResolverPort = securityResolverPort;
        _workspaceSecuritySelectionPort = workspaceSecuritySelectionPort;
    }

    /// <inheritdoc />
    public override async Task<CapabilityResult> ExecuteAsync(SetCurrentSecurityCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
    {
        // Keyword, code and market all go to the resolver; which of them takes precedence is
        // decided there.
        var resolved = await _securityResolverPort.ResolveAsync(new SecurityResolveRequest(request.Keyword, request.Code, request.Market), cancellationToken).ConfigureAwait(false);
        // A failed resolution and a null or bad security are both treated as not found.
        if (!resolved.Success || Security.IsNullOrBad(resolved.Security))
        {
            // The resolver's code and message win over the fallbacks whenever they are present.
            return CapabilityResult.Fail(resolved.ErrorCode ?? "security_not_found", resolved.Message ?? "没有可切换的目标合约");
        }

        var result = await _workspaceSecuritySelectionPort.SetCurrentSecurityAsync(resolved.Security, request.PageKey, cancellationToken).ConfigureAwait(false);
        if (!result.Success)
        {
            // Selection failures get a fixed code and carry the port's message.
            return CapabilityResult.Fail("set_security_failed", result.Message);
        }

        // Unlike the chart insertion capability, the reported code and market come from the
        // resolved security rather than from the port's reply.
        var code = resolved.Security.Code.ToString();
        var market = resolved.Security.Market.ToString();
        return CapabilityResult.Ok(result.Message, new SetCurrentSecurityCapabilityResult(code, market, result.Message));
    }
}

/*
 * Switches the main workspace's focused contract in three steps. The request is first resolved to
 * a contract. The selection port is then asked to focus it. Finally the port's reported code and
 * market are checked against the resolved ones. A port that reports success but ends up on a
 * different contract is still treated as a failure, and the caller gets both pairs so the mismatch
 * can be inspected. The current-security fallback is disabled, so an unresolvable request fails
 * rather than silently keeping the current contract.
 */
using System.Text.Json;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;

namespace GalvaRia.Capabilities.Workspace;
using Security = GalvaRia.Model.Security;

public sealed class SetCurrentSecurityCapability : ClientCapabilityBase<SetCurrentSecurityCapabilityRequest>
{
    private readonly ISecurityResolverPort _securityResolverPort;
    private readonly IWorkspaceSecuritySelectionPort _workspaceSecuritySelectionPort;

    public SetCurrentSecurityCapability(
        ISecurityResolverPort securityResolverPort,
        IWorkspaceSecuritySelectionPort workspaceSecuritySelectionPort)
    {
        _securityResolverPort = securityResolverPort;
        _workspaceSecuritySelectionPort = workspaceSecuritySelectionPort;
    }

    public override CapabilityDescriptor Descriptor { get; } = new(
        Id: "security_set_current",
        DisplayName: "切换当前合约",
        Category: "security",
        Risk: CapabilityRisk.UiMutation,
        RequiresConfirmation: true,
        Description: "将主工作区当前上下文切换到指定合约。该操作只改变当前页面和聚焦标的，不下单、不改仓位、不修改布局或持久化配置。优先传 keyword（品种名或合约代码），系统自动匹配市场；仅在确知合约代码和市场时才传 code + market。用户只是查看某合约图表时，切换现有图表即可，不要因此新增组件。",
        Examples: new[] { "切到螺纹主力" },
        OutputSchema: """{"type":"object","properties":{"resolvedCode":{"type":"string"},"resolvedMarket":{"type":"string"},"message":{"type":"string"}}}""");

    public override async Task<CapabilityResult> ExecuteAsync(
        SetCurrentSecurityCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        var resolved = await _securityResolverPort.ResolveAsync(new SecurityResolveRequest(
            request.Keyword,
            request.Code,
            request.Market,
            AllowCurrentSecurityFallback: false), cancellationToken).ConfigureAwait(false);

        // Rejects both an unsuccessful resolution and a successful one that yields a null or bad
        // security. Generic defaults stand in for any missing error code or message.
        if (!resolved.Success || Security.IsNullOrBad(resolved.Security))
            return CapabilityResult.Fail(resolved.ErrorCode ?? "security_not_found", resolved.Message ?? "没有可切换的目标合约");

        // The resolved security is passed through unchanged, along with the optional page key.
        var changed = await _workspaceSecuritySelectionPort.SetCurrentSecurityAsync(resolved.Security, request.PageKey, cancellationToken).ConfigureAwait(false);
        if (!changed.Success)
            return CapabilityResult.Fail("set_security_failed", changed.Message);

        // Both values are turned into strings so they can be compared with the port's string reply
        // and returned to the caller.
        var resolvedCode = resolved.Security!.Code.ToString();
        var resolvedMarket = resolved.Security!.Market.ToString();
        // The comparison ignores case. For example, resolved "rb2410"/"SHFE" against a reported
        // "RB2410"/"shfe" passes. A reported "hc2410" fails even though the port said success.
        if (!string.Equals(changed.Code, resolvedCode, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(changed.Market, resolvedMarket, StringComparison.OrdinalIgnoreCase))
        {
            // The extra payload lists the requested pair, the pair actually focused and the page
            // key, so the caller can re-read state before retrying.
            return CapabilityResult.Fail(
                "set_security_postcondition_failed",
                "终端返回成功，但当前聚焦合约未切换到解析出的目标。请重新读取当前合约后再试。",
                new
                {
                    requestedCode = resolvedCode,
                    requestedMarket = resolvedMarket,
                    currentCode = changed.Code,
                    currentMarket = changed.Market,
                    pageKey = changed.PageKey
                });
        }

        return CapabilityResult.Ok(changed.Message, new SetCurrentSecurityCapabilityResult(resolvedCode, resolvedMarket, changed.Message));
    }
}

/*
 * Resolves the requested option from its keyword, code and market, then asks the option analysis
 * port for payoff points at the given underlying price and point count, and wraps the returned
 * envelope in a capability result. Resolution has to succeed first, so an unresolved contract
 * never reaches the analysis port.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;
using ModelSecurity = GalvaRia.Model.Security;

namespace GalvaRia.Capabilities;

public sealed class CalculateOptionPayoffCapability : ClientCapabilityBase<CalculateOptionPayoffCapabilityRequest>
{
    private readonly ISecurityResolverPort _securityResolverPort;
    private readonly IOptionAnalysisPort _optionAnalysisPort;

    public override CapabilityDescriptor Descriptor { get; } = OptionAndNewsDescriptors.OptionPayoff;

    public CalculateOptionPayoffCapability(ISecurityResolverPort securityResolverPort, IOptionAnalysisPort optionAnalysisPort)
    {
        _securityResolverPort = securityResolverPort;
        _optionAnalysisPort = optionAnalysisPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(CalculateOptionPayoffCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
    {
        var resolution = await _securityResolverPort.ResolveAsync(
            new SecurityResolveRequest(request.Keyword, request.Code, request.Market), cancellationToken).ConfigureAwait(false);
        // A resolver that reports success can still carry a null or bad security, so both
        // conditions are checked. The resolver's own error code and message are used when present,
        // ahead of the defaults.
        if (!resolution.Success || ModelSecurity.IsNullOrBad(resolution.Security))
        {
            return CapabilityResult.Fail(resolution.ErrorCode ?? "security_not_found", resolution.Message ?? "没有找到期权合约");
        }

        var envelope = await _optionAnalysisPort.CalculatePayoffAsync(
            resolution.Security, request.IsBuy, request.UnderlyingPrice, request.PointCount, cancellationToken).ConfigureAwait(false);
        // Only the status "unavailable" fails. In that case the first warning becomes the message
        // when there is one, and the envelope is attached to both the failure and the success
        // result.
        return envelope.Status == "unavailable"
            ? CapabilityResult.Fail("option_payoff_unavailable", envelope.Warnings.Count > 0 ? envelope.Warnings[0] : "期权收益图不可用", envelope)
            : CapabilityResult.Ok("已计算期权收益图", envelope);
    }
}

/*
 * Returns the price-volume distribution of one contract. It resolves the target from keyword, code
 * or market and returns the resolver's failure if that step fails. Otherwise it queries the
 * microstructure port with options built from the request and hands the result to the shared
 * paged-result builder. Port exceptions are not caught here.
 */
using System.ComponentModel.DataAnnotations;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Quote;

/// <summary>
/// Adds no members; keyword, code, market, time window and detail settings all come from the shared
/// base.
/// </summary>
public sealed class GetPriceVolumeDistributionCapabilityRequest : QuoteMicrostructureCapabilityRequestBase;

public sealed class GetPriceVolumeDistributionCapability : ClientCapabilityBase<GetPriceVolumeDistributionCapabilityRequest>
{
    private readonly ISecurityResolverPort _securityResolverPort;
    private readonly IQuoteMicrostructurePort _microstructurePort;

    public override CapabilityDescriptor Descriptor { get; } = QuoteMicrostructureDescriptors.PriceVolumeDistribution;

    public GetPriceVolumeDistributionCapability(ISecurityResolverPort securityResolverPort, IQuoteMicrostructurePort microstructurePort)
    {
        _securityResolverPort = securityResolverPort;
        _microstructurePort = microstructurePort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(GetPriceVolumeDistributionCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
    {
        var resolved = await ResolveAsync(request, cancellationToken).ConfigureAwait(false);
        // Only Success is checked, so a successful resolve is relied on to carry a non-null
        // Security for the null-forgiving access below.
        if (!resolved.Success)
        {
            return QuoteMicrostructureCapabilityHelpers.Failure(resolved);
        }

        var data = await _microstructurePort.GetPriceVolumeDistributionAsync(resolved.Security!, QuoteMicrostructureCapabilityHelpers.ToOptions(request), cancellationToken).ConfigureAwait(false);
        // PriceLevelCount is passed as the summary count selector, together with
        // price_volume_unavailable as the error code and the failure and success messages.
        return QuoteMicrostructureCapabilityHelpers.CreatePagedResult(resolved, request, data, static summary => summary.PriceLevelCount, "market.price_volume_distribution", "price_volume_unavailable", "未能获取价量分布", "已获取价量分布");
    }

    private Task<SecurityResolveResult> ResolveAsync(GetPriceVolumeDistributionCapabilityRequest request, CancellationToken cancellationToken)
    {
        return _securityResolverPort.ResolveAsync(new SecurityResolveRequest(request.Keyword, request.Code, request.Market, true), cancellationToken);
    }
}

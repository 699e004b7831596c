/*
 * Reads the price-volume distribution for one contract by resolving the requested security first.
 * It then queries the microstructure port with options derived from the request's time window and
 * detail paging. On success the port's result is returned as-is, with no collection metadata or
 * status rewriting; only a null result becomes price_volume_unavailable.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Quote;

public sealed class GetPriceVolumeDistributionCapability : ClientCapabilityBase<GetPriceVolumeDistributionCapabilityRequest>
{
    private readonly ISecurityResolverPort _securityResolverPort;
    private readonly IQuoteMicrostructurePort _microstructurePort;
    public override CapabilityDescriptor Descriptor { get; } = QuoteMicrostructureDescriptors.PriceVolumeDistribution;
    public GetPriceVolumeDistributionCapability(ISecurityResolverPort securityResolverPort, IQuoteMicrostructurePort microstructurePort) => (_securityResolverPort, _microstructurePort) = (securityResolverPort, microstructurePort);
    public override async Task<CapabilityResult> ExecuteAsync(GetPriceVolumeDistributionCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
    {
        var resolved = await ResolveAsync(request, cancellationToken).ConfigureAwait(false);
        if (!resolved.Success) return QuoteMicrostructureCapabilityHelpers.Failure(resolved);
        var data = await _microstructurePort.GetPriceVolumeDistributionAsync(resolved.Security!, QuoteMicrostructureCapabilityHelpers.ToOptions(request), cancellationToken).ConfigureAwait(false);
        // Only null counts as failure here; any returned object becomes the result data unchanged.
        return data is null ? CapabilityResult.Fail("price_volume_unavailable", "未能获取价量分布") : CapabilityResult.Ok("已获取价量分布", data);
    }
    private Task<SecurityResolveResult> ResolveAsync(GetPriceVolumeDistributionCapabilityRequest request, CancellationToken cancellationToken)
        => _securityResolverPort.ResolveAsync(new SecurityResolveRequest(request.Keyword, request.Code, request.Market, true), cancellationToken);
}

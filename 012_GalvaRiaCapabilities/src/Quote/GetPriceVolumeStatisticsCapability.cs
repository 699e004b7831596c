/*
 * Reads price-volume statistics for one contract by resolving the requested security first. It
 * then queries the microstructure port with options built from the request's time window and
 * detail paging. A non-null port result is returned directly as the success data, with no paging
 * metadata added; a null result becomes price_volume_statistics_unavailable.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Quote;

public sealed class GetPriceVolumeStatisticsCapability : ClientCapabilityBase<GetPriceVolumeStatisticsCapabilityRequest>
{
    private readonly ISecurityResolverPort _securityResolverPort;
    private readonly IQuoteMicrostructurePort _microstructurePort;
    public override CapabilityDescriptor Descriptor { get; } = QuoteMicrostructureDescriptors.PriceVolumeStatistics;
    public GetPriceVolumeStatisticsCapability(ISecurityResolverPort securityResolverPort, IQuoteMicrostructurePort microstructurePort) => (_securityResolverPort, _microstructurePort) = (securityResolverPort, microstructurePort);
    public override async Task<CapabilityResult> ExecuteAsync(GetPriceVolumeStatisticsCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
    {
        var resolved = await ResolveAsync(request, cancellationToken).ConfigureAwait(false);
        if (!resolved.Success) return QuoteMicrostructureCapabilityHelpers.Failure(resolved);
        var data = await _microstructurePort.GetPriceVolumeStatisticsAsync(resolved.Security!, QuoteMicrostructureCapabilityHelpers.ToOptions(request), cancellationToken).ConfigureAwait(false);
        // Only null counts as failure here; the returned object is passed through without checking
        // its status.
        return data is null ? CapabilityResult.Fail("price_volume_statistics_unavailable", "未能获取价量统计") : CapabilityResult.Ok("已获取价量统计", data);
    }
    private Task<SecurityResolveResult> ResolveAsync(GetPriceVolumeStatisticsCapabilityRequest request, CancellationToken cancellationToken)
        => _securityResolverPort.ResolveAsync(new SecurityResolveRequest(request.Keyword, request.Code, request.Market, true), cancellationToken);
}

/*
 * Returns price-volume statistics for one contract in two awaited steps. First it resolves the
 * target with the same request shape as the other quote capabilities, then it fetches statistics
 * using the request's time window and detail options. Resolver failures short-circuit through the
 * shared Failure helper, and the fetched data goes to the shared paged-result builder.
 */
using System.ComponentModel.DataAnnotations;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Quote;

public sealed class GetPriceVolumeStatisticsCapabilityRequest : QuoteMicrostructureCapabilityRequestBase;

public sealed class GetPriceVolumeStatisticsCapability : ClientCapabilityBase<GetPriceVolumeStatisticsCapabilityRequest>
{
    private readonly ISecurityResolverPort _securityResolverPort;
    private readonly IQuoteMicrostructurePort _microstructurePort;

    public override CapabilityDescriptor Descriptor { get; } = QuoteMicrostructureDescriptors.PriceVolumeStatistics;

    public GetPriceVolumeStatisticsCapability(ISecurityResolverPort securityResolverPort, IQuoteMicrostructurePort microstructurePort)
    {
        _securityResolverPort = securityResolverPort;
        _microstructurePort = microstructurePort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(GetPriceVolumeStatisticsCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
    {
        var resolved = await ResolveAsync(request, cancellationToken).ConfigureAwait(false);
        // Unlike AnalyzeFunding, this does not also test the security with IsNullOrBad; the
        // Security! below depends on the resolver's success meaning a security is present.
        if (!resolved.Success)
        {
            return QuoteMicrostructureCapabilityHelpers.Failure(resolved);
        }

        var data = await _microstructurePort.GetPriceVolumeStatisticsAsync(resolved.Security!, QuoteMicrostructureCapabilityHelpers.ToOptions(request), cancellationToken).ConfigureAwait(false);
        // ClassifiedTradeCount is the summary value handed over as the count selector, paired with
        // the price_volume_statistics_unavailable error code.
        return QuoteMicrostructureCapabilityHelpers.CreatePagedResult(resolved, request, data, static summary => summary.ClassifiedTradeCount, "market.price_volume_statistics", "price_volume_statistics_unavailable", "未能获取价量统计", "已获取价量统计");
    }

    /// <summary>
    /// Returns the resolver's task without awaiting it, so exceptions surface where ExecuteAsync
    /// awaits the task.
    /// </summary>
    private Task<SecurityResolveResult> ResolveAsync(GetPriceVolumeStatisticsCapabilityRequest request, CancellationToken cancellationToken)
    {
        return _securityResolverPort.ResolveAsync(new SecurityResolveRequest(request.Keyword, request.Code, request.Market, true), cancellationToken);
    }
}

/*
 * Reads big-order statistics for one contract. The request's keyword, code and market are resolved
 * to a security first, and only on success is the microstructure port queried with paging options
 * built from the request. The port's envelope is then shaped by the shared paged-result helper
 * under the market.big_orders state kind.
 */
using System.ComponentModel.DataAnnotations;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Quote;

public sealed class GetBigOrdersCapabilityRequest : QuoteMicrostructureCapabilityRequestBase;

public sealed class GetBigOrdersCapability : ClientCapabilityBase<GetBigOrdersCapabilityRequest>
{
    private readonly ISecurityResolverPort _securityResolverPort;
    private readonly IQuoteMicrostructurePort _microstructurePort;

    public override CapabilityDescriptor Descriptor { get; } = QuoteMicrostructureDescriptors.BigOrders;

    public GetBigOrdersCapability(ISecurityResolverPort securityResolverPort, IQuoteMicrostructurePort microstructurePort)
    {
        _securityResolverPort = securityResolverPort;
        _microstructurePort = microstructurePort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(GetBigOrdersCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
    {
        var resolved = await ResolveAsync(request, cancellationToken).ConfigureAwait(false);
        if (!resolved.Success)
        {
            // A resolution failure returns here, before any port query, using the resolver's code
            // and message.
            return QuoteMicrostructureCapabilityHelpers.Failure(resolved);
        }

        var data = await _microstructurePort.GetBigOrdersAsync(resolved.Security!, QuoteMicrostructureCapabilityHelpers.ToOptions(request), cancellationToken).ConfigureAwait(false);
        // The count selector ignores the summary and returns 4, so the reported total and the
        // next-page check both use 4 regardless of the data.
        return QuoteMicrostructureCapabilityHelpers.CreatePagedResult(resolved, request, data, static _ => 4, "market.big_orders", "big_orders_unavailable", "未能获取大单数据", "已获取大单统计");
    }

    private Task<SecurityResolveResult> ResolveAsync(GetBigOrdersCapabilityRequest request, CancellationToken cancellationToken)
    {
        return _securityResolverPort.ResolveAsync(new SecurityResolveRequest(request.Keyword, request.Code, request.Market, true), cancellationToken);
    }
}

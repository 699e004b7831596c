/*
 * Gets the bid/ask order-book levels for one security. The request is first resolved to a security
 * through the resolver port, and a failed resolution is returned through the shared failure
 * helper. Otherwise the microstructure port's data goes to a shared helper that builds the paged
 * result, counting by the summary's LevelCount.
 */
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Quote
{
    public sealed class GetBidAskCapability : ClientCapabilityBase<GetBidAskCapabilityRequest>
    {
        private readonly ISecurityResolverPort _securityResolverPort;
        private readonly IQuoteMicrostructurePort _microstructurePort;

        public override CapabilityDescriptor Descriptor { get; } = QuoteMicrostructureDescriptors.BidAsk;

        public GetBidAskCapability(ISecurityResolverPort securityResolverPort, IQuoteMicrostructurePort microstructurePort)
        {
            _securityResolverPort = securityResolverPort;
            _microstructurePort = microstructurePort;
        }

        public override async Task<CapabilityResult> ExecuteAsync(
            GetBidAskCapabilityRequest request,
            CapabilityExecutionContext context,
            CancellationToken cancellationToken = default)
        {
            // Resolution has to succeed before the port call, because resolved.Security is used
            // below with the null-forgiving operator.
            var resolved = await ResolveAsync(request, cancellationToken).ConfigureAwait(false);
            if (!resolved.Success)
            {
                return QuoteMicrostructureCapabilityHelpers.Failure(resolved);
            }

            // The paging and detail options come from the request through the shared ToOptions
            // helper.
            var data = await _microstructurePort
                .GetBidAskAsync(resolved.Security!, QuoteMicrostructureCapabilityHelpers.ToOptions(request), cancellationToken)
                .ConfigureAwait(false);

            // The lambda picks LevelCount as the summary count. The two codes that follow are the
            // state kind and the unavailable-failure code, then come the failure and success
            // messages.
            return QuoteMicrostructureCapabilityHelpers.CreatePagedResult(
                resolved,
                request,
                data,
                summary => summary.LevelCount,
                "market.bid_ask",
                "bid_ask_unavailable",
                "未能获取买卖盘数据",
                "已获取买卖盘数据");
        }

        private Task<SecurityResolveResult> ResolveAsync(GetBidAskCapabilityRequest request, CancellationToken cancellationToken)
        {
            // Keyword, code and market are all passed on, and the call always sets RequireFullCode
            // to true.
            return _securityResolverPort.ResolveAsync(
                new SecurityResolveRequest(request.Keyword, request.Code, request.Market, RequireFullCode: true),
                cancellationToken);
        }
    }
}

/*
 * Exposes transaction listing as a capability by forwarding the request and cancellation token to
 * the trade read port. The context goes unused, and the port returns the records, the totals, the
 * paging data and any failure exactly as it builds them.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Capabilities.Trade;

namespace GalvaRia.Capabilities.Trade;

public sealed class GetTransactionsCapability(ITradeReadPort tradeReadPort) : ClientCapabilityBase<GetTransactionsCapabilityRequest>
{
    public override CapabilityDescriptor Descriptor { get; } = TradeCapabilityDescriptors.GetTransactions;

    public override Task<CapabilityResult> ExecuteAsync(
        GetTransactionsCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        return tradeReadPort.GetTransactionsAsync(request, cancellationToken);
    }
}

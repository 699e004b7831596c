/*
 * Exposes order listing as a capability by forwarding the request and cancellation token to the
 * trade read port. The execution context is not used, and the port alone produces the result,
 * including any failure and the paging data.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Capabilities.Trade;

namespace GalvaRia.Capabilities.Trade;

public sealed class GetOrdersCapability(ITradeReadPort tradeReadPort) : ClientCapabilityBase<GetOrdersCapabilityRequest>
{
    public override CapabilityDescriptor Descriptor { get; } = TradeCapabilityDescriptors.GetOrders;

    public override Task<CapabilityResult> ExecuteAsync(
        GetOrdersCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        return tradeReadPort.GetOrdersAsync(request, cancellationToken);
    }
}

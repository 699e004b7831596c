/*
 * Exposes order-draft validation as a capability by forwarding the request and cancellation token
 * to the trade read port. The context is ignored, and the check and its outcome come entirely from
 * the port.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Capabilities.Trade;

namespace GalvaRia.Capabilities.Trade;

public sealed class ValidateOrderCapability(ITradeReadPort tradeReadPort) : ClientCapabilityBase<ValidateOrderCapabilityRequest>
{
    public override CapabilityDescriptor Descriptor { get; } = TradeCapabilityDescriptors.ValidateOrder;

    public override Task<CapabilityResult> ExecuteAsync(
        ValidateOrderCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        return tradeReadPort.ValidateOrderAsync(request, cancellationToken);
    }
}

/*
 * Exposes the position summary as a capability by passing the request and cancellation token
 * straight to the trade read port. The execution context is ignored, and the port builds the
 * result, along with any contract filtering and failure handling.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Capabilities.Trade;

namespace GalvaRia.Capabilities.Trade;

public sealed class GetPositionSummaryCapability(ITradeReadPort tradeReadPort) : ClientCapabilityBase<GetPositionSummaryCapabilityRequest>
{
    public override CapabilityDescriptor Descriptor { get; } = TradeCapabilityDescriptors.GetPositionSummary;

    public override Task<CapabilityResult> ExecuteAsync(
        GetPositionSummaryCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        return tradeReadPort.GetPositionSummaryAsync(request, cancellationToken);
    }
}

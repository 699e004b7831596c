/*
 * Forwards an asset-summary request unchanged to the injected trade read port and returns that
 * port's result as is. The execution context is never read.
 */
namespace GalvaRia.Capabilities.Trade;

/// <summary>
/// 读取交易账户资产和权益的能力。
/// </summary>
public sealed class GetAssetSummaryCapability : ClientCapabilityBase<Interface.Capabilities.Trade.GetAssetSummaryCapabilityRequest>
{
    private readonly Interface.Capabilities.Ports.ITradeReadPort _tradeReadPort;

    /// <summary>
    /// The descriptor is taken from the shared TradeCapabilityDescriptors table instead of being
    /// built inline.
    /// </summary>
    public override Interface.Capabilities.CapabilityDescriptor Descriptor { get; } = TradeCapabilityDescriptors.GetAssetSummary;

    public GetAssetSummaryCapability(Interface.Capabilities.Ports.ITradeReadPort tradeReadPort)
    {
        _tradeReadPort = tradeReadPort;
    }

    public override Task<Interface.Capabilities.CapabilityResult> ExecuteAsync(
        Interface.Capabilities.Trade.GetAssetSummaryCapabilityRequest request,
        Interface.Capabilities.CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // The port's task is returned without awaiting, so its faults and cancellation reach the
        // caller directly.
        return _tradeReadPort.GetAssetSummaryAsync(request, cancellationToken);
    }
}

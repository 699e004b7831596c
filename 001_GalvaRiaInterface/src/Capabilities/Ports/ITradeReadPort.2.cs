/*
 * Trade operations for assets, positions, orders and transactions, plus order validation. Each
 * takes its own capability request type and returns a CapabilityResult directly rather than a
 * port-specific snapshot. Simulated order placement is kept in a separate port.
 */
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Capabilities.Trade;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface ITradeReadPort
{
    Task<CapabilityResult> GetAssetSummaryAsync(GetAssetSummaryCapabilityRequest request,
        CancellationToken cancellationToken = default);

    Task<CapabilityResult> GetPositionSummaryAsync(GetPositionSummaryCapabilityRequest request,
        CancellationToken cancellationToken = default);

    Task<CapabilityResult> GetOrdersAsync(GetOrdersCapabilityRequest request,
        CancellationToken cancellationToken = default);

    Task<CapabilityResult> GetTransactionsAsync(GetTransactionsCapabilityRequest request,
        CancellationToken cancellationToken = default);

    Task<CapabilityResult> ValidateOrderAsync(ValidateOrderCapabilityRequest request,
        CancellationToken cancellationToken = default);
}

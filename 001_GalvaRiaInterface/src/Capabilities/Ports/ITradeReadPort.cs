/*
 * Interface for read-only trade queries: asset summary, position summary, orders, transactions,
 * and order validation.
 */
using GalvaRia.Interface.Capabilities.Trade;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface ITradeReadPort
{
    /// <summary>
    /// Each method takes its own request type from the Trade namespace but returns the same general
    /// CapabilityResult, so callers read a shared result shape rather than typed data.
    /// </summary>
    Task<CapabilityResult> GetAssetSummaryAsync(
        GetAssetSummaryCapabilityRequest request,
        CancellationToken cancellationToken = default);

    Task<CapabilityResult> GetPositionSummaryAsync(
        GetPositionSummaryCapabilityRequest request,
        CancellationToken cancellationToken = default);

    Task<CapabilityResult> GetOrdersAsync(
        GetOrdersCapabilityRequest request,
        CancellationToken cancellationToken = default);

    Task<CapabilityResult> GetTransactionsAsync(
        GetTransactionsCapabilityRequest request,
        CancellationToken cancellationToken = default);

    Task<CapabilityResult> ValidateOrderAsync(
        ValidateOrderCapabilityRequest request,
        CancellationToken cancellationToken = default);
}

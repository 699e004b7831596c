namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// Neutral account-API port that validates a complete caller-selected RankHistory batch.
/// Implementations invoke TradeAbstract without FN.Engine, FN.Handoff, or AI UI dependencies.
/// </summary>
public interface IMarketBuyingPowerPort
{
    /// <summary>
    /// side and hedgeFlag apply to every request in the batch.
    /// </summary>
    Task<MarketBuyingPowerSnapshot> EstimateAsync(
        string accountId,
        IReadOnlyList<MarketBuyingPowerRequest> requests,
        string side,
        string hedgeFlag,
        CancellationToken cancellationToken = default);
}

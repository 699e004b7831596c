/*
 * Runs a market dataset query object and returns its result asynchronously.
 */
namespace GalvaRia.Interface.Capabilities.Ports;

public interface IMarketDatasetPort
{
    Task<MarketDatasetResult> QueryAsync(
        MarketDatasetQuery query,
        CancellationToken cancellationToken = default);
}

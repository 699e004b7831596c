/*
 * Fetches warehouse-receipt and spot-basis series for a futures security. Each comes as a
 * summary-plus-points envelope limited by maxPoints.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface IFuturesMarketStructurePort
{
    Task<QuoteDataEnvelope<FuturesWarehouseReceiptSummary, FuturesWarehouseReceiptPoint>> GetWarehouseReceiptsAsync(
        Security security,
        int maxPoints,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// spotIndexId is nullable, so a caller can leave the spot index unspecified.
    /// </summary>
    Task<QuoteDataEnvelope<FuturesSpotBasisSummary, FuturesSpotBasisPoint>> GetSpotBasisAsync(
        Security security,
        long? spotIndexId,
        int maxPoints,
        CancellationToken cancellationToken = default);
}

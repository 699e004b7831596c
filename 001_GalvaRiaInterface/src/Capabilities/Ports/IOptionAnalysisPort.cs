/*
 * Fetches an option chain for a security, limited by maxContracts. It also computes payoff points
 * for the buy or sell side.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface IOptionAnalysisPort
{
    Task<QuoteDataEnvelope<OptionChainSummary, OptionChainRowSnapshot>> GetChainAsync(
        Security security,
        int maxContracts,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// underlyingPrice is nullable. isBuy chooses the side, and pointCount is passed with the
    /// request.
    /// </summary>
    Task<QuoteDataEnvelope<OptionPayoffSummary, OptionPayoffPoint>> CalculatePayoffAsync(
        Security security,
        bool isBuy,
        double? underlyingPrice,
        int pointCount,
        CancellationToken cancellationToken = default);
}

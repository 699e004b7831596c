/*
 * Option queries that return envelopes: a chain limited to a number of rows, and a payoff curve
 * for a buy or a sell. The payoff takes an optional underlying price and a count of points.
 */
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface IOptionAnalysisPort
{
    Task<QuoteDataEnvelope<OptionChainSummary, OptionChainRowSnapshot>> GetChainAsync(Security security,
        int limit,
        CancellationToken cancellationToken = default);

    Task<QuoteDataEnvelope<OptionPayoffSummary, OptionPayoffPoint>> CalculatePayoffAsync(Security security,
        bool isBuy,
        double? underlyingPrice,
        int pointCount,
        CancellationToken cancellationToken = default);
}

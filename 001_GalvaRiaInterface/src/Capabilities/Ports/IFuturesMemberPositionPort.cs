/*
 * Fetches a member position ranking for a futures security, with an optional trade date and a
 * maxRanks limit.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface IFuturesMemberPositionPort
{
    Task<QuoteDataEnvelope<FuturesMemberPositionSummary, FuturesMemberPositionRow>> GetRankingAsync(
        Security security,
        DateOnly? tradeDate,
        int maxRanks,
        CancellationToken cancellationToken = default);
}

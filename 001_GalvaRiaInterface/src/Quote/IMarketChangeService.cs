/*
 * Loads market change items for one date, asynchronously and with cancellation.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Quote;

public interface IMarketChangeService
{
    Task<IReadOnlyList<MarketChangeItem>> GetAsync(DateTime date, CancellationToken cancellationToken = default);
}

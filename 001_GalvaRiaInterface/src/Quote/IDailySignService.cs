/*
 * Fetches today's daily sign snapshot asynchronously, with optional cancellation.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Quote;

public interface IDailySignService
{
    Task<DailySignSnapshot> GetTodayAsync(CancellationToken cancellationToken = default);
}

/*
 * Invalidates cached data for the one market named by a string.
 */
namespace GalvaRia.Interface.Quote;

public interface IQuoteMarketCacheInvalidationService
{
    void InvalidateMarketCache(string market);
}

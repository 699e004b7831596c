/*
 * Lets the shell invalidate the quote core's cache for one market, named by string.
 */
namespace GalvaRia.Interface.Quote;

/// <summary>
/// 行情数据核心向壳层暴露的市场缓存失效能力。
/// </summary>
public interface IQuoteMarketCacheInvalidationService
{
    void InvalidateMarketCache(string market);
}

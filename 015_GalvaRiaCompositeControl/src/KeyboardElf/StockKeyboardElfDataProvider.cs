/*
 * Stock-only search. Keyword lookups ask the code table for twice maxCount entries, keep items
 * whose security passes IsGood and whose market is not futures, rank them with
 * KeyboardElfSearchRanker, and take maxCount. A blank keyword returns the first stock entries from
 * a cached, sorted stock universe rather than real history.
 */
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl.KeyboardElf;

public class StockKeyboardElfDataProvider : IKeyboardElfDataProvider
{
    /// <summary>
    /// Static, so the lock and the cached list are shared by every instance in the process.
    /// </summary>
    private static readonly object CacheLock = new();
    private static List<CodeModel>? _cachedStockModels;

    public async Task<List<KeyboardElfItem>> SearchAsync(string? keyword, int maxCount = 20)
    {
        if (string.IsNullOrWhiteSpace(keyword))
        {
            return await GetHistoryAsync(maxCount);
        }

        var normalizedKeyword = keyword!.Trim();
        // Twice maxCount leaves room for futures entries that IsStockItem removes before ranking.
        var dbResults = (await CodeDBManager.GetCodeModelByKeyAsync(normalizedKeyword, maxCount * 2))
            .Select(KeyboardElfPresentation.CreateFromCodeModel)
            .Where(IsStockItem);

        return KeyboardElfSearchRanker.Rank(dbResults, normalizedKeyword).Take(maxCount).ToList();
    }

    public async Task<List<KeyboardElfItem>> GetHistoryAsync(int maxCount = 10)
    {
        var source = await GetStockUniverseAsync();

        return source
            .Select(KeyboardElfPresentation.CreateFromCodeModel)
            .Where(IsStockItem)
            .Take(maxCount)
            .ToList();
    }

    private static bool IsStockItem(KeyboardElfItem item)
    {
        return Security.IsGood(item.Security) && !item.Security.Market.IsFuturesSelf();
    }

    private static async Task<List<CodeModel>> GetStockUniverseAsync()
    {
        // Fast path without the lock. The first build happens under the lock on a thread-pool
        // task, and ??= keeps the first list if two callers race.
        if (_cachedStockModels is not null)
        {
            return _cachedStockModels;
        }

        return await Task.Run(() =>
        {
            lock (CacheLock)
            {
                // 先取 Stock 类型，再按 MarketCode+Code 去重
                _cachedStockModels ??= CodeDBManager.GetCodeModelsByProductClass(ProductClass.Stock)
                    .GroupBy(item => item.MarketCode + ":" + item.Code)
                    .Select(group => group.First())
                    .OrderBy(item => item.DisplayCode ?? item.Code, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                return _cachedStockModels;
            }
        });
    }
}
